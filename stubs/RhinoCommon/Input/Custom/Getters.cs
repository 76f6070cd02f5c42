// Stand-in for Rhino's API (Rhino.Input.Custom): GetString, GetNumber, GetInteger, GetOption, GetPoint on the stand-in command line.
using System.Globalization;
using Rhino.Geometry;

namespace Rhino.Input.Custom
{
    public class GetString : GetBaseClass
    {
        /// <summary>The whole typed line is the string.</summary>
        public GetResult Get()
        {
            while (true)
            {
                var r = Read(DefaultString, out var line);
                if (r == GetResult.NoResult) continue;
                if (r != null) return r.Value;
                StringValue = line.Length == 0 ? DefaultString : line;
                return line.Length == 0 ? Enter(DefaultString != null, GetResult.String) : Done(GetResult.String);
            }
        }
    }

    public class GetNumber : GetBaseClass
    {
        double lower = double.MinValue, upper = double.MaxValue;
        bool strictLower, strictUpper;

        public void SetLowerLimit(double lowerLimit, bool strictlyGreaterThan) => (lower, strictLower) = (lowerLimit, strictlyGreaterThan);

        /// <summary>
        /// This setter is internal here, whereas RhinoCommon's GetNumber.SetUpperLimit is public,
        /// so only code in the stub's own assembly can set an upper bound.
        /// </summary>
        internal void SetUpperLimit(double upperLimit, bool strictlyLessThan) => (upper, strictUpper) = (upperLimit, strictlyLessThan);

        public GetResult Get() => ReadNumber(line =>
            !TryNumber(line, out var v) ? (0, "需要输入数值。")
            : (strictLower ? v <= lower : v < lower) ? (v, $"数值必须{(strictLower ? "大于" : "不小于")} {Format(lower)}。")
            : (strictUpper ? v >= upper : v > upper) ? (v, $"数值必须{(strictUpper ? "小于" : "不大于")} {Format(upper)}。")
            : (v, null));
    }

    public class GetInteger : GetBaseClass
    {
        int lower = int.MinValue;
        bool strictLower;

        public void SetLowerLimit(int lowerLimit, bool strictlyGreaterThan) => (lower, strictLower) = (lowerLimit, strictlyGreaterThan);

        public new int Number() => (int)NumberValue;

        public GetResult Get() => ReadNumber(line =>
            !int.TryParse(line, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? (0, "需要输入整数。")
            : (strictLower ? v <= lower : v < lower) ? (v, $"整数必须{(strictLower ? "大于" : "不小于")} {lower}。")
            : (v, null));
    }

    public class GetOption : GetBaseClass
    {
        public GetResult Get()
        {
            while (true)
            {
                var r = Read(null, out var line);
                if (r == GetResult.NoResult) continue;
                if (r != null) return r.Value;
                if (line.Length == 0) return Enter(false, GetResult.Nothing);
                Console.WriteLine("未知选项：" + line);
            }
        }
    }

    public class GetPoint : GetBaseClass
    {
        Plane? constraint;
        internal Point3d BasePoint = Point3d.Unset;
        internal bool DrawLine;

        /// <summary>Typed points are projected to the plane.</summary>
        public bool Constrain(Plane plane, bool allowElevator)
        {
            if (!plane.IsValid) return false;
            // allowElevator is ignored here; RhinoCommon uses it to let the point leave the plane
            // in elevator mode.
            constraint = plane;
            return true;
        }

        public void SetBasePoint(Point3d basePoint, bool showDistanceInStatusBar) => BasePoint = basePoint;

        /// <summary>
        /// Only a flag is set: startPoint and showDistanceInStatusBar are ignored, whereas
        /// RhinoCommon draws a dynamic line from startPoint while the point is picked.
        /// </summary>
        public void DrawLineFromPoint(Point3d startPoint, bool showDistanceInStatusBar) => DrawLine = true;

        /// <summary>Reads "x,y,z" (or "x,y" with z = 0).</summary>
        public GetResult Get()
        {
            while (true)
            {
                var r = Read(null, out var line);
                if (r == GetResult.NoResult) continue;
                if (r != null) return r.Value;
                if (line.Length == 0) return Enter(false, GetResult.Point);
                var parts = line.Split(',');
                var xyz = new double[3];
                if (parts.Length < 2 || parts.Length > 3 || parts.Select((p, i) => TryNumber(p.Trim(), out xyz[i])).Contains(false))
                {
                    Console.WriteLine("需要输入点坐标 x,y,z。");
                    continue;
                }
                var point = new Point3d(xyz[0], xyz[1], xyz[2]);
                PointValue = constraint.HasValue ? constraint.Value.ClosestPoint(point) : point;
                return Done(GetResult.Point);
            }
        }
    }
}
