// Stand-in for Rhino's API (RhinoCommon): curves.
// How curves are held: every curve is a polyline. P = points, T = increasing parameter at each point,
// Sm[i] = segment P[i]..P[i+1] is a chord of a smooth curve (arc, circle, NURBS, interpolated curve),
// K[i] = point i is a kink/segment joint (line and polyline vertices, polycurve joints, curve ends).
// Lines, polylines and polycurves of lines are exact. Arcs and circles are sampled with 64 chords per
// full turn, interpolated curves with 8 chords per span (Catmull-Rom through the given points).
// Parameters: LineCurve [0, length], PolylineCurve [0, point count - 1], other curves arc length.
namespace Rhino.Geometry
{
    public class Curve : GeometryBase
    {
        internal List<Point3d> P = new List<Point3d>();
        internal List<double> T = new List<double>();
        internal List<bool> Sm = new List<bool>();
        internal List<bool> K = new List<bool>();

        internal Curve() { }

        internal void SetData(IList<Point3d> pts, IList<bool> smooth, IList<bool> kinks, IList<double> t = null)
        {
            P = pts.ToList();
            Sm = smooth?.ToList() ?? Enumerable.Repeat(false, Math.Max(0, P.Count - 1)).ToList();
            K = kinks?.ToList() ?? P.Select((p, i) => i == 0 || i == P.Count - 1 || !(Sm[i - 1] && Sm[i])).ToList();
            if (K.Count > 0) { K[0] = true; K[^1] = true; }
            T = t?.ToList() ?? DefaultParams();
        }

        internal virtual List<double> DefaultParams()
        {
            var t = new List<double>(P.Count);
            double s = 0;
            for (int i = 0; i < P.Count; i++) { if (i > 0) s += P[i].DistanceTo(P[i - 1]); t.Add(s); }
            return t;
        }

        /// <summary>Typed curve from polyline data: LineCurve, PolylineCurve, NurbsCurve (all smooth) or PolyCurve.</summary>
        internal static Curve Make(IList<Point3d> pts, IList<bool> smooth, IList<bool> kinks = null)
        {
            if (pts == null || pts.Count < 2) return null;
            smooth ??= Enumerable.Repeat(false, pts.Count - 1).ToList();
            Curve c;
            if (pts.Count == 2 && !smooth[0]) c = new LineCurve();
            else if (!smooth.Any(s => s)) c = new PolylineCurve();
            else if (smooth.All(s => s) && (kinks == null || kinks.Skip(1).Take(pts.Count - 2).All(k => !k))) c = new NurbsCurve();
            else c = new PolyCurve();
            c.SetData(pts, smooth, kinks);
            return c;
        }

        internal Curve Remake() => Make(P, Sm, K);

        public override bool IsValid => P.Count >= 2 && P.All(p => p.IsValid) && GetLength() > 0;
        internal override IEnumerable<Point3d> Points() => P;
        internal override void ApplyTransform(Transform xf) { for (int i = 0; i < P.Count; i++) P[i] = xf * P[i]; }
        protected override GeometryBase DuplicateCore()
        {
            var c = (Curve)MemberwiseClone();
            c.P = P.ToList(); c.T = T.ToList(); c.Sm = Sm.ToList(); c.K = K.ToList();
            c.UserStrings = new Dictionary<string, string>(UserStrings);
            return c;
        }
        public Curve DuplicateCurve() => (Curve)Duplicate();
        public NurbsCurve ToNurbsCurve() { var n = new NurbsCurve(); n.SetData(P, Sm, K, T); return P.Count >= 2 ? n : null; }

        public Interval Domain
        {
            get => P.Count > 0 ? new Interval(T[0], T[^1]) : new Interval(0, 0);
            set
            {
                var d = Domain; if (d.Length == 0) return;
                T = T.Select(t => value.T0 + (t - d.T0) / d.Length * value.Length).ToList();
            }
        }
        public Point3d PointAtStart => P.Count > 0 ? P[0] : Point3d.Unset;
        public Point3d PointAtEnd => P.Count > 0 ? P[^1] : Point3d.Unset;
        public bool IsClosed => P.Count >= 3 && P[0].DistanceTo(P[^1]) <= 1e-9 * (1 + Math.Abs(P[0].X) + Math.Abs(P[0].Y) + Math.Abs(P[0].Z)) && GetLength() > 0;

        int Seg(double t)
        {
            int n = P.Count - 1;
            for (int i = 0; i < n - 1; i++) if (t < T[i + 1]) return i;
            return Math.Max(0, n - 1);
        }
        public Point3d PointAt(double t)
        {
            if (P.Count < 2) return P.Count == 1 ? P[0] : Point3d.Unset;
            int i = Seg(t); double dt = T[i + 1] - T[i];
            // On a smooth span the point is interpolated along the chord between two samples, so
            // it can lie off the true curve, whereas Rhino evaluates the curve itself.
            return dt == 0 ? P[i] : P[i] + (P[i + 1] - P[i]) * ((t - T[i]) / dt);
        }
        public Vector3d TangentAt(double t)
        {
            if (P.Count < 2) return Vector3d.Unset;
            int i = Seg(t);
            // Tangents are chord directions. Only exactly at an interior joint of two smooth
            // chords does this use the direction from the sample before to the sample after. Rhino
            // returns the curve's true derivative direction.
            if (i + 1 < P.Count - 1 && Sm[i] && Sm[i + 1] && Math.Abs(t - T[i + 1]) < 1e-12) { var v = P[i + 2] - P[i]; v.Unitize(); return v; }
            var d = P[i + 1] - P[i]; d.Unitize(); return d;
        }
        public Vector3d TangentAtStart => TangentAt(Domain.T0);
        public Vector3d TangentAtEnd => TangentAt(Domain.T1);

        /// <summary>
        /// This sums the chord lengths, which for sampled arcs, circles and interpolated curves
        /// falls short of the true length Rhino computes. A full circle of radius 1 gives
        /// 128·sin(π/64) ≈ 6.2807 rather than 2π ≈ 6.2832.
        /// </summary>
        public double GetLength() { double l = 0; for (int i = 1; i < P.Count; i++) l += P[i].DistanceTo(P[i - 1]); return l; }
        internal double LengthAt(double t)
        {
            if (P.Count < 2) return 0;
            int i = Seg(t); double l = 0;
            for (int k = 0; k < i; k++) l += P[k].DistanceTo(P[k + 1]);
            return l + P[i].DistanceTo(PointAt(Math.Clamp(t, T[i], T[i + 1])));
        }
        internal double ParamAtLength(double s)
        {
            if (P.Count < 2) return 0;
            double l = 0;
            for (int i = 0; i < P.Count - 1; i++)
            {
                double sl = P[i].DistanceTo(P[i + 1]);
                if (s <= l + sl || i == P.Count - 2) return sl == 0 ? T[i] : T[i] + (T[i + 1] - T[i]) * Math.Clamp((s - l) / sl, 0, 1);
                l += sl;
            }
            return T[^1];
        }
        public bool NormalizedLengthParameter(double s, out double t)
        {
            t = ParamAtLength(s * GetLength());
            return IsValid;
        }
        public Point3d PointAtNormalizedLength(double s) => IsValid ? PointAt(ParamAtLength(s * GetLength())) : Point3d.Unset;

        public bool ClosestPoint(Point3d p, out double t)
        {
            // Only distances to the chords are measured, so near an arc or interpolated curve the
            // parameter is that of a chord point, not of the exact nearest point on the curve that
            // Rhino finds.
            t = 0; if (P.Count < 2 || !p.IsValid) return false;
            double best = double.MaxValue;
            for (int i = 0; i < P.Count - 1; i++)
            {
                var ln = new Line(P[i], P[i + 1]); var s = Math.Clamp(ln.ClosestParameter(p), 0, 1);
                var d = ln.PointAt(s).DistanceToSquared(p);
                if (d < best) { best = d; t = T[i] + s * (T[i + 1] - T[i]); }
            }
            return true;
        }
        public bool ClosestPoint(Point3d p, out double t, double maximumDistance)
        {
            if (!ClosestPoint(p, out t)) return false;
            return maximumDistance <= 0 || PointAt(t).DistanceTo(p) <= maximumDistance;
        }

        public bool IsLinear() => IsLinear(1e-8);
        public bool IsLinear(double tolerance)
        {
            if (!IsValid || IsClosed) return false;
            var ln = new Line(P[0], P[^1]); if (ln.Length <= tolerance) return false;
            return P.All(p => ln.DistanceTo(p, true) <= Math.Max(tolerance, 1e-12));
        }
        public bool IsPlanar() => IsPlanar(1e-6);
        public bool IsPlanar(double tolerance) => TryGetPlane(out _, tolerance);
        public bool TryGetPlane(out Plane plane) => TryGetPlane(out plane, 1e-6);
        public bool TryGetPlane(out Plane plane, double tolerance)
        {
            plane = Plane.Unset;
            if (!IsValid) return false;
            tolerance = G.Tol(tolerance);
            if (IsLinear(tolerance))
            {
                var d = P[^1] - P[0]; var n = Vector3d.Zero; n.PerpendicularTo(d);
                plane = new Plane(P[0], d, Vector3d.CrossProduct(n, d)); return true;
            }
            var nn = Vector3d.Zero;
            for (int i = 0; i < P.Count; i++) nn += Vector3d.CrossProduct(P[i] - P[0], P[(i + 1) % P.Count] - P[0]);
            if (!nn.Unitize()) { if (Plane.FitPlaneToPoints(P, out var fit) != PlaneFitResult.Success) return false; nn = fit.Normal; }
            var pl = new Plane(P[0], nn);
            if (P.Any(p => Math.Abs(pl.DistanceTo(p)) > tolerance)) return false;
            plane = pl; return true;
        }
        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = null;
            if (P.Count < 2 || Sm.Any(s => s)) return false;
            polyline = new Polyline(P); return true;
        }
        public bool TryGetArc(out Arc arc) => TryGetArc(out arc, 1e-3);
        public bool TryGetArc(out Arc arc, double tolerance)
        {
            arc = default;
            if (!IsValid || P.Count < 5 || Sm.Any(s => !s) || K.Skip(1).Take(P.Count - 2).Any(k => k)) return false;
            var closed = IsClosed; int n = P.Count - 1;
            var a = closed ? new Arc(P[0], P[n / 3], P[2 * n / 3]) : new Arc(P[0], P[n / 2], P[^1]);
            if (!(a.Radius > 0) || !G.Ok(a.Radius)) return false;
            if (closed) a.Angle = 2 * Math.PI;
            var c = a.Center; var r = a.Radius; var nrm = a.Plane.Normal;
            if (P.Any(p => Math.Abs(p.DistanceTo(c) - r) > G.Tol(tolerance) || Math.Abs((p - c) * nrm) > G.Tol(tolerance))) return false;
            arc = a; return true;
        }

        public double[] DivideByCount(int segmentCount, bool includeEnds) => DivideByCount(segmentCount, includeEnds, out _);
        public double[] DivideByCount(int segmentCount, bool includeEnds, out Point3d[] points)
        {
            points = null;
            if (segmentCount < 1 || !IsValid) return null;
            var L = GetLength(); var ts = new List<double>();
            bool closed = IsClosed;
            int from = closed || includeEnds ? 0 : 1, to = closed ? segmentCount - 1 : includeEnds ? segmentCount : segmentCount - 1;
            for (int k = from; k <= to; k++) ts.Add(ParamAtLength(L * k / segmentCount));
            points = ts.Select(PointAt).ToArray();
            return ts.ToArray();
        }

        public bool Reverse()
        {
            if (P.Count < 2) return false;
            double a = T[0], b = T[^1];
            P.Reverse(); Sm.Reverse(); K.Reverse(); T = T.Select(t => a + b - t).Reverse().ToList();
            return true;
        }
        public bool SetStartPoint(Point3d p) { if (P.Count < 2 || !p.IsValid) return false; P[0] = p; return true; }
        public bool SetEndPoint(Point3d p) { if (P.Count < 2 || !p.IsValid) return false; P[^1] = p; return true; }

        /// <summary>Extends along the end tangent (a straight run; a sampled end gets a straight segment added).</summary>
        public Curve Extend(CurveEnd side, double length, CurveExtensionStyle style)
        {
            // The style argument is never read, so Line, Arc and Smooth all give this straight
            // run. Rhino continues along an arc for Arc and with a smooth extension for Smooth.
            if (!IsValid || IsClosed || !(length > 0)) return null;
            var c = (Curve)Duplicate();
            if (side == CurveEnd.End || side == CurveEnd.Both)
            {
                var p = c.P[^1] + c.TangentAtEnd * length;
                if (!c.Sm[^1]) c.P[^1] = p; else { c.P.Add(p); c.Sm.Add(false); c.K.Add(true); }
            }
            if (side == CurveEnd.Start || side == CurveEnd.Both)
            {
                var p = c.P[0] - c.TangentAtStart * length;
                if (!c.Sm[0]) c.P[0] = p; else { c.P.Insert(0, p); c.Sm.Insert(0, false); c.K.Insert(0, true); }
            }
            var r = Make(c.P, c.Sm, c.K); r.UserStrings = new Dictionary<string, string>(UserStrings); return r;
        }

        /// <summary>Offset with sharp corners: seen along the plane normal, every chord moves by distance to its right (tangent x normal); points keep their height over the plane.</summary>
        public Curve[] Offset(Plane plane, double distance, double tolerance, CurveOffsetCornerStyle cornerStyle)
        {
            // The tolerance and cornerStyle arguments are not read, so Round, Smooth and Chamfer
            // corners all come out sharp, and at most one curve is returned. Rhino builds the
            // requested corner style.
            if (!IsValid || !plane.IsValid || distance == 0) return null;
            var toPl = Geometry.Transform.ChangeBasisToPlane(plane);
            var q = P.Select(p => toPl * p).ToList();
            bool closed = IsClosed; int n = q.Count - 1;
            var lines = new List<(Point3d a, Vector3d d)>();
            for (int i = 0; i < n; i++)
            {
                var d = q[i + 1] - q[i]; d.Z = 0;
                if (!d.Unitize()) return null;
                lines.Add((q[i] + new Vector3d(d.Y, -d.X, 0) * distance, d));
            }
            var res = new List<Point3d>();
            for (int i = 0; i <= n; i++)
            {
                int a = i - 1, b = i;
                if (closed) { if (i == 0 || i == n) { a = n - 1; b = 0; } }
                if (a < 0) { res.Add(lines[0].a); continue; }
                if (b >= n) { res.Add(lines[n - 1].a + lines[n - 1].d * (q[n] - q[n - 1]).Length); continue; }
                res.Add(MeetXY(lines[a], lines[b]));
            }
            var from = Geometry.Transform.ChangeBasisFromPlane(plane);
            var c = Make(res.Select((p, i) => from * new Point3d(p.X, p.Y, q[i].Z)).ToList(), Sm, K);
            return c != null && c.IsValid ? new[] { c } : null;
        }
        static Point3d MeetXY((Point3d a, Vector3d d) l1, (Point3d a, Vector3d d) l2)
        {
            double cr = l1.d.X * l2.d.Y - l1.d.Y * l2.d.X;
            if (Math.Abs(cr) < 1e-10) return l2.a;
            var w = l2.a - l1.a; double s = (w.X * l2.d.Y - w.Y * l2.d.X) / cr;
            return l1.a + l1.d * s;
        }

        /// <summary>Pieces of this curve between the given parameters (sorted, inside the domain).</summary>
        internal List<Curve> SplitAt(IEnumerable<double> ts)
        {
            var cuts = ts.Where(t => t > T[0] && t < T[^1]).OrderBy(t => t).ToList();
            var res = new List<Curve>(); double a = T[0];
            foreach (var t in cuts.Append(T[^1])) { if (t - a > 1e-12 * (1 + Math.Abs(t))) { var s = Sub(a, t); if (s != null) res.Add(s); } a = t; }
            return res;
        }
        internal Curve Sub(double t0, double t1)
        {
            var pts = new List<Point3d> { PointAt(t0) }; var sm = new List<bool>(); var kk = new List<bool> { true };
            int i0 = Seg(t0), i1 = Seg(t1);
            for (int i = i0 + 1; i <= i1; i++) if (T[i] > t0 && T[i] < t1) { pts.Add(P[i]); sm.Add(Sm[i - 1]); kk.Add(K[i]); }
            pts.Add(PointAt(t1)); sm.Add(Sm[i1]); kk.Add(true);
            for (int i = pts.Count - 1; i > 0; i--) if (pts[i].DistanceTo(pts[i - 1]) < 1e-12) { pts.RemoveAt(i); sm.RemoveAt(i - 1); kk.RemoveAt(i); }
            return pts.Count >= 2 ? Make(pts, sm, kk) : null;
        }

        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance) => JoinCurves(inputCurves, joinTolerance, false);
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var pool = inputCurves?.Where(c => c != null && c.IsValid).Select(c => c.DuplicateCurve()).ToList();
            if (pool == null || pool.Count == 0) return Array.Empty<Curve>();
            double tol = G.Tol(joinTolerance);
            var res = new List<Curve>();
            while (pool.Count > 0)
            {
                var chain = new List<Curve> { pool[0] }; pool.RemoveAt(0);
                for (bool grew = true; grew && !Closed(chain, tol);)
                {
                    grew = false;
                    for (int i = 0; i < pool.Count && !grew; i++)
                    {
                        var c = pool[i]; var end = chain[^1].PointAtEnd; var start = chain[0].PointAtStart;
                        if (c.PointAtStart.DistanceTo(end) <= tol) { chain.Add(c); grew = true; }
                        else if (!preserveDirection && c.PointAtEnd.DistanceTo(end) <= tol) { c.Reverse(); chain.Add(c); grew = true; }
                        else if (c.PointAtEnd.DistanceTo(start) <= tol) { chain.Insert(0, c); grew = true; }
                        else if (!preserveDirection && c.PointAtStart.DistanceTo(start) <= tol) { c.Reverse(); chain.Insert(0, c); grew = true; }
                        if (grew) pool.RemoveAt(i);
                    }
                }
                if (chain.Count == 1) { res.Add(chain[0]); continue; }
                var pc = new PolyCurve();
                foreach (var c in chain) pc.AppendSegment(c);
                if (Closed(chain, tol)) pc.P[^1] = pc.P[0];
                res.Add(pc);
            }
            return res.ToArray();
        }
        static bool Closed(List<Curve> chain, double tol) => chain.Count > 1 && chain[^1].PointAtEnd.DistanceTo(chain[0].PointAtStart) <= tol || chain.Count == 1 && chain[0].IsClosed;

        public static Curve ProjectToPlane(Curve curve, Plane plane)
        {
            if (curve == null || !plane.IsValid) return null;
            var c = curve.DuplicateCurve(); c.Transform(Geometry.Transform.PlanarProjection(plane)); return c;
        }
        public static Curve[] ProjectToBrep(Curve curve, IEnumerable<Brep> breps, Vector3d direction, double tolerance) =>
            BrepOps.ProjectCurve(curve, breps, direction, tolerance);
        public Curve[] PullToBrepFace(BrepFace face, double tolerance) => BrepOps.PullToFace(this, face, tolerance);

        /// <summary>Degree 1: the polyline; higher: centripetal Catmull-Rom through the points, 8 chords per span.</summary>
        public static Curve CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            // Every degree above 1 gives the same Catmull-Rom samples, whereas Rhino builds a
            // NURBS curve of the given degree through the points.
            var p = new List<Point3d>();
            foreach (var q in points ?? Enumerable.Empty<Point3d>()) if (q.IsValid && (p.Count == 0 || q.DistanceTo(p[^1]) > 1e-12)) p.Add(q);
            if (p.Count < 2) return null;
            if (degree <= 1 || p.Count == 2) return p.Count == 2 ? new LineCurve(p[0], p[1]) : new PolylineCurve(p);
            var res = new List<Point3d> { p[0] };
            for (int i = 0; i < p.Count - 1; i++)
            {
                Point3d p0 = i > 0 ? p[i - 1] : p[i] + (p[i] - p[i + 1]), p1 = p[i], p2 = p[i + 1], p3 = i + 2 < p.Count ? p[i + 2] : p[i + 1] + (p[i + 1] - p[i]);
                double t0 = 0, t1 = t0 + Math.Sqrt(p0.DistanceTo(p1)), t2 = t1 + Math.Sqrt(p1.DistanceTo(p2)), t3 = t2 + Math.Sqrt(p2.DistanceTo(p3));
                for (int k = 1; k <= 8; k++)
                {
                    double t = t1 + (t2 - t1) * k / 8;
                    Point3d L(Point3d a, Point3d b, double ta, double tb) => tb == ta ? a : a * ((tb - t) / (tb - ta)) + b * ((t - ta) / (tb - ta));
                    var a1 = L(p0, p1, t0, t1); var a2 = L(p1, p2, t1, t2); var a3 = L(p2, p3, t2, t3);
                    var b1 = L(a1, a2, t0, t2); var b2 = L(a2, a3, t1, t3);
                    res.Add(k == 8 ? p2 : L(b1, b2, t1, t2));
                }
            }
            var c = new NurbsCurve(); c.SetData(res, Enumerable.Repeat(true, res.Count - 1).ToList(), null); return c;
        }

        public static Curve[] CreateBooleanDifference(Curve curveA, Curve curveB, double tolerance) => Region2D.CurveDifference(curveA, curveB, tolerance);
    }

    public class LineCurve : Curve
    {
        internal LineCurve() { }
        public LineCurve(Line line) : this(line.From, line.To) { }
        public LineCurve(Point3d from, Point3d to) { SetData(new[] { from, to }, null, null); }
        public Line Line { get => new Line(PointAtStart, PointAtEnd); set => SetData(new[] { value.From, value.To }, null, null); }
    }

    public class PolylineCurve : Curve
    {
        internal PolylineCurve() { }
        public PolylineCurve(IEnumerable<Point3d> points) { SetData(points.ToList(), null, null); }
        internal override List<double> DefaultParams() => Enumerable.Range(0, P.Count).Select(i => (double)i).ToList();
        public Point3d Point(int index) => P[index];
        public Polyline ToPolyline() => new Polyline(P);
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve() { }
        internal NurbsCurve(IList<Point3d> points, bool smooth) { SetData(points, Enumerable.Repeat(smooth, Math.Max(0, points.Count - 1)).ToList(), null); }
        internal static NurbsCurve Sampled(Func<double, Point3d> at, double angle, bool closed)
        {
            int n = Math.Max(4, (int)Math.Ceiling(Math.Abs(angle) / (2 * Math.PI) * 64 - 1e-9));
            var pts = Enumerable.Range(0, n + 1).Select(i => at(angle * i / n)).ToList();
            if (closed) pts[^1] = pts[0];
            return new NurbsCurve(pts, true);
        }
    }

    public class PolyCurve : Curve
    {
        public PolyCurve() { }
        public bool AppendSegment(Curve curve)
        {
            if (curve == null || curve.P.Count < 2) return false;
            if (P.Count == 0) { SetData(curve.P, curve.Sm, curve.K, curve.T); return true; }
            int skip = curve.P[0].DistanceTo(P[^1]) <= 1e-9 * (1 + Math.Abs(P[^1].X) + Math.Abs(P[^1].Y)) ? 1 : 0;
            double shift = T[^1] - curve.T[0] + (skip == 1 ? 0 : P[^1].DistanceTo(curve.P[0]));
            if (skip == 0) { P.Add(curve.P[0]); Sm.Add(false); K.Add(true); T.Add(curve.T[0] + shift); }
            K[^1] = true;
            for (int i = 1; i < curve.P.Count; i++) { P.Add(curve.P[i]); Sm.Add(curve.Sm[i - 1]); K.Add(curve.K[i]); T.Add(curve.T[i] + shift); }
            return true;
        }
    }
}
