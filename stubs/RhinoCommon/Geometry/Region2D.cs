// Stand-in for Rhino's API (RhinoCommon): planar region engine behind planar breps, face splits, coplanar merges and curve booleans.
// Segments are noded at every crossing/touch, the faces of the resulting planar graph are found, and each face is
// kept or dropped by a predicate on an interior point. Kept faces are returned one by one (splits) or merged: the
// edges between kept and dropped faces are chained into outer loops (counter-clockwise) and holes (clockwise).
namespace Rhino.Geometry
{
    internal static class Region2D
    {
        internal struct Seg { public Point2d A, B; public bool Sm, KA, KB; }
        internal class RLoop { public List<Point2d> P = new List<Point2d>(); public List<bool> Sm = new List<bool>(); public List<bool> K = new List<bool>(); }
        internal class RRegion { public RLoop Outer; public List<RLoop> Holes = new List<RLoop>(); public Point2d Sample; }

        static double Cross(Vector2d a, Vector2d b) => a.X * b.Y - a.Y * b.X;
        public static double SignedArea(IList<Point2d> p) { double a = 0; for (int i = 0; i < p.Count; i++) { var q = p[(i + 1) % p.Count]; a += p[i].X * q.Y - q.X * p[i].Y; } return a / 2; }
        public static bool Inside(IList<Point2d> poly, Point2d q)
        {
            bool c = false;
            for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
                if ((poly[i].Y > q.Y) != (poly[j].Y > q.Y) && q.X < (poly[j].X - poly[i].X) * (q.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X) c = !c;
            return c;
        }
        public static double SegDist(Point2d a, Point2d b, Point2d q)
        {
            var d = b - a; double l2 = d * d; double t = l2 > 0 ? Math.Clamp(((q - a) * d) / l2, 0, 1) : 0;
            return q.DistanceTo(a + d * t);
        }
        public static bool OnBoundary(IList<Point2d> poly, Point2d q, double tol)
        {
            for (int i = 0; i < poly.Count; i++) if (SegDist(poly[i], poly[(i + 1) % poly.Count], q) <= tol) return true;
            return false;
        }

        /// <summary>Segments of a closed loop.</summary>
        public static IEnumerable<Seg> LoopSegs(IList<Point2d> p, IList<bool> sm, IList<bool> k)
        {
            for (int i = 0; i < p.Count; i++) yield return new Seg { A = p[i], B = p[(i + 1) % p.Count], Sm = sm[i], KA = k[i], KB = k[(i + 1) % p.Count] };
        }

        public static List<RRegion> Build(List<Seg> segs, Func<Point2d, bool> keep, double tol, bool merge = true)
        {
            // 1. node the segments
            var V = new List<Point2d>(); var VK = new List<bool>(); var grid = new Dictionary<(long, long), List<int>>(); double cell = tol * 4;
            int Vid(Point2d p, bool corner)
            {
                long gx = (long)Math.Floor(p.X / cell), gy = (long)Math.Floor(p.Y / cell);
                for (long i = gx - 1; i <= gx + 1; i++) for (long j = gy - 1; j <= gy + 1; j++)
                        if (grid.TryGetValue((i, j), out var l)) foreach (var v in l) if (V[v].DistanceTo(p) <= tol) { VK[v] |= corner; return v; }
                V.Add(p); VK.Add(corner);
                if (!grid.TryGetValue((gx, gy), out var lst)) grid[(gx, gy)] = lst = new List<int>();
                lst.Add(V.Count - 1); return V.Count - 1;
            }
            segs = segs.Where(s => s.A.DistanceTo(s.B) > tol * 0.01).ToList();
            var cuts = segs.Select(_ => new List<(double t, bool x)>()).ToList();
            var box = segs.Select(s => (Math.Min(s.A.X, s.B.X) - tol, Math.Max(s.A.X, s.B.X) + tol, Math.Min(s.A.Y, s.B.Y) - tol, Math.Max(s.A.Y, s.B.Y) + tol)).ToList();
            var order = Enumerable.Range(0, segs.Count).OrderBy(i => box[i].Item1).ToList();
            for (int oi = 0; oi < order.Count; oi++)
            {
                int i = order[oi];
                for (int oj = oi + 1; oj < order.Count; oj++)
                {
                    int j = order[oj];
                    if (box[j].Item1 > box[i].Item2) break;
                    if (box[j].Item3 > box[i].Item4 || box[j].Item4 < box[i].Item3) continue;
                    Intersect(segs[i], segs[j], tol, cuts[i], cuts[j]);
                }
            }
            var edges = new Dictionary<(int, int), bool>();
            for (int i = 0; i < segs.Count; i++)
            {
                var s = segs[i]; var d = s.B - s.A;
                var ts = cuts[i].Where(c => c.t > 0 && c.t < 1).OrderBy(c => c.t).ToList();
                int prev = Vid(s.A, s.KA);
                foreach (var c in ts.Append((1.0, false)))
                {
                    int v = c.Item1 >= 1 ? Vid(s.B, s.KB) : Vid(s.A + d * c.Item1, c.Item2);
                    if (v != prev) { var key = (Math.Min(prev, v), Math.Max(prev, v)); if (!edges.ContainsKey(key)) edges[key] = s.Sm; }
                    prev = v;
                }
            }
            // 2. prune dangling edges
            var adj = V.Select(_ => new HashSet<int>()).ToList();
            foreach (var e in edges.Keys) { adj[e.Item1].Add(e.Item2); adj[e.Item2].Add(e.Item1); }
            var stack = new Stack<int>(Enumerable.Range(0, V.Count).Where(v => adj[v].Count == 1));
            while (stack.Count > 0)
            {
                int v = stack.Pop(); if (adj[v].Count != 1) continue;
                int w = adj[v].First(); adj[v].Clear(); adj[w].Remove(v); edges.Remove((Math.Min(v, w), Math.Max(v, w)));
                if (adj[w].Count == 1) stack.Push(w);
            }
            // 3. faces of the planar graph
            var (cyc, cycles) = Faces(V, adj);
            var area = cycles.Select(c => SignedArea(c.Select(v => V[v]).ToList())).ToList();
            var comp = Enumerable.Range(0, V.Count).ToArray();
            int Find(int x) { while (comp[x] != x) x = comp[x] = comp[comp[x]]; return x; }
            foreach (var e in edges.Keys) comp[Find(e.Item1)] = Find(e.Item2);
            double atol = tol * tol * 1e-3;
            var parent = cycles.Select(_ => -1).ToArray();
            for (int c = 0; c < cycles.Count; c++)
            {
                if (area[c] >= -atol) continue;
                var q = V[cycles[c][0]]; double best = double.MaxValue;
                for (int p = 0; p < cycles.Count; p++)
                    if (area[p] > atol && area[p] < best && Find(cycles[p][0]) != Find(cycles[c][0]) && Inside(cycles[p].Select(v => V[v]).ToList(), q)) { best = area[p]; parent[c] = p; }
            }
            var kept = new bool[cycles.Count];
            for (int c = 0; c < cycles.Count; c++)
            {
                if (area[c] <= atol) continue;
                var polys = new List<List<Point2d>> { cycles[c].Select(v => V[v]).ToList() };
                for (int h = 0; h < cycles.Count; h++) if (parent[h] == c) polys.Add(cycles[h].Select(v => V[v]).ToList());
                var smp = InteriorPoint(polys);
                kept[c] = smp.HasValue && keep(smp.Value);
            }
            if (!merge)
            {
                var sep = new List<RRegion>();
                for (int c = 0; c < cycles.Count; c++)
                {
                    if (!kept[c]) continue;
                    var r = new RRegion { Outer = MakeLoop(cycles[c], V, VK, edges, adj, tol) };
                    for (int h = 0; h < cycles.Count; h++) if (parent[h] == c) r.Holes.Add(MakeLoop(cycles[h], V, VK, edges, adj, tol));
                    r.Sample = InteriorPoint(new[] { r.Outer.P }.Concat(r.Holes.Select(x => x.P)).ToList()) ?? r.Outer.P[0];
                    sep.Add(r);
                }
                return sep;
            }
            bool Side((int a, int b) h) { int c = cyc[h]; return area[c] > atol ? kept[c] : parent[c] >= 0 && kept[parent[c]]; }
            // 4. boundary between kept and dropped faces
            var badj = V.Select(_ => new HashSet<int>()).ToList();
            foreach (var e in edges.Keys)
            {
                bool l = Side(e), r = Side((e.Item2, e.Item1));
                if (l && !r) badj[e.Item1].Add(e.Item2); else if (r && !l) badj[e.Item2].Add(e.Item1);
            }
            var loops = new List<List<int>>(); var used = new HashSet<(int, int)>();
            foreach (var s0 in Enumerable.Range(0, V.Count)) foreach (var t0 in badj[s0])
                {
                    if (used.Contains((s0, t0))) continue;
                    var loop = new List<int>(); int a = s0, b = t0;
                    while (used.Add((a, b)))
                    {
                        loop.Add(a);
                        var ang = Math.Atan2(V[a].Y - V[b].Y, V[a].X - V[b].X);
                        int next = -1; double bestTurn = double.MaxValue;
                        foreach (var w in badj[b])
                        {
                            var t = ang - Math.Atan2(V[w].Y - V[b].Y, V[w].X - V[b].X);
                            while (t <= 1e-12) t += 2 * Math.PI;
                            if (t < bestTurn) { bestTurn = t; next = w; }
                        }
                        if (next < 0) break;
                        a = b; b = next;
                    }
                    if (loop.Count >= 3) loops.Add(loop);
                }
            var res = new List<RRegion>(); var holes = new List<RLoop>();
            foreach (var lp in loops)
            {
                var rl = MakeLoop(lp, V, VK, edges, adj, tol);
                if (rl.P.Count < 3) continue;
                var a = SignedArea(rl.P);
                if (a > atol) res.Add(new RRegion { Outer = rl }); else if (a < -atol) holes.Add(rl);
            }
            foreach (var h in holes)
            {
                var q = new Point2d((h.P[0].X + h.P[1].X) / 2, (h.P[0].Y + h.P[1].Y) / 2);
                var owner = res.Where(r => Inside(r.Outer.P, q)).OrderBy(r => SignedArea(r.Outer.P)).FirstOrDefault();
                owner?.Holes.Add(h);
            }
            foreach (var r in res) r.Sample = InteriorPoint(new[] { r.Outer.P }.Concat(r.Holes.Select(h => h.P)).ToList()) ?? r.Outer.P[0];
            return res;
        }

        static void Intersect(Seg s, Seg o, double tol, List<(double, bool)> cs, List<(double, bool)> co)
        {
            var r = s.B - s.A; var q = o.B - o.A; double lr = r.Length, lq = q.Length;
            void OnSeg(Point2d p, Seg g, Vector2d gd, double gl, List<(double, bool)> list)
            {
                double t = ((p - g.A) * gd) / (gl * gl);
                if (t > 0 && t < 1 && p.DistanceTo(g.A) > tol && p.DistanceTo(g.B) > tol && (g.A + gd * t).DistanceTo(p) <= tol) list.Add((t, true));
            }
            OnSeg(o.A, s, r, lr, cs); OnSeg(o.B, s, r, lr, cs); OnSeg(s.A, o, q, lq, co); OnSeg(s.B, o, q, lq, co);
            double den = Cross(r, q);
            if (Math.Abs(den) <= 1e-12 * lr * lq) return;
            var w = o.A - s.A; double t1 = Cross(w, q) / den, u1 = Cross(w, r) / den;
            if (t1 > tol / lr && t1 < 1 - tol / lr && u1 > tol / lq && u1 < 1 - tol / lq) { cs.Add((t1, true)); co.Add((u1, true)); }
        }

        /// <summary>Half-edge face cycles: for each directed edge the cycle it belongs to (face on its left).</summary>
        static (Dictionary<(int, int), int>, List<List<int>>) Faces(List<Point2d> V, List<HashSet<int>> adj)
        {
            var sorted = adj.Select((n, v) => n.OrderBy(w => Math.Atan2(V[w].Y - V[v].Y, V[w].X - V[v].X)).ToList()).ToList();
            var cyc = new Dictionary<(int, int), int>(); var cycles = new List<List<int>>();
            for (int u = 0; u < V.Count; u++) foreach (var v0 in sorted[u])
                {
                    if (cyc.ContainsKey((u, v0))) continue;
                    var c = new List<int>(); int a = u, b = v0;
                    while (!cyc.ContainsKey((a, b)))
                    {
                        cyc[(a, b)] = cycles.Count; c.Add(a);
                        var l = sorted[b]; int i = l.IndexOf(a);
                        int w = l[(i - 1 + l.Count) % l.Count];
                        a = b; b = w;
                    }
                    cycles.Add(c);
                }
            return (cyc, cycles);
        }

        static RLoop MakeLoop(List<int> lp, List<Point2d> V, List<bool> VK, Dictionary<(int, int), bool> edges, List<HashSet<int>> adj, double tol)
        {
            int n = lp.Count; var rl = new RLoop();
            bool SmOf(int a, int b) => edges.TryGetValue((Math.Min(a, b), Math.Max(a, b)), out var s) && s;
            for (int i = 0; i < n; i++)
            {
                int p = lp[(i - 1 + n) % n], v = lp[i], nx = lp[(i + 1) % n];
                bool s0 = SmOf(p, v), s1 = SmOf(v, nx);
                bool corner;
                if (!s0 && !s1)
                {
                    var a = V[v] - V[p]; var b = V[nx] - V[v];
                    bool straight = Math.Abs(Cross(a, b)) <= 1e-9 * a.Length * b.Length && a * b > 0;
                    if (straight && SegDist(V[p], V[nx], V[v]) <= tol * 0.01) continue;
                    corner = true;
                }
                else corner = s0 != s1 || VK[v] || adj[v].Count > 2;
                rl.P.Add(V[v]); rl.K.Add(corner); rl.Sm.Add(s1);
            }
            return rl;
        }

        /// <summary>A point inside the first polygon and outside the others (even-odd), away from all edges.</summary>
        public static Point2d? InteriorPoint(IList<List<Point2d>> polys)
        {
            var ys = polys.SelectMany(p => p.Select(q => q.Y)).Distinct().OrderBy(y => y).ToList();
            var outer = polys[0]; double y0 = outer.Min(q => q.Y), y1 = outer.Max(q => q.Y);
            var gaps = ys.Zip(ys.Skip(1), (a, b) => (a, b)).Where(g => g.a >= y0 && g.b <= y1).OrderByDescending(g => g.b - g.a).Take(6).ToList();
            Point2d? best = null; double bestW = 0;
            foreach (var g in gaps)
            {
                double y = (g.a + g.b) / 2; var xs = new List<double>();
                foreach (var p in polys)
                    for (int i = 0; i < p.Count; i++)
                    {
                        var a = p[i]; var b = p[(i + 1) % p.Count];
                        if ((a.Y > y) != (b.Y > y)) xs.Add(a.X + (y - a.Y) / (b.Y - a.Y) * (b.X - a.X));
                    }
                xs.Sort();
                for (int i = 0; i + 1 < xs.Count; i += 2)
                {
                    double w = Math.Min(xs[i + 1] - xs[i], (g.b - g.a) * 4);
                    if (w > bestW) { bestW = w; best = new Point2d((xs[i] + xs[i + 1]) / 2, y); }
                }
            }
            return best;
        }

        // ---- helpers between 3d loops and 2d regions ----
        internal static List<Seg> Segs(Loop3 l, Plane pl) => LoopSegs(l.To2d(pl), l.Sm, l.K).ToList();
        internal static Loop3 To3d(RLoop r, Plane pl) => new Loop3 { P = r.P.Select(q => pl.PointAt(q.X, q.Y)).ToList(), Sm = r.Sm.ToList(), K = r.K.ToList() };
        internal static FaceData Face(RRegion r, Plane pl, bool rev) => new FaceData { Pl = pl, Rev = rev, L = new[] { r.Outer }.Concat(r.Holes).Select(x => To3d(x, pl)).ToList() };
        internal static Curve LoopCurve(Loop3 l)
        {
            return Curve.Make(l.P.Append(l.P[0]).ToList(), l.Sm, l.K.Append(true).ToList());
        }

        /// <summary>Regions of a set of closed coplanar curves; keep decides from the number of curves around a point.</summary>
        static List<Curve> CurveRegions(IList<Curve> curves, Func<bool[], bool> keep, double tolerance)
        {
            if (curves.Any(c => c == null || !c.IsClosed)) return null;
            if (!curves[0].TryGetPlane(out var pl, G.Tol(tolerance))) return null;
            var tol = G.Tol(tolerance);
            if (curves.Any(c => c.P.Any(p => Math.Abs(pl.DistanceTo(p)) > tol))) return null;
            var loops = curves.Select(c => Loop3.FromCurve(c).To2d(pl)).ToList();
            var segs = curves.SelectMany((c, i) => { var l = Loop3.FromCurve(c); return LoopSegs(loops[i], l.Sm, l.K); }).ToList();
            var regs = Build(segs, q => keep(loops.Select(l => Inside(l, q)).ToArray()), tol);
            return regs.SelectMany(r => new[] { r.Outer }.Concat(r.Holes)).Select(l => LoopCurve(To3d(l, pl))).ToList();
        }
        public static Curve[] CurveDifference(Curve a, Curve b, double tol) => a == null || b == null ? Array.Empty<Curve>() : CurveRegions(new[] { a, b }, s => s[0] && !s[1], tol)?.ToArray() ?? Array.Empty<Curve>();
    }
}
