// Stand-in for Rhino's API (RhinoCommon): Brep made of planar polygonal faces and its topology.
// A face is a plane (its surface) plus loops of points: the outer loop counter-clockwise about the plane normal,
// hole loops clockwise. Edges, vertices, loops and trims are derived from the faces: points within the brep's
// tolerance are one vertex, a loop run between two vertices is an edge, and runs of different faces that
// coincide are one shared edge (a vertex lying inside another face's straight run splits that run).
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    internal class Loop3
    {
        public List<Point3d> P = new List<Point3d>();
        public List<bool> Sm = new List<bool>();   // Sm[i]: segment P[i] -> P[(i+1)%n] is a chord of a smooth curve
        public List<bool> K = new List<bool>();    // K[i]: P[i] is a corner (an edge ends there)
        public int N => P.Count;
        public Loop3 Clone() => new Loop3 { P = P.ToList(), Sm = Sm.ToList(), K = K.ToList() };
        public void Reverse()
        {
            int n = N; var sm = Enumerable.Range(0, n).Select(i => Sm[((n - 2 - i) % n + n) % n]).ToList();
            P.Reverse(); K.Reverse(); Sm = sm;
        }
        public void Transform(Transform xf) { for (int i = 0; i < N; i++) P[i] = xf * P[i]; }
        /// <summary>Closed loop from a closed curve (its end point dropped).</summary>
        public static Loop3 FromCurve(Curve c)
        {
            var l = new Loop3 { P = c.P.Take(c.P.Count - 1).ToList(), Sm = c.Sm.ToList(), K = c.K.Take(c.P.Count - 1).ToList() };
            if (l.N > 0) l.K[0] = l.K[0] || !(c.Sm[0] && c.Sm[^1]);
            return l;
        }
        public static Loop3 Polygon(IEnumerable<Point3d> pts) { var l = new Loop3 { P = pts.ToList() }; l.Sm = l.P.Select(_ => false).ToList(); l.K = l.P.Select(_ => true).ToList(); return l; }
        public List<Point2d> To2d(Plane pl) => P.Select(p => { pl.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }).ToList();
        public double Area2d(Plane pl) => Region2D.SignedArea(To2d(pl));
    }

    internal class FaceData
    {
        public Plane Pl; public bool Rev; public List<Loop3> L = new List<Loop3>();
        public Vector3d N => Rev ? -Pl.Normal : Pl.Normal;
        public FaceData Clone() => new FaceData { Pl = Pl, Rev = Rev, L = L.Select(l => l.Clone()).ToList() };
        List<List<Point2d>> q; List<(double u0, double u1, double v0, double v1)> qb;
        /// <summary>Loops in plane coordinates (cached; Dirty() after changing points or plane).</summary>
        public List<List<Point2d>> Q
        {
            get
            {
                if (q != null) return q;
                q = L.Select(l => l.To2d(Pl)).ToList();
                qb = q.Select(o => o.Count == 0 ? (0.0, 0.0, 0.0, 0.0) : (o.Min(p => p.X), o.Max(p => p.X), o.Min(p => p.Y), o.Max(p => p.Y))).ToList();
                return q;
            }
        }
        public void Dirty() => q = null;
        /// <summary>Makes the outer loop (largest) counter-clockwise about Pl and holes clockwise.</summary>
        public FaceData Normalize()
        {
            L = L.Where(l => l.N >= 3).OrderByDescending(l => Math.Abs(l.Area2d(Pl))).ToList();
            for (int i = 0; i < L.Count; i++) if ((L[i].Area2d(Pl) > 0) != (i == 0)) L[i].Reverse();
            Dirty(); return this;
        }
        public void Transform(Transform xf)
        {
            foreach (var l in L) l.Transform(xf);
            var pl = Pl; pl.Transform(xf);
            if (xf.Det3 < 0) Rev = !Rev;   // a mirror keeps the loops counter-clockwise about the new plane but turns the face over
            Pl = pl; Dirty();
        }
        /// <summary>Area integrals in plane coordinates: A, Su, Sv, Suu, Suv, Svv.</summary>
        public double[] Moments()
        {
            var m = new double[6];
            foreach (var q in Q)
            {
                for (int i = 0; i < q.Count; i++)
                {
                    var a = q[i]; var b = q[(i + 1) % q.Count]; double c = a.X * b.Y - b.X * a.Y;
                    m[0] += c / 2; m[1] += c * (a.X + b.X) / 6; m[2] += c * (a.Y + b.Y) / 6;
                    m[3] += c * (a.X * a.X + a.X * b.X + b.X * b.X) / 12; m[5] += c * (a.Y * a.Y + a.Y * b.Y + b.Y * b.Y) / 12;
                    m[4] += c * (a.X * b.Y + 2 * a.X * a.Y + 2 * b.X * b.Y + b.X * a.Y) / 24;
                }
            }
            return m;
        }
        public double Area => Moments()[0];
        public Point3d Centroid { get { var m = Moments(); return m[0] == 0 ? Pl.Origin : Pl.PointAt(m[1] / m[0], m[2] / m[0]); } }
        public PointFaceRelation Relation(Point2d q, double tol)
        {
            bool inside = false; var loops = Q;
            for (int i = 0; i < loops.Count; i++)
            {
                var p = loops[i]; var b = qb[i];
                if (q.X < b.u0 - tol || q.X > b.u1 + tol || q.Y < b.v0 - tol || q.Y > b.v1 + tol) { if (i == 0) return PointFaceRelation.Exterior; continue; }
                if (Region2D.OnBoundary(p, q, tol)) return PointFaceRelation.Boundary;
                if (Region2D.Inside(p, q)) inside = !inside;
            }
            return inside ? PointFaceRelation.Interior : PointFaceRelation.Exterior;
        }
        public PointFaceRelation Relation(Point3d p, double tol) { Pl.ClosestParameter(p, out var u, out var v); return Relation(new Point2d(u, v), tol); }
    }

    public class Brep : GeometryBase
    {
        internal List<FaceData> F = new List<FaceData>();
        internal double Tol = 1e-6;
        Topo topo;
        internal Topo Tp => topo ??= new Topo(this);
        internal void Changed() => topo = null;

        public Brep() { }
        internal Brep(IEnumerable<FaceData> faces, double tol) { F = faces.ToList(); Tol = Math.Max(1e-9, tol); }

        public BrepFaceList Faces => new BrepFaceList(Tp.Faces);
        public BrepEdgeList Edges => new BrepEdgeList(Tp.Edges);
        public BrepVertexList Vertices => new BrepVertexList(Tp.Vertices);
        public BrepLoopList Loops => new BrepLoopList(Tp.Loops);
        public BrepTrimList Trims => new BrepTrimList(Tp.Trims);

        public override bool IsValid => F.Count > 0 && F.All(f => f.L.Count > 0 && f.Area > 0 && f.Pl.IsValid);
        public bool IsSolid => F.Count > 0 && Tp.Edges.Count > 0 && Tp.Edges.All(e => e.Valence == EdgeAdjacency.Interior);
        public BrepSolidOrientation SolidOrientation => !IsSolid ? BrepSolidOrientation.None : SignedVolume() >= 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;

        internal override IEnumerable<Point3d> Points() => F.SelectMany(f => f.L[0].P);
        internal override void ApplyTransform(Transform xf) { foreach (var f in F) f.Transform(xf); Changed(); }
        protected override GeometryBase DuplicateCore() => new Brep(F.Select(f => f.Clone()), Tol);
        public Brep DuplicateBrep() => (Brep)Duplicate();
        public void Flip() { foreach (var f in F) f.Rev = !f.Rev; Changed(); }
        /// <summary>
        /// Does nothing in this stub and reports success; Rhino's Compact removes unused components
        /// and data from the brep.
        /// </summary>
        public bool Compact() => true;
        public double GetArea() => F.Sum(f => f.Area);
        /// <summary>
        /// Both tolerances are ignored in this stub, because its faces are planar polygons and
        /// their areas are summed exactly; Rhino integrates the area to within those tolerances.
        /// </summary>
        public double GetArea(double relTol, double absTol) => GetArea();
        internal double SignedVolume() => F.Sum(f => f.Area * (f.N * (Vector3d)f.Centroid) / 3);
        public Curve[] DuplicateEdgeCurves() => Tp.Edges.Select(e => e.DuplicateCurve()).ToArray();
        public Curve[] DuplicateEdgeCurves(bool nakedOnly) => Tp.Edges.Where(e => !nakedOnly || e.Valence == EdgeAdjacency.Naked).Select(e => e.DuplicateCurve()).ToArray();

        public static Brep TryConvertBrep(GeometryBase geometry) => geometry switch
        {
            Brep b => b.DuplicateBrep(),
            Extrusion e => e.ToBrep(true),
            Surface s => s.ToBrep(),
            Mesh m => CreateFromMesh(m, true),
            _ => null
        };

        public Brep[] GetConnectedComponents()
        {
            var comps = Tp.Components(null);
            return comps.Select(c => new Brep(c.Select(i => F[i].Clone()), Tol)).ToArray();
        }

        public bool IsPointInside(Point3d point, double tolerance, bool strictlyIn)
        {
            if (!IsSolid || !point.IsValid) return false;
            tolerance = G.Tol(tolerance);
            foreach (var f in F)
                if (Math.Abs(f.Pl.DistanceTo(point)) <= tolerance && f.Relation(point, tolerance) != PointFaceRelation.Exterior) return !strictlyIn;
            // ray parity along a slightly skewed direction
            var dir = new Vector3d(0.5773, 0.5774, 0.5775); dir.Unitize();
            int hits = 0;
            foreach (var f in F)
            {
                double den = f.Pl.Normal * dir; if (Math.Abs(den) < 1e-12) continue;
                double t = -f.Pl.DistanceTo(point) / den; if (t <= 0) continue;
                if (f.Relation(point + dir * t, 0) != PointFaceRelation.Exterior) hits++;
            }
            return hits % 2 == 1;
        }

        public bool ClosestPoint(Point3d testPoint, out Point3d closestPoint, out ComponentIndex ci, out double s, out double t, double maximumDistance, out Vector3d normal)
        {
            closestPoint = Point3d.Unset; ci = ComponentIndex.Unset; s = t = 0; normal = Vector3d.Unset;
            if (!testPoint.IsValid || F.Count == 0) return false;
            double best = double.MaxValue;
            for (int i = 0; i < F.Count; i++)
            {
                var f = F[i]; var cp = BrepOps.ClosestOnFace(f, testPoint, out var u, out var v, out bool onBoundary);
                var d = cp.DistanceTo(testPoint);
                // This stub compares faces only, so the reported component is always a face, even
                // for a point on an edge or at a vertex; Rhino can report a brep edge or vertex
                // there.
                if (d < best) { best = d; closestPoint = cp; s = u; t = v; normal = f.N; ci = new ComponentIndex(ComponentIndexType.BrepFace, i); }
            }
            return maximumDistance <= 0 || best <= maximumDistance;
        }
        public Point3d ClosestPoint(Point3d testPoint) => ClosestPoint(testPoint, out var p, out _, out _, out _, 0, out _) ? p : Point3d.Unset;

        public static Brep CreateFromSurface(Surface surface) => surface?.ToBrep();
        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps(new[] { inputLoop }, tolerance);
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance) => BrepOps.PlanarBreps(inputLoops, tolerance);
        public static Brep CreateEdgeSurface(IEnumerable<Curve> curves) => BrepOps.EdgeSurface(curves);
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed) => BrepOps.Loft(curves, start, end, loftType, closed);
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance) => BrepOps.Join(brepsToJoin, tolerance);
        public static Brep[] CreateSolid(IEnumerable<Brep> breps, double tolerance) => BrepOps.Solid(breps, tolerance);
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance) => BrepOps.Difference(firstBrep, secondBrep, tolerance);
        /// <summary>
        /// manifoldOnly is ignored in this stub and the call matches the three-argument overload;
        /// in Rhino, the flag affects how non-manifold breps are handled.
        /// </summary>
        public static Brep[] CreateBooleanDifference(Brep firstBrep, Brep secondBrep, double tolerance, bool manifoldOnly) => BrepOps.Difference(firstBrep, secondBrep, tolerance);
        public static Brep[] CreateOffsetBrep(Brep brep, double distance, bool solid, bool extend, bool shrink, double tolerance, out Brep[] outBlends, out Brep[] outWalls) =>
            BrepOps.Offset(brep, distance, solid, tolerance, out outBlends, out outWalls);
        /// <summary>
        /// trimmedTriangles is ignored in this stub; in Rhino, true makes each mesh triangle a
        /// trimmed plane.
        /// </summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles) => BrepOps.FromMesh(mesh);
        public bool MergeCoplanarFaces(double tolerance) => MergeCoplanarFaces(tolerance, Math.PI / 180);
        public bool MergeCoplanarFaces(double tolerance, double angleTolerance) => BrepOps.MergeCoplanar(this, tolerance, angleTolerance);
        public Brep CapPlanarHoles(double tolerance) => BrepOps.Cap(this, tolerance);
        public Brep[] Split(Brep cutter, double intersectionTolerance) => Split(new[] { cutter }, intersectionTolerance);
        public Brep[] Split(IEnumerable<Brep> cutters, double intersectionTolerance) => BrepOps.SplitByBreps(this, cutters, intersectionTolerance);
        public Brep[] Split(IEnumerable<Curve> cutters, double intersectionTolerance) => BrepOps.SplitByCurves(this, cutters, intersectionTolerance);
    }

    /// <summary>Derived topology of a Brep.</summary>
    internal class Topo
    {
        public List<BrepVertex> Vertices = new List<BrepVertex>();
        public List<BrepEdge> Edges = new List<BrepEdge>();
        public List<BrepFace> Faces = new List<BrepFace>();
        public List<BrepLoop> Loops = new List<BrepLoop>();
        public List<BrepTrim> Trims = new List<BrepTrim>();

        public Topo(Brep b)
        {
            double tol = b.Tol, cell = Math.Max(tol * 4, 1e-9);
            var vpos = new List<Point3d>(); var grid = new Dictionary<(long, long, long), List<int>>();
            (long, long, long) Key(Point3d p) => ((long)Math.Floor(p.X / cell), (long)Math.Floor(p.Y / cell), (long)Math.Floor(p.Z / cell));
            int Find(Point3d p)
            {
                var (x, y, z) = Key(p);
                for (long i = x - 1; i <= x + 1; i++) for (long j = y - 1; j <= y + 1; j++) for (long k = z - 1; k <= z + 1; k++)
                            if (grid.TryGetValue((i, j, k), out var l)) foreach (var v in l) if (vpos[v].DistanceTo(p) <= tol) return v;
                return -1;
            }
            int Vid(Point3d p)
            {
                int v = Find(p); if (v >= 0) return v;
                vpos.Add(p); var key = Key(p);
                if (!grid.TryGetValue(key, out var l)) grid[key] = l = new List<int>();
                l.Add(vpos.Count - 1); return vpos.Count - 1;
            }
            foreach (var f in b.F) foreach (var l in f.L)
                {
                    if (!l.K.Any(k => k)) l.K[0] = true;
                    for (int i = 0; i < l.N; i++) if (l.K[i]) l.P[i] = vpos[Vid(l.P[i])];
                }
            // a loop point at another face's vertex becomes a corner; a vertex lying inside a straight segment splits it
            var byX = Enumerable.Range(0, vpos.Count).OrderBy(i => vpos[i].X).ToList(); var xs = byX.Select(i => vpos[i].X).ToList();
            foreach (var f in b.F) foreach (var l in f.L)
                {
                    for (int i = 0; i < l.N; i++) if (!l.K[i]) { int v = Find(l.P[i]); if (v >= 0) { l.K[i] = true; l.P[i] = vpos[v]; } }
                    for (int i = 0; i < l.N; i++)
                    {
                        if (l.Sm[i]) continue;
                        var a = l.P[i]; var c = l.P[(i + 1) % l.N]; var seg = new Line(a, c);
                        int lo = xs.BinarySearch(Math.Min(a.X, c.X) - tol); if (lo < 0) lo = ~lo;
                        var hits = new List<Point3d>();
                        for (int k = lo; k < xs.Count && xs[k] <= Math.Max(a.X, c.X) + tol; k++)
                        {
                            var v = vpos[byX[k]];
                            if (v.DistanceTo(a) > tol && v.DistanceTo(c) > tol && seg.DistanceTo(v, true) <= tol) hits.Add(v);
                        }
                        if (hits.Count == 0) continue;
                        hits = hits.OrderBy(v => seg.ClosestParameter(v)).ToList();
                        l.P.InsertRange(i + 1, hits); l.Sm.InsertRange(i + 1, hits.Select(_ => false)); l.K.InsertRange(i + 1, hits.Select(_ => true));
                        i += hits.Count;
                    }
                }
            foreach (var f in b.F) f.Dirty();
            Vertices = vpos.Select((p, i) => new BrepVertex(b, i, p)).ToList();
            var byEnds = new Dictionary<(int, int), List<BrepEdge>>();
            for (int fi = 0; fi < b.F.Count; fi++)
            {
                var f = b.F[fi]; var face = new BrepFace(b, fi, f); Faces.Add(face);
                foreach (var l in f.L)
                {
                    var loop = new BrepLoop(b, Loops.Count, face, face.LoopList.Count == 0 ? BrepLoopType.Outer : BrepLoopType.Inner);
                    Loops.Add(loop); face.LoopList.Add(loop);
                    var corners = Enumerable.Range(0, l.N).Where(i => l.K[i]).ToList();
                    for (int r = 0; r < corners.Count; r++)
                    {
                        int i0 = corners[r], i1 = corners[(r + 1) % corners.Count]; if (i1 <= i0) i1 += l.N;
                        var pts = new List<Point3d>(); var sm = new List<bool>();
                        for (int i = i0; i <= i1; i++) { pts.Add(l.P[i % l.N]); if (i < i1) sm.Add(l.Sm[i % l.N]); }
                        int va = Vid(pts[0]), vb = Vid(pts[^1]);
                        var key = (Math.Min(va, vb), Math.Max(va, vb));
                        if (!byEnds.TryGetValue(key, out var cands)) byEnds[key] = cands = new List<BrepEdge>();
                        var mid = Curve.Make(pts, sm).PointAtNormalizedLength(0.5);
                        BrepEdge edge = null; bool rev = false;
                        foreach (var e in cands)
                            if (e.PointAtNormalizedLength(0.5).DistanceTo(mid) <= tol + 1e-9)
                            {
                                edge = e; rev = e.StartIdx != va || (va == vb && (e.PointAt(e.ParamAtLength(e.GetLength() * 0.25)).DistanceTo(Curve.Make(pts, sm).PointAtNormalizedLength(0.25)) > tol + 1e-9));
                                break;
                            }
                        if (edge == null)
                        {
                            edge = new BrepEdge(b, Edges.Count, pts, sm, va, vb); Edges.Add(edge); cands.Add(edge);
                        }
                        var trim = new BrepTrim(b, Trims.Count, edge, loop, rev);
                        Trims.Add(trim); loop.TrimList.Add(trim); edge.TrimsOf.Add(trim);
                    }
                }
            }
        }

        /// <summary>Groups of face indices connected through edges; edges for which cut returns true do not connect.</summary>
        public List<List<int>> Components(Func<BrepEdge, bool> cut)
        {
            int n = Faces.Count; var comp = Enumerable.Repeat(-1, n).ToArray(); var res = new List<List<int>>();
            for (int s = 0; s < n; s++)
            {
                if (comp[s] >= 0) continue;
                var list = new List<int>(); var stack = new Stack<int>(); stack.Push(s); comp[s] = res.Count;
                while (stack.Count > 0)
                {
                    int f = stack.Pop(); list.Add(f);
                    foreach (var lp in Faces[f].LoopList) foreach (var tr in lp.TrimList)
                        {
                            if (cut != null && cut(tr.Edge)) continue;
                            foreach (var o in tr.Edge.TrimsOf) { int g = o.Loop.Face.FaceIndex; if (comp[g] < 0) { comp[g] = res.Count; stack.Push(g); } }
                        }
                }
                list.Sort(); res.Add(list);
            }
            return res;
        }
    }

    public class BrepVertex : Point
    {
        internal BrepVertex(Brep b, int i, Point3d p) : base(p) { Brep = b; VertexIndex = i; }
        public Brep Brep { get; }
        public int VertexIndex { get; }
    }

    public class BrepEdge : Curve
    {
        internal BrepEdge(Brep b, int index, List<Point3d> pts, List<bool> sm, int va, int vb)
        {
            Brep = b; EdgeIndex = index; StartIdx = va; EndIdx = vb;
            SetData(pts, sm, pts.Select((p, i) => i == 0 || i == pts.Count - 1).ToList());
        }
        internal int StartIdx, EndIdx;
        internal List<BrepTrim> TrimsOf = new List<BrepTrim>();
        public Brep Brep { get; }
        public int EdgeIndex { get; }
        public BrepVertex StartVertex => Brep.Tp.Vertices[StartIdx];
        public BrepVertex EndVertex => Brep.Tp.Vertices[EndIdx];
        public Curve EdgeCurve => Make(P, Sm, K);
        public EdgeAdjacency Valence => TrimsOf.Count == 1 ? EdgeAdjacency.Naked : TrimsOf.Count == 2 ? EdgeAdjacency.Interior : TrimsOf.Count > 2 ? EdgeAdjacency.NonManifold : EdgeAdjacency.None;
        public int[] AdjacentFaces() => TrimsOf.Select(t => t.Face.FaceIndex).ToArray();
        protected override GeometryBase DuplicateCore() => Make(P, Sm, K);
    }

    public class BrepLoop
    {
        internal BrepLoop(Brep b, int i, BrepFace f, BrepLoopType t) { Brep = b; LoopIndex = i; Face = f; LoopType = t; }
        internal List<BrepTrim> TrimList = new List<BrepTrim>();
        public Brep Brep { get; }
        internal int LoopIndex { get; }
        public BrepFace Face { get; }
        public BrepLoopType LoopType { get; }
        public BrepTrimList Trims => new BrepTrimList(TrimList);
    }

    public class BrepTrim
    {
        internal BrepTrim(Brep b, int i, BrepEdge e, BrepLoop l, bool rev) { Brep = b; TrimIndex = i; Edge = e; Loop = l; reversed = rev; }
        readonly bool reversed;
        public Brep Brep { get; }
        internal int TrimIndex { get; }
        public BrepEdge Edge { get; }
        internal BrepLoop Loop { get; }
        public BrepFace Face => Loop.Face;
        internal bool IsReversed() => reversed;
    }

    public class BrepFace : Surface
    {
        internal BrepFace(Brep b, int i, FaceData d) { Brep = b; FaceIndex = i; Data = d; SetFrom(d); }
        internal FaceData Data;
        internal List<BrepLoop> LoopList = new List<BrepLoop>();
        void SetFrom(FaceData d)
        {
            Pl = d.Pl; var q = d.Q[0];
            U = new Interval(q.Min(p => p.X), q.Max(p => p.X)); V = new Interval(q.Min(p => p.Y), q.Max(p => p.Y));
        }
        public Brep Brep { get; }
        public int FaceIndex { get; }
        public bool OrientationIsReversed { get => Data.Rev; set { Data.Rev = value; } }
        public BrepLoopList Loops => new BrepLoopList(LoopList);
        public int[] AdjacentEdges() => LoopList.SelectMany(l => l.TrimList).Select(t => t.Edge.EdgeIndex).Distinct().ToArray();
        public int[] AdjacentFaces() => LoopList.SelectMany(l => l.TrimList).SelectMany(t => t.Edge.TrimsOf).Select(t => t.Face.FaceIndex).Where(i => i != FaceIndex).Distinct().ToArray();
        /// <summary>
        /// duplicateMeshes is ignored in this stub because its breps hold no meshes; in Rhino, true
        /// also copies the face's cached meshes.
        /// </summary>
        public Brep DuplicateFace(bool duplicateMeshes) => new Brep(new[] { Data.Clone() }, Brep.Tol);
        public Surface UnderlyingSurface() => new PlaneSurface(Pl, U, V);
        public PointFaceRelation IsPointOnFace(double u, double v) => Data.Relation(new Point2d(u, v), Math.Max(Brep.Tol, 1e-9));
        public PointFaceRelation IsPointOnFace(double u, double v, double tolerance) => Data.Relation(new Point2d(u, v), G.Tol(tolerance));
        /// <summary>
        /// Does nothing in this stub and reports success, because the face's U and V intervals
        /// already come from the extents of its outer loop; Rhino's version shrinks the underlying
        /// surface to the trimming edges.
        /// </summary>
        public bool ShrinkSurfaceToEdge() => true;
        public override Brep ToBrep() => DuplicateFace(false);
        public Brep Split(IEnumerable<Curve> curves, double tolerance) => BrepOps.SplitFace(Brep, FaceIndex, curves, tolerance);
        internal override IEnumerable<Point3d> Points() => Data.L[0].P;
        protected override GeometryBase DuplicateCore() => DuplicateFace(false);
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepItems<T> : IEnumerable<T>
    {
        readonly IList<T> items;
        internal BrepItems(IList<T> list) { items = list; }
        public int Count => items.Count;
        public T this[int index] => items[index];
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
    public class BrepFaceList : BrepItems<BrepFace> { internal BrepFaceList(IList<BrepFace> l) : base(l) { } }
    public class BrepEdgeList : BrepItems<BrepEdge> { internal BrepEdgeList(IList<BrepEdge> l) : base(l) { } }
    public class BrepVertexList : BrepItems<BrepVertex> { internal BrepVertexList(IList<BrepVertex> l) : base(l) { } }
    public class BrepLoopList : BrepItems<BrepLoop> { internal BrepLoopList(IList<BrepLoop> l) : base(l) { } }
    public class BrepTrimList : BrepItems<BrepTrim> { internal BrepTrimList(IList<BrepTrim> l) : base(l) { } }
}
