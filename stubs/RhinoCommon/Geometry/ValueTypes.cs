// Stand-in for Rhino's API (RhinoCommon): exact value types of Rhino.Geometry (points, vectors, planes, transforms, boxes, lines, arcs).
using System.Collections;

namespace Rhino.Geometry
{
    internal static class G
    {
        public const double Unset = -1.23432101234321e+308;
        public static bool Ok(double d) => d != Unset && !double.IsNaN(d) && !double.IsInfinity(d);
        public static double Tol(double t) => t > 0 && Ok(t) ? t : 1e-3;
    }

    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double DistanceTo(Point2d o) => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Point2d operator +(Point2d a, Vector2d b) => new Point2d(a.X + b.X, a.Y + b.Y);
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public bool Unitize() { var l = Length; if (!(l > 0) || !G.Ok(l)) return false; X /= l; Y /= l; return true; }
        public static Vector2d operator *(Vector2d a, double d) => new Vector2d(a.X * d, a.Y * d);
        public static double operator *(Vector2d a, Vector2d b) => a.X * b.X + a.Y * b.Y;
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
        public override string ToString() => FormattableString.Invariant($"{X},{Y}");
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Point3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public static Point3d Unset => new Point3d(G.Unset, G.Unset, G.Unset);
        public bool IsValid => G.Ok(X) && G.Ok(Y) && G.Ok(Z);
        public double DistanceTo(Point3d o) => (this - o).Length;
        public double DistanceToSquared(Point3d o) => (this - o).SquareLength;
        public void Transform(Transform xf) => this = xf * this;
        public static Point3d operator +(Point3d a, Point3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator +(Vector3d b, Point3d a) => a + b;
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator -(Point3d a) => new Point3d(-a.X, -a.Y, -a.Z);
        public static Point3d operator *(Point3d a, double d) => new Point3d(a.X * d, a.Y * d, a.Z * d);
        public static Point3d operator *(double d, Point3d a) => a * d;
        public static Point3d operator /(Point3d a, double d) => new Point3d(a.X / d, a.Y / d, a.Z / d);
        public static bool operator ==(Point3d a, Point3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Point3d a, Point3d b) => !(a == b);
        public static explicit operator Vector3d(Point3d p) => new Vector3d(p.X, p.Y, p.Z);
        public static explicit operator Point3d(Vector3d v) => new Point3d(v.X, v.Y, v.Z);
        public bool Equals(Point3d o) => this == o;
        public override bool Equals(object obj) => obj is Point3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(Vector3d v) : this(v.X, v.Y, v.Z) { }
        public Vector3d(Point3d p) : this(p.X, p.Y, p.Z) { }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public static Vector3d Zero => new Vector3d(0, 0, 0);
        public static Vector3d Unset => new Vector3d(G.Unset, G.Unset, G.Unset);
        public bool IsValid => G.Ok(X) && G.Ok(Y) && G.Ok(Z);
        public bool IsZero => X == 0 && Y == 0 && Z == 0;
        public bool IsTiny(double tol) => Math.Abs(X) <= tol && Math.Abs(Y) <= tol && Math.Abs(Z) <= tol;
        public bool IsTiny() => IsTiny(1e-12);
        public double Length => Math.Sqrt(SquareLength);
        public double SquareLength => X * X + Y * Y + Z * Z;
        public bool Unitize() { var l = Length; if (!IsValid || !(l > 1e-300)) return false; X /= l; Y /= l; Z /= l; return true; }
        public bool Reverse() { X = -X; Y = -Y; Z = -Z; return true; }
        public void Transform(Transform xf) { this = xf * this; }
        /// <summary>
        /// Internal here and returns a bool that is true for both parallel and antiparallel
        /// vectors. RhinoCommon's public IsParallelTo returns an int instead: 1 for parallel, -1
        /// for antiparallel, and 0 otherwise or when either vector is zero.
        /// </summary>
        internal bool IsParallelTo(Vector3d o, double angTol = Math.PI / 180) { var a = VectorAngle(this, o); return a <= angTol || a >= Math.PI - angTol; }
        /// <summary>
        /// Internal in this stub. RhinoCommon exposes PerpendicularTo publicly, so code outside
        /// this assembly cannot call it here.
        /// </summary>
        internal bool PerpendicularTo(Vector3d v)
        {
            var u = Math.Abs(v.Z) > 0.9 * v.Length ? CrossProduct(YAxis, v) : CrossProduct(ZAxis, v);
            if (!u.Unitize()) return false; this = u; return true;
        }
        public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
        public static double Multiply(Vector3d a, Vector3d b) => a * b;
        public static Vector3d Multiply(Vector3d a, double d) => a * d;
        public static Vector3d Multiply(double d, Vector3d a) => a * d;
        public static double VectorAngle(Vector3d a, Vector3d b)
        {
            if (!a.Unitize() || !b.Unitize()) return G.Unset;
            return Math.Atan2(CrossProduct(a, b).Length, a * b);
        }
        /// <summary>Angle from a to b measured counter-clockwise about the normal of plane, in [0, 2pi).</summary>
        public static double VectorAngle(Vector3d a, Vector3d b, Vector3d normal)
        {
            var ang = VectorAngle(a, b);
            if (!G.Ok(ang)) return ang;
            return CrossProduct(a, b) * normal < 0 ? 2 * Math.PI - ang : ang;
        }
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator +(Vector3d a) => a;
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
        public static Vector3d operator *(Vector3d a, double d) => new Vector3d(a.X * d, a.Y * d, a.Z * d);
        public static Vector3d operator *(double d, Vector3d a) => a * d;
        public static Vector3d operator /(Vector3d a, double d) => new Vector3d(a.X / d, a.Y / d, a.Z / d);
        public static bool operator ==(Vector3d a, Vector3d b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3d a, Vector3d b) => !(a == b);
        public bool Equals(Vector3d o) => this == o;
        public override bool Equals(object obj) => obj is Vector3d p && this == p;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
    }

    public struct Interval
    {
        public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
        public double T0 { get; set; }
        public double T1 { get; set; }
        public double Min => Math.Min(T0, T1);
        public double Max => Math.Max(T0, T1);
        public double Mid => 0.5 * (T0 + T1);
        public double Length => T1 - T0;
        public bool IsValid => G.Ok(T0) && G.Ok(T1);
        public double ParameterAt(double normalized) => T0 + normalized * (T1 - T0);
        public override string ToString() => FormattableString.Invariant($"{T0},{T1}");
    }

    public struct Ray3d
    {
        public Ray3d(Point3d position, Vector3d direction) { Position = position; Direction = direction; }
        /// <summary>
        /// Position is internal in this stub, unlike RhinoCommon, where a ray's position is
        /// publicly readable. Code outside this assembly can set it only through the constructor.
        /// </summary>
        internal Point3d Position { get; set; }
        public Vector3d Direction { get; set; }
    }

    /// <summary>4x4 affine/projective matrix acting on column vectors.</summary>
    public struct Transform : IEquatable<Transform>
    {
        readonly double[] m;
        double[] M => m ?? new double[16];
        Transform(double[] v) { m = v; }
        public Transform(double diagonal) { m = new double[16]; m[0] = m[5] = m[10] = diagonal; m[15] = 1; }
        /// <summary>
        /// The element indexer is internal here. RhinoCommon's Transform has a public this[row,
        /// column] indexer, so outside code cannot read or write single entries of this stub.
        /// </summary>
        internal double this[int r, int c] { get => M[r * 4 + c]; set { if (m == null) this = new Transform(new double[16]); m[r * 4 + c] = value; } }
        public static Transform Identity => new Transform(1.0);
        /// <summary>
        /// Internal in this stub, while RhinoCommon offers Transform.ZeroTransformation as a public
        /// static property.
        /// </summary>
        internal static Transform ZeroTransformation => new Transform(new double[16]);
        public bool IsValid => m != null && m.All(G.Ok) && m.Any(v => v != 0);
        /// <summary>Determinant of the upper 3x3 part.</summary>
        internal double Det3 => this[0, 0] * (this[1, 1] * this[2, 2] - this[1, 2] * this[2, 1]) - this[0, 1] * (this[1, 0] * this[2, 2] - this[1, 2] * this[2, 0]) + this[0, 2] * (this[1, 0] * this[2, 1] - this[1, 1] * this[2, 0]);

        public static Transform Translation(Vector3d v) => Translation(v.X, v.Y, v.Z);
        public static Transform Translation(double x, double y, double z) { var t = Identity; t[0, 3] = x; t[1, 3] = y; t[2, 3] = z; return t; }
        public static Transform Scale(Point3d anchor, double s)
        {
            var t = Identity; t[0, 0] = t[1, 1] = t[2, 2] = s;
            return Translation(anchor.X, anchor.Y, anchor.Z) * t * Translation(-anchor.X, -anchor.Y, -anchor.Z);
        }
        public static Transform Rotation(double angle, Vector3d axis, Point3d center)
        {
            if (!axis.Unitize()) return ZeroTransformation;
            double c = Math.Cos(angle), s = Math.Sin(angle), t1 = 1 - c, x = axis.X, y = axis.Y, z = axis.Z;
            var r = Identity;
            r[0, 0] = c + x * x * t1; r[0, 1] = x * y * t1 - z * s; r[0, 2] = x * z * t1 + y * s;
            r[1, 0] = y * x * t1 + z * s; r[1, 1] = c + y * y * t1; r[1, 2] = y * z * t1 - x * s;
            r[2, 0] = z * x * t1 - y * s; r[2, 1] = z * y * t1 + x * s; r[2, 2] = c + z * z * t1;
            return Translation(center.X, center.Y, center.Z) * r * Translation(-center.X, -center.Y, -center.Z);
        }
        public static Transform Rotation(double sinAngle, double cosAngle, Vector3d axis, Point3d center) => Rotation(Math.Atan2(sinAngle, cosAngle), axis, center);
        public static Transform Rotation(Vector3d start, Vector3d end, Point3d center)
        {
            if (!start.Unitize() || !end.Unitize()) return ZeroTransformation;
            var axis = Vector3d.CrossProduct(start, end);
            var ang = Math.Atan2(axis.Length, start * end);
            if (axis.Length < 1e-12)
            {
                if (start * end > 0) return Identity;
                axis.PerpendicularTo(start);
            }
            return Rotation(ang, axis, center);
        }
        public static Transform Mirror(Plane p)
        {
            var n = p.Normal; if (!n.Unitize()) return ZeroTransformation;
            var t = Identity; var d = n * (Vector3d)p.Origin;
            double[] nn = { n.X, n.Y, n.Z };
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) t[i, j] -= 2 * nn[i] * nn[j]; t[i, 3] = 2 * d * nn[i]; }
            return t;
        }
        public static Transform Mirror(Point3d origin, Vector3d normal) => Mirror(new Plane(origin, normal));
        public static Transform PlanarProjection(Plane p)
        {
            var n = p.Normal; if (!n.Unitize()) return ZeroTransformation;
            var t = Identity; var d = n * (Vector3d)p.Origin;
            double[] nn = { n.X, n.Y, n.Z };
            for (int i = 0; i < 3; i++) { for (int j = 0; j < 3; j++) t[i, j] -= nn[i] * nn[j]; t[i, 3] = d * nn[i]; }
            return t;
        }
        /// <summary>Maps plane 'from' onto plane 'to' (origin to origin, axes to axes).</summary>
        public static Transform PlaneToPlane(Plane from, Plane to)
        {
            if (!from.IsValid || !to.IsValid) return ZeroTransformation;
            return ChangeBasisFromPlane(to) * ChangeBasisToPlane(from);
        }
        /// <summary>World coordinates -> coordinates in plane p (x,y,z along its axes).</summary>
        internal static Transform ChangeBasisToPlane(Plane p)
        {
            var t = Identity; Vector3d[] ax = { p.XAxis, p.YAxis, p.ZAxis };
            for (int i = 0; i < 3; i++) { t[i, 0] = ax[i].X; t[i, 1] = ax[i].Y; t[i, 2] = ax[i].Z; t[i, 3] = -(ax[i] * (Vector3d)p.Origin); }
            return t;
        }
        internal static Transform ChangeBasisFromPlane(Plane p)
        {
            var t = Identity; Vector3d[] ax = { p.XAxis, p.YAxis, p.ZAxis };
            for (int i = 0; i < 3; i++) { t[0, i] = ax[i].X; t[1, i] = ax[i].Y; t[2, i] = ax[i].Z; }
            t[0, 3] = p.Origin.X; t[1, 3] = p.Origin.Y; t[2, 3] = p.Origin.Z;
            return t;
        }
        public bool TryGetInverse(out Transform inverse)
        {
            inverse = ZeroTransformation;
            if (m == null) return false;
            var a = (double[])m.Clone(); var b = Identity.M;
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                if (Math.Abs(a[p * 4 + c]) < 1e-14) return false;
                for (int k = 0; k < 4; k++) { (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]); (b[c * 4 + k], b[p * 4 + k]) = (b[p * 4 + k], b[c * 4 + k]); }
                var piv = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= piv; b[c * 4 + k] /= piv; }
                for (int r = 0; r < 4; r++)
                {
                    if (r == c) continue; var f = a[r * 4 + c];
                    for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; b[r * 4 + k] -= f * b[c * 4 + k]; }
                }
            }
            inverse = new Transform(b); return true;
        }
        public static Transform operator *(Transform a, Transform b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) { double s = 0; for (int k = 0; k < 4; k++) s += a[i, k] * b[k, j]; r[i * 4 + j] = s; }
            return new Transform(r);
        }
        public static Point3d operator *(Transform t, Point3d p)
        {
            double x = t[0, 0] * p.X + t[0, 1] * p.Y + t[0, 2] * p.Z + t[0, 3], y = t[1, 0] * p.X + t[1, 1] * p.Y + t[1, 2] * p.Z + t[1, 3];
            double z = t[2, 0] * p.X + t[2, 1] * p.Y + t[2, 2] * p.Z + t[2, 3], w = t[3, 0] * p.X + t[3, 1] * p.Y + t[3, 2] * p.Z + t[3, 3];
            return w != 0 && w != 1 ? new Point3d(x / w, y / w, z / w) : new Point3d(x, y, z);
        }
        public static Vector3d operator *(Transform t, Vector3d v) =>
            new Vector3d(t[0, 0] * v.X + t[0, 1] * v.Y + t[0, 2] * v.Z, t[1, 0] * v.X + t[1, 1] * v.Y + t[1, 2] * v.Z, t[2, 0] * v.X + t[2, 1] * v.Y + t[2, 2] * v.Z);
        public static bool operator ==(Transform a, Transform b) { for (int i = 0; i < 16; i++) if (a.M[i] != b.M[i]) return false; return true; }
        public static bool operator !=(Transform a, Transform b) => !(a == b);
        public bool Equals(Transform o) => this == o;
        public override bool Equals(object obj) => obj is Transform t && this == t;
        public override int GetHashCode() => M.Aggregate(17, (h, v) => h * 31 + v.GetHashCode());
    }

    public struct Plane : IEquatable<Plane>
    {
        Point3d o; Vector3d x, y, z;
        public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
        {
            o = origin; x = xDirection; x.Unitize();
            z = Vector3d.CrossProduct(x, yDirection); z.Unitize(); y = Vector3d.CrossProduct(z, x); y.Unitize();
        }
        public Plane(Point3d origin, Vector3d normal)
        {
            o = origin; z = normal; z.Unitize(); x = Vector3d.Zero; x.PerpendicularTo(z); y = Vector3d.CrossProduct(z, x); y.Unitize();
        }
        public Plane(Point3d origin, Point3d xPoint, Point3d yPoint) : this(origin, xPoint - origin, yPoint - origin) { }
        public Plane(Plane p) { this = p; }
        public Point3d Origin { get => o; set => o = value; }
        public double OriginX { get => o.X; set => o.X = value; }
        public double OriginY { get => o.Y; set => o.Y = value; }
        public double OriginZ { get => o.Z; set => o.Z = value; }
        public Vector3d XAxis { get => x; set => x = value; }
        public Vector3d YAxis { get => y; set => y = value; }
        public Vector3d ZAxis { get => z; set => z = value; }
        public Vector3d Normal => z;
        public static Plane WorldXY => new Plane(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
        public static Plane Unset => new Plane { o = Point3d.Unset, x = Vector3d.Unset, y = Vector3d.Unset, z = Vector3d.Unset };
        public bool IsValid => o.IsValid && x.IsValid && Math.Abs(x.Length - 1) < 1e-6 && Math.Abs(y.Length - 1) < 1e-6 && Math.Abs(z.Length - 1) < 1e-6 && Math.Abs(x * y) < 1e-6;
        public Point3d PointAt(double u, double v) => o + x * u + y * v;
        public Point3d PointAt(double u, double v, double w) => o + x * u + y * v + z * w;
        public Point3d ClosestPoint(Point3d p) { var d = p - o; return o + x * (d * x) + y * (d * y); }
        public bool ClosestParameter(Point3d p, out double s, out double t) { var d = p - o; s = d * x; t = d * y; return IsValid && p.IsValid; }
        public double DistanceTo(Point3d p) => (p - o) * z;
        public bool RemapToPlaneSpace(Point3d p, out Point3d mapped) { var d = p - o; mapped = new Point3d(d * x, d * y, d * z); return IsValid; }
        public bool Flip() { (x, y) = (y, x); z = -z; return true; }
        public bool Transform(Transform xf)
        {
            if (!xf.IsValid) return false;
            var no = xf * o; var nx = xf * (o + x) - no; var ny = xf * (o + y) - no;
            if (Vector3d.CrossProduct(nx, ny).Length < 1e-12) return false;
            this = new Plane(no, nx, ny); return true;
        }
        public static PlaneFitResult FitPlaneToPoints(IEnumerable<Point3d> points, out Plane plane)
        {
            plane = Unset;
            var pts = points?.Where(p => p.IsValid).ToList() ?? new List<Point3d>();
            if (pts.Count < 3) return PlaneFitResult.Failure;
            var c = new Point3d(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            var far = pts.OrderByDescending(p => p.DistanceToSquared(c)).First(); var size = far.DistanceTo(c);
            if (!(size > 0) || pts.All(p => new Line(c, far).DistanceTo(p, false) <= 1e-10 * size)) return PlaneFitResult.Failure;
            // Newell normal of the point sequence, then covariance fallback
            var n = Vector3d.Zero;
            for (int i = 0; i < pts.Count; i++) n += Vector3d.CrossProduct(pts[i] - c, pts[(i + 1) % pts.Count] - c);
            if (n.Length < 1e-12 * Math.Max(1, pts.Max(p => p.DistanceToSquared(c)))) n = SmallestEigenvector(pts, c);
            if (!n.Unitize()) return PlaneFitResult.Failure;
            plane = new Plane(c, n);
            return PlaneFitResult.Success;
        }
        static Vector3d SmallestEigenvector(List<Point3d> pts, Point3d c)
        {
            var a = new double[3, 3];
            foreach (var p in pts) { double[] d = { p.X - c.X, p.Y - c.Y, p.Z - c.Z }; for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) a[i, j] += d[i] * d[j]; }
            // inverse power iteration on (A + eps I)
            var best = Vector3d.Zero; double bestVal = double.MaxValue;
            foreach (var cand in new[] { Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis, new Vector3d(1, 1, 1), new Vector3d(1, -1, 0.5) })
            {
                var v = cand;
                for (int it = 0; it < 60; it++)
                {
                    var r = Solve(a, v); if (!r.Unitize()) break; v = r;
                }
                v.Unitize();
                double val = 0; double[] vv = { v.X, v.Y, v.Z };
                for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++) val += vv[i] * a[i, j] * vv[j];
                if (val < bestVal) { bestVal = val; best = v; }
            }
            return best;
        }
        static Vector3d Solve(double[,] a0, Vector3d b)
        {
            var a = (double[,])a0.Clone(); double tr = a[0, 0] + a[1, 1] + a[2, 2]; for (int i = 0; i < 3; i++) a[i, i] += 1e-12 * (tr + 1);
            double det = a[0, 0] * (a[1, 1] * a[2, 2] - a[1, 2] * a[2, 1]) - a[0, 1] * (a[1, 0] * a[2, 2] - a[1, 2] * a[2, 0]) + a[0, 2] * (a[1, 0] * a[2, 1] - a[1, 1] * a[2, 0]);
            if (Math.Abs(det) < 1e-300) return Vector3d.Zero;
            Vector3d col(int k) => new Vector3d(a[0, k], a[1, k], a[2, k]);
            double d(Vector3d c0, Vector3d c1, Vector3d c2) => c0 * Vector3d.CrossProduct(c1, c2);
            return new Vector3d(d(b, col(1), col(2)) / det, d(col(0), b, col(2)) / det, d(col(0), col(1), b) / det);
        }
        public static bool operator ==(Plane a, Plane b) => a.o == b.o && a.x == b.x && a.y == b.y && a.z == b.z;
        public static bool operator !=(Plane a, Plane b) => !(a == b);
        public bool Equals(Plane p) => this == p;
        public override bool Equals(object obj) => obj is Plane p && this == p;
        public override int GetHashCode() => HashCode.Combine(o, x, y, z);
    }

    public enum PlaneFitResult { Success = 0, Inaccurate = 1, Failure = -1 }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
        public BoundingBox(double minX, double minY, double minZ, double maxX, double maxY, double maxZ) : this(new Point3d(minX, minY, minZ), new Point3d(maxX, maxY, maxZ)) { }
        public BoundingBox(IEnumerable<Point3d> points) { this = Empty; foreach (var p in points) Union(p); }
        public Point3d Min { get; set; }
        public Point3d Max { get; set; }
        public static BoundingBox Empty => new BoundingBox(new Point3d(1, 0, 0), new Point3d(-1, 0, 0));
        public static BoundingBox Unset => new BoundingBox(Point3d.Unset, Point3d.Unset);
        public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
        public Point3d Center => 0.5 * (Min + Max);
        public Vector3d Diagonal => Max - Min;
        public double Volume => IsValid ? Diagonal.X * Diagonal.Y * Diagonal.Z : 0;
        public double Area { get { var d = Diagonal; return IsValid ? 2 * (d.X * d.Y + d.Y * d.Z + d.Z * d.X) : 0; } }
        public bool Contains(Point3d p) => Contains(p, false);
        public bool Contains(Point3d p, bool strict) => IsValid && (strict
            ? p.X > Min.X && p.X < Max.X && p.Y > Min.Y && p.Y < Max.Y && p.Z > Min.Z && p.Z < Max.Z
            : p.X >= Min.X && p.X <= Max.X && p.Y >= Min.Y && p.Y <= Max.Y && p.Z >= Min.Z && p.Z <= Max.Z);
        public bool Contains(BoundingBox b) => Contains(b.Min) && Contains(b.Max);
        public Point3d[] GetCorners()
        {
            if (!IsValid) return null;
            Point3d a = Min, b = Max;
            return new[] { new Point3d(a.X, a.Y, a.Z), new Point3d(b.X, a.Y, a.Z), new Point3d(b.X, b.Y, a.Z), new Point3d(a.X, b.Y, a.Z),
                           new Point3d(a.X, a.Y, b.Z), new Point3d(b.X, a.Y, b.Z), new Point3d(b.X, b.Y, b.Z), new Point3d(a.X, b.Y, b.Z) };
        }
        public Point3d ClosestPoint(Point3d p) => new Point3d(Math.Clamp(p.X, Min.X, Max.X), Math.Clamp(p.Y, Min.Y, Max.Y), Math.Clamp(p.Z, Min.Z, Max.Z));
        public bool Transform(Transform xf)
        {
            if (!IsValid) return false;
            this = new BoundingBox(GetCorners().Select(c => xf * c)); return IsValid;
        }
        public void Union(Point3d p)
        {
            if (!p.IsValid) return;
            if (!IsValid) { Min = Max = p; return; }
            Min = new Point3d(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
            Max = new Point3d(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
        }
        public void Union(BoundingBox b) { if (!b.IsValid) return; Union(b.Min); Union(b.Max); }
        public static BoundingBox Union(BoundingBox a, BoundingBox b) { a.Union(b); return a; }
        public static BoundingBox Union(BoundingBox a, Point3d p) { a.Union(p); return a; }
        public static BoundingBox Intersection(BoundingBox a, BoundingBox b)
        {
            if (!a.IsValid || !b.IsValid) return Empty;
            var r = new BoundingBox(new Point3d(Math.Max(a.Min.X, b.Min.X), Math.Max(a.Min.Y, b.Min.Y), Math.Max(a.Min.Z, b.Min.Z)),
                                    new Point3d(Math.Min(a.Max.X, b.Max.X), Math.Min(a.Max.Y, b.Max.Y), Math.Min(a.Max.Z, b.Max.Z)));
            return r.IsValid ? r : Empty;
        }
        public override string ToString() => $"{Min} - {Max}";
    }

    public struct Line : IEquatable<Line>
    {
        public Line(Point3d from, Point3d to) { From = from; To = to; }
        public Line(Point3d from, Vector3d direction) : this(from, from + direction) { }
        public Line(double x0, double y0, double z0, double x1, double y1, double z1) : this(new Point3d(x0, y0, z0), new Point3d(x1, y1, z1)) { }
        public Point3d From { get; set; }
        /// <summary>
        /// To is internal here, unlike RhinoCommon's public Line.To. Outside this assembly the end
        /// point can be read and set only per coordinate through ToX, ToY and ToZ.
        /// </summary>
        internal Point3d To { get; set; }
        public double FromX { get => From.X; set => From = new Point3d(value, From.Y, From.Z); }
        public double FromY { get => From.Y; set => From = new Point3d(From.X, value, From.Z); }
        public double FromZ { get => From.Z; set => From = new Point3d(From.X, From.Y, value); }
        public double ToX { get => To.X; set => To = new Point3d(value, To.Y, To.Z); }
        public double ToY { get => To.Y; set => To = new Point3d(To.X, value, To.Z); }
        public double ToZ { get => To.Z; set => To = new Point3d(To.X, To.Y, value); }
        public Vector3d Direction => To - From;
        /// <summary>
        /// Internal in this stub. RhinoCommon's Line.UnitTangent is public.
        /// </summary>
        internal Vector3d UnitTangent { get { var d = Direction; d.Unitize(); return d; } }
        public double Length => From.DistanceTo(To);
        public bool IsValid => From.IsValid && To.IsValid && From != To;
        public Point3d PointAt(double t) => From + (To - From) * t;
        public double ClosestParameter(Point3d p) { var d = Direction; var l2 = d.SquareLength; return l2 > 0 ? (p - From) * d / l2 : 0; }
        public Point3d ClosestPoint(Point3d p, bool limitToFiniteSegment)
        {
            var t = ClosestParameter(p); if (limitToFiniteSegment) t = Math.Clamp(t, 0, 1); return PointAt(t);
        }
        public double DistanceTo(Point3d p, bool limitToFiniteSegment) => p.DistanceTo(ClosestPoint(p, limitToFiniteSegment));
        public bool Transform(Transform xf) { From = xf * From; To = xf * To; return true; }
        public void Flip() { (From, To) = (To, From); }
        public NurbsCurve ToNurbsCurve() => IsValid ? new NurbsCurve(new[] { From, To }, false) : null;
        public static bool operator ==(Line a, Line b) => a.From == b.From && a.To == b.To;
        public static bool operator !=(Line a, Line b) => !(a == b);
        public bool Equals(Line l) => this == l;
        public override bool Equals(object obj) => obj is Line l && this == l;
        public override int GetHashCode() => HashCode.Combine(From, To);
    }

    public class Polyline : List<Point3d>
    {
        public Polyline() { }
        public Polyline(int capacity) : base(capacity) { }
        public Polyline(IEnumerable<Point3d> points) : base(points) { }
        public bool IsClosed => Count > 3 && this[0].DistanceTo(this[Count - 1]) <= 1e-12 * Math.Max(1, this[0].DistanceTo(Point3d.Origin));
        public bool IsValid => Count >= 2 && this.All(p => p.IsValid) && Length > 0;
        public double Length { get { double l = 0; for (int i = 1; i < Count; i++) l += this[i - 1].DistanceTo(this[i]); return l; } }
        public NurbsCurve ToNurbsCurve() => new NurbsCurve(this, false);
        public Polyline Duplicate() => new Polyline(this);
    }

    public struct Circle
    {
        public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
        public Circle(Point3d center, double radius) : this(new Plane(center, Vector3d.ZAxis), radius) { }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        public Point3d Center => Plane.Origin;
        public Vector3d Normal => Plane.Normal;
        public bool IsValid => Plane.IsValid && Radius > 0 && G.Ok(Radius);
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.Sampled(PointAt, 2 * Math.PI, true) : null;
    }

    public struct Arc
    {
        public Arc(Plane plane, double radius, double angleRadians) { Plane = plane; Radius = radius; Angle = angleRadians; }
        public Arc(Circle circle, double angleRadians) : this(circle.Plane, circle.Radius, angleRadians) { }
        public Arc(Point3d start, Point3d interior, Point3d end)
        {
            this = default;
            var a = interior - start; var b = end - start; var n = Vector3d.CrossProduct(a, b);
            if (n.Length < 1e-12 * Math.Max(1, a.SquareLength + b.SquareLength)) { Radius = G.Unset; return; }
            // circumcenter
            var c = start + (Vector3d.CrossProduct(n, a) * b.SquareLength + Vector3d.CrossProduct(b, n) * a.SquareLength) / (2 * n.SquareLength);
            var x = start - c; var pl = new Plane(c, x, Vector3d.CrossProduct(n, x));
            Plane = pl; Radius = x.Length;
            Angle = Vector3d.VectorAngle(start - c, end - c, pl.Normal);
            if (Angle <= 0) Angle = 2 * Math.PI;
        }
        public Plane Plane { get; set; }
        public double Radius { get; set; }
        /// <summary>
        /// Angle is internal here, whereas RhinoCommon exposes Arc.Angle publicly. Outside code can
        /// set the sweep only through a constructor and can read it only indirectly, for example
        /// through Length.
        /// </summary>
        internal double Angle { get; set; }
        public Point3d Center => Plane.Origin;
        public double Length => Math.Abs(Radius * Angle);
        public bool IsValid => Plane.IsValid && Radius > 0 && G.Ok(Radius) && Angle > 0 && Angle <= 2 * Math.PI + 1e-12;
        /// <summary>
        /// IsCircle, StartPoint, MidPoint and EndPoint are internal in this stub, but public
        /// members of RhinoCommon's Arc.
        /// </summary>
        internal bool IsCircle => Math.Abs(Angle - 2 * Math.PI) < 1e-9;
        public Point3d PointAt(double t) => Plane.PointAt(Radius * Math.Cos(t), Radius * Math.Sin(t));
        internal Point3d StartPoint => PointAt(0);
        internal Point3d MidPoint => PointAt(Angle / 2);
        internal Point3d EndPoint => PointAt(Angle);
        public NurbsCurve ToNurbsCurve() => IsValid ? NurbsCurve.Sampled(PointAt, Angle, IsCircle) : null;
    }

    public struct Cylinder
    {
        public Cylinder(Circle baseCircle, double height) { BasePlane = baseCircle.Plane; Radius = baseCircle.Radius; TotalHeight = height; }
        /// <summary>
        /// BasePlane and TotalHeight are internal here. In RhinoCommon both can be read publicly
        /// from a Cylinder.
        /// </summary>
        internal Plane BasePlane { get; set; }
        public double Radius { get; set; }
        internal double TotalHeight { get; set; }
        public bool IsValid => BasePlane.IsValid && Radius > 0 && G.Ok(TotalHeight) && TotalHeight != 0;
        /// <summary>Faceted: the side is a prism over the sampled base circle.</summary>
        public Brep ToBrep(bool capBottom, bool capTop)
        {
            if (!IsValid) return null;
            var c = new Circle(BasePlane, Radius).ToNurbsCurve();
            return BrepBuild.Extrude(c, BasePlane.Normal * TotalHeight, capBottom, capTop);
        }
    }

    public struct ComponentIndex
    {
        public ComponentIndex(ComponentIndexType type, int index) { ComponentIndexType = type; Index = index; }
        /// <summary>
        /// Internal in this stub. RhinoCommon lets any caller read the type of a component index.
        /// </summary>
        internal ComponentIndexType ComponentIndexType { get; }
        public int Index { get; }
        public static ComponentIndex Unset => new ComponentIndex(ComponentIndexType.InvalidType, -1);
    }
    public enum ComponentIndexType { InvalidType = 0, BrepVertex = 1, BrepEdge = 2, BrepFace = 3, BrepTrim = 4, BrepLoop = 5 }
}
