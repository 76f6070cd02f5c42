// Stand-in for Rhino's API (RhinoCommon): triangle meshes (from planar brep faces by ear clipping).
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c) { }
        public MeshFace(int a, int b, int c, int d) { A = a; B = b; C = c; D = d; }
        public int A { get; set; }
        /// <summary>
        /// B, C, D and IsQuad are internal in this stub but public in RhinoCommon, so face corners
        /// other than A cannot be read through it.
        /// </summary>
        internal int B { get; set; }
        internal int C { get; set; }
        internal int D { get; set; }
        internal bool IsQuad => C != D;
    }

    /// <summary>
    /// Both presets are fresh objects with no settings, and CreateFromBrep ignores its parameters,
    /// whereas in RhinoCommon these settings control mesh density.
    /// </summary>
    public class MeshingParameters
    {
        public static MeshingParameters FastRenderMesh => new MeshingParameters();
        public static MeshingParameters Default => new MeshingParameters();
    }

    public class Mesh : GeometryBase
    {
        /// <summary>
        /// Vertices and faces sit in internal lists; RhinoCommon exposes them through public
        /// Vertices and Faces collections, which this stub does not have.
        /// </summary>
        internal List<Point3d> V = new List<Point3d>();
        internal List<MeshFace> Fc = new List<MeshFace>();
        internal List<Vector3d> VN = new List<Vector3d>();
        public Mesh() { }
        public MeshVertexNormalList Normals => new MeshVertexNormalList(this);
        public override bool IsValid => V.Count >= 3 && Fc.Count > 0;
        internal override IEnumerable<Point3d> Points() => V;
        internal override void ApplyTransform(Transform xf)
        {
            for (int i = 0; i < V.Count; i++) V[i] = xf * V[i];
            if (VN.Count > 0) Normals.ComputeNormals();
        }
        protected override GeometryBase DuplicateCore() => new Mesh { V = V.ToList(), Fc = Fc.ToList(), VN = VN.ToList() };
        public void Append(Mesh other)
        {
            if (other == null) return;
            int o = V.Count; V.AddRange(other.V);
            Fc.AddRange(other.Fc.Select(f => new MeshFace(f.A + o, f.B + o, f.C + o, f.D + o)));
            if (VN.Count > 0 || other.VN.Count > 0) Normals.ComputeNormals();
        }
        public bool Compact()
        {
            var used = Fc.SelectMany(f => new[] { f.A, f.B, f.C, f.D }).Distinct().OrderBy(i => i).ToList();
            var map = used.Select((v, i) => (v, i)).ToDictionary(x => x.v, x => x.i);
            V = used.Select(i => V[i]).ToList(); VN = VN.Count > 0 ? used.Select(i => VN[i]).ToList() : VN;
            Fc = Fc.Select(f => new MeshFace(map[f.A], map[f.B], map[f.C], map[f.D])).ToList();
            return true;
        }
        internal Vector3d FaceNormal(MeshFace f)
        {
            var n = Vector3d.CrossProduct(V[f.B] - V[f.A], V[f.C] - V[f.A]);
            if (f.IsQuad) n += Vector3d.CrossProduct(V[f.C] - V[f.A], V[f.D] - V[f.A]);
            n.Unitize(); return n;
        }
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            if (brep == null || brep.F.Count == 0) return null;
            var res = new List<Mesh>();
            foreach (var f in brep.F)
            {
                var m = new Mesh(); var loops = f.L.Select(l => l.To2d(f.Pl)).ToList();
                var all = loops.SelectMany(l => l).ToList();
                foreach (var q in all) m.V.Add(f.Pl.PointAt(q.X, q.Y));
                foreach (var t in Triangulate(loops))
                    m.Fc.Add(f.Rev ? new MeshFace(t.Item1, t.Item3, t.Item2) : new MeshFace(t.Item1, t.Item2, t.Item3));
                if (m.Fc.Count > 0) { m.Normals.ComputeNormals(); res.Add(m); }
            }
            return res.ToArray();
        }

        /// <summary>Ear clipping of an outer loop (counter-clockwise) with holes (clockwise) bridged in; indices into the concatenated loops.</summary>
        internal static List<(int, int, int)> Triangulate(List<List<Point2d>> loops)
        {
            var pts = loops.SelectMany(l => l).ToList(); var offs = new List<int>(); int o = 0;
            foreach (var l in loops) { offs.Add(o); o += l.Count; }
            var poly = Enumerable.Range(0, loops[0].Count).ToList();
            foreach (var hi in Enumerable.Range(1, loops.Count - 1).OrderByDescending(h => loops[h].Max(p => p.X)))
            {
                var hole = Enumerable.Range(offs[hi], loops[hi].Count).ToList();
                int hs = hole.OrderByDescending(i => pts[i].X).First(); int k = hole.IndexOf(hs);
                hole = hole.Skip(k).Concat(hole.Take(k)).ToList();
                var allSegs = new List<(Point2d, Point2d)>();
                for (int i = 0; i < poly.Count; i++) allSegs.Add((pts[poly[i]], pts[poly[(i + 1) % poly.Count]]));
                foreach (var h2 in Enumerable.Range(1, loops.Count - 1)) for (int i = 0; i < loops[h2].Count; i++) allSegs.Add((loops[h2][i], loops[h2][(i + 1) % loops[h2].Count]));
                int best = -1;
                foreach (var pi in Enumerable.Range(0, poly.Count).OrderBy(i => pts[poly[i]].DistanceTo(pts[hs])))
                    if (!allSegs.Any(s => Crosses(s.Item1, s.Item2, pts[hs], pts[poly[pi]]))) { best = pi; break; }
                if (best < 0) continue;
                var merged = poly.Take(best + 1).Concat(hole).Append(hs).Append(poly[best]).Concat(poly.Skip(best + 1)).ToList();
                poly = merged;
            }
            var tris = new List<(int, int, int)>(); var idx = poly.ToList();
            double Cr(Point2d a, Point2d b, Point2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
            // grid of the remaining vertices, so an ear is tested only against points near it
            var bb = new BoundingBox(pts.Select(p => new Point3d(p.X, p.Y, 0)));
            double cell = Math.Max(1e-9, Math.Sqrt(Math.Max(bb.Diagonal.X * bb.Diagonal.Y, 1e-18) / Math.Max(1, pts.Count)) * 2);
            (int, int) Cell(Point2d p) => ((int)Math.Floor((p.X - bb.Min.X) / cell), (int)Math.Floor((p.Y - bb.Min.Y) / cell));
            var grid = new Dictionary<(int, int), List<int>>(); var alive = new int[pts.Count];
            foreach (var j in idx) { alive[j]++; var c = Cell(pts[j]); if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>(); if (alive[j] == 1) l.Add(j); }
            bool Blocked(int a, int b, int c)
            {
                var (x0, y0) = Cell(new Point2d(Math.Min(pts[a].X, Math.Min(pts[b].X, pts[c].X)), Math.Min(pts[a].Y, Math.Min(pts[b].Y, pts[c].Y))));
                var (x1, y1) = Cell(new Point2d(Math.Max(pts[a].X, Math.Max(pts[b].X, pts[c].X)), Math.Max(pts[a].Y, Math.Max(pts[b].Y, pts[c].Y))));
                for (int gx = x0; gx <= x1; gx++) for (int gy = y0; gy <= y1; gy++)
                        if (grid.TryGetValue((gx, gy), out var l))
                            foreach (var j in l)
                                if (alive[j] > 0 && j != a && j != b && j != c && pts[j].DistanceTo(pts[a]) > 1e-12 && pts[j].DistanceTo(pts[b]) > 1e-12 && pts[j].DistanceTo(pts[c]) > 1e-12
                                    && Cr(pts[a], pts[b], pts[j]) >= 0 && Cr(pts[b], pts[c], pts[j]) >= 0 && Cr(pts[c], pts[a], pts[j]) >= 0) return true;
                return false;
            }
            int e = 0, miss = 0;
            while (idx.Count > 3)
            {
                if (miss > idx.Count) { for (int k = 1; k + 1 < idx.Count; k++) if (Math.Abs(Cr(pts[idx[0]], pts[idx[k]], pts[idx[k + 1]])) > 1e-14) tris.Add((idx[0], idx[k], idx[k + 1])); idx.Clear(); break; }
                e %= idx.Count;
                int a = idx[(e - 1 + idx.Count) % idx.Count], b = idx[e], c = idx[(e + 1) % idx.Count];
                if (Cr(pts[a], pts[b], pts[c]) <= 1e-14 || Blocked(a, b, c)) { e++; miss++; continue; }
                tris.Add((a, b, c)); idx.RemoveAt(e); alive[b]--; miss = 0;
                e = (e - 1 + idx.Count) % idx.Count;
            }
            if (idx.Count == 3 && Math.Abs(Cr(pts[idx[0]], pts[idx[1]], pts[idx[2]])) > 1e-14) tris.Add((idx[0], idx[1], idx[2]));
            return tris;
        }
        static bool Crosses(Point2d a, Point2d b, Point2d c, Point2d d)
        {
            double Cr(Point2d p, Point2d q, Point2d r) => (q.X - p.X) * (r.Y - p.Y) - (q.Y - p.Y) * (r.X - p.X);
            double d1 = Cr(c, d, a), d2 = Cr(c, d, b), d3 = Cr(a, b, c), d4 = Cr(a, b, d);
            return ((d1 > 1e-12 && d2 < -1e-12) || (d1 < -1e-12 && d2 > 1e-12)) && ((d3 > 1e-12 && d4 < -1e-12) || (d3 < -1e-12 && d4 > 1e-12));
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexNormalList
    {
        readonly Mesh m;
        internal MeshVertexNormalList(Mesh mesh) { m = mesh; }
        /// <summary>
        /// Only Count and ComputeNormals exist here; RhinoCommon's normal list also has an indexer
        /// to read each normal.
        /// </summary>
        public int Count => m.VN.Count;
        public bool ComputeNormals()
        {
            var n = m.V.Select(_ => Vector3d.Zero).ToList();
            foreach (var f in m.Fc) { var fn = m.FaceNormal(f); foreach (var i in f.IsQuad ? new[] { f.A, f.B, f.C, f.D } : new[] { f.A, f.B, f.C }) n[i] += fn; }
            for (int i = 0; i < n.Count; i++) { var v = n[i]; v.Unitize(); n[i] = v; }
            m.VN = n; return m.Fc.Count > 0;
        }
    }
}
