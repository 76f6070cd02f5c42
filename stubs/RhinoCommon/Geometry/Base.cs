// Stand-in for Rhino's API (RhinoCommon): CommonObject, GeometryBase, Point, CurveList and the small enums of Rhino.Geometry.
namespace Rhino.Runtime
{
    public abstract class CommonObject : IDisposable
    {
        public virtual bool IsValid => true;
        /// <summary>
        /// Does nothing in this stub, and the object stays usable afterwards; in Rhino, Dispose
        /// frees the native object behind it, after which the object must not be used.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Rhino.Collections
{
    public class CurveList : List<Rhino.Geometry.Curve>
    {
        public CurveList() { }
        public CurveList(IEnumerable<Rhino.Geometry.Curve> curves) : base(curves) { }
    }
}

namespace Rhino.Geometry
{
    public abstract class GeometryBase : Rhino.Runtime.CommonObject
    {
        internal Dictionary<string, string> UserStrings = new Dictionary<string, string>();
        public string GetUserString(string key) => key != null && UserStrings.TryGetValue(key, out var v) ? v : null;
        public bool SetUserString(string key, string value)
        {
            if (string.IsNullOrEmpty(key)) return false;
            if (value == null) UserStrings.Remove(key); else UserStrings[key] = value;
            return true;
        }
        /// <summary>Points that carry the geometry (transforms act on these).</summary>
        internal abstract IEnumerable<Point3d> Points();
        internal abstract void ApplyTransform(Transform xf);
        protected abstract GeometryBase DuplicateCore();
        public GeometryBase Duplicate()
        {
            var g = DuplicateCore();
            g.UserStrings = new Dictionary<string, string>(UserStrings);
            return g;
        }
        public bool Transform(Transform xf)
        {
            if (!xf.IsValid) return false;
            ApplyTransform(xf);
            return true;
        }
        public bool Translate(Vector3d v) => Transform(Geometry.Transform.Translation(v));
        public bool Translate(double x, double y, double z) => Translate(new Vector3d(x, y, z));
        public bool Scale(double s) => Transform(Geometry.Transform.Scale(Point3d.Origin, s));
        /// <summary>
        /// The accurate flag is ignored in this stub, and the box always bounds the points from
        /// Points(); in Rhino, false may give a quicker, looser box.
        /// </summary>
        public BoundingBox GetBoundingBox(bool accurate) => new BoundingBox(Points());
        public BoundingBox GetBoundingBox(Transform xform) => new BoundingBox(Points().Select(p => xform * p));
        public BoundingBox GetBoundingBox(Plane plane)
        {
            var t = Geometry.Transform.ChangeBasisToPlane(plane);
            return GetBoundingBox(t);
        }
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location) { Location = location; }
        public Point3d Location { get; set; }
        public override bool IsValid => Location.IsValid;
        internal override IEnumerable<Point3d> Points() { yield return Location; }
        internal override void ApplyTransform(Transform xf) => Location = xf * Location;
        protected override GeometryBase DuplicateCore() => new Point(Location);
    }

    public enum CurveEnd { None = 0, Start = 1, End = 2, Both = 3 }
    public enum CurveExtensionStyle { Line = 0, Arc = 1, Smooth = 2 }
    public enum CurveOffsetCornerStyle { None = 0, Sharp = 1, Round = 2, Smooth = 3, Chamfer = 4 }
    public enum LoftType { Normal = 0, Loose = 1, Tight = 2, Straight = 3, Developable = 4, Uniform = 5 }
    public enum EdgeAdjacency { None = 0, Naked = 1, Interior = 2, NonManifold = 3 }
    public enum BrepLoopType { Unknown = 0, Outer = 1, Inner = 2, Slit = 3, CurveOnSurface = 4, PointOnSurface = 5 }
    public enum BrepSolidOrientation { None = 0, Outward = 1, Inward = -1, Unknown = 2 }
    public enum PointFaceRelation { Exterior = 0, Interior = 1, Boundary = 2 }
    public enum PointContainment { Unset, Inside, Outside, Coincident }
    public enum AnnotationType { Unset = 0, Aligned = 1, Angular = 2, Diameter = 3, Radius = 4, Rotated = 5, Ordinate = 6, ArcLen = 7, CenterMark = 8, Text = 9, Leader = 10, Angular3pt = 11 }
    public enum TextJustification { None = 0, Left = 1, Center = 2, Right = 4, Bottom = 65536, Middle = 131072, Top = 262144, BottomLeft = 65537, BottomCenter = 65538, BottomRight = 65540, MiddleLeft = 131073, MiddleCenter = 131074, MiddleRight = 131076, TopLeft = 262145, TopCenter = 262146, TopRight = 262148 }
}
