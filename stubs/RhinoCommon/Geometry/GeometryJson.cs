// Stand-in for Rhino's API (RhinoCommon): geometry <-> JSON for the stand-in's .3dm text files.
// Points are [x,y,z]; planes {"origin","xAxis","yAxis"}; every object has "type" and optional "userStrings":{}.
// Curves: {"points", "smooth"?: per segment (chord of a smooth curve), "kinks"?: per point, "params"?: per point}.
// Brep: {"tolerance"?, "faces":[{"plane"?, "reversed"?, "loops":[ [points...] | {"points","smooth"?,"corners"?} ]}]}
// (outer loop first; without "plane" the plane is fitted to the outer loop, its normal following the loop's turn).
using System.Text.Json.Nodes;

namespace Rhino.Geometry
{
    internal static class GeometryJson
    {
        static JsonArray Pt(Point3d p) => new JsonArray(p.X, p.Y, p.Z);
        static JsonArray Vec(Vector3d v) => new JsonArray(v.X, v.Y, v.Z);
        static JsonArray Arr<T>(IEnumerable<T> xs) => new JsonArray(xs.Select(x => (JsonNode)JsonValue.Create(x)).ToArray());
        static JsonObject Pl(Plane p) => new JsonObject { ["origin"] = Pt(p.Origin), ["xAxis"] = Vec(p.XAxis), ["yAxis"] = Vec(p.YAxis) };
        static Point3d P(JsonNode n) => new Point3d((double)n[0], (double)n[1], (double)n[2]);
        static Vector3d V(JsonNode n) => new Vector3d((double)n[0], (double)n[1], (double)n[2]);
        static Plane Pl(JsonNode n) => new Plane(P(n["origin"]), V(n["xAxis"]), V(n["yAxis"]));
        static List<Point3d> Pts(JsonNode n) => n.AsArray().Select(P).ToList();
        static List<T> L<T>(JsonNode n) => n?.AsArray().Select(x => x.GetValue<T>()).ToList();

        public static JsonObject Write(GeometryBase g)
        {
            JsonObject o;
            switch (g)
            {
                case BrepFace bf: return Write(bf.DuplicateFace(false));
                case Brep b:
                    o = new JsonObject { ["tolerance"] = b.Tol, ["faces"] = new JsonArray(b.F.Select(f => (JsonNode)new JsonObject
                    {
                        ["plane"] = Pl(f.Pl), ["reversed"] = f.Rev,
                        ["loops"] = new JsonArray(f.L.Select(l => (JsonNode)LoopJson(l)).ToArray())
                    }).ToArray()) };
                    break;
                case Curve c:
                    o = new JsonObject { ["points"] = new JsonArray(c.P.Select(p => (JsonNode)Pt(p)).ToArray()), ["params"] = Arr(c.T) };
                    if (c.Sm.Any(s => s)) { o["smooth"] = Arr(c.Sm); o["kinks"] = Arr(c.K); }
                    break;
                case TextDot d:
                    o = new JsonObject { ["point"] = Pt(d.Point), ["text"] = d.Text, ["secondaryText"] = d.SecondaryText, ["fontHeight"] = d.FontHeight, ["fontFace"] = d.FontFace };
                    break;
                case AnnotationBase a:
                    o = new JsonObject { ["plane"] = Pl(a.Plane), ["text"] = a.TextOverride, ["textHeight"] = a.TextHeight, ["dimStyleId"] = a.DimensionStyleId.ToString(), ["justification"] = a.Justification.ToString() };
                    if (a is LinearDimension ld) { o["ext1"] = new JsonArray(ld.ExtensionLine1End.X, ld.ExtensionLine1End.Y); o["ext2"] = new JsonArray(ld.ExtensionLine2End.X, ld.ExtensionLine2End.Y); o["dimLine"] = new JsonArray(ld.DimensionLinePoint.X, ld.DimensionLinePoint.Y); o["aligned"] = ld.Aligned; }
                    if (a is AngularDimension ad) { o["arcPlane"] = Pl(ad.Arc.Plane); o["radius"] = ad.Arc.Radius; o["angle"] = ad.Arc.Angle; o["offset"] = ad.Offset; }
                    break;
                case Point p: o = new JsonObject { ["location"] = Pt(p.Location) }; break;
                case Mesh m:
                    o = new JsonObject { ["vertices"] = new JsonArray(m.V.Select(p => (JsonNode)Pt(p)).ToArray()), ["faces"] = new JsonArray(m.Fc.Select(f => (JsonNode)new JsonArray(f.A, f.B, f.C, f.D)).ToArray()) };
                    break;
                case Extrusion e: o = new JsonObject { ["profile"] = Write(e.Profile), ["path"] = Vec(e.Path), ["capped"] = e.Capped }; break;
                case PlaneSurface s: o = new JsonObject { ["plane"] = Pl(s.Pl), ["u"] = new JsonArray(s.U.T0, s.U.T1), ["v"] = new JsonArray(s.V.T0, s.V.T1) }; break;
                // Other geometry kinds have no JSON form in this stub and give null, so
                // File3dm.Write leaves those objects out of the file. Rhino's .3dm writer stores
                // them.
                default: return null;
            }
            o["type"] = g is BrepEdge ? nameof(PolyCurve) : g.GetType().Name;
            if (g.UserStrings.Count > 0) o["userStrings"] = new JsonObject(g.UserStrings.Select(kv => new KeyValuePair<string, JsonNode>(kv.Key, kv.Value)));
            return o;
        }
        static JsonObject LoopJson(Loop3 l)
        {
            var o = new JsonObject { ["points"] = new JsonArray(l.P.Select(p => (JsonNode)Pt(p)).ToArray()) };
            if (l.Sm.Any(s => s)) o["smooth"] = Arr(l.Sm);
            if (l.K.Any(k => !k)) o["corners"] = Arr(l.K);
            return o;
        }

        public static GeometryBase Read(JsonObject o)
        {
            if (o == null) return null;
            GeometryBase g;
            string type = (string)o["type"];
            switch (type)
            {
                case "Brep":
                    var faces = new List<FaceData>();
                    foreach (var f in o["faces"].AsArray())
                    {
                        var loops = f["loops"].AsArray().Select(l => l is JsonArray a ? Loop3.Polygon(Pts(a)) : new Loop3
                        {
                            P = Pts(l["points"]),
                            Sm = L<bool>(l["smooth"]) ?? l["points"].AsArray().Select(_ => false).ToList(),
                            K = L<bool>(l["corners"]) ?? l["points"].AsArray().Select(_ => true).ToList()
                        }).ToList();
                        Plane pl;
                        if (f["plane"] != null) pl = Pl(f["plane"]);
                        else { var c = Curve.Make(loops[0].P.Append(loops[0].P[0]).ToList(), null); if (c == null || !c.TryGetPlane(out pl, 1e-3)) return null; }
                        faces.Add(new FaceData { Pl = pl, Rev = (bool?)f["reversed"] ?? false, L = loops }.Normalize());
                    }
                    g = new Brep(faces, (double?)o["tolerance"] ?? 1e-6);
                    break;
                case "LineCurve": case "PolylineCurve": case "NurbsCurve": case "PolyCurve": case "Curve":
                    var pts = Pts(o["points"]); if (pts.Count < 2) return null;
                    var cv = Curve.Make(pts, L<bool>(o["smooth"]), L<bool>(o["kinks"]));
                    Curve typed = type switch { "LineCurve" when pts.Count == 2 => new LineCurve(), "PolylineCurve" => new PolylineCurve(), "NurbsCurve" => new NurbsCurve(), "PolyCurve" => new PolyCurve(), _ => cv };
                    typed.SetData(cv.P, cv.Sm, cv.K, L<double>(o["params"]));
                    g = typed;
                    break;
                case "TextDot":
                    g = new TextDot((string)o["text"], P(o["point"])) { SecondaryText = (string)o["secondaryText"], FontHeight = (int?)o["fontHeight"] ?? 14, FontFace = (string)o["fontFace"] ?? "Arial" };
                    break;
                case "TextEntity": case "LinearDimension": case "AngularDimension":
                    AnnotationBase a = type == "TextEntity" ? new TextEntity()
                        : type == "LinearDimension" ? new LinearDimension(Pl(o["plane"]), P2(o["ext1"]), P2(o["ext2"]), P2(o["dimLine"])) { Aligned = (bool?)o["aligned"] ?? true }
                        : new AngularDimension(new Arc(Pl(o["arcPlane"]), (double)o["radius"], (double)o["angle"]), (double?)o["offset"] ?? 0);
                    a.Plane = Pl(o["plane"]); a.TextOverride = (string)o["text"]; a.TextHeight = (double?)o["textHeight"] ?? 1.0;
                    a.DimensionStyleId = Guid.TryParse((string)o["dimStyleId"], out var id) ? id : Guid.Empty;
                    a.Justification = Enum.TryParse<TextJustification>((string)o["justification"], out var j) ? j : TextJustification.BottomLeft;
                    g = a;
                    break;
                case "Point": g = new Point(P(o["location"])); break;
                case "Mesh":
                    var m = new Mesh { V = Pts(o["vertices"]) };
                    m.Fc = o["faces"].AsArray().Select(f => { var i = L<int>(f); return new MeshFace(i[0], i[1], i[2], i.Count > 3 ? i[3] : i[2]); }).ToList();
                    g = m;
                    break;
                case "Extrusion":
                    if (Read(o["profile"] as JsonObject) is not Curve prof) return null;
                    g = new Extrusion(prof, V(o["path"]), (bool?)o["capped"] ?? true);
                    break;
                case "PlaneSurface":
                    g = new PlaneSurface(Pl(o["plane"]), new Interval((double)o["u"][0], (double)o["u"][1]), new Interval((double)o["v"][0], (double)o["v"][1]));
                    break;
                default: return null;
            }
            if (o["userStrings"] is JsonObject us) foreach (var kv in us) g.SetUserString(kv.Key, (string)kv.Value);
            return g;
        }
        static Point2d P2(JsonNode n) => new Point2d((double)n[0], (double)n[1]);
    }
}
