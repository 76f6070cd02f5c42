/*
 * Names the active viewport by its construction plane and lets the user draw a cut line on that
 * plane in a parallel view. TryDrawCutLineOn2dView checks the document, view and projection and
 * names the view with ClassifyViewport. It then takes two points constrained to the construction
 * plane, adds a line between them and returns its id and the plane's unit normal.
 */
namespace ModelingCommands.Seam;

using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Drawing;

internal static class ViewportUtilities
{
    /// <summary>
    /// Largest angle in degrees between the construction-plane normal and an axis that still counts
    /// as a match.
    /// </summary>
    private const double DefaultAngleToleranceDegrees = 5.0;

    /// <summary>
    /// Tests the normal against six axis directions in a fixed order and returns the first within
    /// tolerance; a normal of (0, 0.05, 1) is about 2.9 degrees from +Z and gives TOP. A null
    /// viewport gives world XY and ORTHO, and a zero or unmatched normal also gives ORTHO.
    /// </summary>
    internal static string ClassifyViewport(RhinoViewport? viewport, out Plane constructionPlane, double angTolDeg = DefaultAngleToleranceDegrees)
    {
        constructionPlane = viewport?.ConstructionPlane() ?? Plane.WorldXY;
        if (viewport is null)
        {
            return "ORTHO";
        }

        var cpNormal = constructionPlane.ZAxis;
        if (!cpNormal.Unitize())
        {
            return "ORTHO";
        }

        // Z 轴正方向 = TOP
        if (AngleTo(cpNormal, Vector3d.ZAxis) <= angTolDeg)
        {
            return "TOP";
        }

        // Z 轴反方向 = BOTTOM
        if (AngleTo(cpNormal, -Vector3d.ZAxis) <= angTolDeg)
        {
            return "BOTTOM";
        }

        // Y 轴反方向 = FRONT（前视图工作平面法向指向 -Y）
        if (AngleTo(cpNormal, -Vector3d.YAxis) <= angTolDeg)
        {
            return "FRONT";
        }

        // Y 轴正方向 = BACK
        if (AngleTo(cpNormal, Vector3d.YAxis) <= angTolDeg)
        {
            return "BACK";
        }

        // X 轴正方向 = RIGHT
        if (AngleTo(cpNormal, Vector3d.XAxis) <= angTolDeg)
        {
            return "RIGHT";
        }

        // X 轴反方向 = LEFT
        if (AngleTo(cpNormal, -Vector3d.XAxis) <= angTolDeg)
        {
            return "LEFT";
        }

        return "ORTHO";
    }

    internal static bool TryDrawCutLineOn2dView(RhinoDoc doc, out Guid lineId, out Vector3d cplaneNormal)
    {
        lineId = Guid.Empty;
        cplaneNormal = Vector3d.Unset;

        if (doc is null)
        {
            RhinoApp.WriteLine("未检测到活动文档。");
            return false;
        }

        var views = doc.Views;
        if (views is null)
        {
            RhinoApp.WriteLine("未检测到视图集合。");
            return false;
        }

        var activeView = views.ActiveView;
        if (activeView is null)
        {
            RhinoApp.WriteLine("未检测到活动视图。");
            return false;
        }

        var viewport = activeView.ActiveViewport;
        // Only parallel projections are accepted; perspective and two-point views stop here with
        // lineId still empty.
        if (!viewport.IsParallelProjection)
        {
            RhinoApp.WriteLine("当前为透视/两点透视视图。请使用二维视图 (TOP/FRONT/LEFT/RIGHT...)。");
            return false;
        }

        var viewName = ClassifyViewport(viewport, out var activePlane);
        RhinoApp.WriteLine("当前视图：" + viewName);

        if (!TryGetPointOnCPlane("请选择切线起点（已约束到当前视图平面）", activePlane, out var start))
        {
            return false;
        }

        // The end point is picked with a rubber-band line drawn from the start point.
        if (!TryGetPointOnCPlane("请选择切线终点（已约束到当前视图平面）", activePlane, out var end, start))
        {
            return false;
        }

        var objects = doc.Objects;
        if (objects is null)
        {
            RhinoApp.WriteLine("对象表不可用。");
            return false;
        }

        lineId = objects.AddLine(start, end);
        if (lineId == Guid.Empty)
        {
            RhinoApp.WriteLine("添加切线失败。");
            return false;
        }

        // The normal comes from the same plane the points were constrained to and is returned
        // unitized.
        cplaneNormal = activePlane.ZAxis;
        cplaneNormal.Unitize();

        views.Redraw();
        RhinoApp.WriteLine("已在 " + viewName + " 视图的平面上绘制切线。");
        return true;
    }

    private static bool TryGetPointOnCPlane(string prompt, Plane plane, out Point3d point, Point3d? basePoint = null)
    {
        using var gp = new GetPoint();
        gp.SetCommandPrompt(prompt);
        gp.Constrain(plane, false);
        if (basePoint.HasValue)
        {
            gp.SetBasePoint(basePoint.Value, true);
            gp.DrawLineFromPoint(basePoint.Value, true);
        }

        // Any result other than a point, such as a cancel, returns false with point set to Unset.
        if (gp.Get() != GetResult.Point)
        {
            point = Point3d.Unset;
            return false;
        }

        point = gp.Point();
        return true;
    }

    /// <summary>
    /// Returns the angle in degrees; if VectorAngle throws, 180 is returned, so the comparison
    /// fails for any tolerance below 180.
    /// </summary>
    private static double AngleTo(Vector3d a, Vector3d b)
    {
        try
        {
            return RhinoMath.ToDegrees(Vector3d.VectorAngle(a, b));
        }
        catch
        {
            return 180.0;
        }
    }
}
