/*
 * Turns solid models and loose curves into a flat processing drawing. Breps and raw curves are
 * projected onto a target plane in one of three ways: by an orthographic per-brep projection, by a
 * hidden-line computation that falls back to supplied projections, or through a perspective camera
 * point. The resulting CurveProjection records are the input type of GenerateDimensions, which
 * makes angular dimensions for arcs and stacked aligned dimensions for straight spans.
 * ArrangeViews translates the orthographic and axonometric ViewData groups into one layout.
 * AddDrawingFrameAndNotes may shrink the document objects listed in ids, then adds a sqrt(2):1
 * frame with a bottom note table and appends the new object ids to the same list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Xml.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Collections;
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using System.Runtime.InteropServices;

#nullable disable
namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Builds annotations from the given projections. Curves that TryGetArcOrFit accepts become
        /// angular dimensions; all other kept curves become linear candidates, which are clustered
        /// and then stacked outward. Null, invalid and hidden curves are skipped. Linear dimensions
        /// are made only when a dimension style is resolved, while angular ones are made without
        /// one. Every label is the stored length rounded to a whole number, so 123.6 shows as
        /// "124". The infos sequence is enumerated twice, so it must be re-enumerable.
        /// </summary>
        private static List<AnnotationBase> GenerateDimensions(IEnumerable<CurveProjection> infos, double textHeight, double lenTol, Guid dimStyleId)
        {
            // Treats the point as a position vector, so the result is the point's coordinate along
            // the given axis.
            static double Dot(Vector3d a, Point3d b)
            {
                return a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            }

            // Closed-interval overlap widened by tol on both sides. For example, [0,10] and
            // [10.5,20] with tol 1 overlap, because 0 <= 21 and 10 >= 9.5.
            static bool RangesOverlap(double a0, double a1, double b0, double b1, double tol)
            {
                return a0 <= b1 + tol && a1 >= b0 - tol;
            }

            List<AnnotationBase> dimensions = new List<AnnotationBase>();
            // A non-positive text height falls back to the default, so the offsets below never
            // collapse to zero.
            if (textHeight <= 0.0)
            {
                textHeight = DefaultTextHeight;
            }

            // A length tolerance at or below zero tolerance is replaced, so the length filter and
            // the clustering tolerances stay meaningful.
            if (lenTol <= RhinoMath.ZeroTolerance)
            {
                lenTol = DistanceTolerance;
            }

            // -------------------------
            // 样式与布局参数
            // -------------------------
            RhinoDoc doc = RhinoDoc.ActiveDoc;
            DimensionStyle dimStyle = null;
            if (doc != null)
            {
                // The style is resolved in this order: the requested id, then the current style,
                // then the first style. With no active document it stays null, and no linear
                // dimensions are produced.
                dimStyle = doc.DimStyles.FindId(dimStyleId) ?? doc.DimStyles.Current ?? (doc.DimStyles.Count > 0 ? doc.DimStyles[0] : null);
            }

            // 为了保证“尺寸线偏移”不把标注推到视图外，
            // 所有偏移都以这个包围盒中心来计算，确保 offset 永远是“朝外”
            BoundingBox infosBoundingBox = BoundingBox.Empty;
            // Only visible, valid curves add to the box. If none do, the center falls back to the
            // world origin.
            foreach (CurveProjection info in infos)
            {
                Curve curve = info.Curve;
                if (curve == null || !curve.IsValid || info.IsHidden)
                {
                    continue;
                }

                BoundingBox bbox = curve.GetBoundingBox(true);
                if (bbox.IsValid)
                {
                    infosBoundingBox = infosBoundingBox.IsValid ? BoundingBox.Union(infosBoundingBox, bbox) : bbox;
                }
            }
            Point3d infosCenter = infosBoundingBox.IsValid ? infosBoundingBox.Center : Point3d.Origin;

            // With textHeight 10 and no style, the first row sits 12 units from the line and each
            // further row 16 more. A style can raise the step to at least the largest of
            // textGap+textHeight, the arrow length and the extension line offset.
            double firstTextOffset = textHeight * 1.2;
            double stackStep = textHeight * 1.6;
            if (dimStyle != null)
            {
                double textGap = Math.Max(0.0, dimStyle.TextGap);
                double arrowLength = Math.Max(dimStyle.ArrowLength, dimStyle.LeaderArrowLength);
                double extensionOffset = Math.Max(0.0, dimStyle.ExtensionLineOffset);
                double minSafeExtensionOffset = Math.Max(textGap + textHeight, Math.Max(arrowLength, extensionOffset));
                firstTextOffset = Math.Max(firstTextOffset, textGap + textHeight * 0.2);
                stackStep = Math.Max(stackStep, minSafeExtensionOffset);
            }
            // The offset tolerance is at least 0.2 text heights and the overlap tolerance at least
            // 0.5 text heights. A dot product at or above colinearDotTolerance means the angle
            // between the directions is within AngleToleranceDegrees.
            double lineOffsetTolerance = Math.Max(lenTol, textHeight * 0.2);
            double parallelOverlapTolerance = Math.Max(lenTol, textHeight * 0.5);
            double colinearDotTolerance = Math.Cos(RhinoMath.ToRadians(AngleToleranceDegrees));

            var linearCandidates = new List<LinearDimCandidate>();
            foreach (CurveProjection info in infos)
            {
                Curve curve = info.Curve;
                // The length filter measures the projected curve, but the label and the sort use
                // info.Length, the length stored with the projection.
                if (curve == null || !curve.IsValid || info.IsHidden || CurveLength(curve) <= lenTol)
                {
                    continue;
                }

                double length = info.Length;
                if (length <= RhinoMath.ZeroTolerance)
                {
                    continue;
                }

                // The arc is offset by 1.2 text heights. PlainText replaces the measured angle
                // with the stored length.
                if (TryGetArcOrFit(curve, lenTol, out Arc arc))
                {
                    double angularOffset = textHeight * 1.2;
                    AngularDimension angular = new AngularDimension(arc, angularOffset)
                    {
                        DimensionStyleId = dimStyleId,
                        TextHeight = textHeight,
                        PlainText = length.ToString("F0", CultureInfo.InvariantCulture)
                    };
                    dimensions.Add(angular);
                    continue;
                }

                // The chord is flattened to XY. Closed or vertical curves give a zero chord, fail
                // Unitize and are dropped.
                Point3d start = curve.PointAtStart;
                Point3d end = curve.PointAtEnd;
                Vector3d dir = end - start;
                dir.Z = 0.0;
                if (!dir.Unitize())
                {
                    continue;
                }

                // Canonicalises the direction so a segment gets the same Dir whichever way it was
                // drawn. The dominant component is made positive, so (-1, 0.1) becomes (1, -0.1).
                // A tie between |X| and |Y| takes the X branch.
                if (Math.Abs(dir.X) >= Math.Abs(dir.Y))
                {
                    if (dir.X < 0.0)
                    {
                        dir = -dir;
                    }
                }
                else if (dir.Y < 0.0)
                {
                    dir = -dir;
                }

                // Rotates dir 90 degrees counter-clockwise in XY.
                Vector3d normal = new Vector3d(-dir.Y, dir.X, 0.0);
                if (!normal.Unitize())
                {
                    normal = Vector3d.YAxis;
                }

                // Flips the normal to point away from the centre of all curves, so dimension text
                // is offset outward. If the midpoint coincides with the centre, the normal is left
                // as it is.
                Point3d mid = (start + end) * 0.5;
                Vector3d outward = mid - infosCenter;
                outward.Z = 0.0;
                if (outward.SquareLength > RhinoMath.ZeroTolerance &&
                    Vector3d.Multiply(normal, outward) < 0.0)
                {
                    normal = -normal;
                }

                // LineOffset is the signed distance of the line along its normal. RangeMin and
                // RangeMax give its extent along Dir. For example, (0,5) to (10,5) with Dir (1,0)
                // and Normal (0,1) gives LineOffset 5 and range [0,10].
                double d0 = Dot(dir, start);
                double d1 = Dot(dir, end);
                linearCandidates.Add(new LinearDimCandidate
                {
                    Start = start,
                    End = end,
                    Mid = mid,
                    Dir = dir,
                    Normal = normal,
                    Length = length,
                    LineOffset = Dot(normal, start),
                    RangeMin = Math.Min(d0, d1),
                    RangeMax = Math.Max(d0, d1)
                });
            }

            // Clustering is greedy and depends on order. Each candidate joins the first group that
            // is near-parallel, has a close line offset and has an overlapping range. A group
            // keeps the Dir, Normal and LineOffset of its first member; only its range grows.
            if (linearCandidates.Count > 0 && dimStyle != null)
            {
                // 关键业务规则：
                // “相同类型的标注 → 列起来排列”
                // 判定规则是：方向夹角小、尺寸线到基准线距离小、尺寸线存在重叠。
                // 这里做的是聚簇，不是简单按方向分桶。
                var directionGroups = new List<LinearDimGroup>();

                foreach (LinearDimCandidate candidate in linearCandidates)
                {
                    LinearDimGroup group = null;
                    for (int i = 0; i < directionGroups.Count; i++)
                    {
                        LinearDimGroup existingGroup = directionGroups[i];
                        // The angle between the directions exceeds the tolerance.
                        if (Vector3d.Multiply(candidate.Dir, existingGroup.Dir) < colinearDotTolerance)
                        {
                            continue;
                        }

                        // Lines whose offsets differ by more than lineOffsetTolerance sit on
                        // different base lines, so they form separate stacks.
                        if (Math.Abs(candidate.LineOffset - existingGroup.LineOffset) > lineOffsetTolerance)
                        {
                            continue;
                        }

                        if (!RangesOverlap(
                                candidate.RangeMin,
                                candidate.RangeMax,
                                existingGroup.RangeMin,
                                existingGroup.RangeMax,
                                parallelOverlapTolerance))
                        {
                            continue;
                        }

                        group = existingGroup;
                        break;
                    }

                    // No match was found, so the candidate seeds a new group with its own
                    // geometry.
                    if (group == null)
                    {
                        group = new LinearDimGroup
                        {
                            Dir = candidate.Dir,
                            Normal = candidate.Normal,
                            LineOffset = candidate.LineOffset,
                            RangeMin = candidate.RangeMin,
                            RangeMax = candidate.RangeMax
                        };
                        directionGroups.Add(group);
                    }
                    else
                    {
                        // Aligns the candidate with the group's stacking side so all members
                        // offset the same way. LineOffset is negated to stay consistent with the
                        // flipped normal.
                        if (Vector3d.Multiply(candidate.Normal, group.Normal) < 0.0)
                        {
                            candidate.Normal = -candidate.Normal;
                            candidate.LineOffset = -candidate.LineOffset;
                        }

                        // Widening the group range lets later candidates chain onto the group
                        // through any member's extent.
                        group.RangeMin = Math.Min(group.RangeMin, candidate.RangeMin);
                        group.RangeMax = Math.Max(group.RangeMax, candidate.RangeMax);
                    }

                    group.Items.Add(candidate);
                }

                // 先按取整后的长度排序，取整相同时再按浮点长度比较，保证展示和顺序一致。
                foreach (LinearDimGroup group in directionGroups)
                {
                    // Sorts ascending so the shortest dimension sits closest to the geometry.
                    // Lengths 99.6 and 100.4 both round to 100, so the raw values decide and 99.6
                    // comes first.
                    group.Items.Sort((a, b) =>
                    {
                        double rounded0 = Math.Round(a.Length, 0);
                        double rounded1 = Math.Round(b.Length, 0);
                        int comparison = rounded0.CompareTo(rounded1);
                        return comparison != 0 ? comparison : a.Length.CompareTo(b.Length);
                    });

                    // Falls back to the Y axis if the stored normal cannot be normalised.
                    Vector3d groupNormal = group.Normal;
                    if (!groupNormal.Unitize())
                    {
                        groupNormal = Vector3d.YAxis;
                    }

                    // Item i gets offset firstTextOffset + i*stackStep. With the defaults at
                    // textHeight 10, the offsets are 12, 28 and 44.
                    for (int i = 0; i < group.Items.Count; i++)
                    {
                        LinearDimCandidate candidate = group.Items[i];
                        // The plane has its origin at the start point, its X axis along the
                        // dimension direction and its Y axis along the shared outward normal. The
                        // text point is lifted from the midpoint along that normal.
                        Plane plane = new Plane(candidate.Start, candidate.Dir, groupNormal);
                        double offset = firstTextOffset + i * stackStep;
                        Point3d textPoint = candidate.Mid + groupNormal * offset;
                        LinearDimension ld = LinearDimension.Create(
                            AnnotationType.Aligned,
                            dimStyle,
                            plane,
                            candidate.Dir,
                            candidate.Start,
                            candidate.End,
                            textPoint,
                            0.0);
                        // A failed Create returns null, and that dimension is silently skipped.
                        if (ld != null)
                        {
                            // The requested style id is assigned even when a fallback style was
                            // used to create the dimension. The label shows the stored length, not
                            // the measured distance.
                            ld.DimensionStyleId = dimStyleId;
                            ld.PlainText = candidate.Length.ToString("F0", CultureInfo.InvariantCulture);
                            ld.TextHeight = textHeight;
                            dimensions.Add(ld);
                        }
                    }
                }
            }
            return dimensions;
        }

        /// <summary>
        /// Places the views. Top goes above front, right goes to the right of front, and standard
        /// goes above perspective. Then the perspective and standard pair is moved so its
        /// lower-left corner is at the origin, and the orthographic group is placed to its right
        /// with its bottom on y=0. The first offsets are relative translations, so the spacing is
        /// exact only when the paired views start sharing a centre. front and perspective are read
        /// without null checks.
        /// </summary>
        private static void ArrangeViews(
            ViewData front,
            ViewData top,
            ViewData right,
            ViewData perspective,
            ViewData standard,
            double gap)
        {
            // 首先对齐“三视图间距”，前/上/右按三视图正交规则摆放
            if (front.IsValid)
            {
                if (top.IsValid)
                {
                    // Centre-to-centre distance equals half of each height plus gap. With a front
                    // height of 100, a top height of 60 and a gap of 20, the offset is 50+20+30 =
                    // 100.
                    double topOffset = ((front.BoundingBox.Max.Y - front.BoundingBox.Min.Y) * 0.5)
                                       + gap
                                       + ((top.BoundingBox.Max.Y - top.BoundingBox.Min.Y) * 0.5);
                    top.Transform(Transform.Translation(0.0, topOffset, 0.0));
                }

                if (right.IsValid)
                {
                    double rightOffset = ((front.BoundingBox.Max.X - front.BoundingBox.Min.X) * 0.5)
                                         + gap
                                         + ((right.BoundingBox.Max.X - right.BoundingBox.Min.X) * 0.5);
                    right.Transform(Transform.Translation(rightOffset, 0.0, 0.0));
                }
            }

            // 计算三视图（正交）整体包围盒
            BoundingBox triBox = BoundingBox.Empty;
            // Accumulates a box from the valid views only. If every view is invalid, the box stays
            // empty and the orthographic group is not moved.
            void UnionTri(ViewData v)
            {
                if (v == null || !v.IsValid) return;
                triBox = triBox.IsValid ? BoundingBox.Union(triBox, v.BoundingBox) : v.BoundingBox;
            }
            UnionTri(front);
            UnionTri(top);
            UnionTri(right);

            // 标准视图叠放在透视图上方
            if (perspective.IsValid)
            {
                if (standard.IsValid)
                {
                    double standardOffset = ((perspective.BoundingBox.Max.Y - perspective.BoundingBox.Min.Y) * 0.5)
                                            + gap
                                            + ((standard.BoundingBox.Max.Y - standard.BoundingBox.Min.Y) * 0.5);
                    standard.Transform(Transform.Translation(0.0, standardOffset, 0.0));
                }
            }

            // 计算轴测整体包围盒
            BoundingBox axonBox = BoundingBox.Empty;
            void UnionAxon(ViewData v)
            {
                if (v == null || !v.IsValid) return;
                axonBox = axonBox.IsValid ? BoundingBox.Union(axonBox, v.BoundingBox) : v.BoundingBox;
            }
            UnionAxon(perspective);
            UnionAxon(standard);

            // 将轴测图整体从 min(x=0,y=0) 开始
            double axonOffsetGap = Math.Max(gap, 20.0);
            if (axonBox.IsValid)
            {
                // Only X and Y are moved, so each view keeps its Z.
                Vector3d axonDelta = new Vector3d(-axonBox.Min.X, -axonBox.Min.Y, 0.0);
                if (!axonDelta.IsZero)
                {
                    perspective?.Transform(Transform.Translation(axonDelta));
                    standard?.Transform(Transform.Translation(axonDelta));
                    axonBox.Transform(Transform.Translation(axonDelta));
                }
            }

            // 将三视图整体放到轴测图右侧相同高度：
            // 用轴测包围盒 Max.X + gap 作为水平偏移基准，Y 方向对齐到 y=0
            if (triBox.IsValid)
            {
                // With an axonometric width of 300 and a gap of 10, the orthographic group starts
                // at x = 300 + 20 = 320. Without axonometric views it starts at x=0.
                double targetMinX = axonBox.IsValid ? axonBox.Max.X + axonOffsetGap : 0.0;
                double targetMinY = 0.0;
                Vector3d triDelta = new Vector3d(targetMinX - triBox.Min.X, targetMinY - triBox.Min.Y, 0.0);
                if (!triDelta.IsZero)
                {
                    front?.Transform(Transform.Translation(triDelta));
                    top?.Transform(Transform.Translation(triDelta));
                    right?.Transform(Transform.Translation(triDelta));
                    triBox.Transform(Transform.Translation(triDelta));
                }
            }
        }

        /// <summary>
        /// Returns the frame bounds, including the note area, or null when there is nothing to
        /// frame. The list ids is both input and output: the listed objects may be scaled in the
        /// document, then the frame id and the note ids are appended to it. allGeometries is read
        /// only once for the initial bounds.
        /// </summary>
        private static BoundingBox? AddDrawingFrameAndNotes(RhinoDoc doc, List<GeometryBase> allGeometries, double planeZ, double noteTextHeight, double noteGridBaseTextHeight, Guid noteDimStyleId, ObjectAttributes sourceAttributes, string displayNumber, int displayCount, List<Guid> ids, bool applyCommonNotes)
        {
            if (doc == null || allGeometries == null || allGeometries.Count == 0)
            {
                return null;
            }

            BoundingBox? allBoundsMaybe = CombinedBoundingBox(allGeometries);
            if (!allBoundsMaybe.HasValue || !allBoundsMaybe.Value.IsValid)
            {
                return null;
            }

            double width = allBoundsMaybe.Value.Max.X - allBoundsMaybe.Value.Min.X;
            double height = allBoundsMaybe.Value.Max.Y - allBoundsMaybe.Value.Min.Y;
            Point3d center = allBoundsMaybe.Value.Center;
            double noteTextHeightEffective = noteTextHeight > RhinoMath.ZeroTolerance ? noteTextHeight : DefaultTextHeight;
            double noteGridBaseTextHeightEffective = noteGridBaseTextHeight > RhinoMath.ZeroTolerance
                ? noteGridBaseTextHeight
                : DefaultTextHeight;
            // 每行格高取 4 倍文字高度，且不小于 50。
            double rowHeight = Math.Max(MinNoteCellHeight, noteGridBaseTextHeightEffective * 4.0);
            var noteEntryRows = ResolveNoteEntryRowsWithPart(sourceAttributes, displayNumber, displayCount, applyCommonNotes);
            // At least one row is used for sizing, so the frame still reserves a row height when
            // there are no notes. The grid itself is drawn only if rows exist.
            int rowCount = Math.Max(1, noteEntryRows.Count);
            double tableGridHeight = rowHeight * rowCount;

            // 关键业务规则：
            // 总图框必须是 sqrt(2) : 1，
            // 同时底部备注区高度按总图框高度的固定比例预留。
            double noteTableHeightRatio = NoteTableHeightRatio;
            // The note table ratio is clamped to the range [0.1, 0.2].
            if (noteTableHeightRatio < 0.1) noteTableHeightRatio = 0.1;
            if (noteTableHeightRatio > 0.2) noteTableHeightRatio = 0.2;
            double referenceBoxHeight = height + ReferenceExtraYOffset;
            // Checks whether the note table is a smaller share of the total height than the ratio
            // requires. If so, the drawing is shrunk instead of the table being enlarged.
            if (tableGridHeight / (tableGridHeight + referenceBoxHeight) + DistanceTolerance < noteTableHeightRatio &&
                height > RhinoMath.ZeroTolerance)
            {
                // Solves T/(T+H+R) = r for H, where T is the table height, r the ratio and R is
                // ReferenceExtraYOffset. This gives H = T(1−r)/r − R. With T=100 and r=0.2, H =
                // 400 − R.
                double desiredHeight = (tableGridHeight * (1.0 - noteTableHeightRatio)) / noteTableHeightRatio -
                                       ReferenceExtraYOffset;
                if (desiredHeight > RhinoMath.ZeroTolerance)
                {
                    double heightScale = desiredHeight / height;
                    // The geometry is only ever shrunk, never enlarged. The scaling is uniform
                    // about the centre in all three axes and replaces the originals.
                    if (heightScale < 0.999999)
                    {
                        Transform shrink = Transform.Scale(center, heightScale);
                        foreach (Guid id in ids)
                        {
                            if (id == Guid.Empty) continue;
                            doc.Objects.Transform(id, shrink, true);
                        }

                        // After scaling, the bounds are re-read from the document objects, because
                        // allGeometries does not reflect the change.
                        BoundingBox? adjusted = CombinedBoundingBoxFromIds(doc, ids);
                        if (adjusted.HasValue && adjusted.Value.IsValid)
                        {
                            allBoundsMaybe = adjusted;
                            width = allBoundsMaybe.Value.Max.X - allBoundsMaybe.Value.Min.X;
                            height = allBoundsMaybe.Value.Max.Y - allBoundsMaybe.Value.Min.Y;
                            center = allBoundsMaybe.Value.Center;
                        }
                    }
                }
            }

            // The frame width is kept at no less than 60 base text heights; for example, a base
            // height of 5 gives 300.
            double frameWidth = width + ReferenceExtraYOffset;
            double minFrameWidth = noteGridBaseTextHeightEffective * 60.0;
            if (frameWidth < minFrameWidth)
            {
                frameWidth = minFrameWidth;
            }
            double frameHeight = height + ReferenceExtraYOffset;
            double sqrt2 = Math.Sqrt(2.0);
            double noteTableHeight = tableGridHeight;

            // 以下三种约束任取最大可包含：
            // 1) 几何+100 后所需总高
            // 2) 备注表高度占比
            // 3) 几何+100 所需宽反推高度
            double requiredByReferenceHeight = frameHeight / (1.0 - noteTableHeightRatio);
            double requiredByNoteHeight = noteTableHeight / noteTableHeightRatio;
            double requiredByWidth = frameWidth / sqrt2;
            double finalFrameHeight = Math.Max(requiredByReferenceHeight, Math.Max(requiredByNoteHeight, requiredByWidth));
            double finalFrameWidth = finalFrameHeight * sqrt2;
            double noteAreaHeight = finalFrameHeight * noteTableHeightRatio;
            double drawingBodyHeight = finalFrameHeight - noteAreaHeight;
            double drawingBodyWidth = finalFrameWidth;

            // The body is centred on the geometry. The note strip hangs below it, so the frame
            // spans from minY minus noteAreaHeight up to maxY.
            double minX = center.X - (drawingBodyWidth * 0.5);
            double maxX = center.X + (drawingBodyWidth * 0.5);
            double minY = center.Y - (drawingBodyHeight * 0.5);
            double maxY = center.Y + (drawingBodyHeight * 0.5);
            if (maxX - minX <= RhinoMath.ZeroTolerance || maxY - minY <= RhinoMath.ZeroTolerance)
            {
                return null;
            }

            double frameMinY = minY - noteAreaHeight;
            double frameMaxY = maxY;

            // The frame curve goes on the dedicated frame layer, and its id joins ids.
            Curve frame = CreateFrameCurve(minX, maxX, frameMinY, frameMaxY, planeZ);
            if (frame != null)
            {
                ObjectAttributes frameAttrs = CreateLayerColorAttributes(FrameCurveName);
                frameAttrs.LayerIndex = EnsureProcessingLayer(doc, "总图框");
                ids.Add(doc.Objects.AddCurve(frame, frameAttrs));
            }

            // These bounds cover the drawing body only, without the note strip, and are handed to
            // the note grid.
            var drawingBounds = new BoundingBox(new Point3d(minX, minY, planeZ), new Point3d(maxX, maxY, planeZ));
            if (noteEntryRows.Count > 0)
            {
                DrawNoteGridAndTexts(doc, drawingBounds, planeZ, noteEntryRows, noteTextHeightEffective, noteGridBaseTextHeightEffective, noteDimStyleId, ids);
            }

            return new BoundingBox(new Point3d(minX, frameMinY, planeZ), new Point3d(maxX, frameMaxY, planeZ));
        }

        /// <summary>
        /// Reads the part number and count from a label. The number is the text after 编号： up to 数量：
        /// when that marker follows it, otherwise to the end of the label. The count is everything
        /// after 数量：, parsed as an invariant integer. For example, "编号：A12 数量：3" gives "A12" and 3.
        /// Trailing text after the count, an unparsable count or a non-positive count all give 1. A
        /// blank number gives the placeholder.
        /// </summary>
        private static void ParsePartInfo(string partLabel, out string number, out int count)
        {
            number = "<未编号>";
            count = 1;
            if (string.IsNullOrWhiteSpace(partLabel))
            {
                return;
            }

            const string numberPrefix = "编号：";
            const string countPrefix = "数量：";
            int numberIndex = partLabel.IndexOf(numberPrefix, StringComparison.Ordinal);
            int countIndex = partLabel.IndexOf(countPrefix, StringComparison.Ordinal);
            if (numberIndex >= 0)
            {
                int sliceStart = numberIndex + numberPrefix.Length;
                int sliceEnd = countIndex > sliceStart ? countIndex : partLabel.Length;
                number = partLabel.Substring(sliceStart, sliceEnd - sliceStart).Trim();
            }
            if (countIndex >= 0)
            {
                int countStart = countIndex + countPrefix.Length;
                string countText = partLabel.Substring(countStart).Trim();
                if (!int.TryParse(countText, NumberStyles.Integer, CultureInfo.InvariantCulture, out count))
                {
                    count = 1;
                }
            }

            if (string.IsNullOrWhiteSpace(number))
            {
                number = "<未编号>";
            }
            if (count <= 0)
            {
                count = 1;
            }
        }
        /// <summary>
        /// Projects each valid brep with ProjectCurvesToView and keeps what FilterCurves returns. A
        /// null sequence yields an empty list.
        /// </summary>
        private static List<CurveProjection> ProjectBrepsToView(IEnumerable<Brep> breps, Plane viewPlane, Plane targetPlane, double distance, double tolerance)
        {
            var result = new List<CurveProjection>();
            if (breps == null) return result;
            foreach (Brep brep in breps)
            {
                if (brep == null || !brep.IsValid) continue;
                var projected = ProjectCurvesToView(brep, viewPlane, targetPlane, distance, tolerance);
                result.AddRange(FilterCurves(projected));
            }
            return result;
        }

        /// <summary>
        /// Flattens curves onto viewPlane and maps them into targetPlane. The length is measured
        /// before projection, so each record keeps the curve's original 3D length, and every result
        /// is marked visible.
        /// </summary>
        private static List<CurveProjection> ProjectRawCurvesToView(IEnumerable<Curve> curves, Plane viewPlane, Plane targetPlane)
        {
            var result = new List<CurveProjection>();
            if (curves == null) return result;

            // The order matters. The projection flattens the curve in view space first, and the
            // plane-to-plane map then carries it into the target plane.
            Transform projectionTransform = Transform.PlanarProjection(viewPlane);
            Transform mapTransform = Transform.PlaneToPlane(viewPlane, targetPlane);
            foreach (Curve curve in curves)
            {
                if (curve == null || !curve.IsValid) continue;
                Curve duplicate = curve.DuplicateCurve();
                if (duplicate == null || !duplicate.IsValid) continue;

                double len = CurveLength(duplicate);
                duplicate.Transform(projectionTransform);
                duplicate.Transform(mapTransform);
                result.Add(new CurveProjection(duplicate, len, false, -1));
            }

            return result;
        }

        /// <summary>
        /// The perspective counterpart of ProjectBrepsToView. The optional occluder mesh is passed
        /// through for visibility, and each brep's result goes through the same filter.
        /// </summary>
        private static List<CurveProjection> PerspectiveProjectBreps(IEnumerable<Brep> breps, Plane targetPlane, Point3d cameraPoint, double tolerance, Mesh occluderMesh = null)
        {
            var result = new List<CurveProjection>();
            if (breps == null) return result;

            foreach (Brep brep in breps)
            {
                if (brep == null || !brep.IsValid) continue;
                var projected = PerspectiveProjectCurves(
                    brep,
                    targetPlane,
                    cameraPoint,
                    tolerance,
                    occluderMesh);
                result.AddRange(FilterCurves(projected));
            }

            return result;
        }

        /// <summary>
        /// Merges a fast render mesh of every valid brep into one mesh. Returns null when nothing
        /// meshed or when the merged mesh is invalid.
        /// </summary>
        private static Mesh BuildPerspectiveOccluderMesh(IEnumerable<Brep> breps)
        {
            if (breps == null) return null;

            Mesh combined = new Mesh();
            bool hasMesh = false;
            foreach (Brep brep in breps)
            {
                if (brep == null || !brep.IsValid) continue;

                Mesh[] meshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                if (meshes == null) continue;
                foreach (Mesh part in meshes)
                {
                    if (part == null) continue;
                    combined.Append(part);
                    hasMesh = true;
                }
            }

            if (!hasMesh) return null;
            // Normals are computed and unused parts are compacted after all parts are appended.
            combined.Normals.ComputeNormals();
            combined.Compact();
            return combined.IsValid ? combined : null;
        }

        /// <summary>
        /// Projects the vertices of a polyline approximation through the camera point. Vertices
        /// whose ray is parallel to the plane are dropped, and a curve needs at least two remaining
        /// points. The recorded length is that of the original 3D curve.
        /// </summary>
        private static List<CurveProjection> PerspectiveProjectRawCurves(IEnumerable<Curve> curves, Plane targetPlane, Point3d cameraPoint, double tolerance)
        {
            var result = new List<CurveProjection>();
            if (curves == null) return result;

            foreach (Curve curve in curves)
            {
                if (curve == null || !curve.IsValid) continue;
                if (!TryGetPolyline(curve, tolerance, out Polyline original)) continue;

                Polyline projectedPolyline = new Polyline();
                foreach (Point3d point in original)
                {
                    if (!TryProjectPointPerspective(point, cameraPoint, targetPlane, out Point3d projected)) continue;
                    projectedPolyline.Add(projected);
                }

                if (projectedPolyline.Count < 2) continue;

                PolylineCurve projectedCurve = new PolylineCurve(projectedPolyline);
                if (!projectedCurve.IsValid) continue;

                double length = CurveLength(curve);
                result.Add(new CurveProjection(projectedCurve, length, false, -1));
            }

            return result;
        }

        /// <summary>
        /// Intersects the ray from the camera through the point with the plane: t =
        /// ((O−C)·n)/((P−C)·n), projected = C + t(P−C). For example, with the camera at (0,0,10),
        /// the plane z=0 and the point (2,0,5): d=(2,0,−5), t = −10/−5 = 2, projected (4,0,0).
        /// Points behind the camera still give a result, with negative t.
        /// </summary>
        private static bool TryProjectPointPerspective(Point3d point, Point3d cameraPoint, Plane plane, out Point3d projected)
        {
            Vector3d d = point - cameraPoint;
            double denom = Vector3d.Multiply(d, plane.Normal);
            if (Math.Abs(denom) <= RhinoMath.ZeroTolerance)
            {
                // A ray parallel to the plane has no intersection. The closest point is returned
                // only to fill the out value, and the result is false.
                projected = plane.ClosestPoint(point);
                return false;
            }

            double t = Vector3d.Multiply(plane.Origin - cameraPoint, plane.Normal) / denom;
            projected = cameraPoint + (d * t);
            return true;
        }

        /// <summary>
        /// Uses the curve's exact polyline when it is one. Otherwise it divides the curve into
        /// ceil(length/20) spans, clamped to 6..200. A length of 130 gives 7 spans, and a length of
        /// 50 gives 3, raised to 6.
        /// </summary>
        private static bool TryGetPolyline(Curve curve, double tolerance, out Polyline polyline)
        {
            polyline = new Polyline();
            if (curve == null) return false;

            if (curve.TryGetPolyline(out polyline))
            {
                return polyline.Count >= 2;
            }

            double length = CurveLength(curve);
            if (length <= RhinoMath.ZeroTolerance) return false;

            int divisions = (int)Math.Ceiling(length / 20.0);
            if (divisions < 6) divisions = 6;
            if (divisions > 200) divisions = 200;

            // Passing true includes the end point, so the polyline spans the whole curve.
            if (curve.DivideByCount(divisions, true, out Point3d[] divisionPoints) == null || divisionPoints == null || divisionPoints.Length < 2)
            {
                return false;
            }

            polyline = new Polyline(divisionPoints);
            return polyline.Count >= 2;
        }

        // 工程实际需求：
        // 若视点与面片关系退化，HLR 可能返回空或只有极少结果。
        // 这里退回原始投影曲线，保证“工程图”至少能把模型轮廓画出来，而不是变成完全不可用的空白图。
        private static IEnumerable<CurveProjection> ProjectDisplayCurvesToView(Brep brep, Plane viewPlane, Plane targetPlane, double tolerance, IReadOnlyList<CurveProjection> fallbackProjections = null)
        {
            // Every failure path returns the caller's fallback, or an empty sequence when no
            // fallback was given.
            if (brep == null || !brep.IsValid)
            {
                return fallbackProjections ?? Array.Empty<CurveProjection>();
            }

            BoundingBox bounds = brep.GetBoundingBox(true);
            // The hidden-line viewport is built from the view plane and the brep's bounds.
            if (!bounds.IsValid || !TryBuildHiddenLineViewport(viewPlane, bounds, tolerance, out ViewportInfo viewport))
            {
                return fallbackProjections ?? Array.Empty<CurveProjection>();
            }

            // Hidden curves are included so callers can draw them separately through the isHidden
            // flag. Flatten produces planar output.
            HiddenLineDrawingParameters parameters = new HiddenLineDrawingParameters
            {
                AbsoluteTolerance = Math.Max(tolerance, DistanceTolerance),
                IncludeHiddenCurves = true,
                IncludeTangentEdges = true,
                IncludeTangentSeams = true,
                Flatten = true
            };
            parameters.SetViewport(viewport);
            // A fresh tag marks this brep, so only segments that come from it are kept.
            Guid geometryTag = Guid.NewGuid();
            parameters.AddGeometry(brep, geometryTag);

            var result = new List<CurveProjection>();
            using (HiddenLineDrawing drawing = HiddenLineDrawing.Compute(parameters, true))
            {
                Transform hiddenLineToWorld;
                // Hidden-line output lies in its own space. Its inverse brings the segments back
                // into world coordinates on the view plane before they are mapped into the target
                // plane.
                if (drawing == null || !drawing.WorldToHiddenLine.TryGetInverse(out hiddenLineToWorld))
                {
                    return fallbackProjections ?? Array.Empty<CurveProjection>();
                }

                Transform projectedToTarget = Transform.PlaneToPlane(viewPlane, targetPlane);
                if (!projectedToTarget.IsValid)
                {
                    return fallbackProjections ?? Array.Empty<CurveProjection>();
                }

                foreach (HiddenLineDrawingSegment segment in drawing.Segments)
                {
                    if (segment == null) continue;
                    // Only visible and hidden segments are kept; every other visibility is
                    // dropped.
                    bool isVisible = segment.SegmentVisibility == HiddenLineDrawingSegment.Visibility.Visible;
                    bool isHidden = segment.SegmentVisibility == HiddenLineDrawingSegment.Visibility.Hidden;
                    if (!isVisible && !isHidden) continue;

                    var source = segment.ParentCurve?.SourceObject;
                    if (source == null) continue;
                    if (source.Tag is not Guid tag || tag != geometryTag) continue;

                    Curve segmentGeometry = segment.CurveGeometry;
                    if (segmentGeometry == null || !segmentGeometry.IsValid) continue;

                    Curve duplicate = segmentGeometry.DuplicateCurve();
                    if (duplicate == null || !duplicate.IsValid) continue;

                    duplicate.Transform(hiddenLineToWorld);
                    duplicate.Transform(projectedToTarget);
                    // Unlike the raw-curve projection, the length recorded here is that of the
                    // projected segment.
                    result.Add(new CurveProjection(duplicate, CurveLength(duplicate), isHidden, -1));
                }
            }

            // An empty result is treated like a failure and replaced by the fallback.
            return result.Count > 0 ? result : fallbackProjections ?? Array.Empty<CurveProjection>();
        }
    }
}
