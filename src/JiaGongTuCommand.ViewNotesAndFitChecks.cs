/*
 * Draws sheet-thickness lines for a drawing view, builds the rows of the title-block note, and
 * checks how well a corner piece fits against a target plane and fold face. For thickness lines,
 * the part is offset inward and a hidden-line drawing is computed for both the part and its offset
 * shell. Only the offset shell's edges are kept, and they are mapped back onto the engineering
 * plane. The view helpers tag each curve with a layer name in a user string, and
 * CommitViewToDocument later turns that tag into a real layer. The corner-fit methods read a
 * template and inner-face point held in static fields, solve a plane-to-plane transform, and score
 * it with validation, inward, orientation and upright checks, which ComputePlacementTier ranks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Adds one curve per inner-shell edge segment to the view, whether that segment is visible
        /// or hidden. The guards below make the method add nothing and report nothing on null
        /// input, no curve infos, or a thickness at or below zero tolerance.
        /// </summary>
        private static void AddThicknessLinesForView(
            ViewData view,
            Brep brep,
            Plane viewPlane,
            Plane targetPlane,
            List<CurveProjection> infos,
            double thicknessDocUnits,
            double tolerance)
        {
            if (view == null || brep == null || !brep.IsValid) return;
            if (infos == null || infos.Count == 0) return;
            if (thicknessDocUnits <= RhinoMath.ZeroTolerance) return;

            // The method stops here if no inner shell can be made, for example when the offset
            // fails on a thin or self-intersecting part.
            if (!TryCreateInnerOffsetBrep(brep, thicknessDocUnits, tolerance, out var innerBrep))
                return;

            // The viewport must frame both shells, so the inner shell's box is unioned in; if the
            // outer box is invalid, the inner box is used alone.
            var worldBox = brep.GetBoundingBox(true);
            if (innerBrep != null)
            {
                worldBox = worldBox.IsValid
                    ? BoundingBox.Union(worldBox, innerBrep.GetBoundingBox(true))
                    : innerBrep.GetBoundingBox(true);
            }
            // The hidden-line camera is aligned to viewPlane, so the flattened output lies in that
            // plane's coordinates.
            if (!TryBuildHiddenLineViewport(viewPlane, worldBox, tolerance, out var hiddenViewport))
                return;

            // Hidden curves are requested because thickness lines behind the outer skin are still
            // drawn. Tangent edges and seams are included so smooth bends still yield lines.
            var hiddenOptions = new HiddenLineDrawingParameters
            {
                AbsoluteTolerance = Math.Max(tolerance, DistanceTolerance),
                IncludeHiddenCurves = true,
                IncludeTangentEdges = true,
                IncludeTangentSeams = true,
                Flatten = true
            };
            hiddenOptions.SetViewport(hiddenViewport);

            // Fresh GUIDs tag the two inputs so that each output segment can be traced to its
            // source brep through SourceObject.Tag.
            var sourceTag = Guid.NewGuid();
            var innerTag = Guid.NewGuid();
            hiddenOptions.AddGeometry(brep, sourceTag);
            // The outer brep goes in first so it can occlude the inner shell. Its own segments are
            // later dropped by the tag filter.
            if (innerBrep == null) return;
            hiddenOptions.AddGeometry(innerBrep, innerTag);

            // Passing true to Compute lets it run in parallel. A null result means the computation
            // failed, and nothing is added.
            using (var hiddenDrawing = HiddenLineDrawing.Compute(hiddenOptions, true))
            {
                if (hiddenDrawing == null) return;
                // WorldToHiddenLine maps world to the flattened drawing space; its inverse brings
                // each segment back into world space on viewPlane.
                if (!hiddenDrawing.WorldToHiddenLine.TryGetInverse(out var hiddenToWorld))
                    return;

                // 直接从“可见观察平面(viewPlane)”变换到“几何所在工程平面(targetPlane)”
                var backProjection = Transform.PlaneToPlane(viewPlane, targetPlane);
                // A degenerate plane pair yields an invalid transform, and then no segments are
                // emitted.
                if (!backProjection.IsValid)
                    return;

                // Each segment is filtered in turn: only visible or hidden segments whose parent
                // was tagged innerTag get through.
                foreach (var segment in hiddenDrawing.Segments)
                {
                    if (segment == null) continue;
                    // Any visibility state other than Visible or Hidden is skipped.
                    if (segment.SegmentVisibility != HiddenLineDrawingSegment.Visibility.Visible
                        && segment.SegmentVisibility != HiddenLineDrawingSegment.Visibility.Hidden)
                    {
                        continue;
                    }

                    // Parents without a Guid tag, or tagged as the source brep, are ignored.
                    var parent = segment.ParentCurve?.SourceObject;
                    if (parent == null) continue;
                    if (parent.Tag is not Guid tag) continue;
                    if (tag != innerTag) continue;

                    var segmentCurve = segment.CurveGeometry;
                    if (segmentCurve == null || !segmentCurve.IsValid) continue;

                    // The segment is duplicated so the transforms below do not change the
                    // drawing's own curve before it is disposed.
                    var restored = segmentCurve.DuplicateCurve();
                    if (restored == null || !restored.IsValid) continue;

                    // Order matters: first hidden-line space to world (on viewPlane), then
                    // viewPlane to targetPlane.
                    restored.Transform(hiddenToWorld);
                    restored.Transform(backProjection);

                    // Colour comes from the layer, and the layer-name user string is resolved into
                    // an actual layer when the view is committed.
                    var attr = new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromLayer };
                    attr.SetUserString(LayerUserKey, "LORLARIA_料厚线");
                    view.Add(restored, attr);
                }
            }
        }

        /// <summary>
        /// Offsets the brep toward its interior by the thickness and returns the offset piece with
        /// the smallest bounding-box diagonal. It returns false on invalid input, an empty offset
        /// result, or no valid piece.
        /// </summary>
        private static bool TryCreateInnerOffsetBrep(
            Brep brep,
            double thicknessDocUnits,
            double tolerance,
            out Brep innerBrep)
        {
            innerBrep = null;
            if (brep == null || !brep.IsValid) return false;
            if (thicknessDocUnits <= RhinoMath.ZeroTolerance) return false;

            // By default the offset is negative, which for outward-facing normals moves into the
            // material; a thickness of 2 gives -2.
            double signedDistance = -Math.Abs(thicknessDocUnits);
            if (brep.IsSolid)
            {
                // A solid whose normals point inward needs a positive distance to go inward, so
                // the sign is flipped only for BrepSolidOrientation.Inward.
                switch (brep.SolidOrientation)
                {
                    case BrepSolidOrientation.Inward:
                        signedDistance = Math.Abs(thicknessDocUnits);
                        break;
                    case BrepSolidOrientation.Outward:
                    case BrepSolidOrientation.None:
                    default:
                        signedDistance = -Math.Abs(thicknessDocUnits);
                        break;
                }
            }

            // The blend and wall outputs are discarded; only the offset faces are used.
            var offsets = Brep.CreateOffsetBrep(
                brep,
                signedDistance,
                false,
                true,
                true,
                tolerance,
                out var _,
                out var _);

            if (offsets == null || offsets.Length == 0)
                return false;

            // When the offset yields several pieces, the smallest box is taken as the inner shell.
            // Pieces that are invalid or have an invalid box are skipped.
            Brep best = null;
            double bestDiagonal = double.MaxValue;
            foreach (var b in offsets)
            {
                if (b == null || !b.IsValid) continue;
                var bbox = b.GetBoundingBox(true);
                if (!bbox.IsValid) continue;

                double diagonal = bbox.Diagonal.Length;
                if (diagonal < bestDiagonal)
                {
                    bestDiagonal = diagonal;
                    best = b;
                }
            }

            // If no piece had a valid box, the first valid piece is used instead; the result is
            // false only if none is valid.
            innerBrep = best ?? offsets.FirstOrDefault(b => b != null && b.IsValid);
            return innerBrep != null && innerBrep.IsValid;
        }

        /// <summary>
        /// Builds a parallel-projection viewport looking along -viewPlane.Normal, with its frustum
        /// sized to the box's extent in viewPlane's X/Y coordinates plus a margin. It returns false
        /// on an invalid box, a zero normal, no usable corners, or a rejected frustum.
        /// </summary>
        private static bool TryBuildHiddenLineViewport(
            Plane viewPlane,
            BoundingBox worldBox,
            double tolerance,
            out ViewportInfo viewport)
        {
            viewport = new ViewportInfo();
            if (!worldBox.IsValid)
                return false;

            // The camera looks against the plane normal, so the plane's front side faces the
            // camera.
            var dir = -viewPlane.Normal;
            if (!dir.Unitize()) return false;

            // If the plane's Y axis cannot be unitized, world Z is used as the up vector.
            var up = viewPlane.YAxis;
            if (!up.Unitize()) up = Vector3d.ZAxis;

            viewport.ChangeToParallelProjection(true);
            viewport.SetCameraDirection(dir);
            viewport.SetCameraUp(up);

            // A zero or NaN diagonal is replaced by 1 so the camera offset and far distance stay
            // positive.
            double diag = worldBox.Diagonal.Length;
            if (!(diag > RhinoMath.ZeroTolerance)) diag = 1.0;

            // The camera is placed two diagonals behind the plane origin along the view direction,
            // so the whole box lies in front of it.
            viewport.SetCameraLocation(viewPlane.Origin - dir * (diag * 2.0));

            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;

            // Each of the eight box corners is projected to plane parameters, and their min/max
            // become the frustum's left/right/bottom/top.
            foreach (var p in worldBox.GetCorners())
            {
                if (!viewPlane.ClosestParameter(p, out var x, out var y))
                    continue;

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;
            }

            // Every projection failing leaves the sentinels in place, and the viewport is
            // rejected.
            if (minX == double.MaxValue || maxX == double.MinValue ||
                minY == double.MaxValue || maxY == double.MinValue)
            {
                return false;
            }

            // The margin is the larger of ten times the working tolerance and 2% of the diagonal;
            // with a 500-unit diagonal the 2% term gives 10, which wins unless the tolerance term
            // exceeds it.
            double pad = Math.Max(Math.Max(tolerance, DistanceTolerance) * 10.0, diag * 0.02);
            minX -= pad;
            maxX += pad;
            minY -= pad;
            maxY += pad;

            // The near/far values given here are provisional; the next call resets them from the
            // box.
            if (!viewport.SetFrustum(minX, maxX, minY, maxY, 0.1, diag * 4.0 + 1.0))
                return false;

            viewport.SetFrustumNearFar(worldBox);
            return viewport.IsValidCamera && viewport.IsValidFrustum;
        }

        /// <summary>
        /// Returns the face normal flipped, if needed, so it points into the solid. A point is
        /// probed just off the face along unitNormal; if that point is not strictly inside, the
        /// negated normal is returned. Non-solid breps, a null face and any exception return
        /// unitNormal unchanged.
        /// </summary>
        private static Vector3d ResolveInsideNormal(Brep brep, BrepFace face, Plane facePlane, Vector3d unitNormal, double tolerance)
        {
            var inside = unitNormal;
            if (brep == null || face == null || !brep.IsSolid)
                return inside;

            try
            {
                // The face's box centre serves as the sample point, and the plane origin is used
                // when the box is invalid.
                var bbox = face.GetBoundingBox(true);
                var samplePoint = bbox.IsValid ? bbox.Center : facePlane.Origin;
                // The probe steps at least 1e-3, or ten times the tolerance if that is larger, so
                // it clears the surface.
                var probeDist = Math.Max(Math.Max(tolerance, DistanceTolerance) * 10.0, 1e-3);
                var probe = samplePoint + unitNormal * probeDist;
                // Strict inside is requested, so a probe landing on the surface counts as not
                // inside and flips the normal.
                if (!brep.IsPointInside(probe, Math.Max(tolerance, DistanceTolerance) * 10.0, true))
                {
                    inside = -unitNormal;
                }
            }
            catch
            {
                // Any failure of the containment test falls back to the unflipped normal.
                inside = unitNormal;
            }

            return inside;
        }

        /// <summary>
        /// 由对象属性生成备注栏的分行数据（标签/值），开关类字段统一为“是/否”。
        /// </summary>
        private static List<List<(string, string)>> ResolveNoteEntryRowsWithPart(
            ObjectAttributes attributes,
            string displayNumber,
            int displayCount,
            bool applyCommonNotes)
        {
            // Local resolver for yes/no fields: non-blank text wins, and only an exact trimmed 是
            // gives 是, so any other text gives 否. Otherwise a T/F flag under tfKey decides,
            // case-insensitively. Otherwise the result is empty when common notes are off, or the
            // default when they are on. Example: blank text with flag t gives 是.
            string NormalizeOnOff(string textValue, string tfKey, bool defaultYes)
            {
                if (!string.IsNullOrWhiteSpace(textValue))
                    return textValue.Trim() == "是" ? "是" : "否";

                var tf = attributes?.GetUserString(tfKey);
                if (string.Equals(tf, "T", StringComparison.OrdinalIgnoreCase))
                    return "是";
                if (string.Equals(tf, "F", StringComparison.OrdinalIgnoreCase))
                    return "否";
                if (!applyCommonNotes)
                    return string.Empty;

                return defaultYes ? "是" : "否";
            }

            // The result has five rows; the first four hold five label/value pairs each and the
            // last holds two.
            var rows = new List<List<(string, string)>>();

            // Every field reads as empty when attributes is null or the key is missing, so the
            // Trim calls below never see null.
            var company = attributes?.GetUserString("company") ?? string.Empty;
            var projectName = attributes?.GetUserString("project_name") ?? string.Empty;
            var thickness = attributes?.GetUserString(ThicknessUserKey) ?? string.Empty;
            var surface = attributes?.GetUserString("surface") ?? string.Empty;
            var color = attributes?.GetUserString("color") ?? string.Empty;
            var designer = attributes?.GetUserString("designer") ?? string.Empty;
            var checker = attributes?.GetUserString("checker") ?? string.Empty;
            var approver = attributes?.GetUserString("approver") ?? string.Empty;
            var drawingDate = attributes?.GetUserString("drawing_date") ?? string.Empty;
            var sheetIndex = attributes?.GetUserString("sheet_index") ?? string.Empty;
            var drawingCode = attributes?.GetUserString("drawing_code") ?? string.Empty;
            var remark = attributes?.GetUserString("else") ?? string.Empty;
            var techRequirement = attributes?.GetUserString("tech_requirement") ?? string.Empty;
            var specialNote = attributes?.GetUserString("special_note") ?? string.Empty;
            var brightColor = attributes?.GetUserString("bright_color") ?? string.Empty;
            var punchingPlate = attributes?.GetUserString("punching_plate") ?? string.Empty;
            var specialRib = attributes?.GetUserString("special_rib") ?? string.Empty;
            var extraFrame = attributes?.GetUserString("extra_frame") ?? string.Empty;
            var laserCutting = attributes?.GetUserString("laser_cutting") ?? string.Empty;

            // Only laser cutting defaults to yes; the other four flags default to no when common
            // notes apply.
            brightColor = NormalizeOnOff(brightColor, "FancyColor", false);
            punchingPlate = NormalizeOnOff(punchingPlate, "HoleBoard", false);
            specialRib = NormalizeOnOff(specialRib, "SpecialReinforce", false);
            extraFrame = NormalizeOnOff(extraFrame, "SubFrame", false);
            laserCutting = NormalizeOnOff(laserCutting, "LaserCut", true);

            // A missing drawing date is filled with today's local date in yyyy-MM-dd form, using
            // invariant culture.
            if (string.IsNullOrWhiteSpace(drawingDate))
                drawingDate = DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

            // A blank number is shown as the unnumbered placeholder. The drawing code row falls
            // back to this text when no drawing_code is set.
            var numberText = string.IsNullOrWhiteSpace(displayNumber) ? "<未编号>" : displayNumber.Trim();
            // A count of zero or less is shown as 1.
            if (displayCount <= 0) displayCount = 1;
            var countText = displayCount.ToString(CultureInfo.InvariantCulture);

            rows.Add(new List<(string, string)>
            {
                ("公司名称", company.Trim()),
                ("工程名称", projectName.Trim()),
                ("铝板厚度", thickness.Trim()),
                ("表面", surface.Trim()),
                ("颜色", color.Trim()),
            });
            rows.Add(new List<(string, string)>
            {
                ("设计制图", designer.Trim()),
                ("设计审核", checker.Trim()),
                ("客户批准", approver.Trim()),
                ("序号", sheetIndex.Trim()),
                ("数量", countText),
            });
            rows.Add(new List<(string, string)>
            {
                ("图纸编号", string.IsNullOrWhiteSpace(drawingCode) ? numberText : drawingCode.Trim()),
                ("数量", countText),
                ("日期", drawingDate.Trim()),
                ("备注", remark.Trim()),
                ("鲜艳色", brightColor.Trim()),
            });
            // An empty pair pads this row so it still has five columns like the rows above.
            rows.Add(new List<(string, string)>
            {
                ("冲孔板", punchingPlate.Trim()),
                ("特殊背筋", specialRib.Trim()),
                ("加副框", extraFrame.Trim()),
                ("激光切割", laserCutting.Trim()),
                (string.Empty, string.Empty),
            });
            // The last row carries only the two long free-text fields.
            rows.Add(new List<(string, string)>
            {
                ("技术要求", techRequirement.Trim()),
                ("特殊说明", specialNote.Trim()),
            });

            return rows;
        }

        /// <summary>
        /// Pairs a form label with the user-string key under which that note value is stored.
        /// </summary>
        private static readonly (string Form, string Key)[] NoteFieldDefinitions = new[]
        {
            ("材料厚度", "thickness"),
            ("铝板颜色", "color"),
            ("角码布局", "layout"),
            ("角码高度", "height"),
            ("其他备注", "else"),
        };

        /// <summary>
        /// Static state shared by every call in this class, starting as Unset.
        /// TrySolveSourceToTargetPlacement reads the inner face point, but only when
        /// s_cornerHasInnerFacePoint is also set.
        /// </summary>
        private static Rhino.Geometry.Vector3d s_cornerInnerDir = Rhino.Geometry.Vector3d.Unset;
        private static Rhino.Geometry.Vector3d s_cornerInnerFaceNormal = Rhino.Geometry.Vector3d.Unset;
        private static Rhino.Geometry.Point3d s_cornerInnerFacePoint = Rhino.Geometry.Point3d.Unset;

        /// <summary>
        /// Converts a pair of flags to T or F. Unlike NormalizeOnOff above, the T/F key takes
        /// priority over the yes/no text here.
        /// </summary>
        internal static string ResolveTrueFalseFlag(Rhino.DocObjects.ObjectAttributes attributes, string yesNoKey, string tfKey, bool defaultYes)
        {
            // Matching of the T/F flag is case-insensitive, so t and f are also accepted.
            var tf = attributes?.GetUserString(tfKey) ?? string.Empty;
            if (string.Equals(tf, "T", StringComparison.OrdinalIgnoreCase))
                return "T";
            if (string.Equals(tf, "F", StringComparison.OrdinalIgnoreCase))
                return "F";

            // The yes/no text is compared ordinally and without trimming, so a padded value falls
            // through to the default.
            var yesNo = attributes?.GetUserString(yesNoKey) ?? string.Empty;
            if (string.Equals(yesNo, "是", StringComparison.Ordinal))
                return "T";
            if (string.Equals(yesNo, "否", StringComparison.Ordinal))
                return "F";

            return defaultYes ? "T" : "F";
        }

        /// <summary>
        /// Splits text into lines and appends each trimmed, non-blank line not seen before, keeping
        /// first-seen order. The struct is passed by ref so the caller's set and list are updated.
        /// Example: a\r\nb\ra gives a and b.
        /// </summary>
        private static void AppendUniqueLines(string text, ref SeenLineSet lineSet)
        {
            if (string.IsNullOrWhiteSpace(text)) return;
            // CRLF and lone CR are both turned into LF first, so any line-ending style splits the
            // same way.
            var normalized = text.Replace("\r\n", "\n").Replace("\r", "\n");
            var parts = normalized.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                var line = (part ?? string.Empty).Trim();
                // The seen set decides duplicates, using the set's own equality, and Add returns
                // false for a repeat, so the line is not listed twice.
                if (!string.IsNullOrWhiteSpace(line) && lineSet.seen.Add(line))
                {
                    lineSet.lines.Add(line);
                }
            }
        }

        /// <summary>
        /// Scores a placement from 0 to 15 as a bit mask. Passing validation (8) outranks all three
        /// other checks together (4+2+1=7). Example: validation and orientation passing gives 10.
        /// </summary>
        private static int ComputePlacementTier(ref CornerPlacementContext placement)
        {
            int tier = 0;
            if (placement.validation.IsPass) tier += 8;
            if (placement.placementMetadata.InwardPass) tier += 4;
            if (placement.placementMetadata.OrientationPass) tier += 2;
            if (placement.placementMetadata.UprightPass) tier++;
            return tier;
        }

        /// <summary>
        /// Returns the largest single-axis span of all valid curves' combined box, or the fallback
        /// when there are no valid curves or the span is at or below zero tolerance. Example: a box
        /// 100 by 40 by 0 gives 100, not its diagonal.
        /// </summary>
        private static double ComputeCurveExtent(System.Collections.Generic.IEnumerable<CurveProjection> infos, double fallback)
        {
            var box = BoundingBox.Empty;
            foreach (var info in infos)
            {
                var curve = info.Curve;
                if (curve == null || !curve.IsValid) continue;
                var bbox = curve.GetBoundingBox(true);
                if (bbox.IsValid)
                {
                    box = box.IsValid ? BoundingBox.Union(box, bbox) : bbox;
                }
            }
            if (!box.IsValid) return fallback;
            var dx = Math.Abs(box.Max.X - box.Min.X);
            var dy = Math.Abs(box.Max.Y - box.Min.Y);
            var dz = Math.Abs(box.Max.Z - box.Min.Z);
            var diag = Math.Max(dx, Math.Max(dy, dz));
            return diag > RhinoMath.ZeroTolerance ? diag : fallback;
        }

        /// <summary>
        /// New attributes take their colour from the layer; the caller sets the layer-name user
        /// string.
        /// </summary>
        internal static Rhino.DocObjects.ObjectAttributes CreateSolidLineAttributes()
        {
            return new Rhino.DocObjects.ObjectAttributes
            {
                ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromLayer
            };
        }

        /// <summary>
        /// Builds the same attributes as the solid version, and callers tell hidden lines apart by
        /// the layer-name user string.
        /// </summary>
        internal static Rhino.DocObjects.ObjectAttributes CreateHiddenLineAttributes()
        {
            return new Rhino.DocObjects.ObjectAttributes
            {
                ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromLayer
            };
        }

        /// <summary>
        /// Adds each valid curve tagged for the hidden or solid layer, then optionally adds
        /// generated dimensions tagged for the dimension layer.
        /// </summary>
        private static void AddCurvesAndDimensionsToView(
            ViewData view,
            IEnumerable<CurveProjection> displayInfos,
            IEnumerable<CurveProjection> dimensionInfos,
            double txtH,
            Guid dimStyleIdForView,
            double tol,
            bool colorHiddenEdges = false,
            bool generateDimensions = true)
        {
            foreach (var info in displayInfos)
            {
                var curve = info.Curve;
                if (curve == null || !curve.IsValid) continue;
                // A curve goes to the hidden layer only when colorHiddenEdges is on and the info
                // is marked hidden; otherwise everything is solid.
                var atr = (colorHiddenEdges && info.IsHidden) ? CreateHiddenLineAttributes() : CreateSolidLineAttributes();
                atr.SetUserString(LayerUserKey, (colorHiddenEdges && info.IsHidden) ? "LORLARIA_虚线" : "LORLARIA_实线");
                view.Add(curve, atr);
            }
            if (generateDimensions)
            {
                // When dimensionInfos is null, dimensions are generated from displayInfos, which
                // is then enumerated a second time.
                foreach (var dim in GenerateDimensions(dimensionInfos ?? displayInfos, txtH, tol, dimStyleIdForView))
                {
                    var atr = CreateSolidLineAttributes();
                    atr.SetUserString(LayerUserKey, "LORLARIA_加工图标注");
                    view.Add(dim, atr);
                }
            }
        }

        /// <summary>
        /// Moves a view so its lowest Z equals targetZ. Nearly flat views are only translated;
        /// others first get the flatten transform. If the flatten transform is invalid, a non-flat
        /// view is left untouched.
        /// </summary>
        private static void FlattenViewToTargetZ(ViewData view, ref GeneratedGeometryContext geometryContext, ref FlattenContext flattenContext)
        {
            if (view == null || !view.IsValid || !view.BoundingBox.IsValid) return;

            double curZRange = Math.Abs(view.BoundingBox.Max.Z - view.BoundingBox.Min.Z);
            // With a tolerance of 0.01, a Z range up to 0.1 counts as already flat; a 0.05 range
            // would just be shifted.
            if (curZRange <= geometryContext.tolerance * 10.0)
            {
                double zt = flattenContext.targetZ - view.BoundingBox.Min.Z;
                if (Math.Abs(zt) > RhinoMath.ZeroTolerance)
                    view.Transform(Transform.Translation(0.0, 0.0, zt));
                return;
            }
            // The bounding box is re-read after flattening, because the transform changes Z
            // extents before the final shift.
            if (flattenContext.flatten.IsValid)
            {
                view.Transform(flattenContext.flatten);
                if (view.BoundingBox.IsValid)
                {
                    double zt = flattenContext.targetZ - view.BoundingBox.Min.Z;
                    if (Math.Abs(zt) > RhinoMath.ZeroTolerance)
                        view.Transform(Transform.Translation(0.0, 0.0, zt));
                }
            }
        }

        /// <summary>
        /// Adds every geometry of a valid view to the document, using the attributes at the same
        /// index. Each object's layer tag is resolved into a layer, and the new ids are recorded in
        /// the output and, if given, in idsByIndex in view order.
        /// </summary>
        private static void CommitViewToDocument(ViewData view, List<Guid>? idsByIndex, ref GeneratedGeometryContext output)
        {
            if (!view.IsValid) return;
            for (int i = 0; i < view.Geometries.Count; i++)
            {
                var g = view.Geometries[i];
                // Geometries and Attributes are parallel lists; a null attribute slot gets default
                // layer-colour attributes.
                var attr = view.Attributes[i] ?? CreateLayerColorAttributes();
                // The layer-name user string is normalized and made to exist as a processing layer
                // before the object is added.
                var targetLayer = NormalizeLayerName(attr.GetUserString(LayerUserKey));
                attr.LayerIndex = EnsureProcessingLayer(output.doc, targetLayer);
                // The tag is removed so the helper key is not stored on the committed object.
                attr.DeleteUserString(LayerUserKey);
                var id = output.doc.Objects.Add(g, attr);
                output.generatedIds.Add(id);
                idsByIndex?.Add(id);
                output.allGeoms.Add(g);
            }
        }

        /// <summary>
        /// Lets callers enumerate a possibly null list without a null check.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<CurveProjection> EmptyIfNull(System.Collections.Generic.IReadOnlyList<CurveProjection> fallback) =>
            fallback ?? Array.Empty<CurveProjection>();

        /// <summary>
        /// Maps the template's placement plane through solved and takes the dot product of each of
        /// its unit axes with the matching target axis. It passes when none is below
        /// -orientationDotTolerance; with a tolerance of 0.1, a dot of -0.05 passes and -0.2 fails.
        /// </summary>
        private static bool TryEvaluateOrientation(Transform solved, out double xDot, out double yDot, out double zDot, out bool orientationPass, ref TargetConstraintContext target)
        {
            xDot = double.NaN;
            yDot = double.NaN;
            zDot = double.NaN;
            // On early false returns the dots stay NaN and pass stays true, so callers keep their
            // defaults.
            orientationPass = true;

            if (s_cornerTemplate == null || !s_cornerTemplate.HasPlacementPlane || !solved.IsValid)
                return false;

            // Plane is a value type, so transforming this copy leaves the template's own plane
            // unchanged.
            var mated = s_cornerTemplate.PlacementPlane;
            mated.Transform(solved);
            if (!mated.IsValid)
                return false;

            var targetX = target.targetPlane.XAxis;
            var targetY = target.targetPlane.YAxis;
            var targetZ = target.targetPlane.ZAxis;
            if (!targetX.Unitize() || !targetY.Unitize() || !targetZ.Unitize())
                return false;

            var mateX = mated.XAxis;
            var mateY = mated.YAxis;
            var mateZ = mated.ZAxis;
            if (!mateX.Unitize() || !mateY.Unitize() || !mateZ.Unitize())
                return false;

            xDot = Vector3d.Multiply(mateX, targetX);
            yDot = Vector3d.Multiply(mateY, targetY);
            zDot = Vector3d.Multiply(mateZ, targetZ);

            orientationPass = xDot >= -target.orientationDotTolerance
                && yDot >= -target.orientationDotTolerance
                && zDot >= -target.orientationDotTolerance;
            return true;
        }

        /// <summary>
        /// Checks that the direction from the constraint face point to the template's centroid,
        /// once transformed, does not point downward past the tolerance relative to world Z.
        /// </summary>
        private static bool TryEvaluateUpright(FaceEdgeConstraintRef source, Transform solved, out double uprightDot, out bool uprightPass, ref TargetConstraintContext target)
        {
            uprightDot = double.NaN;
            uprightPass = true;

            if (s_cornerTemplate == null || !solved.IsValid)
                return false;

            // If the centroid coincides with the face point, the bulk point is used instead; if
            // both are degenerate, the check is skipped with false.
            var uprightDir = s_cornerTemplate.LocalCentroid - source.FacePoint;
            if (!uprightDir.IsValid || uprightDir.Length <= RhinoMath.ZeroTolerance)
            {
                uprightDir = s_cornerTemplate.LocalBulkPoint - source.FacePoint;
            }
            if (!uprightDir.IsValid || uprightDir.Length <= RhinoMath.ZeroTolerance)
                return false;

            // Vector transforms ignore translation, so only the rotational part of solved affects
            // the direction.
            uprightDir.Transform(solved);
            if (!uprightDir.Unitize()) return false;

            uprightDot = Vector3d.Multiply(uprightDir, Vector3d.ZAxis);
            uprightPass = uprightDot >= -target.orientationDotTolerance;
            return true;
        }

        /// <summary>
        /// Builds a source plane on the constraint edge, maps it onto the target plane, and fills
        /// in validation and optional inward, orientation and upright results. Each pass flag
        /// starts true and each score starts NaN, so any check that is skipped does not count as a
        /// failure.
        /// </summary>
        private static bool TrySolveSourceToTargetPlacement(
            FaceEdgeConstraintRef source,
            out Transform solved,
            out CornerFitValidation solvedValidation,
            out Plane solvedSourcePlane,
            out double solvedInwardDot,
            out bool solvedInwardPass,
            out double solvedOrientationScore,
            out bool solvedOrientationPass,
            out string solvedOrientationText,
            out double solvedUprightDot,
            out bool solvedUprightPass,
            ref TargetConstraintContext target)
        {
            solved = Transform.Identity;
            solvedValidation = CornerFitValidation.Invalid;
            solvedSourcePlane = Plane.Unset;
            solvedInwardDot = double.NaN;
            solvedInwardPass = true;
            solvedOrientationScore = double.NaN;
            solvedOrientationPass = true;
            solvedOrientationText = "N/A";
            solvedUprightDot = double.NaN;
            solvedUprightPass = true;

            // 源平面原点：内侧面点（若有）投影到约束边，投影失败时取边中点。
            var sourcePlaneSeed = source.FacePoint;
            if (s_cornerHasInnerFacePoint && s_cornerInnerFacePoint.IsValid)
                sourcePlaneSeed = s_cornerInnerFacePoint;

            Point3d sourcePlaneOrigin;
            if (!TryProjectPointToConstraintEdge(source, sourcePlaneSeed, out sourcePlaneOrigin))
                sourcePlaneOrigin = source.EdgeMidPoint;

            // The plane is built from the edge direction and face normal; if they cannot form a
            // plane, the method returns false with identity and Invalid validation.
            if (!TryBuildConstraintPlane(sourcePlaneOrigin, source.EdgeDirection, source.FaceNormal, out solvedSourcePlane)) return false;

            // Placement is a pure plane-to-plane mapping from the source plane to targetPlane.
            solved = Transform.PlaneToPlane(solvedSourcePlane, target.targetPlane);
            if (!solved.IsValid) return false;

            // Validation is computed before the inward branch, so it is set even when the
            // remaining checks are skipped.
            solvedValidation = EvaluateCornerFitConstraints(
                solved,
                source,
                target.targetReference,
                target.distanceTolerance,
                target.angleToleranceRad);

            // Without a target inward direction, orientation and upright are left at their
            // defaults, because the code that scores them is only reached below.
            if (!target.hasInward) return true;

            // The source inward direction is the face normal crossed with the edge direction; a
            // parallel pair gives a zero vector, which is recorded as an inward failure.
            var sourceInward = Vector3d.CrossProduct(source.FaceNormal, source.EdgeDirection);
            if (!sourceInward.Unitize())
            {
                solvedInwardPass = false;
                return true;
            }

            sourceInward.Transform(solved);
            if (!sourceInward.Unitize())
            {
                solvedInwardPass = false;
                return true;
            }

            solvedInwardDot = Vector3d.Multiply(sourceInward, target.inward);
            // Inward passes when the transformed source inward lines up with the target inward at
            // least as closely as InnerFaceNormalCosThreshold.
            solvedInwardPass = solvedInwardDot >= InnerFaceNormalCosThreshold;

            {
                if (TryEvaluateOrientation(solved, out var xDot, out var yDot, out var zDot, out var orientationPass, ref target))
                {
                    // The score is the sum of the three axis dots, ranging from -3 to 3; fully
                    // aligned axes give 3.
                    solvedOrientationScore = xDot + yDot + zDot;
                    solvedOrientationPass = orientationPass;
                    solvedOrientationText = string.Format(CultureInfo.InvariantCulture, "x={0:F6},y={1:F6},z={2:F6}", xDot, yDot, zDot);
                }
                if (TryEvaluateUpright(source, solved, out var uprightDot, out var uprightPass, ref target))
                {
                    solvedUprightDot = uprightDot;
                    solvedUprightPass = uprightPass;
                }
            }

            return true;
        }

        /// <summary>
        /// A point lies on the fold face when its closest surface point is within
        /// surfaceDistanceTol and that parameter is not outside the face trims. On failure,
        /// surfaceDistance holds the measured distance or MaxValue.
        /// </summary>
        private static bool IsPointOnFoldFace(Point3d point, out double surfaceDistance, ref FoldProbeContext probe)
        {
            surfaceDistance = double.MaxValue;
            if (!point.IsValid)
                return false;

            // Closest point is found on the face's underlying surface, so trims are checked
            // separately at the end.
            if (!probe.targetFoldFace.ClosestPoint(point, out var u, out var v))
                return false;

            var surfacePoint = probe.targetFoldFace.PointAt(u, v);
            if (!surfacePoint.IsValid)
                return false;

            surfaceDistance = point.DistanceTo(surfacePoint);
            if (surfaceDistance > probe.surfaceDistanceTol)
                return false;

            // Both interior and boundary results count as on the face.
            return probe.targetFoldFace.IsPointOnFace(u, v) != PointFaceRelation.Exterior;
        }

        /// <summary>
        /// Runs three probes, stopping at the first failure and logging it: the anchor itself, the
        /// anchor stepped probeDist inward, and that point stepped again along the source edge.
        /// Example: with probeDist 2, inward (0,1,0) and edge (1,0,0), the last probe is
        /// anchor+(2,2,0).
        /// </summary>
        private static bool CheckAnchorProbes(Point3d anchor, string anchorName, Vector3d inwardDirection, ref FoldProbeContext probe)
        {
            if (!anchor.IsValid)
                return false;

            if (!IsPointOnFoldFace(anchor, out var surfaceDistance, ref probe))
            {
                WriteCornerFitDiagnostic(
                    $"[CornerFitOverlap] {probe.diagnosticTag} {anchorName}: anchor not on fold-face interior/near-surface (dist={surfaceDistance:F4}).");
                return false;
            }

            var inwardProbe = anchor + inwardDirection * probe.probeDist;
            if (!IsPointOnFoldFace(inwardProbe, out var inwardDistance, ref probe))
            {
                WriteCornerFitDiagnostic(
                    $"[CornerFitOverlap] {probe.diagnosticTag} {anchorName}: inward probe outside fold-face interior/near-surface (dist={inwardDistance:F4}).");
                return false;
            }

            // The diagonal probe checks that the face extends both inward and along the edge from
            // the anchor, not only in one direction.
            var diagonalProbe = anchor + inwardDirection * probe.probeDist + probe.sourceEdgeDir * probe.probeDist;
            if (!IsPointOnFoldFace(diagonalProbe, out var diagonalDistance, ref probe))
            {
                WriteCornerFitDiagnostic(
                    $"[CornerFitOverlap] {probe.diagnosticTag} {anchorName}: diagonal probe outside fold-face interior/near-surface (dist={diagonalDistance:F4}).");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Tries the anchor with the stored inward direction first; if that fails, it retries once
        /// with the direction reversed and logs under a suffixed name.
        /// </summary>
        private static bool CheckAnchorWithReverseFallback(Point3d anchor, string anchorName, ref FoldProbeContext probe)
        {
            if (CheckAnchorProbes(anchor, anchorName, probe.sourceInward, ref probe))
                return true;

            // The reversed vector is unitized so probe steps stay probeDist long whatever the
            // stored length was.
            var reversed = -probe.sourceInward;
            if (!reversed.Unitize())
                return false;

            if (!CheckAnchorProbes(anchor, anchorName + ":reverse-inward", reversed, ref probe))
                return false;

            // A diagnostic records that the anchor was accepted only after the reversal.
            WriteCornerFitDiagnostic(
                $"[CornerFitOverlap] {probe.diagnosticTag} {anchorName}: accepted after reversing inward probe direction.");
            return true;
        }
    }
}
