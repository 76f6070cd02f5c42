// Stand-in for Rhino's API (RhinoCommon): hidden-line drawing by parallel projection.
// Hidden-line coordinates: x to the right, y up (the camera's up), z toward the camera; the origin is the point of the
// camera axis nearest the world origin, so WorldToHiddenLine is a rigid change of basis. Each input curve and brep edge
// is cut where its projection crosses the projected boundary of a face or where it passes through a face; each piece
// is Hidden when a face of the inputs covers its middle (boundary included) from the camera side, else Visible. With Flatten, z is set to 0.
namespace Rhino.Geometry
{
    public class HiddenLineDrawingParameters
    {
        internal readonly List<(GeometryBase g, object tag)> Items = new List<(GeometryBase, object)>();
        internal Rhino.DocObjects.ViewportInfo Viewport;
        public double AbsoluteTolerance { get; set; } = 1e-3;
        public bool Flatten { get; set; }
        public bool IncludeHiddenCurves { get; set; } = true;
        /// <summary>
        /// Compute never reads this flag or IncludeTangentSeams, so tangent edges and seams are
        /// always drawn; in Rhino, setting them to false leaves those out.
        /// </summary>
        public bool IncludeTangentEdges { get; set; } = true;
        public bool IncludeTangentSeams { get; set; } = true;
        public void SetViewport(Rhino.DocObjects.ViewportInfo viewport) { Viewport = viewport; }
        public bool AddGeometry(GeometryBase geometry, object tag)
        {
            if (geometry == null || !(geometry is Curve || geometry is Brep || geometry is Surface)) return false;
            Items.Add((geometry, tag)); return true;
        }
        public bool AddGeometry(GeometryBase geometry, Transform xform, object tag)
        {
            var g = geometry?.Duplicate(); if (g == null || !g.Transform(xform)) return false;
            return AddGeometry(g, tag);
        }
    }

    public class HiddenLineDrawingObject
    {
        public object Tag { get; internal set; }
        public GeometryBase Geometry { get; internal set; }
    }

    public class HiddenLineDrawingObjectCurve
    {
        public HiddenLineDrawingObject SourceObject { get; internal set; }
        internal readonly List<HiddenLineDrawingSegment> Segs = new List<HiddenLineDrawingSegment>();
        public HiddenLineDrawingSegment[] Segments => Segs.ToArray();
        internal Curve OriginalCurve { get; set; }
    }

    public class HiddenLineDrawingSegment
    {
        /// <summary>
        /// Compute here only ever assigns Visible or Hidden; Rhino also reports Duplicate,
        /// Projecting and Clipped segments.
        /// </summary>
        public enum Visibility { Unset = 0, Visible = 1, Hidden = 2, Duplicate = 3, Projecting = 4, Clipped = 5 }
        public Curve CurveGeometry { get; internal set; }
        public HiddenLineDrawingObjectCurve ParentCurve { get; internal set; }
        public Visibility SegmentVisibility { get; internal set; }
    }

    public class HiddenLineDrawing : IDisposable
    {
        readonly List<HiddenLineDrawingSegment> segs = new List<HiddenLineDrawingSegment>();
        readonly List<HiddenLineDrawingObject> objs = new List<HiddenLineDrawingObject>();
        public Transform WorldToHiddenLine { get; private set; }
        public IEnumerable<HiddenLineDrawingSegment> Segments => segs;
        public IEnumerable<HiddenLineDrawingObject> Objects => objs;
        /// <summary>
        /// Empty in this stub; Rhino's Dispose frees the native drawing data.
        /// </summary>
        public void Dispose() { }

        public static HiddenLineDrawing Compute(HiddenLineDrawingParameters parameters, bool multipleThreads)
        {
            // multipleThreads is never read, and every camera is treated as a parallel projection,
            // whereas Rhino draws a perspective viewport in perspective.
            var vp = parameters?.Viewport;
            if (vp == null || parameters.Items.Count == 0) return null;
            var dir = vp.CameraDirection; var up = vp.CameraUp; var loc = vp.CameraLocation;
            if (!dir.Unitize() || !loc.IsValid) return null;
            up -= dir * (up * dir); if (!up.Unitize()) return null;
            var z = -dir; var x = Vector3d.CrossProduct(up, z);
            var origin = loc - dir * ((Vector3d)loc * dir);
            var w2h = Transform.ChangeBasisToPlane(new Plane(origin, x, up));
            var hld = new HiddenLineDrawing { WorldToHiddenLine = w2h };
            double tol = G.Tol(parameters.AbsoluteTolerance);

            var faces = new List<FaceData>();
            var curves = new List<(Curve c, HiddenLineDrawingObject o)>();
            foreach (var (g, tag) in parameters.Items)
            {
                var obj = new HiddenLineDrawingObject { Tag = tag, Geometry = g }; hld.objs.Add(obj);
                var b = g as Brep ?? (g as Surface)?.ToBrep();
                if (b != null)
                {
                    var hb = b.DuplicateBrep(); hb.Transform(w2h);
                    faces.AddRange(hb.F);
                    // Only the brep's edges become drawing curves; Rhino also adds silhouette
                    // curves where a curved face turns away from the camera, and none are made
                    // here.
                    curves.AddRange(hb.Edges.Select(e => (e.DuplicateCurve(), obj)));
                }
                else if (g is Curve c) { var hc = c.DuplicateCurve(); hc.Transform(w2h); curves.Add((hc, obj)); }
            }
            var front = faces.Where(f => Math.Abs(f.Pl.Normal.Z) > 1e-9).ToList();
            var loops2 = front.Select(f => f.L.Select(l => (box: new BoundingBox(l.P), segs: Enumerable.Range(0, l.N).Select(i => (l.P[i], l.P[(i + 1) % l.N])).ToArray())).ToList()).ToList();
            var bx = front.Select(f => new BoundingBox(f.L[0].P)).ToList();
            bool Near(int k, double x0, double x1, double y0, double y1) => bx[k].Min.X <= x1 + tol && bx[k].Max.X >= x0 - tol && bx[k].Min.Y <= y1 + tol && bx[k].Max.Y >= y0 - tol;
            // faces by grid cell of their xy box
            var all = new BoundingBox(bx.SelectMany(b => new[] { b.Min, b.Max })); double cs = Math.Max(tol, Math.Max(all.Diagonal.X, all.Diagonal.Y) / 64);
            (int, int) Cell(double x, double y) => ((int)Math.Floor((x - all.Min.X) / cs), (int)Math.Floor((y - all.Min.Y) / cs));
            var grid = new Dictionary<(int, int), List<int>>();
            for (int k = 0; k < front.Count; k++)
            {
                var (x0, y0) = Cell(bx[k].Min.X - tol, bx[k].Min.Y - tol); var (x1, y1) = Cell(bx[k].Max.X + tol, bx[k].Max.Y + tol);
                for (int i = x0; i <= x1; i++) for (int j = y0; j <= y1; j++) { if (!grid.TryGetValue((i, j), out var l)) grid[(i, j)] = l = new List<int>(); l.Add(k); }
            }
            var stamp = new int[front.Count]; int round = 0;
            List<int> Candidates(double x0, double x1, double y0, double y1)
            {
                var res = new List<int>(); round++; var (i0, j0) = Cell(x0, y0); var (i1, j1) = Cell(x1, y1);
                for (int i = i0; i <= i1; i++) for (int j = j0; j <= j1; j++)
                        if (grid.TryGetValue((i, j), out var l)) foreach (var k in l) if (stamp[k] != round && Near(k, x0, x1, y0, y1)) { stamp[k] = round; res.Add(k); }
                return res;
            }
            foreach (var (c, obj) in curves)
            {
                var parent = new HiddenLineDrawingObjectCurve { SourceObject = obj, OriginalCurve = c };
                var ts = new List<double>();
                for (int i = 0; i + 1 < c.P.Count; i++)
                {
                    Point3d a = c.P[i], b = c.P[i + 1];
                    foreach (var k in Candidates(Math.Min(a.X, b.X), Math.Max(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.Y, b.Y)))
                    {
                        foreach (var (box, segs) in loops2[k])
                            if (box.Min.X <= Math.Max(a.X, b.X) + tol && box.Max.X >= Math.Min(a.X, b.X) - tol && box.Min.Y <= Math.Max(a.Y, b.Y) + tol && box.Max.Y >= Math.Min(a.Y, b.Y) - tol)
                                foreach (var (p, q) in segs)
                                    if (Cross2(a, b, p, q, out var s)) ts.Add(c.T[i] + s * (c.T[i + 1] - c.T[i]));
                        double da = front[k].Pl.DistanceTo(a), db = front[k].Pl.DistanceTo(b);
                        if ((da > tol && db < -tol) || (da < -tol && db > tol)) ts.Add(c.T[i] + da / (da - db) * (c.T[i + 1] - c.T[i]));
                    }
                }
                HiddenLineDrawingSegment last = null;
                foreach (var piece in c.SplitAt(ts))
                {
                    var m = piece.PointAtNormalizedLength(0.5);
                    bool hidden = Candidates(m.X, m.X, m.Y, m.Y).Select(k => front[k]).Any(f =>
                    {
                        var n = f.Pl.Normal; double zf = m.Z - (n * (m - f.Pl.Origin)) / n.Z;
                        return zf > m.Z + tol && f.Relation(new Point3d(m.X, m.Y, zf), tol) != PointFaceRelation.Exterior;
                    });
                    var flat = piece.DuplicateCurve();
                    if (parameters.Flatten) for (int i = 0; i < flat.P.Count; i++) flat.P[i] = new Point3d(flat.P[i].X, flat.P[i].Y, 0);
                    var xy = flat.P.Zip(flat.P.Skip(1), (p, q) => Math.Sqrt((p.X - q.X) * (p.X - q.X) + (p.Y - q.Y) * (p.Y - q.Y))).Sum();
                    if (xy <= tol) continue;
                    var vis = hidden ? HiddenLineDrawingSegment.Visibility.Hidden : HiddenLineDrawingSegment.Visibility.Visible;
                    if (hidden && !parameters.IncludeHiddenCurves) { last = null; continue; }
                    if (last != null && last.SegmentVisibility == vis && last.CurveGeometry.PointAtEnd.DistanceTo(flat.PointAtStart) <= tol)
                    {
                        var pc = new PolyCurve(); pc.AppendSegment(last.CurveGeometry); pc.AppendSegment(flat);
                        last.CurveGeometry = pc.Remake(); continue;
                    }
                    last = new HiddenLineDrawingSegment { CurveGeometry = flat, ParentCurve = parent, SegmentVisibility = vis };
                    parent.Segs.Add(last); hld.segs.Add(last);
                }
            }
            return hld;
        }

        /// <summary>Crossing of segments ab and pq in the xy projection; s is the parameter on ab.</summary>
        static bool Cross2(Point3d a, Point3d b, Point3d p, Point3d q, out double s)
        {
            double rx = b.X - a.X, ry = b.Y - a.Y, sx = q.X - p.X, sy = q.Y - p.Y, den = rx * sy - ry * sx;
            s = 0; if (Math.Abs(den) < 1e-14) return false;
            double wx = p.X - a.X, wy = p.Y - a.Y; s = (wx * sy - wy * sx) / den; double u = (wx * ry - wy * rx) / den;
            return s > 1e-9 && s < 1 - 1e-9 && u >= -1e-9 && u <= 1 + 1e-9;
        }
    }
}
