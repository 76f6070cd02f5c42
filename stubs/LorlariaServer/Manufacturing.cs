// Stand-in for the remote modeling service's manufacturing statistics: computed from the uploaded stand-in .3dm (JSON) model; not the product's service.
using System.Text.Json.Nodes;

static class Manufacturing
{
    public sealed record Stats(double WeldLengthM, int BendKnifeCount, int GrooveCount, double GrooveLengthM, bool HasArcBoard,
        double BlankLengthM, double BlankWidthM, double BlankAreaM2, double UsableAreaM2, double PricingAreaM2, string PartNumber);

    sealed record Face(List<Vector3D> Outer, List<List<Vector3D>> Holes, Vector3D Normal, double Area);
    sealed record Shared(int A, int B, Vector3D P, Vector3D Q, double Length);

    // The sheet is the Brep's planar faces. Faces are joined where they share an edge. The flat blank is found by unfolding
    // along a spanning tree grown from the largest face: tree edges between non-coplanar faces are folds (each grooved, one
    // press-brake stroke per distinct fold line), the other shared edges are seams to weld. Blank = bounding rectangle of the
    // unfolded faces (aligned with the base face's longest edge); usable area = face area; pricing area = blank area.
    // An arc board has edges that are chords of a smooth curve, or shallow folds (< 30°) of a faceted arc.
    // A job fails when the faces are not all connected, or when a flange beside a fold is narrower than the sheet thickness.
    public static Stats Compute(byte[] model, double thickness)
    {
        JsonObject root;
        // The model is parsed as JSON here. A real Rhino .3dm file is binary openNURBS, so it
        // fails to parse and ends in the unreadable-model error below.
        try { root = JsonNode.Parse(model) as JsonObject; } catch { root = null; }
        var objects = root?["objects"] as JsonArray ?? throw new InvalidDataException("上传的模型文件无法读取。");
        var obj = objects.OfType<JsonObject>().FirstOrDefault(o => IsBrep(o["geometry"] as JsonObject))
            ?? throw new InvalidDataException("上传的模型中没有可处理的工件（Brep）。");
        double scale = UnitToMm((string)root["units"]);
        var faces = ReadFaces((JsonObject)obj["geometry"], scale, out var hasSmoothEdges);
        if (faces.Count == 0) throw new InvalidDataException("工件没有可展开的平面。");

        var shared = SharedEdges(faces);
        var parent = new int[faces.Count];
        var tf = new Func<Vector3D, Vector3D>[faces.Count];
        Array.Fill(parent, -2);
        int baseFace = Enumerable.Range(0, faces.Count).MaxBy(i => faces[i].Area);
        parent[baseFace] = -1;
        tf[baseFace] = p => p;
        var queue = new Queue<int>(new[] { baseFace });
        var tree = new List<(Shared e, double angle)>();
        var seams = new List<Shared>();
        while (queue.Count > 0)
        {
            int f = queue.Dequeue();
            foreach (var e in shared.Where(s => s.A == f || s.B == f))
            {
                int g = e.A == f ? e.B : e.A;
                if (parent[g] != -2) continue;
                parent[g] = f;
                queue.Enqueue(g);
                // Flatten g onto f's (already flattened) plane: rotate about the shared edge until g lies opposite f.
                var tfF = tf[f];
                Vector3D p = tfF(e.P), q = tfF(e.Q), axis = (q - p).Unit();
                Vector3D cf = Perp(tfF(Centroid(faces[f].Outer)) - p, axis), cg = Perp(tfF(Centroid(faces[g].Outer)) - p, axis);
                var target = -cf.Unit();
                double angle = Math.Atan2(Vector3D.Dot(axis, Vector3D.Cross(cg.Unit(), target)), Vector3D.Dot(cg.Unit(), target));
                tf[g] = x => Rotate(tfF(x) - p, axis, angle) + p;
                tree.Add((e, Math.Abs(angle)));
            }
        }
        if (parent.Any(x => x == -2))
            throw new InvalidDataException($"工件包含互不相连的部分（{faces.Count} 个面中仅 {parent.Count(x => x != -2)} 个与主面相连），无法展开。");
        const double coplanar = 0.5 * Math.PI / 180;
        var treeSet = tree.Select(t => t.e).ToHashSet();
        seams.AddRange(shared.Where(s => !treeSet.Contains(s) && Math.Abs(Vector3D.Dot(faces[s.A].Normal, faces[s.B].Normal)) < Math.Cos(coplanar)));
        var folds = tree.Where(t => t.angle > coplanar).ToList();
        foreach (var (e, _) in folds)
        {
            var axis = (e.Q - e.P).Unit();
            double width = Math.Min(faces[e.A].Outer.Max(v => Perp(v - e.P, axis).Length), faces[e.B].Outer.Max(v => Perp(v - e.P, axis).Length));
            if (width < thickness)
                throw new InvalidDataException($"折弯边旁的翻边宽 {width:0.##} mm，小于料厚 {thickness:0.##} mm，无法折弯。");
        }

        // Blank outline in the base face's frame.
        var bf = faces[baseFace];
        var xAxis = Enumerable.Range(0, bf.Outer.Count).Select(i => bf.Outer[(i + 1) % bf.Outer.Count] - bf.Outer[i]).MaxBy(v => v.Length).Unit();
        var yAxis = Vector3D.Cross(bf.Normal, xAxis).Unit();
        var flat = faces.SelectMany((fc, i) => fc.Outer.Select(tf[i])).Select(v => (X: Vector3D.Dot(v, xAxis), Y: Vector3D.Dot(v, yAxis))).ToList();
        double dx = flat.Max(v => v.X) - flat.Min(v => v.X), dy = flat.Max(v => v.Y) - flat.Min(v => v.Y);

        // Distinct fold lines in the flat blank (one press-brake stroke bends every fold lying on the same line).
        var lines = new List<(Vector3D p, Vector3D d)>();
        foreach (var (e, _) in folds)
        {
            var owner = parent[e.A] == e.B ? e.A : e.B;
            Vector3D p = tf[owner](e.P), d = (tf[owner](e.Q) - p).Unit();
            if (!lines.Any(l => Math.Abs(Vector3D.Dot(l.d, d)) > 1 - 1e-9 && Perp(p - l.p, l.d).Length < 0.01)) lines.Add((p, d));
        }

        double usable = faces.Sum(f => f.Area) / 1e6, blank = dx * dy / 1e6;
        var num = (string)obj["geometry"]?["userStrings"]?["num"] ?? (string)obj["attributes"]?["userStrings"]?["num"] ?? "";
        return new Stats(
            Math.Round(seams.Sum(s => s.Length) / 1000, 6), lines.Count, folds.Count, Math.Round(folds.Sum(t => t.e.Length) / 1000, 6),
            hasSmoothEdges || folds.Any(t => t.angle < Math.PI / 6),
            Math.Round(Math.Max(dx, dy) / 1000, 6), Math.Round(Math.Min(dx, dy) / 1000, 6), Math.Round(blank, 6), Math.Round(usable, 6), Math.Round(blank, 6), num);
    }

    static double UnitToMm(string units) => (units ?? "mm").ToLowerInvariant() switch
    {
        "cm" or "centimeters" => 10, "m" or "meters" => 1000, "in" or "inches" => 25.4, "ft" or "feet" => 304.8, _ => 1,
    };

    static bool IsBrep(JsonObject g) => g != null && string.Equals((string)g["type"], "Brep", StringComparison.OrdinalIgnoreCase);

    // GeometryJson's Brep: {"faces":[{"loops":[ [points...] | {"points":[...], "smooth":[per segment]} ]}]}, outer loop first.
    static List<Face> ReadFaces(JsonObject brep, double scale, out bool smooth)
    {
        var faces = new List<Face>();
        smooth = false;
        foreach (var fo in (brep["faces"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            var loopNodes = (fo["loops"] as JsonArray ?? new JsonArray()).Select(l => l as JsonArray ?? l?["points"] as JsonArray).ToList();
            smooth |= (fo["loops"] as JsonArray ?? new JsonArray()).Any(l => ((l as JsonObject)?["smooth"] as JsonArray)?.Any(x => (bool?)x == true) == true);
            var loops = loopNodes.Select(l => Points(l, scale)).Where(l => l.Count >= 3).ToList();
            if (loops.Count == 0) continue;
            var outer = loops[0];
            var n = Newell(outer);
            double area = n.Length / 2 - loops.Skip(1).Sum(h => Newell(h).Length / 2);
            if (n.Length > 0) faces.Add(new Face(outer, loops.Skip(1).ToList(), n.Unit(), area));
        }
        return faces;
    }

    static List<Vector3D> Points(JsonArray loop, double scale)
    {
        var pts = (loop ?? new JsonArray()).OfType<JsonArray>().Select(p => new Vector3D((double)p[0], (double)p[1], (double)p[2]) * scale).ToList();
        if (pts.Count > 1 && Key(pts[0]) == Key(pts[^1])) pts.RemoveAt(pts.Count - 1);
        return pts;
    }

    // Edges two faces have in common (segments of their loops with the same end points).
    static List<Shared> SharedEdges(List<Face> faces)
    {
        var bySegment = new Dictionary<(string, string), int>();
        var result = new List<Shared>();
        for (int i = 0; i < faces.Count; i++)
            foreach (var loop in faces[i].Holes.Prepend(faces[i].Outer))
                for (int k = 0; k < loop.Count; k++)
                {
                    Vector3D p = loop[k], q = loop[(k + 1) % loop.Count];
                    string a = Key(p), b = Key(q);
                    var key = string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
                    if (bySegment.TryGetValue(key, out var j) && j != i) result.Add(new Shared(j, i, p, q, (q - p).Length));
                    else bySegment[key] = i;
                }
        // One joint per pair of faces (a fold or seam may be split into several collinear segments).
        return result.GroupBy(s => (s.A, s.B)).Select(g => g.First() with { Length = g.Sum(s => s.Length) }).ToList();
    }

    static string Key(Vector3D p) => $"{Math.Round(p.X, 3):0.###},{Math.Round(p.Y, 3):0.###},{Math.Round(p.Z, 3):0.###}";
    static Vector3D Newell(List<Vector3D> pts)
    {
        var n = new Vector3D(0, 0, 0);
        for (int i = 0; i < pts.Count; i++) n += Vector3D.Cross(pts[i], pts[(i + 1) % pts.Count]);
        return n;
    }
    static Vector3D Centroid(List<Vector3D> pts) => pts.Aggregate(new Vector3D(0, 0, 0), (s, p) => s + p) * (1.0 / pts.Count);
    static Vector3D Perp(Vector3D v, Vector3D axis) => v - axis * Vector3D.Dot(v, axis);
    static Vector3D Rotate(Vector3D v, Vector3D k, double a) =>
        v * Math.Cos(a) + Vector3D.Cross(k, v) * Math.Sin(a) + k * (Vector3D.Dot(k, v) * (1 - Math.Cos(a)));
}

readonly record struct Vector3D(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public Vector3D Unit() => Length > 0 ? this * (1 / Length) : this;
    public static Vector3D operator +(Vector3D a, Vector3D b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3D operator -(Vector3D a, Vector3D b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3D operator -(Vector3D a) => new(-a.X, -a.Y, -a.Z);
    public static Vector3D operator *(Vector3D a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    public static double Dot(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3D Cross(Vector3D a, Vector3D b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
