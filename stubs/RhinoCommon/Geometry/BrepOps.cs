// Stand-in for Rhino's API (RhinoCommon): constructions and operations on breps of planar faces.
// Results that would need curved (NURBS) surfaces are not made: the call returns null / an empty array.
namespace Rhino.Geometry
{
    internal static class BrepBuild
    {
        public static Brep Polygon(IList<Point3d> pts, Plane pl) => new Brep(new[] { new FaceData { Pl = pl, L = { Loop3.Polygon(pts) } }.Normalize() }, 1e-6);

        /// <summary>Profile swept along v: one planar face per profile segment, planar caps for a closed profile.</summary>
        public static Brep Extrude(Curve profile, Vector3d v, bool capBottom, bool capTop)
        {
            if (profile == null || !profile.IsValid || v.IsTiny(1e-12)) return null;
            var faces = new List<FaceData>();
            for (int i = 0; i + 1 < profile.P.Count; i++)
            {
                var a = profile.P[i]; var b = profile.P[i + 1];
                if (a.DistanceTo(b) < 1e-12) continue;
                faces.Add(new FaceData { Pl = new Plane(a, b - a, v), L = { Loop3.Polygon(new[] { a, b, b + v, a + v }) } }.Normalize());
            }
            if (profile.IsClosed && profile.TryGetPlane(out var pl, 1e-6))
            {
                var loop = Loop3.FromCurve(profile);
                if (capBottom) faces.Add(new FaceData { Pl = pl, L = { loop.Clone() } }.Normalize());
                if (capTop) { var t = loop.Clone(); t.Transform(Transform.Translation(v)); var tp = pl; tp.Origin += v; faces.Add(new FaceData { Pl = tp, L = { t } }.Normalize()); }
            }
            var tol = Math.Max(1e-9, 1e-9 * (profile.GetLength() + v.Length));
            return BrepOps.Oriented(faces, tol);
        }
    }

    internal static class BrepOps
    {
        static double ScaleTol(IEnumerable<Point3d> pts, double tol) { var bb = new BoundingBox(pts); return Math.Max(G.Tol(tol), bb.IsValid ? bb.Diagonal.Length * 1e-9 : 0); }

        /// <summary>Makes neighbouring faces consistently oriented; closed shells face outward.</summary>
        public static Brep Oriented(IEnumerable<FaceData> faces, double tol)
        {
            var b = new Brep(faces, tol); var tp = b.Tp;
            int Dir(BrepTrim t) => (t.IsReversed() ? -1 : 1) * (t.Face.Data.Rev ? -1 : 1);
            var seen = new bool[b.F.Count];
            foreach (var comp in tp.Components(null))
            {
                var queue = new Queue<int>(); queue.Enqueue(comp[0]); seen[comp[0]] = true;
                while (queue.Count > 0)
                {
                    var f = tp.Faces[queue.Dequeue()];
                    foreach (var lp in f.LoopList) foreach (var tr in lp.TrimList)
                        {
                            if (tr.Edge.TrimsOf.Count != 2) continue;
                            var o = tr.Edge.TrimsOf.First(x => x != tr); int g = o.Face.FaceIndex;
                            if (seen[g]) continue;
                            if (Dir(o) == Dir(tr)) o.Face.Data.Rev = !o.Face.Data.Rev;
                            seen[g] = true; queue.Enqueue(g);
                        }
                }
                bool closed = comp.All(fi => tp.Faces[fi].LoopList.All(l => l.TrimList.All(t => t.Edge.TrimsOf.Count == 2)));
                if (closed && comp.Sum(fi => b.F[fi].Area * (b.F[fi].N * (Vector3d)b.F[fi].Centroid)) < 0) foreach (var fi in comp) b.F[fi].Rev = !b.F[fi].Rev;
            }
            return b;
        }

        public static Brep[] PlanarBreps(IEnumerable<Curve> curves, double tolerance)
        {
            var cs = curves?.Where(c => c != null && c.IsValid && c.IsClosed).ToList();
            if (cs == null || cs.Count == 0) return null;
            double tol = G.Tol(tolerance);
            var groups = new List<(Plane pl, List<Curve> cs)>();
            foreach (var c in cs)
            {
                if (!c.TryGetPlane(out var pl, tol)) continue;
                var g = groups.FindIndex(x => x.pl.Normal.IsParallelTo(pl.Normal, 1e-3) && c.P.All(p => Math.Abs(x.pl.DistanceTo(p)) <= tol));
                if (g < 0) groups.Add((pl, new List<Curve> { c })); else groups[g].cs.Add(c);
            }
            var res = new List<Brep>();
            foreach (var (pl0, list) in groups)
            {
                var big = list.OrderByDescending(c => Math.Abs(Loop3.FromCurve(c).Area2d(pl0))).First();
                big.TryGetPlane(out var pl, tol);
                var loops = list.Select(c => Loop3.FromCurve(c)).ToList();
                var l2 = loops.Select(l => l.To2d(pl)).ToList();
                var segs = loops.SelectMany(l => Region2D.Segs(l, pl)).ToList();
                foreach (var r in Region2D.Build(segs, q => l2.Count(l => Region2D.Inside(l, q)) % 2 == 1, tol))
                    res.Add(new Brep(new[] { Region2D.Face(r, pl, false) }, tol));
            }
            return res.Count > 0 ? res.ToArray() : null;
        }

        public static Brep EdgeSurface(IEnumerable<Curve> curves)
        {
            var cs = curves?.Where(c => c != null && c.IsValid).ToList();
            if (cs == null || cs.Count < 2 || cs.Count > 4) return null;
            var tol = ScaleTol(cs.SelectMany(c => c.P), 1e-3);
            var joined = Curve.JoinCurves(cs, tol);
            if (joined.Length != 1 || !joined[0].IsClosed || !joined[0].TryGetPlane(out _, tol)) return null;
            return PlanarBreps(joined, tol)?.FirstOrDefault();
        }

        /// <summary>Ruled loft: both curves are cut at the union of their break points (by normalized length); every strip must be planar.</summary>
        public static Brep[] Loft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType type, bool closed)
        {
            var cs = curves?.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
            // This stub gives null whenever a valid start or end point is passed and ignores the
            // loft type, always building ruled planar strips; RhinoCommon's CreateFromLoft uses a
            // valid start or end point as a point the loft begins or ends at, and uses the loft
            // type to choose among smooth and other loft styles.
            if (cs == null || cs.Count < 2 || start.IsValid || end.IsValid) return null;
            if (closed) cs.Add(cs[0].DuplicateCurve());
            var tol = ScaleTol(cs.SelectMany(c => c.P), 1e-4);
            var faces = new List<FaceData>();
            for (int i = 0; i + 1 < cs.Count; i++)
            {
                Curve a = cs[i], b = cs[i + 1];
                if (!a.IsClosed && a.PointAtStart.DistanceTo(b.PointAtStart) + a.PointAtEnd.DistanceTo(b.PointAtEnd) > a.PointAtStart.DistanceTo(b.PointAtEnd) + a.PointAtEnd.DistanceTo(b.PointAtStart))
                { b.Reverse(); cs[i + 1] = b; }
                double la = a.GetLength(), lb = b.GetLength();
                var s = a.T.Select(t => a.LengthAt(t) / la).Concat(b.T.Select(t => b.LengthAt(t) / lb))
                    .Select(x => Math.Round(x, 9)).Distinct().OrderBy(x => x).ToList();
                for (int k = 0; k + 1 < s.Count; k++)
                {
                    var q = new List<Point3d> { a.PointAtNormalizedLength(s[k]), a.PointAtNormalizedLength(s[k + 1]), b.PointAtNormalizedLength(s[k + 1]), b.PointAtNormalizedLength(s[k]) };
                    for (int j = q.Count - 1; j >= 0 && q.Count > 1; j--) if (q[j].DistanceTo(q[(j + 1) % q.Count]) <= tol) q.RemoveAt(j);
                    if (q.Count < 3) continue;
                    if (Plane.FitPlaneToPoints(q, out var pl) != PlaneFitResult.Success || q.Any(p => Math.Abs(pl.DistanceTo(p)) > tol)) return null;
                    var f = new FaceData { Pl = pl, L = { Loop3.Polygon(q) } };
                    if (f.Loops2dArea() < 0) f.Pl = new Plane(pl.Origin, -pl.Normal);
                    faces.Add(f.Normalize());
                }
            }
            return faces.Count > 0 ? new[] { Oriented(faces, tol) } : null;
        }

        public static Brep[] Join(IEnumerable<Brep> breps, double tolerance)
        {
            var bs = breps?.Where(b => b != null && b.F.Count > 0).ToList();
            if (bs == null || bs.Count == 0) return Array.Empty<Brep>();
            var tol = Math.Max(G.Tol(tolerance), bs.Max(b => b.Tol));
            var joined = Oriented(bs.SelectMany(b => b.F.Select(f => f.Clone())), tol);
            return joined.GetConnectedComponents().Select(b => { b.Tol = tol; return b; }).ToArray();
        }

        public static Brep[] Solid(IEnumerable<Brep> breps, double tolerance) => Join(breps, tolerance).Where(b => b.IsSolid).ToArray();

        public static Brep FromMesh(Mesh mesh)
        {
            if (mesh == null || mesh.Fc.Count == 0) return null;
            var faces = new List<FaceData>();
            foreach (var f in mesh.Fc)
            {
                var quad = new[] { f.A, f.B, f.C, f.D }.Select(i => mesh.V[i]).ToList();
                bool planar = !f.IsQuad || Math.Abs(new Plane(quad[0], quad[1], quad[2]).DistanceTo(quad[3])) < 1e-9 * (1 + quad[0].DistanceTo(quad[2]));
                var polys = !f.IsQuad ? new[] { new[] { 0, 1, 2 } } : planar ? new[] { new[] { 0, 1, 2, 3 } } : new[] { new[] { 0, 1, 2 }, new[] { 0, 2, 3 } };
                foreach (var poly in polys)
                {
                    var pts = poly.Select(i => quad[i]).ToList();
                    var n = Vector3d.CrossProduct(pts[1] - pts[0], pts[2] - pts[0]);
                    if (!n.Unitize()) continue;
                    faces.Add(new FaceData { Pl = new Plane(pts[0], n), L = { Loop3.Polygon(pts) } }.Normalize());
                }
            }
            return faces.Count > 0 ? Oriented(faces, ScaleTol(mesh.V, 1e-6)) : null;
        }

        public static bool MergeCoplanar(Brep b, double tolerance, double angleTolerance)
        {
            var tol = Math.Max(G.Tol(tolerance), b.Tol); var ang = angleTolerance > 0 ? angleTolerance : Math.PI / 180;
            var tp = b.Tp; int n = b.F.Count; var grp = Enumerable.Range(0, n).ToArray();
            int Find(int x) { while (grp[x] != x) x = grp[x] = grp[grp[x]]; return x; }
            foreach (var e in tp.Edges)
            {
                if (e.TrimsOf.Count != 2) continue;
                var f = b.F[e.TrimsOf[0].Face.FaceIndex]; var g = b.F[e.TrimsOf[1].Face.FaceIndex];
                if (Vector3d.VectorAngle(f.N, g.N) <= ang && g.L[0].P.All(p => Math.Abs(f.Pl.DistanceTo(p)) <= tol))
                    grp[Find(e.TrimsOf[0].Face.FaceIndex)] = Find(e.TrimsOf[1].Face.FaceIndex);
            }
            var groups = Enumerable.Range(0, n).GroupBy(Find).Where(g => g.Count() > 1).ToList();
            if (groups.Count == 0) return false;
            var drop = new HashSet<int>(); var add = new List<FaceData>();
            foreach (var g in groups)
            {
                var fs = g.Select(i => b.F[i]).ToList(); var pl = fs[0].Pl;
                var segs = fs.SelectMany(f => f.L.SelectMany(l => Region2D.Segs(l, pl))).ToList();
                var regs = Region2D.Build(segs, q => fs.Any(f => f.Relation(pl.PointAt(q.X, q.Y), 0) == PointFaceRelation.Interior), tol);
                if (regs.Count == 0) continue;
                foreach (var i in g) drop.Add(i);
                add.AddRange(regs.Select(r => Region2D.Face(r, pl, fs[0].Rev)));
            }
            b.F = b.F.Where((_, i) => !drop.Contains(i)).Concat(add).ToList(); b.Changed();
            return drop.Count > 0;
        }

        public static Brep Cap(Brep b, double tolerance)
        {
            if (b == null) return null;
            var tol = Math.Max(G.Tol(tolerance), b.Tol);
            var naked = b.Tp.Edges.Where(e => e.Valence == EdgeAdjacency.Naked).Select(e => e.DuplicateCurve()).ToList();
            if (naked.Count == 0) return null;
            var loops = Curve.JoinCurves(naked, tol);
            var caps = new List<FaceData>();
            foreach (var l in loops)
            {
                if (!l.IsClosed || !l.TryGetPlane(out var pl, tol)) return null;
                var pb = PlanarBreps(new[] { l }, tol); if (pb == null) return null;
                caps.AddRange(pb.SelectMany(x => x.F));
            }
            var r = Oriented(b.F.Select(f => f.Clone()).Concat(caps), tol);
            return r;
        }

        // ---- cutting ----
        /// <summary>Parameter intervals along the line (l0, dir) lying inside face f; the line lies in f's plane and in plane q.</summary>
        static List<(double, double)> Intervals(FaceData f, Plane q, Point3d l0, Vector3d dir)
        {
            var s = new List<double>();
            foreach (var l in f.L)
                for (int i = 0; i < l.N; i++)
                {
                    var a = l.P[i]; var b = l.P[(i + 1) % l.N]; double da = q.DistanceTo(a), db = q.DistanceTo(b);
                    if ((da > 0) != (db > 0)) s.Add(((a + (b - a) * (da / (da - db))) - l0) * dir);
                }
            s.Sort(); var r = new List<(double, double)>();
            for (int i = 0; i + 1 < s.Count; i += 2) r.Add((s[i], s[i + 1]));
            return r;
        }
        /// <summary>Segments where face g crosses face f (both planar); a coplanar g cuts f along its boundary.</summary>
        internal static List<(Point3d, Point3d, bool)> FaceFaceCuts(FaceData f, FaceData g, double tol)
        {
            var res = new List<(Point3d, Point3d, bool)>();
            var n1 = f.Pl.Normal; var n2 = g.Pl.Normal; var u = Vector3d.CrossProduct(n1, n2);
            if (u.Length < 1e-9)
            {
                if (g.L[0].P.All(p => Math.Abs(f.Pl.DistanceTo(p)) <= tol))
                    foreach (var l in g.L) for (int i = 0; i < l.N; i++) res.Add((f.Pl.ClosestPoint(l.P[i]), f.Pl.ClosestPoint(l.P[(i + 1) % l.N]), l.Sm[i]));
                return res;
            }
            double d1 = n1 * (Vector3d)f.Pl.Origin, d2 = n2 * (Vector3d)g.Pl.Origin;
            var l0 = (Point3d)((Vector3d.CrossProduct(n2, u) * d1 + Vector3d.CrossProduct(u, n1) * d2) / u.SquareLength);
            u.Unitize();
            var a = Intervals(f, g.Pl, l0, u); var b = Intervals(g, f.Pl, l0, u);
            foreach (var x in a) foreach (var y in b)
                {
                    double s0 = Math.Max(x.Item1, y.Item1), s1 = Math.Min(x.Item2, y.Item2);
                    if (s1 - s0 > tol) res.Add((l0 + u * s0, l0 + u * s1, false));
                }
            return res;
        }
        /// <summary>Pieces of face f split by 3d segments lying in its plane; null when nothing is split.</summary>
        internal static List<FaceData> SplitFaceData(FaceData f, IEnumerable<(Point3d a, Point3d b, bool sm)> cuts, double tol)
        {
            var cs = cuts.ToList(); if (cs.Count == 0) return null;
            var segs = f.L.SelectMany(l => Region2D.Segs(l, f.Pl)).ToList();
            foreach (var c in cs)
            {
                f.Pl.ClosestParameter(c.a, out var u0, out var v0); f.Pl.ClosestParameter(c.b, out var u1, out var v1);
                segs.Add(new Region2D.Seg { A = new Point2d(u0, v0), B = new Point2d(u1, v1), Sm = c.sm, KA = !c.sm, KB = !c.sm });
            }
            var regs = Region2D.Build(segs, q => f.Relation(q, 0) == PointFaceRelation.Interior, tol, false);
            if (regs.Count < 2) return null;
            return regs.Select(r => Region2D.Face(r, f.Pl, f.Rev)).ToList();
        }
        static IEnumerable<(Point3d, Point3d, bool)> CurveCutsOnPlane(IEnumerable<Curve> curves, Plane pl, double tol)
        {
            foreach (var c in curves)
                for (int i = 0; i + 1 < c.P.Count; i++)
                    if (Math.Abs(pl.DistanceTo(c.P[i])) <= tol && Math.Abs(pl.DistanceTo(c.P[i + 1])) <= tol) yield return (pl.ClosestPoint(c.P[i]), pl.ClosestPoint(c.P[i + 1]), c.Sm[i]);
        }
        /// <summary>Splits every face by its cuts, then separates the pieces along edges for which isCut is true.</summary>
        static Brep[] SplitAndSeparate(Brep b, Func<FaceData, IEnumerable<(Point3d, Point3d, bool)>> cutsOf, Func<Point3d, bool> onCutter, double tol)
        {
            var faces = new List<FaceData>(); bool any = false;
            foreach (var f in b.F)
            {
                var pieces = SplitFaceData(f, cutsOf(f), tol);
                if (pieces == null) faces.Add(f.Clone()); else { faces.AddRange(pieces); any = true; }
            }
            var nb = new Brep(faces, Math.Max(b.Tol, tol));
            var comps = nb.Tp.Components(e => onCutter(e.PointAtNormalizedLength(0.5)));
            if (!any && comps.Count <= b.Tp.Components(null).Count) return Array.Empty<Brep>();
            return comps.Select(c => new Brep(c.Select(i => nb.F[i].Clone()), nb.Tol)).ToArray();
        }
        public static Brep[] SplitByBreps(Brep b, IEnumerable<Brep> cutters, double tolerance)
        {
            var cs = cutters?.Where(c => c != null).ToList();
            if (b == null || cs == null || cs.Count == 0) return Array.Empty<Brep>();
            var tol = G.Tol(tolerance); var cf = cs.SelectMany(c => c.F).ToList();
            return SplitAndSeparate(b, f => cf.SelectMany(g => FaceFaceCuts(f, g, tol)),
                p => cf.Any(g => Math.Abs(g.Pl.DistanceTo(p)) <= tol && g.Relation(p, tol) != PointFaceRelation.Exterior), tol);
        }
        public static Brep[] SplitByCurves(Brep b, IEnumerable<Curve> curves, double tolerance)
        {
            var cs = curves?.Where(c => c != null && c.IsValid).ToList();
            if (b == null || cs == null || cs.Count == 0) return Array.Empty<Brep>();
            var tol = G.Tol(tolerance);
            return SplitAndSeparate(b, f => CurveCutsOnPlane(cs, f.Pl, tol), p => cs.Any(c => c.ClosestPoint(p, out var t) && c.PointAt(t).DistanceTo(p) <= tol), tol);
        }
        public static Brep SplitFace(Brep b, int fi, IEnumerable<Curve> curves, double tolerance)
        {
            var cs = curves?.Where(c => c != null && c.IsValid).ToList();
            if (b == null || cs == null || cs.Count == 0) return null;
            var tol = G.Tol(tolerance);
            var pieces = SplitFaceData(b.F[fi], CurveCutsOnPlane(cs, b.F[fi].Pl, tol * 10), tol);
            if (pieces == null) return null;
            return new Brep(b.F.Where((_, i) => i != fi).Select(f => f.Clone()).Concat(pieces), Math.Max(b.Tol, tol));
        }

        public static Brep[] Difference(Brep a, Brep b, double tolerance)
        {
            if (a == null || b == null || !a.IsSolid || !b.IsSolid) return null;
            var tol = Math.Max(G.Tol(tolerance), Math.Max(a.Tol, b.Tol));
            var keep = new List<FaceData>();
            void Pieces(Brep x, Brep other, bool isA)
            {
                foreach (var f in x.F)
                {
                    var pieces = SplitFaceData(f, other.F.SelectMany(g => FaceFaceCuts(f, g, tol)), tol) ?? new List<FaceData> { f.Clone() };
                    foreach (var p in pieces)
                    {
                        var q = Region2D.InteriorPoint(p.L.Select(l => l.To2d(p.Pl)).ToList()); if (q == null) continue;
                        var pt = p.Pl.PointAt(q.Value.X, q.Value.Y);
                        var on = other.F.FirstOrDefault(g => Math.Abs(g.Pl.DistanceTo(pt)) <= tol && g.Relation(pt, tol) != PointFaceRelation.Exterior);
                        if (isA ? (on != null ? on.N * p.N < 0 : !other.IsPointInside(pt, tol, true)) : on == null && other.IsPointInside(pt, tol, true))
                        { if (!isA) p.Rev = !p.Rev; keep.Add(p); }
                    }
                }
            }
            Pieces(a, b, true); Pieces(b, a, false);
            if (keep.Count == 0) return Array.Empty<Brep>();
            var res = Oriented(keep, tol);
            return res.IsSolid ? new[] { res } : null;
        }

        /// <summary>Every face moves along its normal; a point shared by several faces goes to the meeting point of their offset planes.</summary>
        public static Brep[] Offset(Brep b, double distance, bool solid, double tolerance, out Brep[] blends, out Brep[] walls)
        {
            // The blend and wall outputs are set to empty arrays here and never filled, whereas
            // RhinoCommon's CreateOffsetBrep can return created blend and wall pieces through
            // them.
            blends = Array.Empty<Brep>(); walls = Array.Empty<Brep>();
            // Asking for a solid gives null in this stub, unlike RhinoCommon, where solid set to
            // true joins the original and the offset into a closed brep.
            if (b == null || !b.IsValid || solid || !G.Ok(distance)) return null;
            var tol = Math.Max(G.Tol(tolerance), b.Tol);
            var res = new List<FaceData>();
            foreach (var f in b.F)
            {
                var nf = f.Clone(); var n = f.N; var pl = f.Pl; pl.Origin += n * distance; nf.Pl = pl;
                foreach (var l in nf.L)
                    for (int i = 0; i < l.N; i++)
                    {
                        var p = l.P[i]; var ns = new List<(Vector3d n, double d)> { (n, n * (Vector3d)p + distance) };
                        foreach (var g in b.F)
                        {
                            if (g == f || Math.Abs(g.Pl.DistanceTo(p)) > tol || g.Relation(p, tol) != PointFaceRelation.Boundary) continue;
                            var gn = g.N; var cand = ns.Select(x => x.n).Append(gn).ToList();
                            bool indep = cand.Count == 2 ? Vector3d.CrossProduct(cand[0], cand[1]).Length > 1e-6 : cand.Count == 3 && Math.Abs(cand[0] * Vector3d.CrossProduct(cand[1], cand[2])) > 1e-6;
                            if (indep) ns.Add((gn, gn * (Vector3d)g.Pl.Origin + distance));
                        }
                        l.P[i] = MeetPlanes(p, ns);
                    }
                nf.Dirty(); res.Add(nf);
            }
            return new[] { new Brep(res, tol) };
        }
        static Point3d MeetPlanes(Point3d p, List<(Vector3d n, double d)> c)
        {
            int k = c.Count; var gm = new double[k, k]; var r = new double[k];
            for (int i = 0; i < k; i++) { r[i] = c[i].d - c[i].n * (Vector3d)p; for (int j = 0; j < k; j++) gm[i, j] = c[i].n * c[j].n; }
            for (int col = 0; col < k; col++)
                for (int row = col + 1; row < k; row++) { var f = gm[row, col] / gm[col, col]; for (int j = 0; j < k; j++) gm[row, j] -= f * gm[col, j]; r[row] -= f * r[col]; }
            var lam = new double[k];
            for (int i = k - 1; i >= 0; i--) { double s = r[i]; for (int j = i + 1; j < k; j++) s -= gm[i, j] * lam[j]; lam[i] = s / gm[i, i]; }
            var x = p; for (int i = 0; i < k; i++) x += c[i].n * lam[i];
            return x;
        }

        // ---- curves and faces ----
        internal static Point3d ClosestOnFace(FaceData f, Point3d p, out double u, out double v, out bool onBoundary)
        {
            f.Pl.ClosestParameter(p, out u, out v); onBoundary = false;
            if (f.Relation(new Point2d(u, v), 0) != PointFaceRelation.Exterior) return f.Pl.PointAt(u, v);
            var q = new Point2d(u, v); double best = double.MaxValue; var bq = q;
            foreach (var pts in f.Q)
            {
                for (int i = 0; i < pts.Count; i++)
                {
                    var a = pts[i]; var d = pts[(i + 1) % pts.Count] - a; double l2 = d * d;
                    var c = a + d * (l2 > 0 ? Math.Clamp(((q - a) * d) / l2, 0, 1) : 0);
                    if (c.DistanceTo(q) < best) { best = c.DistanceTo(q); bq = c; }
                }
            }
            u = bq.X; v = bq.Y; onBoundary = true;
            return f.Pl.PointAt(u, v);
        }
        /// <summary>Pieces of a curve lying in f's plane that are inside the face (boundary included).</summary>
        internal static List<Curve> ClipToFace(Curve c, FaceData f, double tol)
        {
            var ts = new List<double>();
            var q = c.P.Select(p => { f.Pl.ClosestParameter(p, out var u, out var v); return new Point2d(u, v); }).ToList();
            foreach (var b in f.Q)
            {
                for (int i = 0; i + 1 < q.Count; i++)
                    for (int j = 0; j < b.Count; j++)
                    {
                        var r = q[i + 1] - q[i]; var s = b[(j + 1) % b.Count] - b[j]; double den = r.X * s.Y - r.Y * s.X;
                        if (Math.Abs(den) < 1e-14) continue;
                        var w = b[j] - q[i]; double t = (w.X * s.Y - w.Y * s.X) / den, k = (w.X * r.Y - w.Y * r.X) / den;
                        if (t >= 0 && t <= 1 && k >= 0 && k <= 1) ts.Add(c.T[i] + t * (c.T[i + 1] - c.T[i]));
                    }
            }
            return c.SplitAt(ts).Where(p => p.GetLength() > tol && f.Relation(p.PointAtNormalizedLength(0.5), tol) != PointFaceRelation.Exterior).ToList();
        }
        public static Curve[] ProjectCurve(Curve curve, IEnumerable<Brep> breps, Vector3d dir, double tolerance)
        {
            if (curve == null || breps == null || !dir.Unitize()) return Array.Empty<Curve>();
            var tol = G.Tol(tolerance); var res = new List<Curve>();
            foreach (var f in breps.Where(b => b != null).SelectMany(b => b.F))
            {
                double den = f.Pl.Normal * dir; if (Math.Abs(den) < 1e-9) continue;
                var c = curve.DuplicateCurve();
                for (int i = 0; i < c.P.Count; i++) c.P[i] = c.P[i] - dir * (f.Pl.DistanceTo(c.P[i]) / den);
                res.AddRange(ClipToFace(c, f, tol));
            }
            return res.Count > 1 ? Curve.JoinCurves(res, tol) : res.ToArray();
        }
        public static Curve[] PullToFace(Curve curve, BrepFace face, double tolerance)
        {
            if (curve == null || face == null) return null;
            var c = Curve.ProjectToPlane(curve, face.Data.Pl);
            var r = ClipToFace(c, face.Data, G.Tol(tolerance));
            return r.Count > 0 ? r.ToArray() : null;
        }
    }

    internal static class FaceDataExt
    {
        public static double Loops2dArea(this FaceData f) => f.L[0].Area2d(f.Pl);
    }
}
