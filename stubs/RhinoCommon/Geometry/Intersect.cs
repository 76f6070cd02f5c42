// Stand-in for Rhino's API (RhinoCommon): intersections of polyline-held curves, planar brep faces and meshes.
namespace Rhino.Geometry.Intersect
{
    public class IntersectionEvent
    {
        public bool IsPoint => !IsOverlap;
        public bool IsOverlap { get; internal set; }
        public Point3d PointA { get; internal set; }
        /// <summary>
        /// PointA2, PointB2, ParameterA, ParameterB and OverlapB are internal in this stub, while
        /// RhinoCommon makes all of them public, so code that reads them compiles against Rhino but
        /// not against this stub.
        /// </summary>
        internal Point3d PointA2 { get; set; }
        public Point3d PointB { get; internal set; }
        internal Point3d PointB2 { get; set; }
        internal double ParameterA { get; set; }
        internal double ParameterB { get; set; }
        public Interval OverlapA { get; internal set; }
        internal Interval OverlapB { get; set; }
    }

    /// <summary>
    /// Only Count and enumeration are offered here; RhinoCommon also gives an indexer, so
    /// intersections[i] works in Rhino but not against this stub.
    /// </summary>
    public class CurveIntersections : IEnumerable<IntersectionEvent>
    {
        readonly List<IntersectionEvent> events;
        internal CurveIntersections(List<IntersectionEvent> e) { events = e; }
        public int Count => events.Count;
        public IEnumerator<IntersectionEvent> GetEnumerator() => events.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class Intersection
    {
        /// <summary>Chord against chord: crossings within tolerance are points, collinear runs are overlaps (merged across chords).</summary>
        public static CurveIntersections CurveCurve(Curve curveA, Curve curveB, double tolerance, double overlapTolerance)
        {
            // Curves are tested chord by chord between their stored points, so any bending between
            // those points is not seen, unlike RhinoCommon, which intersects the true curves.
            if (curveA == null || curveB == null || !curveA.IsValid || !curveB.IsValid) return null;
            double tol = G.Tol(tolerance);
            var pts = new List<IntersectionEvent>(); var ovl = new List<(double a0, double a1, double b0, double b1)>();
            for (int i = 0; i + 1 < curveA.P.Count; i++)
                for (int j = 0; j + 1 < curveB.P.Count; j++)
                {
                    Point3d a = curveA.P[i], a1 = curveA.P[i + 1], b = curveB.P[j], b1 = curveB.P[j + 1];
                    var la = new Line(a, a1); var lb = new Line(b, b1);
                    if (la.Length == 0 || lb.Length == 0) continue;
                    double TA(double s) => curveA.T[i] + s * (curveA.T[i + 1] - curveA.T[i]);
                    double TB(double s) => curveB.T[j] + s * (curveB.T[j + 1] - curveB.T[j]);
                    bool parallel = Vector3d.CrossProduct(la.UnitTangent, lb.UnitTangent).Length < 1e-9;
                    if (parallel || (lb.DistanceTo(a, false) <= tol && lb.DistanceTo(a1, false) <= tol))
                    {
                        if (lb.DistanceTo(a, false) > tol || lb.DistanceTo(a1, false) > tol) continue;
                        double s0 = Math.Max(0, Math.Min(la.ClosestParameter(b), la.ClosestParameter(b1))), s1 = Math.Min(1, Math.Max(la.ClosestParameter(b), la.ClosestParameter(b1)));
                        if ((s1 - s0) * la.Length > tol) ovl.Add((TA(s0), TA(s1), TB(Math.Clamp(lb.ClosestParameter(la.PointAt(s0)), 0, 1)), TB(Math.Clamp(lb.ClosestParameter(la.PointAt(s1)), 0, 1))));
                        else if (s1 >= s0 - tol / la.Length) { var pa = la.PointAt(Math.Clamp(s0, 0, 1)); var tb = Math.Clamp(lb.ClosestParameter(pa), 0, 1); if (lb.PointAt(tb).DistanceTo(pa) <= tol) pts.Add(new IntersectionEvent { PointA = pa, PointB = lb.PointAt(tb), ParameterA = TA(Math.Clamp(s0, 0, 1)), ParameterB = TB(tb) }); }
                        continue;
                    }
                    if (!SegSeg(la, lb, out var sa, out var sb)) continue;
                    var p = la.PointAt(sa); var q = lb.PointAt(sb);
                    if (p.DistanceTo(q) <= tol) pts.Add(new IntersectionEvent { PointA = p, PointB = q, ParameterA = TA(sa), ParameterB = TB(sb) });
                }
            // merge overlaps that continue each other along A
            ovl.Sort((x, y) => x.a0.CompareTo(y.a0));
            var merged = new List<(double a0, double a1, double b0, double b1)>();
            foreach (var o in ovl)
            {
                if (merged.Count > 0 && curveA.PointAt(merged[^1].a1).DistanceTo(curveA.PointAt(o.a0)) <= tol) { var m = merged[^1]; merged[^1] = (m.a0, Math.Max(m.a1, o.a1), m.b0, o.b1); }
                else merged.Add(o);
            }
            var res = new List<IntersectionEvent>();
            foreach (var m in merged)
                res.Add(new IntersectionEvent { IsOverlap = true, OverlapA = new Interval(m.a0, m.a1), OverlapB = new Interval(m.b0, m.b1), PointA = curveA.PointAt(m.a0), PointA2 = curveA.PointAt(m.a1), PointB = curveB.PointAt(m.b0), PointB2 = curveB.PointAt(m.b1), ParameterA = m.a0, ParameterB = m.b0 });
            foreach (var p in pts.OrderBy(e => e.ParameterA))
            {
                if (merged.Any(m => p.ParameterA >= m.a0 - 1e-9 && p.ParameterA <= m.a1 + 1e-9)) continue;
                if (res.Any(r => r.IsPoint && r.PointA.DistanceTo(p.PointA) <= tol)) continue;
                res.Add(p);
            }
            return new CurveIntersections(res.OrderBy(e => e.ParameterA).ToList());
        }

        static bool SegSeg(Line a, Line b, out double sa, out double sb)
        {
            var d1 = a.Direction; var d2 = b.Direction; var r = a.From - b.From;
            double aa = d1 * d1, e = d2 * d2, f = d2 * r, c = d1 * r, bb = d1 * d2, den = aa * e - bb * bb;
            sa = den > 1e-300 ? Math.Clamp((bb * f - c * e) / den, 0, 1) : 0;
            sb = (bb * sa + f) / e;
            if (sb < 0) { sb = 0; sa = Math.Clamp(-c / aa, 0, 1); } else if (sb > 1) { sb = 1; sa = Math.Clamp((bb - c) / aa, 0, 1); }
            return true;
        }

        /// <summary>
        /// Only faces held as a plane with boundary loops are intersected here, while RhinoCommon
        /// intersects curves with curved brep faces too.
        /// </summary>
        public static bool CurveBrep(Curve curve, Brep brep, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints) =>
            CurveFaces(curve, brep?.F, tolerance, out overlapCurves, out intersectionPoints);
        public static bool CurveBrepFace(Curve curve, BrepFace face, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints) =>
            CurveFaces(curve, face == null ? null : new[] { face.Data }, tolerance, out overlapCurves, out intersectionPoints);

        static bool CurveFaces(Curve curve, IEnumerable<FaceData> faces, double tolerance, out Curve[] overlapCurves, out Point3d[] intersectionPoints)
        {
            overlapCurves = Array.Empty<Curve>(); intersectionPoints = Array.Empty<Point3d>();
            if (curve == null || !curve.IsValid || faces == null) return false;
            double tol = G.Tol(tolerance);
            var ov = new List<Curve>(); var pts = new List<Point3d>();
            foreach (var f in faces)
            {
                var d = curve.P.Select(p => f.Pl.DistanceTo(p)).ToList();
                int i = 0;
                while (i + 1 < curve.P.Count)
                {
                    if (Math.Abs(d[i]) <= tol && Math.Abs(d[i + 1]) <= tol)
                    {
                        int j = i + 1; while (j + 1 < curve.P.Count && Math.Abs(d[j + 1]) <= tol) j++;
                        var run = curve.Sub(curve.T[i], curve.T[j]);
                        if (run != null) foreach (var piece in Rhino.Geometry.BrepOps.ClipToFace(Curve.ProjectToPlane(run, f.Pl), f, tol))
                                if (!ov.Any(o => o.PointAtNormalizedLength(0.5).DistanceTo(piece.PointAtNormalizedLength(0.5)) <= tol && Math.Abs(o.GetLength() - piece.GetLength()) <= tol)) ov.Add(piece);
                        i = j; continue;
                    }
                    if ((d[i] > tol && d[i + 1] < -tol) || (d[i] < -tol && d[i + 1] > tol) || Math.Abs(d[i]) <= tol)
                    {
                        var p = Math.Abs(d[i]) <= tol ? curve.P[i] : curve.P[i] + (curve.P[i + 1] - curve.P[i]) * (d[i] / (d[i] - d[i + 1]));
                        if (f.Relation(p, tol) != PointFaceRelation.Exterior) pts.Add(p);
                    }
                    i++;
                }
                if (Math.Abs(d[^1]) <= tol && (curve.P.Count < 2 || Math.Abs(d[^2]) > tol) && f.Relation(curve.P[^1], tol) != PointFaceRelation.Exterior) pts.Add(curve.P[^1]);
            }
            var up = new List<Point3d>();
            foreach (var p in pts)
                if (!up.Any(q => q.DistanceTo(p) <= tol) && !ov.Any(o => o.ClosestPoint(p, out var t) && o.PointAt(t).DistanceTo(p) <= tol)) up.Add(p);
            overlapCurves = ov.ToArray(); intersectionPoints = up.ToArray();
            return true;
        }

        /// <summary>Parameter t of the first hit (ray.Position + t * ray.Direction), negative when the ray misses.</summary>
        public static double MeshRay(Mesh mesh, Ray3d ray)
        {
            if (mesh == null || !ray.Direction.IsValid || ray.Direction.IsTiny(1e-300)) return -1;
            double best = double.MaxValue;
            foreach (var f in mesh.Fc)
                foreach (var (a, b, c) in f.IsQuad ? new[] { (f.A, f.B, f.C), (f.A, f.C, f.D) } : new[] { (f.A, f.B, f.C) })
                {
                    Vector3d e1 = mesh.V[b] - mesh.V[a], e2 = mesh.V[c] - mesh.V[a], p = Vector3d.CrossProduct(ray.Direction, e2);
                    double det = e1 * p; if (Math.Abs(det) < 1e-300) continue;
                    var s = ray.Position - mesh.V[a]; double u = (s * p) / det; if (u < -1e-12 || u > 1 + 1e-12) continue;
                    var q = Vector3d.CrossProduct(s, e1); double v = (ray.Direction * q) / det; if (v < -1e-12 || u + v > 1 + 1e-12) continue;
                    double t = (e2 * q) / det; if (t > 1e-12 && t < best) best = t;
                }
            return best == double.MaxValue ? -1 : best;
        }
    }
}
