/*
 * Turns one brep into a machining drawing: three orthographic views (front, top, side) and a
 * perspective axon view, placed in the Rhino document together with a drawing frame and notes.
 * GenerateViews projects the brep into each view and keeps the axon curves in a cut-inner block,
 * along with any notch-corner cutters projected one group at a time. It then builds a ViewData
 * block per view, scales and arranges the blocks, and commits them to the document, recording the
 * ids. Last, it adds the frame, places a reference copy below it unless inPlace, and moves
 * everything to the insertion point. JoinCornerCurvesByGroupWithJoinCopy then runs Rhino's
 * JoinCopy command on each recorded corner group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;
using Eto.Forms;
using RhinoCommand   = Rhino.Commands.Command;
using EtoCommand     = Eto.Forms.Command;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Returns null when doc or brep is null, when the front display view has no curves, or
        /// when no generated object has a valid bounding box. Otherwise it returns the bounding box
        /// of everything it added, after the final translation, plus the reference id. The
        /// reference id is Guid.Empty when no reference copy was placed. Steps run in a fixed
        /// order: project, build views, scale, arrange, flatten, commit, add the frame, place the
        /// reference, translate, then join corner curves.
        /// </summary>
        private static GenerateViewsResult? GenerateViews(
            RhinoDoc doc,
            Brep brep,
            Rhino.Geometry.Point3d insertionPoint,
            double distance,
            double tolerance,
            ObjectAttributes? sourceAttributes,
            Guid sourceId,
            string? partLabel,
            string? dimStyleOverrideName,
            DimensionStyle? noteDimStyle,
            bool inPlace,
            double? alignCenterX,
            bool enableThicknessLines,
            bool applyCommonNotes,
            bool forceFlattenZ0,
            IReadOnlyList<Brep>? extraBreps,
            IReadOnlyList<Curve>? extraCurves,
            IReadOnlyList<Brep>? highlightBreps,
            IReadOnlyList<CornerCurveGroup>? cornerCurveGroups)
        {
            // Both guards return before anything is computed, so a null input never changes the
            // document.
            if (brep == null || doc == null) return null;
            const double epsilon = RhinoMath.ZeroTolerance;
            // This stays Guid.Empty unless the reference copy is placed, which needs inPlace false
            // and a valid frame bounding box.
            Guid referenceIdResult = Guid.Empty;

            // Settings
            var worldXY = Plane.WorldXY;
            
            // Define orthographic planes for 3 views (unflipped, standard construction coordinates)
            // Front: X is Right, Z is Up. Normal is -Y.
            var planeFront = new Plane(worldXY.Origin, Vector3d.XAxis, Vector3d.ZAxis);
            
            // Top: X is Right, Y is Up (Screen). Normal is Z.
            var planeTop = worldXY;
            
            // Side: Y is Right, Z is Up. Normal is X.
            var planeSide = new Plane(worldXY.Origin, Vector3d.YAxis, Vector3d.ZAxis);

            // Axon: perspective projection onto the front view plane.
            var planeAxon = planeFront;
            // The perspective view uses this derived brep instead of the input brep; its bounding
            // box decides how far away the camera is placed.
            var axonSource = CreateAxonSourceBrepFromCopyPose(brep, tolerance);
            var axonBBox = axonSource.GetBoundingBox(true);
            // The camera distance is twice the source diagonal, so a diagonal of 500 puts the
            // camera 1000 units from the box centre. An invalid box falls back to distance. A size
            // at or below ZeroTolerance becomes max(distance, 1000), so distance 200 gives 1000.
            double axonSize = axonBBox.IsValid ? axonBBox.Diagonal.Length : distance;
            if (axonSize <= epsilon) axonSize = Math.Max(distance, 1000.0);
            double camOffset = axonSize * 2.0;

            // The azimuth and pitch are in degrees and set the viewing direction. The scale is
            // only used later, to size the cut-inner block.
            var (axonAzimuth, axonPitch, axonScale) = CommandInputBridge.GetJiaGongTuAxonSettings();
            var viewDir = DirectionFromAzimuthPitchDeg(axonAzimuth, axonPitch);
            // Unitize returns false for a zero-length vector. In that case the direction becomes
            // (1,1,-1) normalised, about (0.577, 0.577, -0.577).
            if (!viewDir.Unitize())
            {
                // Fallback if settings are degenerate.
                viewDir = new Vector3d(1, 1, -1);
                viewDir.Unitize();
            }
            // The camera sits behind the box centre, against the view direction, so it looks along
            // viewDir through the centre from camOffset away.
            var axonCameraPoint = (axonBBox.IsValid ? axonBBox.Center : Point3d.Origin) - viewDir * camOffset;

            // Project Projections
            // Orthographic: Use fixed planes. Parameter Distance matches object size.
            var infoFrontRaw = ProjectCurvesToView(brep, planeFront, worldXY, distance, tolerance);
            // FilterCurves is materialised with ToList because each filtered list is read again:
            // it feeds the display pass and later the dimensioning.
            var finalInfoFront = FilterCurves(infoFrontRaw).ToList();
            var infoTopRaw   = ProjectCurvesToView(brep, planeTop,   worldXY, distance, tolerance);
            var finalInfoTop = FilterCurves(infoTopRaw).ToList();
            var infoSideRaw  = ProjectCurvesToView(brep, planeSide,  worldXY, distance, tolerance);
            var finalInfoSide = FilterCurves(infoSideRaw).ToList();

            // Additional full-outline and hidden-line passes without self/template occlusion.
            var displayFrontRaw = ProjectDisplayCurvesToView(brep, planeFront, worldXY, tolerance, finalInfoFront);
            // Each display pass gets the filtered dimension curves of the same view, so the
            // display and dimension lists of a view stay paired.
            var finalDisplayFront = FilterCurves(displayFrontRaw).ToList();
            var displayTopRaw   = ProjectDisplayCurvesToView(brep, planeTop,   worldXY, tolerance, finalInfoTop);
            var finalDisplayTop = FilterCurves(displayTopRaw).ToList();
            var displaySideRaw  = ProjectDisplayCurvesToView(brep, planeSide,  worldXY, tolerance, finalInfoSide);
            var finalDisplaySide = FilterCurves(displaySideRaw).ToList();

            // infoAll is only filled on the merged path, when there are no corner groups.
            var infoAll = new System.Collections.Generic.List<CurveProjection>();
            // Holds one list per corner group that produced at least one curve.
            var groupedInfoAll = new System.Collections.Generic.List<System.Collections.Generic.List<CurveProjection>>();
            // Each entry is a slice of vCutInner.Geometries. It is used after commit to find which
            // document ids belong to which corner group.
            var groupedIndexRanges = new System.Collections.Generic.List<(int Start, int Count)>();

            // Axon Projection: true perspective (center of projection = camera position).
            var infoAxonRaw = PerspectiveProjectCurves(axonSource, planeAxon, axonCameraPoint, tolerance);
            // Perspective results lie in the front plane (XZ) until they are rotated below.
            var finalInfoAxon = FilterCurves(infoAxonRaw).ToList();

            // A -90° rotation about X maps (x, y, z) to (x, z, -y). A front-plane point (10, 0, 5)
            // therefore lands at (10, 5, 0) on world XY, next to the orthographic views.
            var xT = Transform.Rotation(-Math.PI / 2.0, Vector3d.XAxis, Point3d.Origin);
            var finalInfoAxonTransformed = new System.Collections.Generic.List<CurveProjection>(finalInfoAxon.Count);
            // Each curve is duplicated before rotating, and invalid ones are skipped. Length,
            // IsHidden and EdgeIndex are carried over unchanged; a rotation does not alter length.
            foreach (var info in finalInfoAxon)
            {
                if (info.Curve == null || !info.Curve.IsValid) continue;
                var transformedCurve = info.Curve.DuplicateCurve();
                if (transformedCurve == null || !transformedCurve.IsValid) continue;
                transformedCurve.Transform(xT);
                finalInfoAxonTransformed.Add(new CurveProjection(transformedCurve, info.Length, info.IsHidden, info.EdgeIndex));
            }

            // When corner groups are given, extraBreps and extraCurves are not projected here.
            // They are still passed on to PlaceReferenceBrepBelow later.
            if (cornerCurveGroups != null && cornerCurveGroups.Count > 0)
            {
                // Project each notch corner cutter as an independent brep set.
                // This prevents one cutter from occluding another in multi-corner notches.
                foreach (var group in cornerCurveGroups)
                {
                    // Null groups and groups reporting no content produce no entry at all.
                    if (group == null || !group.HasAny) continue;
                    var groupedProjections = new System.Collections.Generic.List<CurveProjection>();

                    if (group.Breps != null && group.Breps.Count > 0)
                    {
                        // The occluder holds the axon source first and then only this group's
                        // breps. Each cutter can be hidden by the part and by its own group, but
                        // never by another group.
                        var groupOccluderBreps = new System.Collections.Generic.List<Brep>(group.Breps.Count + 1) { axonSource };
                        groupOccluderBreps.AddRange(group.Breps);
                        var groupOccluderMesh = BuildPerspectiveOccluderMesh(groupOccluderBreps);
                        var projected = PerspectiveProjectBreps(group.Breps, planeAxon, axonCameraPoint, tolerance, groupOccluderMesh);
                        foreach (var info in projected)
                        {
                            if (info.Curve == null || !info.Curve.IsValid) continue;
                            var transformedCurve = info.Curve.DuplicateCurve();
                            if (transformedCurve == null || !transformedCurve.IsValid) continue;
                            transformedCurve.Transform(xT);
                            // Each projected corner curve is tagged with its group's metadata and
                            // the fixed label "perspective-corner-curve".
                            ApplyCornerPlacementMetadata(
                                transformedCurve,
                                group.Metadata,
                                "perspective-corner-curve");
                            // Corner curves stay in the per-group list rather than infoAll, so
                            // their slice positions can be tracked.
                            groupedProjections.Add(new CurveProjection(transformedCurve, info.Length, info.IsHidden, info.EdgeIndex));
                        }
                    }

                    if (group.Curves != null && group.Curves.Count > 0)
                    {
                        // Raw curves are projected without an occluder mesh, so nothing hides
                        // them.
                        var projected = PerspectiveProjectRawCurves(group.Curves, planeAxon, axonCameraPoint, tolerance);
                        foreach (var info in projected)
                        {
                            if (info.Curve == null || !info.Curve.IsValid) continue;
                            var transformedCurve = info.Curve.DuplicateCurve();
                            if (transformedCurve == null || !transformedCurve.IsValid) continue;
                            transformedCurve.Transform(xT);
                            // This uses the same tag as the brep-derived curves above, so both
                            // sources in a group look alike downstream.
                            ApplyCornerPlacementMetadata(
                                transformedCurve,
                                group.Metadata,
                                "perspective-corner-curve");
                            groupedProjections.Add(new CurveProjection(transformedCurve, info.Length, info.IsHidden, info.EdgeIndex));
                        }
                    }

                    // Groups that give no curves are dropped, so positions in groupedInfoAll do
                    // not match positions in cornerCurveGroups.
                    if (groupedProjections.Count > 0)
                    {
                        groupedInfoAll.Add(groupedProjections);
                    }
                }
            }
            else
            {
                // Legacy API compatibility: retain single merged cutter path.
                if (extraBreps != null && extraBreps.Count > 0)
                {
                    // On the merged path all extra breps are projected together with no occluder
                    // mesh argument.
                    var extraProjected = PerspectiveProjectBreps(extraBreps, planeAxon, axonCameraPoint, tolerance);
                    foreach (var info in extraProjected)
                    {
                        if (info.Curve == null || !info.Curve.IsValid) continue;
                        var transformedCurve = info.Curve.DuplicateCurve();
                        if (transformedCurve == null || !transformedCurve.IsValid) continue;
                        transformedCurve.Transform(xT);
                        // Merged results go to infoAll and get no group ranges, so they are never
                        // joined later.
                        infoAll.Add(new CurveProjection(transformedCurve, info.Length, info.IsHidden, info.EdgeIndex));
                    }
                }

                if (extraCurves != null && extraCurves.Count > 0)
                {
                    // Extra raw curves follow the same duplicate, rotate and append pattern as the
                    // extra breps.
                    var rawProjected = PerspectiveProjectRawCurves(extraCurves, planeAxon, axonCameraPoint, tolerance);
                    foreach (var info in rawProjected)
                    {
                        if (info.Curve == null || !info.Curve.IsValid) continue;
                        var transformedCurve = info.Curve.DuplicateCurve();
                        if (transformedCurve == null || !transformedCurve.IsValid) continue;
                        transformedCurve.Transform(xT);
                        infoAll.Add(new CurveProjection(transformedCurve, info.Length, info.IsHidden, info.EdgeIndex));
                    }
                }
            }

            // Early exit: if front view is empty, skip arranging/output to avoid a blank page.
            var frontCurvesPreview = ExtractCurves(finalDisplayFront);
            // This returns before any dimension style is made current and before anything is added
            // to the document.
            if (frontCurvesPreview.Count == 0)
            {
                return null;
            }
            var topCurvesPreview = ExtractCurves(finalDisplayTop);
            var sideCurvesPreview = ExtractCurves(finalDisplaySide);
            var axonCurvesPreview = ExtractCurves(finalInfoAxonTransformed);

            // Get bounding box of input brep to guarantee view size covers it
            var inputBBox = brep.GetBoundingBox(true);
            // The fallback is the largest extent of the input brep's box; a 300×120×2 box gives
            // 300. An invalid box keeps 1000.
            double inputSize = 1000.0; // Default fallback
            if (inputBBox.IsValid)
            {
                double dx = Math.Abs(inputBBox.Max.X - inputBBox.Min.X);
                double dy = Math.Abs(inputBBox.Max.Y - inputBBox.Min.Y);
                double dz = Math.Abs(inputBBox.Max.Z - inputBBox.Min.Z);
                inputSize = Math.Max(dx, Math.Max(dy, dz));
            }

            // Unions the boxes of all valid curves and returns the largest extent. The fallback is
            // used when no curve is valid or the extent is at or below ZeroTolerance.
            double ComputeViewSizeFromCurves(IEnumerable<CurveProjection> infos, double fallback)
            {
                var bbox = BoundingBox.Empty;
                foreach (var info in infos)
                {
                    var curve = info.Curve;
                    if (curve == null || !curve.IsValid) continue;
                    var c = curve.GetBoundingBox(true);
                    if (!c.IsValid) continue;
                    bbox = bbox.IsValid ? BoundingBox.Union(bbox, c) : c;
                }

                if (!bbox.IsValid) return fallback;

                // Derive dimension size from combined curve bbox.
                double dx = Math.Abs(bbox.Max.X - bbox.Min.X);
                double dy = Math.Abs(bbox.Max.Y - bbox.Min.Y);
                double dz = Math.Abs(bbox.Max.Z - bbox.Min.Z);
                double computed = Math.Max(dx, Math.Max(dy, dz));
                return computed > epsilon ? computed : fallback;
            }

            DimensionStyle frontDimStyle;
            DimensionStyle topDimStyle;
            DimensionStyle sideDimStyle;

            // A non-blank override name forces one style on all three views, resolved against the
            // input brep size instead of the per-view curve extents.
            if (!string.IsNullOrWhiteSpace(dimStyleOverrideName))
            {
                DimensionStyle forced = ResolveDimensionStyle(doc, dimStyleOverrideName, inputSize);
                frontDimStyle = forced;
                topDimStyle = forced;
                sideDimStyle = forced;
            }
            else
            {
                // Keep default baseline for documents that don't use JiaGongTu template-specific styles.
                double cFront = ComputeViewSizeFromCurves(finalDisplayFront, inputSize);
                // Top and side fall back to the front size, not the input size, when their own
                // curves give no extent.
                double cTop = ComputeViewSizeFromCurves(finalDisplayTop, cFront);
                double cSide = ComputeViewSizeFromCurves(finalDisplaySide, cFront);

                // A null name makes ResolveDimensionStyle choose a style from the view size alone,
                // so each view can get a different style.
                frontDimStyle = ResolveDimensionStyle(doc, null, cFront);
                topDimStyle   = ResolveDimensionStyle(doc, null, cTop);
                sideDimStyle  = ResolveDimensionStyle(doc, null, cSide);
            }

            // Use front view text size for drawing-frame/common text so note annotations match.
            var dimStyleForNotes = noteDimStyle ?? frontDimStyle;

            // Set the dimension style as current in the document,
            // so it is used for new dimensions.
            int styleIndex = frontDimStyle.Index;
            
            // If we couldn't get the index directly (e.g. it's a new style not yet in doc?),
            // fetch by name.
            if (styleIndex < 0)
            {
                 // This name lookup only runs when the resolved style reports a negative index.
                 var namedStyle = doc.DimStyles.FindName(frontDimStyle.Name);
                 if (namedStyle != null) styleIndex = namedStyle.Index;
            }
            
            // When no index is found the document's current style is left as it was.
            if (styleIndex >= 0)
            {
                // Set as current for new dimensions
                doc.DimStyles.SetCurrent(styleIndex, true);
            }
            // Ensure text uses the target style height (template may use another style metric).
            double baseTextHeight = frontDimStyle.TextHeight > epsilon ? frontDimStyle.TextHeight : DefaultTextHeight;
            // Each view's text height falls back to the front style's height, and that falls back
            // to DefaultTextHeight when it is at or below ZeroTolerance.
            double frontTextHeight = frontDimStyle.TextHeight > epsilon ? frontDimStyle.TextHeight : baseTextHeight;
            double topTextHeight = topDimStyle.TextHeight > epsilon ? topDimStyle.TextHeight : baseTextHeight;
            double sideTextHeight = sideDimStyle.TextHeight > epsilon ? sideDimStyle.TextHeight : baseTextHeight;
            // The common note height comes from noteDimStyle when it was supplied, otherwise from
            // the front style.
            double commonNoteTextHeight = (dimStyleForNotes != null && dimStyleForNotes.TextHeight > epsilon)
                ? dimStyleForNotes.TextHeight
                : baseTextHeight;

            // The named style is looked up ignoring case and only feeds noteTextHeight for the
            // frame. When it is absent, the front style is used.
            var targetDimStyle = FindDimStyleIgnoreCase(doc, "LORLARIA-20") ?? frontDimStyle;
            double noteTextHeight = (targetDimStyle != null && targetDimStyle.TextHeight > epsilon)
                ? targetDimStyle.TextHeight
                : baseTextHeight;

            // The gap between arranged views is 5% of distance with a floor of 10: distance 400
            // gives 20, and distance 100 gives 5, raised to 10.
            double offsetDist = distance * 0.05;
            if (offsetDist < 10) offsetDist = 10; // Small padding

            var jiajinxianColor = System.Drawing.Color.Blue;
            if (sourceAttributes != null)
            {
                // With a layer colour source the layer's colour is read; any other source takes
                // the object's own colour. Blue remains only when there are no source attributes.
                if (sourceAttributes.ColorSource == ObjectColorSource.ColorFromLayer)
                {
                    var layer = doc.Layers.FindIndex(sourceAttributes.LayerIndex);
                    if (layer != null) jiajinxianColor = layer.Color;
                }
                else
                {
                    jiajinxianColor = sourceAttributes.ObjectColor;
                }
            }
            // One block per orthographic view, one for the perspective cut-inner curves and one
            // for template text. Each block is centred, placed and committed on its own.
            var vWallFront = new ViewData();
            var vWallTop   = new ViewData();
            var vWallSide  = new ViewData();
            var vCutInner    = new ViewData(); // Inner cut lines (嵌套)
            var vText = new ViewData();

            // The orthographic views pass both display and dimension lists. The cut-inner calls
            // below pass null for the dimension list.
            AddCurvesAndDimensionsToView(vWallFront, finalDisplayFront, finalInfoFront, frontTextHeight, frontDimStyle.Id, tolerance, true, true);
            AddCurvesAndDimensionsToView(vWallTop, finalDisplayTop, finalInfoTop, topTextHeight, topDimStyle.Id, tolerance, true, true);
            AddCurvesAndDimensionsToView(vWallSide, finalDisplaySide, finalInfoSide, sideTextHeight, sideDimStyle.Id, tolerance, true, true);
            // The main axon curves go in first, so every corner-group range starts after them.
            AddCurvesAndDimensionsToView(vCutInner, finalInfoAxonTransformed, null, baseTextHeight, frontDimStyle.Id, tolerance, true, false);
            if (groupedInfoAll.Count > 0)
            {
                foreach (var groupedAxon in groupedInfoAll)
                {
                    if (groupedAxon == null || groupedAxon.Count == 0) continue;
                    // Ranges come from Geometries.Count before and after each add. They later
                    // index into cutInnerIds, so they depend on the commit returning ids in
                    // Geometries order.
                    int start = vCutInner.Geometries.Count;
                    AddCurvesAndDimensionsToView(vCutInner, groupedAxon, null, baseTextHeight, frontDimStyle.Id, tolerance, true, false);
                    int count = vCutInner.Geometries.Count - start;
                    if (count > 0)
                    {
                        groupedIndexRanges.Add((start, count));
                    }
                }
            }
            else if (infoAll.Count > 0)
            {
                AddCurvesAndDimensionsToView(vCutInner, infoAll, null, baseTextHeight, frontDimStyle.Id, tolerance, true, false);
            }
            
            // Add Thickness Lines (实厚度线)
            if (enableThicknessLines && TryGetThicknessInDocUnits(doc, sourceAttributes, out double actualThicknessDocUnits)
                && actualThicknessDocUnits > epsilon)
            {
                AddThicknessLinesForView(vWallFront, brep, planeFront, worldXY, finalDisplayFront, actualThicknessDocUnits, tolerance);
                AddThicknessLinesForView(vWallTop, brep, planeTop, worldXY, finalDisplayTop, actualThicknessDocUnits, tolerance);
                AddThicknessLinesForView(vWallSide, brep, planeSide, worldXY, finalDisplaySide, actualThicknessDocUnits, tolerance);
            }

            // The note options are blank except for the layout_start1–3, detail_fold_height and
            // detail_code_height user strings on the source. Each of these becomes an empty string
            // when missing.
            foreach (var (geo, attr) in TemplateLoader.LoadTemplate(new JiaGongTuNoteOptions(
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         false,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         sourceAttributes?.GetUserString("layout_start1") ?? string.Empty,
                         sourceAttributes?.GetUserString("layout_start2") ?? string.Empty,
                         sourceAttributes?.GetUserString("layout_start3") ?? string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         string.Empty,
                         sourceAttributes?.GetUserString("detail_fold_height") ?? string.Empty,
                         sourceAttributes?.GetUserString("detail_code_height") ?? string.Empty)))
            {
                vText.Add(geo, attr);
            }

            // Position and Arrange
            // Center all views at origin first
            vWallFront.CenterAt(Rhino.Geometry.Point3d.Origin);
            // Every block is centred on the origin, so the scale below, taken about the origin,
            // keeps the cut-inner block centred.
            vWallTop.CenterAt(Rhino.Geometry.Point3d.Origin);
            vWallSide.CenterAt(Rhino.Geometry.Point3d.Origin);
            vCutInner.CenterAt(Rhino.Geometry.Point3d.Origin);
            vText.CenterAt(Rhino.Geometry.Point3d.Origin);

            // Scale only the cut-inner block (嵌套) by slider, and keep other two blocks fixed.
            // Slider is treated as percentage in [5%, 500%], default 60%.
            if (vCutInner.IsValid)
            {
                // The cut-inner block is scaled only when it is taller than 10 units. The factor
                // is clamped to [0.05, 5.0]: NaN or infinity gives 0.6, 7 gives 5.0, and 0.01
                // gives 0.05.
                var cutYBox = vCutInner.BoundingBox;
                if (cutYBox.Max.Y - cutYBox.Min.Y > 10.0) {
                    double cutScaleFromSlider = axonScale;
                    if (double.IsNaN(cutScaleFromSlider) || double.IsInfinity(cutScaleFromSlider)) cutScaleFromSlider = 0.6;
                    if (cutScaleFromSlider < 0.05) cutScaleFromSlider = 0.05;
                    if (cutScaleFromSlider > 5.0) cutScaleFromSlider = 5.0;

                    vCutInner.Transform(Transform.Scale(Point3d.Origin, cutScaleFromSlider));
                }
            }

            // Arrange
            ArrangeViews(vWallFront, vWallTop, vWallSide, vCutInner, vText, offsetDist);

            // Flatten to Z=0 plane when requested (e.g. drawing/paste workflows).
            if (forceFlattenZ0)
            {
                // Geometry is projected onto world XY with a target Z of 0. The same config and
                // context are reused by reference for all five blocks.
                var flattenContext = new FlattenContext { targetZ = worldXY.Origin.Z, flatten = Rhino.Geometry.Transform.PlanarProjection(worldXY) };
                var flattenConfig = new GeneratedGeometryContext { tolerance = tolerance };
                FlattenViewToTargetZ(vWallFront, ref flattenConfig, ref flattenContext);
                FlattenViewToTargetZ(vWallTop, ref flattenConfig, ref flattenContext);
                FlattenViewToTargetZ(vWallSide, ref flattenConfig, ref flattenContext);
                FlattenViewToTargetZ(vCutInner, ref flattenConfig, ref flattenContext);
                FlattenViewToTargetZ(vText, ref flattenConfig, ref flattenContext);
            }

            // Add to Document
            // Add geometries in order
            
            // We'll keep the outer geometry list and generated doc IDs for downstream operations.
            var allGeoms = new List<GeometryBase>();
            // generatedIds collects every document id created here; it drives the final bounding
            // box and the translation.
            var generatedIds = new List<Guid>();

            // The two local functions share this context by reference, so every commit adds to the
            // same allGeoms and generatedIds lists.
            var output = new GeneratedGeometryContext { tolerance = tolerance, doc = doc, generatedIds = generatedIds, allGeoms = allGeoms };
            void AddView(ViewData data) => CommitViewToDocument(data, null, ref output);
            void AddViewIds(ViewData data, List<Guid>? outIds) => CommitViewToDocument(data, outIds, ref output);
            
            AddView(vWallFront);
            AddView(vWallTop);
            AddView(vWallSide);
            var cutInnerIds = new List<Guid>();
            // Only the cut-inner block reports its ids, because only its geometry must be mapped
            // back to corner-group ranges.
            AddViewIds(vCutInner, cutInnerIds);
            AddView(vText);
            var groupedCornerCurveIds = new List<List<Guid>>();
            // Each range becomes a list of document ids. The end is clamped to cutInnerIds.Count,
            // and only objects that are curves in the document are kept.
            if (groupedIndexRanges.Count > 0 && cutInnerIds.Count > 0)
            {
                foreach (var range in groupedIndexRanges)
                {
                    if (range.Start < 0 || range.Count <= 0) continue;
                    int end = Math.Min(cutInnerIds.Count, range.Start + range.Count);
                    var curveIdsInGroup = new List<Guid>();
                    for (int i = range.Start; i < end; i++)
                    {
                        var objId = cutInnerIds[i];
                        if (objId == Guid.Empty) continue;
                        var rhObj = doc.Objects.FindId(objId);
                        if (rhObj?.Geometry is Curve)
                        {
                            curveIdsInGroup.Add(objId);
                        }
                    }
                    // A group needs at least two curves to be worth joining; smaller groups are
                    // dropped.
                    if (curveIdsInGroup.Count >= 2)
                    {
                        groupedCornerCurveIds.Add(curveIdsInGroup);
                    }
                }
            }

            // The part label is split into a display number and a count for the frame notes.
            ParsePartInfo(partLabel, out string? displayNumber, out int displayCount);

            // Add Drawing Frame
            var bbox = AddDrawingFrameAndNotes(
                doc,
                allGeoms,
                worldXY.Origin.Z,
                commonNoteTextHeight,
                noteTextHeight,
                (dimStyleForNotes ?? frontDimStyle).Id,
                sourceAttributes,
                displayNumber,
                displayCount,
                generatedIds,
                applyCommonNotes);
            
            // The reference copy's ids join generatedIds, so it moves with the drawing and counts
            // toward the returned box.
            if (!inPlace && bbox.HasValue)
            {
                var pBBox = bbox.Value;
                if (pBBox.IsValid)
                {
                    string partName = sourceAttributes?.Name ?? string.Empty;
                    var highlightGeneratedIds = PlaceReferenceBrepBelow(doc, brep, sourceId, partName, bbox.Value, extraBreps, extraCurves, highlightBreps);
                    generatedIds.AddRange(highlightGeneratedIds);
                    referenceIdResult = ResolvePrimaryReferenceId(doc, highlightGeneratedIds);
                }
            }

            // Recalculate the bbox including the frame notes/table.
            var outputBBox = Rhino.Geometry.BoundingBox.Empty;
            // The box is rebuilt from the document because the frame, notes and reference copy
            // were added after allGeoms was filled.
            foreach (var objId in generatedIds)
            {
                if (objId == Guid.Empty) continue;
                var rhObj = doc.Objects.FindId(objId);
                if (rhObj == null) continue;
                var bb = rhObj.Geometry.GetBoundingBox(true);
                if (bb.IsValid)
                {
                    outputBBox = outputBBox.IsValid ? Rhino.Geometry.BoundingBox.Union(outputBBox, bb) : bb;
                }
            }

            if (outputBBox.IsValid) 
            {
                Rhino.Geometry.Point3d bbMin = outputBBox.Min;
                Rhino.Geometry.Point3d bbMax = outputBBox.Max;

                // 计算向下偏移
                double dy = insertionPoint.Y - bbMin.Y;

                // The box's bottom edge moves to the insertion Y. X either moves the left edge to
                // the insertion X or centres the box on alignCenterX. For example, a min of (-50,
                // -80) with insertion (100, 0) gives offset (150, 80).
                double dx;
                if (alignCenterX.HasValue)
                {
                    double bboxCenterX = (bbMin.X + bbMax.X) * 0.5;
                    dx = alignCenterX.Value - bboxCenterX;
                }
                else
                {
                    dx = insertionPoint.X - bbMin.X;
                }
                var offsetVector = new Rhino.Geometry.Vector3d(dx, dy, 0);

                // Offsets at or below ZeroTolerance are skipped, leaving the objects and the box
                // untouched.
                if (offsetVector.Length > epsilon)
                {
                    var offsetXform = Rhino.Geometry.Transform.Translation(offsetVector);
                    foreach (var objId in generatedIds)
                    {
                        if (objId != Guid.Empty)
                        {
                            doc.Objects.Transform(objId, offsetXform, true);
                        }
                    }
                    // Keep returned bbox aligned with translated geometry
                    outputBBox.Transform(offsetXform);
                }

                // === 将属于同一折弯组（4根线）的弧线进合并得到一根线 ===
                if (groupedCornerCurveIds.Count > 0)
                {
                    // Joining runs after the translation, so the joined copies are made at the
                    // final position.
                    JoinCornerCurvesByGroupWithJoinCopy(doc, groupedCornerCurveIds);
                }

                // The returned box is the translated one, matching where the objects now sit.
                return new GenerateViewsResult(outputBBox, referenceIdResult);
            }

            return null;
        }

        /// <summary>
        /// For each id group this selects the curves and runs Rhino's JoinCopy. New curves are
        /// found by comparing all document ids before and after. On success the new curves are
        /// grouped and the originals deleted; if the script fails or yields no new curve, the
        /// originals are grouped instead.
        /// </summary>
        private static void JoinCornerCurvesByGroupWithJoinCopy(
            RhinoDoc doc,
            IEnumerable<List<Guid>> groupedCurveIds
        )
        {
            if (doc == null || groupedCurveIds == null) return;

            foreach (var group in groupedCurveIds)
            {
                // Groups of fewer than two ids are skipped, and groups with fewer than two
                // surviving curves are skipped below.
                if (group == null || group.Count < 2) continue;
                    
                var curveIds = new List<Guid>();
                foreach (var id in group)
                {
                    if (id == Guid.Empty) continue;
                    var rhObj = doc.Objects.FindId(id);
                    if (rhObj?.Geometry is Curve) curveIds.Add(id);
                }
                if (curveIds.Count < 2) continue;

                // All existing ids are snapshotted before the script, because the new curves are
                // identified only by not being in this set.
                var existingIds = new HashSet<Guid>();
                foreach (var obj in doc.Objects)
                {
                    if (obj != null) existingIds.Add(obj.Id);
                }

                // The script clears the selection, selects each id in hyphenated "D" form, runs
                // JoinCopy with Enter, and clears the selection again.
                var script = new System.Text.StringBuilder();
                script.Append("_SelNone ");
                foreach (var id in curveIds)
                {
                    script.Append($"_SelID {id.ToString("D")} ");
                }
                script.Append("_JoinCopy _Enter _SelNone");

                // If the script fails, the originals are put in a document group and left in
                // place.
                bool ok = Rhino.RhinoApp.RunScript(script.ToString(), false);
                if (!ok)
                {
                    doc.Groups.Add(curveIds);
                    continue;
                }

                // Every curve not in the snapshot counts as output. If the curves do not all
                // connect, this can be several curves.
                var newIds = new List<Guid>();
                foreach (var obj in doc.Objects)
                {
                    if (obj != null && !existingIds.Contains(obj.Id)
                        && obj.Geometry is Curve)
                    {
                        newIds.Add(obj.Id);
                    }
                }
                // With no new curves the originals are grouped and kept; otherwise the new curves
                // are grouped and the originals are deleted quietly.
                if (newIds.Count == 0)
                {
                    doc.Groups.Add(curveIds);
                }
                else
                {
                    // 将合并后的线添加到新组中，并删除原始弯曲线
                    doc.Groups.Add(newIds);
                    
                    foreach (var id in curveIds)
                    {
                        doc.Objects.Delete(id, true);
                    }
                }
            }
        }
    }
}
