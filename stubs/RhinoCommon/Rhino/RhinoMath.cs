// Stand-in for Rhino's API (Rhino.RhinoMath, Rhino.UnitSystem).
namespace Rhino
{
    public enum UnitSystem { None = 0, Millimeters = 2 }

    public static class RhinoMath
    {
        internal const double UnsetValue = -1.23432101234321e+308;
        public const double ZeroTolerance = 2.3283064365386963e-10;
        public const double SqrtEpsilon = 1.490116119384765625e-8;

        public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        public static double ToDegrees(double radians) => radians * 180.0 / Math.PI;

        /// <summary>Factor from one unit system to another: 1 between millimetres and millimetres, and whenever one side is None (as in Rhino).</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to) => 1.0;
    }
}
