/*
 * Places a corner-bracket template against a folded sheet edge and builds the face-and-edge
 * references that anchor it. AlignCornerTemplateDirection composes a placement transform. It first
 * flips the template along the edge if needed. It then either fits the template's inner face onto
 * the fold's inner face through TryFitCornerInnerFaces, or flips it across the edge using an inner
 * direction or bulk point, and finally shifts it inward. TryBuildCornerConstraintReference chains
 * TryResolveCornerInnerFaceCandidate, TryResolvePreferredFaceEdge and
 * TryBuildConstraintFromSpecificEdge to turn the annotated template inner face into a
 * FaceEdgeConstraintRef, and TryBuildFoldConstraintReference does the same for a fold face. Many
 * methods read the static corner annotation fields (inner face normal and point, inner direction),
 * so those flags decide which branches run; each transform step is left-multiplied, so it acts
 * after the steps before it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Returns baseTransform extended by orientation and offset steps. Example: if the template
        /// X axis, carried through baseTransform, points along -edgeDir, a half-turn about the
        /// target normal through the target origin makes it point along +edgeDir while staying in
        /// the target plane.
        /// </summary>
        private static Transform AlignCornerTemplateDirection(
            CornerTemplate template,
            Plane targetPlane,
            Transform baseTransform,
            Vector3d edgeDir,
            Vector3d inwardDir,
            Vector3d foldFaceNormal,
            Point3d foldInnerPlanePoint,
            bool hasFoldInnerPlanePoint,
            double foldHeightOffset,
            double fitTolerance,
            string diagnosticTag)
        {
            // A null template or invalid base transform is handed back unchanged, so the caller
            // still gets a transform to apply.
            if (template == null || !baseTransform.IsValid)
                return baseTransform;

            // Degenerate edge or inward vectors fall back to world X and the target plane's Y
            // axis, so the dot tests below always have unit vectors.
            if (!edgeDir.Unitize())
                edgeDir = Vector3d.XAxis;
            if (!inwardDir.Unitize())
                inwardDir = targetPlane.YAxis;

            Transform result = baseTransform;

            // 沿边方向（X轴）对齐
            Vector3d templateXAxis = template.PlacementPlane.XAxis;
            // Transforming a Vector3d ignores translation, so only the rotational part of result
            // affects this direction test.
            templateXAxis.Transform(result);

            // Only a negative dot product triggers the flip; a template axis perpendicular to the
            // edge (dot zero) is left as it is.
            if (Vector3d.Multiply(templateXAxis, edgeDir) < 0.0)
            {
                Transform alignX = Transform.Rotation(
                    Math.PI,
                    targetPlane.Normal,
                    targetPlane.Origin);
                if (alignX.IsValid)
                    result = alignX * result;
            }

            // 若模板提供了内沿面法向，则在折边内沿面上贴合。
            if (s_cornerHasInnerFaceNormal && foldFaceNormal.IsValid && foldFaceNormal.Length > RhinoMath.ZeroTolerance)
            {
                // Unitize fails on a zero vector; marking it Unset makes the IsValid check below
                // skip the fit.
                if (!foldFaceNormal.Unitize())
                    foldFaceNormal = Vector3d.Unset;

                if (foldFaceNormal.IsValid)
                {
                    // Rotates about the edge and snaps along the fold normal, updating result by
                    // reference; when no fold inner point is given, the target plane origin is
                    // used as the plane point.
                    TryFitCornerInnerFaces(
                        ref result,
                        edgeDir,
                        targetPlane.Origin,
                        foldFaceNormal,
                        hasFoldInnerPlanePoint ? foldInnerPlanePoint : targetPlane.Origin,
                        hasFoldInnerPlanePoint,
                        fitTolerance,
                        diagnosticTag);
                }
            }
            // 否则按 Dir 或体积点方向判断。
            else if (s_cornerHasInnerDir)
            {
                // Used only when no inner face normal is annotated: the annotated inner direction
                // is carried through result and compared with inwardDir, and a negative dot means
                // the template faces the wrong side.
                Vector3d templateInnerDir = s_cornerInnerDir;
                templateInnerDir.Transform(result);
                if (Vector3d.Multiply(templateInnerDir, inwardDir) < 0.0)
                {
                    // A half-turn about the edge through the target origin swaps the inward side
                    // while keeping the edge alignment set above.
                    Transform alignY = Transform.Rotation(
                        Math.PI,
                        edgeDir,
                        targetPlane.Origin);
                    if (alignY.IsValid)
                        result = alignY * result;
                }
            }
            else
            {
                // Final fallback: the template's bulk point, moved by result, must lie on the
                // inward side of the target origin; e.g. bulk at origin + (0,-2,0) with inwardDir
                // +Y gives dot -2 and triggers the flip.
                Point3d templateBulk = template.LocalBulkPoint;
                templateBulk.Transform(result);
                if (Vector3d.Multiply(templateBulk - targetPlane.Origin, inwardDir) < 0.0)
                {
                    Transform alignY = Transform.Rotation(
                        Math.PI,
                        edgeDir,
                        targetPlane.Origin);
                    if (alignY.IsValid)
                        result = alignY * result;
                }
            }

            // 内沿高度偏移，只取绝对值作为向内偏移量
            if (Math.Abs(foldHeightOffset) > DistanceTolerance)
            {
                // Only the magnitude of foldHeightOffset is used, so -1.5 and 1.5 both move the
                // template 1.5 along the inward direction; the Y-axis fallbacks cover an inward
                // vector that cannot be unitized.
                Vector3d normal = inwardDir;
                if (!normal.Unitize())
                    normal = targetPlane.YAxis;
                if (!normal.Unitize())
                    normal = Vector3d.YAxis;

                Transform heightOffset = Transform.Translation(normal * Math.Abs(foldHeightOffset));
                if (heightOffset.IsValid)
                    result = heightOffset * result;
            }

            return result;
        }

        /// <summary>
        /// Refines result in two steps. First it rotates about the edge so the template's inner
        /// face normal comes closest to the fold normal or its reverse. Then it translates along
        /// that chosen normal so the template inner point lands on the fold plane, and logs signed
        /// distances before and after. Once the fit runs it returns hasFoldInnerPlanePoint, so a
        /// fit against the target plane origin reports false even when the log says OK.
        /// </summary>
        private static bool TryFitCornerInnerFaces(
            ref Transform result,
            Vector3d edgeDir,
            Point3d rotationCenter,
            Vector3d foldFaceNormal,
            Point3d foldPlanePoint,
            bool hasFoldInnerPlanePoint,
            double fitTolerance,
            string diagnosticTag)
        {
            // Each early failure writes a tagged diagnostic and returns before result is changed.
            if (!s_cornerHasInnerFaceNormal)
            {
                RhinoApp.WriteLine($"[角码贴合诊断] {diagnosticTag} 失败：角码模板未识别内沿面法向。");
                return false;
            }

            Vector3d edge = edgeDir;
            if (!edge.Unitize())
            {
                RhinoApp.WriteLine($"[角码贴合诊断] {diagnosticTag} 失败：折边方向无效。");
                return false;
            }

            Vector3d foldInnerNormal = foldFaceNormal;
            if (!foldInnerNormal.Unitize())
            {
                RhinoApp.WriteLine($"[角码贴合诊断] {diagnosticTag} 失败：折边内沿面法向无效。");
                return false;
            }

            // The template normal is taken through the current result so the angle is measured in
            // target space, after any flip already applied.
            Vector3d templateInnerNormal = s_cornerInnerFaceNormal;
            templateInnerNormal.Transform(result);
            if (!templateInnerNormal.Unitize())
            {
                RhinoApp.WriteLine($"[角码贴合诊断] {diagnosticTag} 失败：角码内沿面法向无效。");
                return false;
            }

            // signedBefore stays null when no inner point is annotated and is then logged as NaN.
            double? signedBefore = null;
            if (s_cornerHasInnerFacePoint)
            {
                Point3d p0 = s_cornerInnerFacePoint;
                p0.Transform(result);
                signedBefore = Vector3d.Multiply(p0 - foldPlanePoint, foldInnerNormal);
            }

            // 1) 先按边方向旋转，使角码内沿面法向尽量与折边内沿面法向对齐
            double bestAngle = 0.0;
            bool foundRotation = false;
            Vector3d selectedFoldNormal = foldInnerNormal;
            // Trying both signs of the fold normal lets the smaller rotation win, so the sign of
            // the supplied normal does not matter. Example: a template projection 170 degrees from
            // foldInnerNormal is -10 degrees from its reverse, so -10 degrees is applied and the
            // reversed normal is used for snapping.
            foreach (Vector3d candidateFoldNormal in new[] { foldInnerNormal, -foldInnerNormal })
            {
                // Both normals are projected onto the plane perpendicular to the edge, since a
                // rotation about the edge only changes that component; a normal parallel to the
                // edge has no projection and that candidate is skipped.
                Vector3d templateProj = templateInnerNormal - edge * Vector3d.Multiply(templateInnerNormal, edge);
                Vector3d foldProj = candidateFoldNormal - edge * Vector3d.Multiply(candidateFoldNormal, edge);
                if (!templateProj.Unitize() || !foldProj.Unitize())
                    continue;

                // Sine from the triple product and cosine from the dot give a signed angle in
                // (-pi, pi] about edge, matching the axis passed to Transform.Rotation below.
                double sin = Vector3d.Multiply(Vector3d.CrossProduct(templateProj, foldProj), edge);
                double cos = Vector3d.Multiply(templateProj, foldProj);
                double angle = Math.Atan2(sin, cos);
                if (!foundRotation || Math.Abs(angle) < Math.Abs(bestAngle))
                {
                    bestAngle = angle;
                    selectedFoldNormal = candidateFoldNormal;
                    foundRotation = true;
                }
            }

            // Angles no larger than DistanceTolerance, read here as radians, are not applied.
            if (foundRotation && Math.Abs(bestAngle) > DistanceTolerance)
            {
                Transform align = Transform.Rotation(bestAngle, edge, rotationCenter);
                if (align.IsValid)
                    result = align * result;
            }

            // 2) 再做沿法向平移，使角码内沿面点贴回折边基准点
            Vector3d normal = selectedFoldNormal;
            // The snap uses the normal chosen in step 1, so the translation direction agrees with
            // the rotation target.
            if (!normal.Unitize())
                return false;
            if (!s_cornerHasInnerFacePoint)
            {
                RhinoApp.WriteLine($"[角码贴合诊断] {diagnosticTag} 失败：角码模板未识别内沿面参考点。");
                return false;
            }

            Point3d transformedInnerPoint = s_cornerInnerFacePoint;
            transformedInnerPoint.Transform(result);
            // Signed distance of the moved inner point along the chosen normal; translating by its
            // negative puts the point on the plane, e.g. 0.3 above gives a 0.3 move against the
            // normal.
            double distanceToPlane = Vector3d.Multiply(transformedInnerPoint - foldPlanePoint, normal);

            if (Math.Abs(distanceToPlane) > DistanceTolerance)
            {
                Transform snapToPlane = Transform.Translation(-normal * distanceToPlane);
                if (snapToPlane.IsValid)
                    result = snapToPlane * result;
            }

            // Re-measures after both steps for the log only; a remaining miss is reported, not
            // undone.
            Point3d verifyInnerPoint = s_cornerInnerFacePoint;
            verifyInnerPoint.Transform(result);
            double distanceAfter = Vector3d.Multiply(verifyInnerPoint - foldPlanePoint, normal);
            Vector3d templateInnerNormalAfter = s_cornerInnerFaceNormal;
            templateInnerNormalAfter.Transform(result);
            double normalDotAfter = 0.0;
            if (templateInnerNormalAfter.IsValid && templateInnerNormalAfter.Unitize())
                normalDotAfter = Vector3d.Multiply(templateInnerNormalAfter, normal);

            // A floor of 1e-4 keeps a zero fitTolerance from marking every tiny residue as
            // NOT_FIT.
            double tol = Math.Max(fitTolerance, 1e-4);
            bool aligned = Math.Abs(distanceAfter) <= tol;
            string planeLabel = hasFoldInnerPlanePoint ? "FoldInnerFace" : "TargetPlane";
            RhinoApp.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "[角码贴合诊断] {0} plane={1} angleDeg={2:F3} signedBefore={3:F4} signedAfter={4:F4} normalDot={5:F6} status={6}",
                diagnosticTag,
                planeLabel,
                bestAngle * 180.0 / Math.PI,
                signedBefore.HasValue ? signedBefore.Value : double.NaN,
                distanceAfter,
                normalDotAfter,
                aligned ? "OK" : "NOT_FIT"));

            return hasFoldInnerPlanePoint;
        }

        /// <summary>
        /// Raises the requested tolerances to at least the document tolerances and fixed floors of
        /// 0.05 mm and 0.2 degrees. UnitScale converts millimetres into model units, so in a metre
        /// model the distance floor is 0.05 × 0.001 = 0.00005; a non-finite or non-positive scale
        /// falls back to 1. Example: a request of 0.01 in a millimetre model with absolute
        /// tolerance 0.001 resolves to max(0.01, max(0.001, 0.05)) = 0.05.
        /// </summary>
        private static void ResolveCornerFitTolerance(
            RhinoDoc doc,
            double distanceTolerance,
            double angleToleranceRad,
            out double resolvedDistanceTolerance,
            out double resolvedAngleToleranceRad)
        {
            double modelUnitScale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            if (double.IsNaN(modelUnitScale) || double.IsInfinity(modelUnitScale) || modelUnitScale <= RhinoMath.ZeroTolerance)
                modelUnitScale = 1.0;

            double modelDistFloor = 0.05 * modelUnitScale;
            double modelAbsoluteTol = Math.Max(doc.ModelAbsoluteTolerance, modelDistFloor);
            double modelAngleFloor = RhinoMath.ToRadians(0.2);

            resolvedDistanceTolerance = Math.Max(distanceTolerance, modelAbsoluteTol);
            resolvedAngleToleranceRad = Math.Max(angleToleranceRad, Math.Max(doc.ModelAngleToleranceRadians, modelAngleFloor));
        }

        /// <summary>
        /// Finds the brep face matching the annotated inner face, picks its straight edge best
        /// aligned with the placement X axis, and packs both into a reference tagged with the
        /// brep's list index. It fails without both a normal and a point annotation, or when no
        /// straight edge is found. If an inner direction is annotated, the edge is reversed as
        /// needed so the face side of the edge faces it.
        /// </summary>
        private static bool TryBuildCornerConstraintReference(
            IReadOnlyList<Brep> breps,
            Plane placementPlane,
            double tolerance,
            out FaceEdgeConstraintRef constraintReference)
        {
            constraintReference = FaceEdgeConstraintRef.Unset;
            if (breps == null || breps.Count == 0)
                return false;

            // 没有 CornerInnerFace 注释时停止后续角码分支。
            if (!s_cornerHasInnerFaceNormal || !s_cornerInnerFaceNormal.IsValid)
                return false;

            // 当注释未提供有效内沿参考点时，不可盲目扫描最近法向面。
            if (!s_cornerHasInnerFacePoint || !s_cornerInnerFacePoint.IsValid)
            {
                // Without the anchor point there is nothing to rank faces by distance, so the
                // search is not attempted.
                WriteCornerFitDiagnostic("[CornerFit] failed: CornerInnerFace anchor point is missing; strict face+edge reference cannot be resolved.");
                return false;
            }

            // 只使用 CornerInnerFace 注释信息进行角码定位。
            if (!TryResolveCornerInnerFaceCandidate(
                    breps,
                    s_cornerInnerFaceNormal,
                    s_cornerInnerFacePoint,
                    s_cornerHasInnerFacePoint,
                    tolerance,
                    out int cornerBrepIndex,
                    out int cornerFaceIndex,
                    out BrepFace cornerFace,
                    out Vector3d cornerFaceNormal,
                    out Point3d cornerFacePoint))
            {
                return false;
            }

            // 强制角码内沿面锚点必须与注释点重合。
            double pointDistance = Math.Abs(Vector3d.Multiply(cornerFacePoint - s_cornerInnerFacePoint, cornerFaceNormal));
            // Only the offset along the face normal is checked, so a face point shifted within the
            // face plane still passes; with tolerance 0.01 the limit is max(0.05, 0.001) = 0.05.
            double maxPointDistance = Math.Max(tolerance * 5.0, 1e-3);
            if (pointDistance > maxPointDistance)
            {
                WriteCornerFitDiagnostic(
                    string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFit] failed: selected corner face deviates from tagged CornerInnerFace point, offset={0:F4}, tol={1:F4}",
                        pointDistance,
                        maxPointDistance));
                return false;
            }

            if (cornerFace == null)
                return false;

            Vector3d referenceEdgeDir = placementPlane.XAxis;
            if (!referenceEdgeDir.Unitize())
                referenceEdgeDir = Vector3d.XAxis;

            // The anchor steers edge choice toward the edge nearest the annotated point.
            Point3d faceAnchorPoint = s_cornerInnerFacePoint.IsValid ? s_cornerInnerFacePoint : cornerFacePoint;
            if (!TryResolvePreferredFaceEdge(
                    cornerFace,
                    referenceEdgeDir,
                    faceAnchorPoint,
                    tolerance,
                    out BrepEdge resolvedEdge,
                    out Vector3d resolvedEdgeDirection))
            {
                return false;
            }

            if (resolvedEdge == null)
                return false;

            if (!TryBuildConstraintFromSpecificEdge(
                    cornerFace,
                    cornerFaceIndex,
                    cornerFaceNormal,
                    cornerFacePoint,
                    resolvedEdge,
                    resolvedEdgeDirection,
                    out constraintReference))
            {
                return false;
            }

            // TryBuildConstraintFromSpecificEdge fills the first field with the brep's hash code;
            // rebuilding here replaces it with the index into breps and keeps every other field.
            constraintReference = new FaceEdgeConstraintRef(
                cornerBrepIndex,
                constraintReference.FaceIndex,
                constraintReference.EdgeIndex,
                constraintReference.FacePoint,
                constraintReference.FaceNormal,
                constraintReference.EdgeStart,
                constraintReference.EdgeEnd);

            // Reorients the edge so FaceNormal × EdgeDirection points along the annotated inner
            // direction.
            if (s_cornerHasInnerDir && s_cornerInnerDir.IsValid)
                constraintReference = OrientConstraintEdgeToInward(constraintReference, s_cornerInnerDir);

            WriteCornerFitDiagnostic(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "[CornerFitRefTemplate] corner brep={0} face={1} edge={2} len={3:F4} dir=({4:F4},{5:F4},{6:F4})",
                    cornerBrepIndex,
                    constraintReference.FaceIndex,
                    constraintReference.EdgeIndex,
                    constraintReference.EdgeLength,
                    constraintReference.EdgeDirection.X,
                    constraintReference.EdgeDirection.Y,
                    constraintReference.EdgeDirection.Z));
            return constraintReference.IsValid;
        }

        /// <summary>
        /// Scans every face of every valid brep for one whose sampled normal passes
        /// InnerFaceNormalCosThreshold against desiredNormal. Candidates are ranked in order: a
        /// closest point inside the trimmed face beats one outside; then a smaller distance to
        /// desiredPoint by more than the tolerance band; then, within the band, a higher normal
        /// dot; then a larger area. The winner must lie within max(20 × tolerance, 0.05) of
        /// desiredPoint, e.g. 0.05 when tolerance is 0.001.
        /// </summary>
        private static bool TryResolveCornerInnerFaceCandidate(
            IReadOnlyList<Brep> breps,
            Vector3d desiredNormal,
            Point3d desiredPoint,
            bool hasDesiredPoint,
            double tolerance,
            out int brepIndex,
            out int faceIndex,
            out BrepFace face,
            out Vector3d faceNormal,
            out Point3d facePoint)
        {
            brepIndex = -1;
            faceIndex = -1;
            face = null;
            faceNormal = Vector3d.Unset;
            facePoint = Point3d.Unset;

            Vector3d preferredNormal = desiredNormal;
            if (!preferredNormal.Unitize())
                return false;

            // 角码内沿面必须同时满足内沿面法向和内沿参考点约束。
            if (!hasDesiredPoint || !desiredPoint.IsValid)
                return false;

            bool found = false;
            bool bestFaceOnPatch = false;
            double bestPointDist = double.MaxValue;
            double bestNormalScore = double.NegativeInfinity;
            double bestAreaScore = double.NegativeInfinity;

            for (int bi = 0; bi < breps.Count; bi++)
            {
                Brep brep = breps[bi];
                if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
                    continue;

                for (int fi = 0; fi < brep.Faces.Count; fi++)
                {
                    BrepFace candidateFace = brep.Faces[fi];
                    // Faces whose normal, reference point and area cannot be sampled are skipped.
                    if (!TryGetFaceSample(candidateFace, out Vector3d candidateNormal, out Point3d areaReference, out double areaSize))
                        continue;

                    double normalDot = Vector3d.Multiply(candidateNormal, preferredNormal);
                    if (normalDot < InnerFaceNormalCosThreshold)
                        continue;

                    bool faceOnPatch = false;
                    if (!candidateFace.ClosestPoint(
                            desiredPoint,
                            out double candidateU,
                            out double candidateV))
                        continue;

                    Point3d candidatePoint = candidateFace.PointAt(candidateU, candidateV);
                    if (!candidatePoint.IsValid)
                        continue;

                    // ClosestPoint works on the underlying surface, so the trim test decides
                    // whether the point is on the actual face; a point on a trim boundary counts
                    // as on the patch.
                    faceOnPatch = candidateFace.IsPointOnFace(candidateU, candidateV) != PointFaceRelation.Exterior;
                    double candidateDist = desiredPoint.DistanceTo(candidatePoint);

                    bool preferCandidate = false;
                    if (!found)
                    {
                        preferCandidate = true;
                    }
                    else
                    {
                        // 四层优先级：
                        // 1) 落在 patch 上的候选优先于最近外近似候选
                        // 2) 对 patch 状态相同的候选，先比较距离
                        // 3) 距离接近时比较法向一致性
                        // 4) 距离与法向十分接近时比较面积
                        if (faceOnPatch && !bestFaceOnPatch)
                        {
                            preferCandidate = true;
                        }
                        else if (faceOnPatch == bestFaceOnPatch)
                        {
                            // The band max(tolerance, 1e-8) keeps floating noise from deciding
                            // between near-equal distances; a zero tolerance still gets a non-zero
                            // band.
                            if (candidateDist < bestPointDist - Math.Max(tolerance, 1e-8))
                            {
                                preferCandidate = true;
                            }
                            else if (Math.Abs(candidateDist - bestPointDist) <= Math.Max(tolerance, 1e-8))
                            {
                                if (normalDot > bestNormalScore + DistanceTolerance)
                                {
                                    preferCandidate = true;
                                }
                                else if (Math.Abs(normalDot - bestNormalScore) <= DistanceTolerance &&
                                         areaSize > bestAreaScore + Math.Max(tolerance, 1e-8))
                                {
                                    preferCandidate = true;
                                }
                            }
                        }
                    }

                    if (preferCandidate)
                    {
                        found = true;
                        bestFaceOnPatch = faceOnPatch;
                        bestPointDist = candidateDist;
                        bestNormalScore = normalDot;
                        bestAreaScore = areaSize;
                        brepIndex = bi;
                        faceIndex = fi;
                        face = candidateFace;
                        faceNormal = candidateNormal;
                        facePoint = candidatePoint;
                    }
                }
            }

            // Also fails when every face was filtered out by the normal threshold or sampling.
            if (!found || face == null || !facePoint.IsValid || !faceNormal.IsValid)
                return false;

            double maxPointDist = Math.Max(tolerance * 20.0, 0.05);
            if (bestPointDist > maxPointDist)
                return false;

            return faceNormal.Unitize();
        }

        /// <summary>
        /// Chooses among the face's adjacent straight edges. Ranking is by |dot| with the preferred
        /// direction, then distance from the anchor to the edge's infinite line, then squared
        /// distance from the anchor to the edge midpoint, then length, each compared with
        /// DistanceTolerance. Because the score uses the absolute dot, an edge running against the
        /// preferred direction ties with one running along it, and the returned direction is
        /// flipped to agree. Example: with preferred +X, an edge from (10,0,0) to (0,0,0) scores 1
        /// and is returned as +X.
        /// </summary>
        private static bool TryResolvePreferredFaceEdge(
            BrepFace face,
            Vector3d preferredDirection,
            Point3d anchorPoint,
            double tolerance,
            out BrepEdge edge,
            out Vector3d resolvedDirection)
        {
            edge = null;
            resolvedDirection = Vector3d.Unset;
            if (face == null)
                return false;

            Vector3d preferred = preferredDirection;
            bool hasPreferred = preferred.Unitize();

            Brep brep = face.Brep;
            if (brep == null || !brep.IsValid)
                return false;

            int[] edgeIndices = face.AdjacentEdges();
            if (edgeIndices == null || edgeIndices.Length == 0)
                return false;

            bool found = false;
            double bestDirScore = double.NegativeInfinity;
            double bestAnchorDist = double.MaxValue;
            double bestMidSqDist = double.MaxValue;
            double bestLength = double.NegativeInfinity;
            double linearTolerance = Math.Max(tolerance, DistanceTolerance);

            foreach (int edgeIndex in edgeIndices)
            {
                if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count)
                    continue;

                BrepEdge candidateEdge = brep.Edges[edgeIndex];
                if (candidateEdge == null || !candidateEdge.IsValid)
                    continue;
                // Curved edges are skipped; straightness is tested with at least
                // DistanceTolerance.
                if (!candidateEdge.IsLinear(linearTolerance))
                    continue;

                Point3d edgeStart = candidateEdge.PointAtStart;
                Point3d edgeEnd = candidateEdge.PointAtEnd;
                Vector3d edgeVector = edgeEnd - edgeStart;
                double edgeLength = candidateEdge.GetLength();
                if (!edgeVector.Unitize())
                    continue;

                // Without a preferred direction every score is zero, so the anchor distances
                // decide.
                double dirScore = hasPreferred
                    ? Math.Abs(Vector3d.Multiply(edgeVector, preferred))
                    : 0.0;

                double anchorDist = DistancePointToLine(anchorPoint, edgeStart, edgeVector);
                Point3d edgeMid = 0.5 * (edgeStart + edgeEnd);
                double midSqDist = edgeMid.DistanceToSquared(anchorPoint);

                // Each tie-break applies only when all earlier scores are within DistanceTolerance
                // of the current best.
                bool better = false;
                if (!found)
                {
                    better = true;
                }
                else if (dirScore > bestDirScore + DistanceTolerance)
                {
                    better = true;
                }
                else if (Math.Abs(dirScore - bestDirScore) <= DistanceTolerance &&
                         anchorDist < bestAnchorDist - DistanceTolerance)
                {
                    better = true;
                }
                else if (Math.Abs(dirScore - bestDirScore) <= DistanceTolerance &&
                         Math.Abs(anchorDist - bestAnchorDist) <= DistanceTolerance &&
                         midSqDist < bestMidSqDist - DistanceTolerance)
                {
                    better = true;
                }
                else if (Math.Abs(dirScore - bestDirScore) <= DistanceTolerance &&
                         Math.Abs(anchorDist - bestAnchorDist) <= DistanceTolerance &&
                         Math.Abs(midSqDist - bestMidSqDist) <= DistanceTolerance &&
                         edgeLength > bestLength + DistanceTolerance)
                {
                    better = true;
                }

                if (!better)
                    continue;

                found = true;
                bestDirScore = dirScore;
                bestAnchorDist = anchorDist;
                bestMidSqDist = midSqDist;
                bestLength = edgeLength;
                edge = candidateEdge;
                resolvedDirection = edgeVector;
            }

            if (!found || edge == null || !resolvedDirection.IsValid)
                return false;

            if (hasPreferred && Vector3d.Multiply(resolvedDirection, preferred) < 0.0)
                resolvedDirection = -resolvedDirection;

            return resolvedDirection.Unitize();
        }

        /// <summary>
        /// Wraps face data and one edge into a FaceEdgeConstraintRef, swapping the edge's endpoints
        /// when it runs against preferredDirection so that EdgeStart to EdgeEnd agrees with it. A
        /// zero or unset preferred direction keeps the edge's own orientation. The first field is
        /// the brep's hash code, or -1 for a missing or invalid brep.
        /// </summary>
        private static bool TryBuildConstraintFromSpecificEdge(
            BrepFace face,
            int faceIndex,
            Vector3d faceNormal,
            Point3d facePoint,
            BrepEdge edge,
            Vector3d preferredDirection,
            out FaceEdgeConstraintRef constraintReference)
        {
            constraintReference = FaceEdgeConstraintRef.Unset;
            if (face == null || edge == null || !edge.IsValid)
                return false;
            if (!faceNormal.IsValid || !faceNormal.Unitize() || !facePoint.IsValid)
                return false;

            Point3d edgeStart = edge.PointAtStart;
            Point3d edgeEnd = edge.PointAtEnd;
            Vector3d edgeVector = edgeEnd - edgeStart;
            if (!edgeVector.Unitize())
                return false;

            Vector3d direction = preferredDirection;
            if (direction.Unitize() && Vector3d.Multiply(edgeVector, direction) < 0.0)
            {
                Point3d tmp = edgeStart;
                edgeStart = edgeEnd;
                edgeEnd = tmp;
                edgeVector = -edgeVector;
            }

            Brep brep = face.Brep;
            int brepRef = brep != null && brep.IsValid ? brep.GetHashCode() : -1;
            constraintReference = new FaceEdgeConstraintRef(
                brepRef,
                faceIndex,
                edge.EdgeIndex,
                facePoint,
                faceNormal,
                edgeStart,
                edgeEnd);
            return constraintReference.IsValid;
        }

        /// <summary>
        /// Builds the reference for a fold face. It computes the in-face direction across the fold,
        /// hands the search for a supporting edge parallel to the fold to
        /// TryFindParallelFoldSupportEdge, and receives from it the edge, inward direction, contact
        /// offset, face areas, offset and overlap. It logs those values and wraps the chosen edge
        /// via TryBuildConstraintFromSpecificEdge.
        /// </summary>
        private static bool TryBuildFoldConstraintReference(
            BrepFace face,
            BrepEdge boundaryEdge,
            int faceIndex,
            Vector3d faceNormal,
            Point3d facePoint,
            Vector3d foldDirection,
            Point3d boundaryMid,
            double tolerance,
            out FaceEdgeConstraintRef constraintReference,
            out Vector3d contactOffsetFromBoundary,
            out Vector3d inwardFromFace,
            double maxContactOffset)
        {
            constraintReference = FaceEdgeConstraintRef.Unset;
            contactOffsetFromBoundary = Vector3d.Zero;
            inwardFromFace = Vector3d.Unset;
            if (face == null || boundaryEdge == null)
                return false;

            Vector3d foldDir = foldDirection;
            if (!foldDir.Unitize())
                return false;

            Vector3d normal = faceNormal;
            if (!normal.Unitize())
                return false;

            // 折边面内垂直于折边方向的侧向量
            Vector3d seamNormal = Vector3d.CrossProduct(normal, foldDir);
            // normal × foldDir lies in the face plane and crosses the fold; a fold direction
            // parallel to the face normal makes it zero and fails.
            if (!seamNormal.Unitize())
                return false;

            // 用边界中点两侧的探针点判断面内侧方向。
            double probeDistance = Math.Max(tolerance * 10.0, 1.0);
            Point3d interiorProbeA = boundaryMid + (seamNormal * probeDistance);
            Point3d interiorProbeB = boundaryMid - (seamNormal * probeDistance);
            bool probeAOnFace = IsPointOnFaceInterior(face, interiorProbeA);
            bool probeBOnFace = IsPointOnFaceInterior(face, interiorProbeB);
            if (probeAOnFace != probeBOnFace)
                inwardFromFace = probeAOnFace ? seamNormal : -seamNormal;
            else
                inwardFromFace = seamNormal;

            double foldFaceArea = 0.0;
            // A face whose area cannot be measured stops the build before the edge search.
            if (!TryGetFaceArea(face, out foldFaceArea))
                return false;

            if (!TryFindParallelFoldSupportEdge(
                    face,
                    faceIndex,
                    boundaryEdge,
                    foldDir,
                    normal,
                    boundaryMid,
                    tolerance,
                    maxContactOffset,
                    out BrepEdge resolvedEdge,
                    out Vector3d resolvedEdgeDirection,
                    out inwardFromFace,
                    out contactOffsetFromBoundary,
                    out foldFaceArea,
                    out double otherFaceArea,
                    out double supportOffset,
                    out double overlapLength))
            {
                return false;
            }

            WriteCornerFitDiagnostic(
                string.Format(
                    CultureInfo.InvariantCulture,
                    "[CornerFitRefFold] face={0} boundaryEdge={1} seamEdge={2} faceArea={3:F4} otherFaceArea={4:F4} offset={5:F4} overlap={6:F4} signedOffset=({7:F4},{8:F4},{9:F4})",
                    faceIndex,
                    boundaryEdge.EdgeIndex,
                    resolvedEdge.EdgeIndex,
                    foldFaceArea,
                    otherFaceArea,
                    supportOffset,
                    overlapLength,
                    contactOffsetFromBoundary.X,
                    contactOffsetFromBoundary.Y,
                    contactOffsetFromBoundary.Z));

            // The direction resolved by the support-edge search is passed as the preferred
            // direction, so the stored edge runs the same way.
            if (!TryBuildConstraintFromSpecificEdge(
                    face,
                    faceIndex,
                    faceNormal,
                    facePoint,
                    resolvedEdge,
                    resolvedEdgeDirection,
                    out constraintReference))
                return false;

            return constraintReference.IsValid;
        }

        /// <summary>
        /// Returns the reference with its edge reversed when FaceNormal × EdgeDirection points away
        /// from inwardDirection. Example: normal +Z and edge +X give +Y; with inward -Y the edge is
        /// reversed to -X, and +Z × -X = -Y then agrees. Degenerate inputs return the reference
        /// unchanged, and a dot of exactly zero keeps it.
        /// </summary>
        private static FaceEdgeConstraintRef OrientConstraintEdgeToInward(
            FaceEdgeConstraintRef reference,
            Vector3d inwardDirection)
        {
            if (!reference.IsValid)
                return reference;

            Vector3d inward = inwardDirection;
            if (!inward.Unitize())
                return reference;

            Vector3d normal = reference.FaceNormal;
            if (!normal.Unitize())
                return reference;

            Vector3d edgeVector = reference.EdgeDirection;
            if (!edgeVector.Unitize())
                return reference;

            Vector3d seamSideDir = Vector3d.CrossProduct(normal, edgeVector);
            if (!seamSideDir.Unitize())
                return reference;

            if (Vector3d.Multiply(seamSideDir, inward) >= 0.0)
                return reference;

            return reference.ReverseEdgeDirection();
        }

        /// <summary>
        /// Projects onto the infinite line through EdgeStart along EdgeDirection without clamping
        /// to the edge. Example: EdgeStart (0,0,0), direction +X, probe (5,3,1) gives (5,0,0), and
        /// probe (-2,1,0) gives (-2,0,0), which lies before the start.
        /// </summary>
        private static bool TryProjectPointToConstraintEdge(
            FaceEdgeConstraintRef reference,
            Point3d probePoint,
            out Point3d projectedPoint)
        {
            projectedPoint = Point3d.Unset;
            if (!reference.IsValid || !probePoint.IsValid)
                return false;

            Vector3d direction = reference.EdgeDirection;
            if (!direction.Unitize())
                return false;

            double projection = Vector3d.Multiply(probePoint - reference.EdgeStart, direction);
            projectedPoint = reference.EdgeStart + (direction * projection);
            return projectedPoint.IsValid;
        }

        /// <summary>
        /// Builds a plane through origin with X along the edge and the face normal made
        /// perpendicular to it. The plane's second axis is that normal × X, so the plane's own
        /// normal comes out as the orthogonalized face normal. Example: edge +X and normal +Z give
        /// a second axis +Y and plane normal +Z. A face normal parallel to the edge leaves nothing
        /// after orthogonalizing, and the method fails.
        /// </summary>
        private static bool TryBuildConstraintPlane(
            Point3d origin,
            Vector3d edgeDirection,
            Vector3d faceNormal,
            out Plane plane)
        {
            plane = Plane.Unset;
            if (!origin.IsValid)
                return false;

            Vector3d xAxis = edgeDirection;
            if (!xAxis.Unitize())
                return false;

            Vector3d yAxis = faceNormal;
            if (!yAxis.Unitize())
                return false;

            yAxis -= xAxis * Vector3d.Multiply(yAxis, xAxis);
            if (!yAxis.Unitize())
                return false;

            Vector3d zAxis = Vector3d.CrossProduct(yAxis, xAxis);
            if (!zAxis.Unitize())
                return false;

            plane = new Plane(origin, xAxis, zAxis);
            return plane.IsValid;
        }
    }
}
