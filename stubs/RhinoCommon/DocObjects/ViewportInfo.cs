// Stand-in for Rhino's API (Rhino.DocObjects.ViewportInfo): a camera and its frustum, as set by the caller.
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class ViewportInfo
    {
        public bool IsParallelProjection { get; private set; }
        internal Point3d CameraLocation { get; private set; } = Point3d.Origin;
        internal Vector3d CameraDirection { get; private set; } = -Vector3d.ZAxis;
        internal Vector3d CameraUp { get; private set; } = Vector3d.YAxis;
        internal double FrustumLeft { get; private set; } = -1;
        internal double FrustumRight { get; private set; } = 1;
        internal double FrustumBottom { get; private set; } = -1;
        internal double FrustumTop { get; private set; } = 1;
        internal double FrustumNear { get; private set; } = 0.1;
        internal double FrustumFar { get; private set; } = 100;

        /// <summary>
        /// Only the projection flag changes in this stub, and symmetricFrustum is ignored, so the
        /// frustum and camera stay as they were; in Rhino, a true flag makes the resulting frustum
        /// symmetric.
        /// </summary>
        public bool ChangeToParallelProjection(bool symmetricFrustum)
        {
            IsParallelProjection = true;
            return true;
        }

        public bool SetCameraLocation(Point3d location)
        {
            if (!location.IsValid) return false;
            CameraLocation = location;
            return true;
        }

        public bool SetCameraDirection(Vector3d direction)
        {
            if (!direction.IsValid || direction.IsTiny(RhinoMath.ZeroTolerance)) return false;
            CameraDirection = direction;
            return true;
        }

        public bool SetCameraUp(Vector3d up)
        {
            if (!up.IsValid || up.IsTiny(RhinoMath.ZeroTolerance)) return false;
            CameraUp = up;
            return true;
        }

        public bool SetFrustum(double left, double right, double bottom, double top, double nearDistance, double farDistance)
        {
            if (!(left < right && bottom < top && nearDistance < farDistance) || (!IsParallelProjection && nearDistance <= 0)) return false;
            (FrustumLeft, FrustumRight, FrustumBottom, FrustumTop, FrustumNear, FrustumFar) = (left, right, bottom, top, nearDistance, farDistance);
            return true;
        }

        /// <summary>Sets near and far so the box lies between them along the camera direction.</summary>
        public bool SetFrustumNearFar(BoundingBox boundingBox)
        {
            if (!boundingBox.IsValid || !IsValidCamera) return false;
            var dir = CameraDirection;
            dir.Unitize();
            double near = double.MaxValue, far = double.MinValue;
            foreach (var p in boundingBox.GetCorners())
            {
                var d = (p - CameraLocation) * dir;
                near = Math.Min(near, d);
                far = Math.Max(far, d);
            }
            if (!IsParallelProjection) near = Math.Max(near, far * 1e-4);
            if (far - near < RhinoMath.SqrtEpsilon) far = near + 1.0;
            FrustumNear = near;
            FrustumFar = far;
            return true;
        }

        public bool IsValidCamera => CameraLocation.IsValid && CameraDirection.IsValid && CameraUp.IsValid
            && !CameraDirection.IsTiny(RhinoMath.ZeroTolerance)
            && !Vector3d.CrossProduct(CameraDirection, CameraUp).IsTiny(RhinoMath.SqrtEpsilon);

        public bool IsValidFrustum => FrustumLeft < FrustumRight && FrustumBottom < FrustumTop && FrustumNear < FrustumFar
            && (IsParallelProjection || FrustumNear > 0);
    }
}
