// Stand-in for Rhino's API (RhinoCommon): planar surfaces, extrusions and mass properties.
// Every surface here is a plane with a (u, v) rectangle: u and v are distances along the plane's X and Y axes.
namespace Rhino.Geometry
{
    public abstract class Surface : GeometryBase
    {
        internal Plane Pl = Plane.WorldXY;
        internal Interval U, V;
        public Interval Domain(int direction) => direction == 0 ? U : V;
        public Point3d PointAt(double u, double v) => Pl.PointAt(u, v);
        public Vector3d NormalAt(double u, double v) => Pl.Normal;
        public bool FrameAt(double u, double v, out Plane frame) { frame = Pl; frame.Origin = Pl.PointAt(u, v); return Pl.IsValid; }
        public bool ClosestPoint(Point3d testPoint, out double u, out double v)
        {
            Pl.ClosestParameter(testPoint, out u, out v);
            u = Math.Clamp(u, U.Min, U.Max); v = Math.Clamp(v, V.Min, V.Max);
            return testPoint.IsValid && Pl.IsValid;
        }
        /// <summary>
        /// IsPlanar is always true and its tolerance is ignored, even for an Extrusion, whereas
        /// RhinoCommon tests the geometry and gives false for a surface that is not flat.
        /// </summary>
        public bool IsPlanar() => true;
        public bool IsPlanar(double tolerance) => true;
        public bool TryGetPlane(out Plane plane) { plane = Pl; return Pl.IsValid; }
        public bool TryGetPlane(out Plane plane, double tolerance) => TryGetPlane(out plane);
        public abstract Brep ToBrep();
        public override bool IsValid => Pl.IsValid && U.Length != 0 && V.Length != 0;
        internal override IEnumerable<Point3d> Points() { yield return Pl.PointAt(U.T0, V.T0); yield return Pl.PointAt(U.T1, V.T0); yield return Pl.PointAt(U.T1, V.T1); yield return Pl.PointAt(U.T0, V.T1); }
        internal override void ApplyTransform(Transform xf)
        {
            var c = Points().Select(p => xf * p).ToList(); var pl = Pl;
            if (!pl.Transform(xf)) return;
            Pl = pl; var q = c.Select(p => { pl.ClosestParameter(p, out var u, out var v); return (u, v); }).ToList();
            U = new Interval(q[0].u, q[2].u); V = new Interval(q[0].v, q[2].v);
        }
    }

    public class PlaneSurface : Surface
    {
        public PlaneSurface(Plane plane, Interval xExtents, Interval yExtents) { Pl = plane; U = xExtents; V = yExtents; }
        public override Brep ToBrep() => IsValid ? BrepBuild.Polygon(Points().ToList(), Pl) : null;
        protected override GeometryBase DuplicateCore() => new PlaneSurface(Pl, U, V);
    }

    /// <summary>A closed planar profile swept along a straight path.</summary>
    public class Extrusion : Surface
    {
        internal Curve Profile; internal Vector3d Path; internal bool Capped;
        /// <summary>
        /// The constructor and Create are internal in this stub, while RhinoCommon makes
        /// Extrusion.Create public.
        /// </summary>
        internal Extrusion(Curve profile, Vector3d path, bool cap) { Profile = profile; Path = path; Capped = cap; if (profile != null) profile.TryGetPlane(out Pl); }
        internal static Extrusion Create(Curve planarCurve, double height, bool cap)
        {
            if (planarCurve == null || !planarCurve.TryGetPlane(out var pl)) return null;
            return new Extrusion(planarCurve.DuplicateCurve(), pl.Normal * height, cap && planarCurve.IsClosed);
        }
        public override bool IsValid => Profile != null && Profile.IsValid && !Path.IsTiny(1e-12);
        /// <summary>
        /// splitKinkyFaces is ignored here, while RhinoCommon splits faces at kinks when it is
        /// true.
        /// </summary>
        public Brep ToBrep(bool splitKinkyFaces) => IsValid ? BrepBuild.Extrude(Profile, Path, Capped, Capped) : null;
        public override Brep ToBrep() => ToBrep(true);
        internal override IEnumerable<Point3d> Points() => Profile.P.Concat(Profile.P.Select(p => p + Path));
        internal override void ApplyTransform(Transform xf) { var a = xf * Profile.P[0]; Profile.Transform(xf); Path = xf * (Profile.P[0] + Path) - Profile.P[0]; Profile.TryGetPlane(out Pl); }
        protected override GeometryBase DuplicateCore() => new Extrusion(Profile.DuplicateCurve(), Path, Capped);
    }

    public class AreaMassProperties : IDisposable
    {
        /// <summary>
        /// Dispose does nothing in this stub; in RhinoCommon it frees the native data behind the
        /// object.
        /// </summary>
        public void Dispose() { }
        public double Area { get; private set; }
        public Point3d Centroid { get; private set; }
        internal static AreaMassProperties Of(IEnumerable<FaceData> faces)
        {
            double a = 0; var c = Vector3d.Zero;
            foreach (var f in faces) { var fa = f.Area; a += fa; c += (Vector3d)f.Centroid * fa; }
            return a > 0 ? new AreaMassProperties { Area = a, Centroid = (Point3d)(c / a) } : null;
        }
        public static AreaMassProperties Compute(Brep brep) => brep == null ? null : Of(brep.F);
        public static AreaMassProperties Compute(Surface surface) => surface is BrepFace f ? Of(new[] { f.Data }) : surface?.ToBrep() is Brep b ? Of(b.F) : null;
        public static AreaMassProperties Compute(Curve closedPlanarCurve)
        {
            if (closedPlanarCurve == null || !closedPlanarCurve.IsClosed || !closedPlanarCurve.TryGetPlane(out var pl)) return null;
            return Of(new[] { new FaceData { Pl = pl, L = { Loop3.FromCurve(closedPlanarCurve) } }.Normalize() });
        }
    }

    public class VolumeMassProperties : IDisposable
    {
        public void Dispose() { }
        public double Volume { get; private set; }
        public Point3d Centroid { get; private set; }
        /// <summary>Divergence theorem over the planar faces (exact for closed polyhedral breps); null for open breps.</summary>
        public static VolumeMassProperties Compute(Brep brep)
        {
            if (brep == null || !brep.IsSolid) return null;
            double vol = 0; var c = new double[3];
            foreach (var f in brep.F)
            {
                var m = f.Moments(); var n = f.N; var o = f.Pl.Origin; var x = f.Pl.XAxis; var y = f.Pl.YAxis;
                vol += m[0] * (n * (Vector3d)f.Centroid) / 3;
                double[] oo = { o.X, o.Y, o.Z }, xx = { x.X, x.Y, x.Z }, yy = { y.X, y.Y, y.Z }, nn = { n.X, n.Y, n.Z };
                for (int k = 0; k < 3; k++)
                    c[k] += nn[k] * (oo[k] * oo[k] * m[0] + 2 * oo[k] * (xx[k] * m[1] + yy[k] * m[2]) + xx[k] * xx[k] * m[3] + 2 * xx[k] * yy[k] * m[4] + yy[k] * yy[k] * m[5]);
            }
            if (Math.Abs(vol) < 1e-300) return null;
            return new VolumeMassProperties { Volume = Math.Abs(vol), Centroid = new Point3d(c[0] / (2 * vol), c[1] / (2 * vol), c[2] / (2 * vol)) };
        }
    }
}
