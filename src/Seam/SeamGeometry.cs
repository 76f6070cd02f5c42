/*
 * Static helpers for a seam workflow in Rhino: they look up document objects by id, derive planes
 * and directions relative to the active construction plane, split breps with a bounded planar
 * surface, filter edges lying on a plane, and add results back as curves or linear dimensions. The
 * methods share no state apart from the RhinoDoc each one receives, so they can be chained freely.
 * A typical chain picks brep ids, turns them into Brep instances, splits them with a plane,
 * selects the edges left on that plane and annotates them.
 */
using System.Drawing;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ModelingCommands.Seam;

internal static class SeamGeometry
{
    /// <summary>
    /// Offsets a copy of a linear curve sideways within the active CPlane. The ends are projected
    /// onto the CPlane to get the in-plane axis. A preferred side (±Y for roughly horizontal lines,
    /// ±X otherwise, chosen by left) is made perpendicular to that axis. Example: axis along X with
    /// left=true gives primaryDir -Y, which is already perpendicular, so the copy moves offset
    /// units toward -Y. Every failure prints a message and returns false.
    /// </summary>
    internal static bool TryDuplicateLinePerpInCPlane(
        RhinoDoc doc,
        Guid lineId,
        double offset,
        bool left,
        double tol,
        double angleTolDeg,
        out Guid newLineId,
        out Vector3d usedDirection)
    {
        newLineId = Guid.Empty;
        usedDirection = Vector3d.Unset;

        var obj = doc.Objects.FindId(lineId);
        if (obj?.Geometry is not Curve curve || !curve.IsLinear(tol))
        {
            RhinoApp.WriteLine("[错误] 该对象不是线性曲线。");
            return false;
        }

        var view = doc.Views.ActiveView;
        if (view is null)
        {
            RhinoApp.WriteLine("[错误] 未检测到活动视图。");
            return false;
        }
        var cplane = view.ActiveViewport.ConstructionPlane();

        var a = curve.PointAtStart;
        var b = curve.PointAtEnd;

        // Projection drops any height above the CPlane, so a line standing normal to the CPlane
        // collapses to a point and is rejected below.
        var a2 = cplane.ClosestPoint(a);
        var b2 = cplane.ClosestPoint(b);

        var axis = b2 - a2;
        if (!axis.Unitize() || axis.IsTiny(tol))
        {
            RhinoApp.WriteLine("[错误] 直线与 CPlane 关系异常，无法确定平面内方向。");
            return false;
        }

        var X = cplane.XAxis; X.Unitize();
        var Y = cplane.YAxis; Y.Unitize();
        var Z = cplane.ZAxis; Z.Unitize();

        // VectorAngle returns 0 to 180 degrees, so a line pointing along -X (about 180) also
        // counts as horizontal.
        var angleToX = RhinoMath.ToDegrees(Vector3d.VectorAngle(axis, X));
        bool isHorizontal = Math.Abs(angleToX) <= angleTolDeg ||
                            Math.Abs(angleToX - 180.0) <= angleTolDeg;

        Vector3d primaryDir = isHorizontal ? (left ? -Y : +Y) : (left ? +X : -X);

        // Subtracting the projection onto the unit axis leaves only the part of primaryDir that is
        // perpendicular to the line.
        var parallel = primaryDir * axis;
        var dir = primaryDir - axis * parallel;
        // Fallback for when nothing perpendicular is left: the in-plane normal Z×axis is used,
        // then flipped to agree with primaryDir, or with the helper axis when it is orthogonal to
        // primaryDir.
        if (!dir.Unitize() || dir.IsTiny(tol))
        {
            dir = Vector3d.CrossProduct(Z, axis);
            if (!dir.Unitize() || dir.IsTiny(tol))
            {
                RhinoApp.WriteLine("[错误] 无法确定偏移方向。");
                return false;
            }
            var t = Vector3d.Multiply(dir, primaryDir);
            if (Math.Abs(t) <= 1e-9)
            {
                var helper = isHorizontal ? Y : X;
                var desiredSign = isHorizontal ? (left ? -1.0 : +1.0) : (left ? +1.0 : -1.0);
                if (Vector3d.Multiply(dir, helper) * desiredSign < 0)
                    dir.Reverse();
            }
            else if (t < 0) dir.Reverse();
        }

        usedDirection = dir;

        // dir is unit length, so offset is a distance in model units, and a negative offset moves
        // the copy to the opposite side.
        var translation = Transform.Translation(dir * offset);
        var dup = curve.DuplicateCurve();
        if (!dup.Transform(translation))
        {
            RhinoApp.WriteLine("[错误] 平移失败。");
            return false;
        }

        // Copying the source attributes keeps its layer and other settings, while the copy is
        // forced to display white.
        var attr = obj.Attributes.Duplicate();
        attr.ColorSource = ObjectColorSource.ColorFromObject;
        attr.ObjectColor = Color.White;
        newLineId = doc.Objects.AddCurve(dup, attr);

        doc.Views.Redraw();
        // AddCurve returns Guid.Empty on failure, which becomes the false result.
        return newLineId != Guid.Empty;
    }

    /// <summary>
    /// Prompts for any number of breps, accepting preselected ones. Returns their ids in pick order
    /// without duplicates; a cancel or any non-object result gives an empty list.
    /// </summary>
    internal static IReadOnlyList<Guid> PickBreps(string prompt)
    {
        using var go = new GetObject();
        go.SetCommandPrompt(prompt);
        go.SubObjectSelect = false;
        go.GeometryFilter = ObjectType.Brep;
        go.EnablePreSelect(true, true);
        go.DeselectAllBeforePostSelect = false;

        // A maximum of 0 means no upper limit on the number of objects.
        if (go.GetMultiple(0, 0) != GetResult.Object)
            return [];

        var seen = new HashSet<Guid>();
        var list = new List<Guid>(go.ObjectCount);
        for (var i = 0; i < go.ObjectCount; i++)
        {
            var id = go.Object(i).ObjectId;
            if (id == Guid.Empty) continue;
            if (seen.Add(id))
                list.Add(id);
        }
        return list;
    }

    /// <summary>
    /// A null document, an empty id or an object without geometry gives false with plane left
    /// Unset.
    /// </summary>
    internal static bool TryGetPlaneFromObject(RhinoDoc doc, Guid objectId, double tol, out Plane plane)
    {
        plane = Plane.Unset;

        if (doc is null || objectId == Guid.Empty) return false;

        var rhinoObject = doc.Objects.FindId(objectId);
        if (rhinoObject?.Geometry is null) return false;

        return TryGetPlaneFromGeometry(rhinoObject.Geometry, tol, out plane);
    }

    /// <summary>
    /// Succeeds only for a single-face planar brep, an extrusion that converts to one, or a surface
    /// whose TryGetPlane succeeds; any other geometry returns false.
    /// </summary>
    internal static bool TryGetPlaneFromGeometry(GeometryBase geometry, double tol, out Plane plane)
    {
        plane = Plane.Unset;

        if (geometry is null) return false;

        switch (geometry)
        {
            case Brep brep:
                return TryGetPlaneFromBrep(brep, tol, out plane);

            // Extrusion derives from Surface, so this case must come before the Surface case to go
            // through the single-face brep check.
            case Extrusion extrusion:
                return TryGetPlaneFromBrep(extrusion.ToBrep(), tol, out plane);

            // This overload takes no tolerance, so tol is not applied to plain surfaces.
            case Surface surface:
                return surface.TryGetPlane(out plane);
        }

        return false;
    }

    private static bool TryGetPlaneFromBrep(Brep brep, double tol, out Plane plane)
    {
        plane = Plane.Unset;

        // Multi-face breps such as boxes are rejected even when one of their faces is planar.
        if (brep is null || brep.Faces.Count != 1) return false;

        var face = brep.Faces[0];
        if (face is null || !face.IsPlanar(tol)) return false;

        return face.TryGetPlane(out plane);
    }

    /// <summary>
    /// Builds a plane that contains the line direction and the CPlane normal, so it stands upright
    /// on the CPlane along the line. The origin is the line start or its midpoint. Example: a line
    /// along world X with cpNormal world Z gives normal X×Z = -Y, a vertical plane through the
    /// line. Returns false when the curve is missing or runs parallel to cpNormal.
    /// </summary>
    internal static bool TryBuildPerpPlane(RhinoDoc doc, Guid lineId, Vector3d cpNormal, bool useMidpoint, double tol, out Plane plane)
    {
        plane = Plane.Unset;

        var rhinoObject = doc.Objects.FindId(lineId);
        var curve = rhinoObject?.Geometry as Curve;
        if (curve is null) return false;

        Point3d origin;
        Vector3d dir;

        if (curve is LineCurve lineCurve)
        {
            var line = lineCurve.Line;
            dir = line.Direction;
            origin = useMidpoint ? line.PointAt(0.5) : line.From;
        }
        else if (curve is PolylineCurve polylineCurve &&
                 polylineCurve.TryGetPolyline(out var polyline) &&
                 polyline.Count >= 2)
        {
            // Only the first and last vertices are used, so the direction is the chord, not any
            // single segment.
            dir = polyline[^1] - polyline[0];
            origin = useMidpoint ? 0.5 * (polyline[0] + polyline[^1]) : polyline[0];
        }
        else
        {
            // Other curves use the tangent at the start or at the domain midpoint, which is not
            // necessarily the arc-length midpoint.
            var dom = curve.Domain;
            var t = useMidpoint ? 0.5 * (dom.T0 + dom.T1) : dom.T0;
            origin = curve.PointAt(t);
            dir = curve.TangentAt(t);
        }

        // A zero direction stays zero here and yields a tiny cross product that is rejected below.
        dir.Unitize();

        var n = cpNormal;
        n.Unitize();

        var planeNormal = Vector3d.CrossProduct(dir, n);
        if (!planeNormal.Unitize() || planeNormal.IsTiny(tol)) return false;

        plane = new Plane(origin, planeNormal);
        return true;
    }

    /// <summary>
    /// Skips empty ids, missing objects and unsupported geometry, so the result can be shorter than
    /// ids and lose index correspondence. Extrusions, surfaces and meshes are converted only when
    /// allowConvert is set; duplicate adds a DuplicateBrep copy instead.
    /// </summary>
    internal static IReadOnlyList<Brep> IdsToBreps(RhinoDoc doc, IEnumerable<Guid> ids, bool duplicate, bool allowConvert)
    {
        var list = new List<Brep>();

        foreach (var id in ids)
        {
            if (id == Guid.Empty) continue;

            var obj = doc.Objects.Find(id);
            if (obj is null) continue;

            Brep? candidate = null;
            switch (obj.Geometry)
            {
                case Brep existing:
                    candidate = existing;
                    break;

                case Extrusion extrusion when allowConvert:
                    candidate = extrusion.ToBrep();
                    break;

                case Surface surface when allowConvert:
                    candidate = Brep.CreateFromSurface(surface);
                    break;

                case Mesh mesh when allowConvert:
                    // If the conversion returns null, the candidate check below skips it.
                    candidate = Brep.CreateFromMesh(mesh, false);
                    break;
            }

            if (candidate is not null)
            {
                list.Add(duplicate ? candidate.DuplicateBrep() : candidate);
            }
        }

        return list;
    }

    /// <summary>
    /// Uses volume mass properties for solids and area mass properties otherwise; throws if that
    /// computation returns null.
    /// </summary>
    internal static Point3d BrepCentroid(Brep brep)
    {
        if (brep.IsSolid)
        {
            using var volumeMass = VolumeMassProperties.Compute(brep);
            if (volumeMass is not null)
                return volumeMass.Centroid;
        }
        else
        {
            using var areaMass = AreaMassProperties.Compute(brep);
            if (areaMass is not null)
                return areaMass.Centroid;
        }

        throw new InvalidOperationException("无法计算 Brep 质心。");
    }

    /// <summary>
    /// Splits the brep with a finite rectangle lying in plane, sized to cover the brep's footprint.
    /// The bounding box is taken in plane coordinates, so its X/Y ranges are the plane's u/v ranges
    /// and feed the rectangle intervals directly. Example: a footprint u from 0 to 10 with margin
    /// 0.05 gives half width 5.25 around centre 5, so the interval is -0.25..10.25. The iterator
    /// runs only when enumerated.
    /// </summary>
    internal static IEnumerable<Brep> SplitWithPlaneSurfaceCoveringProjection(
        Brep brep, Plane plane, double tol, double margin = 0.05)
    {
        var world = Transform.PlaneToPlane(plane, Plane.WorldXY);
        var bb = brep.GetBoundingBox(world);
        if (!bb.IsValid) yield break;

        var min = bb.Min;
        var max = bb.Max;

        var cx = 0.5 * (min.X + max.X);
        var cy = 0.5 * (min.Y + max.Y);
        var hx = 0.5 * (max.X - min.X);
        var hy = 0.5 * (max.Y - min.Y);

        hx *= 1.0 + margin;
        hy *= 1.0 + margin;

        // A footprint thinner than tol would give a degenerate rectangle, so that half size
        // becomes a tenth of the world box diagonal, but at least 10·tol.
        if (hx < tol || hy < tol)
        {
            var diag = Math.Max(
                brep.GetBoundingBox(true).Diagonal.Length * 0.1,
                tol * 10.0);
            if (hx < tol) hx = diag;
            if (hy < tol) hy = diag;
        }

        var splitterSurf = new PlaneSurface(
            plane,
            new Interval(cx - hx, cx + hx),
            new Interval(cy - hy, cy + hy));

        var splitter = splitterSurf.ToBrep();

        // A null result from Split yields an empty sequence.
        var parts = brep.Split(splitter, tol);
        if (parts is not null)
            foreach (var p in parts)
                yield return p;
    }

    /// <summary>
    /// Keeps edges at least tol long whose two end points lie within tol of the plane and that
    /// touch exactly one face. Only the end points are tested, so a curved edge bulging off the
    /// plane between its ends still qualifies.
    /// </summary>
    internal static List<BrepEdge> BrepEdgesOnPlane(Brep brep, Plane plane, double tol)
    {
        var list = new List<BrepEdge>();

        foreach (var e in brep.Edges)
        {
            if (e.GetLength() < tol)
                continue;

            var dStart = Math.Abs(plane.DistanceTo(e.PointAtStart));
            var dEnd = Math.Abs(plane.DistanceTo(e.PointAtEnd));

            bool startOn = dStart <= tol;
            bool endOn = dEnd <= tol;

            if (!startOn || !endOn) continue;

            if (e.AdjacentFaces().Length != 1) continue;

            list.Add(e);
        }

        return list;
    }

    /// <summary>
    /// sign is the signed distance and is positive on the normal side; dir then points against the
    /// normal. When center is within tol of the plane, dir is zero. Example: WorldXY with center
    /// (0,0,3) gives foot (0,0,0), distance 3, sign 3 and dir (0,0,-1).
    /// </summary>
    internal static (Vector3d dir, double distance, Point3d footPoint, double sign) VectorCenterToPlanePerp(
        Point3d center,
        Plane plane,
        double tol = 1e-9)
    {
        var sign = plane.DistanceTo(center);

        var foot = plane.ClosestPoint(center);

        var v = foot - center;
        var distance = v.Length;

        var dir = new Vector3d(v);
        if (!dir.Unitize() || distance <= tol)
            dir = Vector3d.Zero;

        return (dir, distance, foot, sign);
    }

    /// <summary>
    /// Probes a point 10 units along the upper normal and keeps that normal only if the point's
    /// signed distance from the lower plane exceeds seamLen; otherwise the reversed normal is
    /// returned.
    /// </summary>
    internal static Vector3d GetDirection(Plane upperPlane, Plane underPlane, double seamLen)
    {
        var upDir = upperPlane.Normal;
        upDir.Unitize();

        var upPoint = upperPlane.Origin + upDir * 10.0;

        upDir = underPlane.DistanceTo(upPoint) > seamLen ? upDir : -upDir;
        return upDir;
    }

    /// <summary>
    /// Adds one linear dimension per edge, each showing the same text built from startLen, interval
    /// and holeHeight rather than a measured length. Returns the ids of the dimensions that were
    /// added. Each dimension lies in a plane through the edge midpoint that contains the edge
    /// direction and the CPlane normal.
    /// </summary>
    internal static IEnumerable<Guid> AddEdgeDim(
        RhinoDoc doc,
        IEnumerable<BrepEdge> edges,
        double startLen, double interval, double holeHeight,
        double textHeight,
        string? layerName,
        string? fontName,
        bool italic = false, bool bold = false)
    {
        var dimText = $"起始{startLen}间隔{interval}角码高度{holeHeight}";

        // Finds the arc-length midpoint, falling back to the domain midpoint if normalisation
        // fails, and to the start for zero-length curves.
        static Point3d Midpoint(BrepEdge edge)
        {
            var crv = edge.EdgeCurve;
            if (crv is null)
                return edge.PointAt(edge.Domain.Mid);

            var length = crv.GetLength();
            if (length <= RhinoMath.ZeroTolerance)
                return crv.PointAtStart;

            if (crv.NormalizedLengthParameter(0.5, out var t))
                return crv.PointAt(t);

            var dom = crv.Domain;
            return crv.PointAt(0.5 * (dom.T0 + dom.T1));
        }

        // This is the start-to-end chord, so a closed edge gives zero and falls back to world X
        // below.
        static Vector3d EdgeDirection(BrepEdge edge)
        {
            var crv = edge.EdgeCurve;
            if (crv is null)
                return edge.PointAtEnd - edge.PointAtStart;

            var dom = crv.Domain;
            var p0 = crv.PointAt(dom.T0);
            var p1 = crv.PointAt(dom.T1);
            return p1 - p0;
        }

        // Uses WorldXY when there is no active view.
        var cplane = doc.Views.ActiveView?.ActiveViewport.ConstructionPlane() ?? Plane.WorldXY;

        var attr = new ObjectAttributes();
        if (!string.IsNullOrWhiteSpace(layerName))
        {
            // Reuses an existing layer of that name or creates it in white; all dimensions share
            // the resulting index.
            var layerIndex = doc.Layers.FindName(layerName)?.Index ?? doc.Layers.Add(layerName, Color.White);

            attr.LayerIndex = layerIndex;
        }

        var result = new List<Guid>();

        foreach (var edge in edges)
        {
            var mid = Midpoint(edge);

            var edgeDir = EdgeDirection(edge);
            if (!edgeDir.Unitize())
                edgeDir = Vector3d.XAxis;

            var normal = cplane.ZAxis;
            if (!normal.Unitize())
                normal = Vector3d.YAxis;
            // Example: an edge of length 10 with textHeight 2.5 gives max(4, 12.5) = 12.5, so
            // short edges still get a readable dimension.
            var span = Math.Max(edge.GetLength() * 0.4, textHeight * 5.0);

            var p0 = mid - edgeDir * (span * 0.5);
            var p1 = mid + edgeDir * (span * 0.5);

            var textAbove = textHeight * 4.0;
            var p2 = mid + normal * textAbove;

            // If the fit does not report Success, for instance with collinear points from an edge
            // parallel to the normal, the CPlane is used instead.
            var dimPlane = PlaneFitResult.Success != Plane.FitPlaneToPoints(new[] { p0, p1, p2 }, out var plane)
               ? cplane : plane;

            var pt0 = dimPlane.ClosestPoint(p0);
            var pt1 = dimPlane.ClosestPoint(p1);
            var ptT = dimPlane.ClosestPoint(p2);

            // LinearDimension takes 2D coordinates in dimPlane, so each point is projected and
            // converted to plane parameters.
            dimPlane.ClosestParameter(pt0, out var u0, out var v0);
            var uv0 = new Point2d(u0, v0);

            dimPlane.ClosestParameter(pt1, out var u1, out var v1);
            var uv1 = new Point2d(u1, v1);

            dimPlane.ClosestParameter(ptT, out var uT, out var vT);
            var uvText = new Point2d(uT, vT);

            var dim = new LinearDimension(dimPlane, uv0, uv1, uvText);

            dim.TextHeight = textHeight;
            dim.PlainText = dimText;

            // Each added dimension receives its own copy of the attributes.
            var attrCopy = attr.Duplicate();

            var dimId = doc.Objects.AddLinearDimension(dim, attrCopy);
            if (dimId != Guid.Empty)
                result.Add(dimId);
        }

        doc.Views.Redraw();

        return result;
    }
}
