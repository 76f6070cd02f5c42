/*
 * Chooses and checks where a corner template sits against a workpiece fold face, and holds
 * geometry and parsing helpers for the command. TryResolveBestCornerPlacementTransform builds two
 * candidate transforms and filters them by body-side direction and fold-face containment. It may
 * shift a candidate by a thickness clearance, then ranks the survivors with
 * EvaluateCornerCollisionPenalty. The other helpers test template faces for overlap within the
 * thickness band, derive a placement plane from a template's largest planar face, and group items
 * by number. They also project brep edges in perspective with a hidden flag, turn azimuth and
 * pitch into a direction, and read a millimetre thickness into document units. All methods are
 * static and share no state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Chooses the placement transform for a corner template from two candidates: the base
        /// transform and a copy turned 180° in the target face. On success it returns true with the
        /// winner in resolvedTransform; if no candidate survives it returns false and leaves
        /// baseTransform there. A candidate must pass the body-side direction test (when a
        /// direction is given) and fold-face containment, possibly after a snap. It may then be
        /// shifted by the clearance distance, and the survivor with the lowest collision penalty
        /// wins.
        /// </summary>
        private static bool TryResolveBestCornerPlacementTransform(
            Brep sourceWorkpiece,
            CornerTemplate template,
            Transform baseTransform,
            FaceEdgeConstraintRef sourceReference,
            FaceEdgeConstraintRef targetReference,
            Vector3d expectedBodySideDirection,
            BrepFace targetFoldFace,
            Point3d targetContactPoint,
            bool requiresThicknessClearance,
            double distanceTolerance,
            double bodySideClearanceDistance,
            string diagnosticTag,
            out Transform resolvedTransform)
        {
            // Set before validation so every false return still hands back the unmodified base
            // transform.
            resolvedTransform = baseTransform;
            if (sourceWorkpiece == null || !sourceWorkpiece.IsValid ||
                template == null || !baseTransform.IsValid ||
                !sourceReference.IsValid || !targetReference.IsValid ||
                targetFoldFace == null)
            {
                return false;
            }

            // The target face normal is the rotation axis for the flipped candidate, so a
            // zero-length normal ends the search before any candidate is built.
            Vector3d targetNormal = targetReference.FaceNormal;
            if (!targetNormal.Unitize())
            {
                return false;
            }

            // Unitize changes this by-value parameter in place, and the clearance translation
            // below scales it by bodySideClearanceDistance, so the shift length equals that
            // distance because the vector is unit here. When the vector is not valid, the &&
            // short-circuits. In that case every side-direction test and the whole clearance step
            // are skipped.
            bool hasExpectedSideDir = expectedBodySideDirection.IsValid && expectedBodySideDirection.Unitize();
            // HasClearance starts false for both entries; it becomes true only inside the loop
            // when the clearance shift is applied and validated.
            var candidates = new List<(Transform Transform, string Name, bool HasClearance)>();
            candidates.Add((baseTransform, "base", false));
            // A half turn about the target normal through the contact point keeps that point and
            // the face plane fixed while reversing the in-face orientation. Left-multiplying
            // applies it after baseTransform, in world coordinates.
            Transform flipInFaceTransform = Transform.Rotation(Math.PI, targetNormal, targetContactPoint);
            if (flipInFaceTransform.IsValid)
            {
                Transform flipped = flipInFaceTransform * baseTransform;
                candidates.Add((flipped, "flip-in-face", false));
            }

            // bestPenalty starts at MaxValue, but the first surviving candidate is accepted
            // through foundAny anyway, so later comparisons are always between two real penalties.
            bool foundAny = false;
            double bestPenalty = double.MaxValue;
            bool bestHasClearance = false;
            string bestLabel = string.Empty;
            foreach (var candidate in candidates)
            {
                if (!candidate.Transform.IsValid)
                {
                    continue;
                }

                // selectedTransform may be replaced by a snapped or clearance-shifted transform
                // below. candidateLabel grows with a suffix for diagnostics, while
                // currentCandidateName keeps the tag:name form passed to the helper checks.
                Transform selectedTransform = candidate.Transform;
                string currentCandidateName = diagnosticTag + ":" + candidate.Name;
                string candidateLabel = candidate.Name;
                bool candidateHasClearance = candidate.HasClearance;

                if (hasExpectedSideDir)
                {
                    double sideDot = EvaluateCornerBodySideDot(
                        sourceReference,
                        selectedTransform,
                        expectedBodySideDirection);

                    WriteCornerFitDiagnostic(string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFitPlacement] {0} candidate={1} sideDot={2:F6}",
                        diagnosticTag,
                        candidate.Name,
                        sideDot));

                    // 0.5 is the cosine of 60°, so the transformed in-face tangent must point
                    // within 60° of the expected body side; NaN from degenerate vectors also
                    // rejects. Example: tangent (0,1,0) against expected (0.6,0.8,0) gives 0.8 and
                    // passes, while against (1,0,0) it gives 0 and fails.
                    if (double.IsNaN(sideDot) || sideDot < 0.5)
                    {
                        WriteCornerFitDiagnostic(string.Format(
                            CultureInfo.InvariantCulture,
                            "[CornerFitPlacement] {0} candidate={1} rejected: body-side direction mismatch.",
                            diagnosticTag,
                            candidate.Name));
                        continue;
                    }
                }

                // A candidate that fails containment gets one more chance: a translation-only snap
                // onto the fold face and a recheck of the snapped transform. If either step fails,
                // the candidate is dropped.
                if (!IsCornerInnerFaceInsideFoldFace(
                        selectedTransform,
                        sourceReference,
                        targetFoldFace,
                        Vector3d.Unset,
                        distanceTolerance,
                        currentCandidateName))
                {
                    if (!TrySnapCornerTransformToFoldFace(
                            selectedTransform,
                            sourceReference,
                            targetFoldFace,
                            distanceTolerance,
                            currentCandidateName,
                            out Transform snappedTransform)
                        || !IsCornerInnerFaceInsideFoldFace(
                            snappedTransform,
                            sourceReference,
                            targetFoldFace,
                            Vector3d.Unset,
                            distanceTolerance,
                            currentCandidateName + ":translation-snapped"))
                    {
                        continue;
                    }

                    selectedTransform = snappedTransform;
                    WriteCornerFitDiagnostic(string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFitPlacement] {0} candidate={1} recovered by translation-only snap.",
                        diagnosticTag,
                        candidateLabel));
                }

                bool clearanceRequired = false;
                // The clearance step needs a known body-side direction and a clearance larger than
                // the class-level DistanceTolerance constant, not the distanceTolerance argument.
                // clearanceRequired stays false unless requiresThicknessClearance is also set, and
                // only then can the 500 penalty below apply.
                if (hasExpectedSideDir && bodySideClearanceDistance > DistanceTolerance)
                {
                    WriteCornerFitDiagnostic(string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFitPlacement] {0} candidate={1} thicknessClearanceRequired={2} clearance={3:F4}",
                        diagnosticTag,
                        candidateLabel,
                        requiresThicknessClearance ? "YES" : "NO",
                        bodySideClearanceDistance));
                    clearanceRequired = requiresThicknessClearance;
                    if (clearanceRequired)
                    {
                        Transform bodySideOffsetTransform = Transform.Translation(
                            expectedBodySideDirection * bodySideClearanceDistance);
                        if (bodySideOffsetTransform.IsValid)
                        {
                            // Left-multiplying shifts the whole placed template in world space by
                            // bodySideClearanceDistance along the unit body-side direction.
                            Transform shiftedTransform = bodySideOffsetTransform * selectedTransform;
                            string shiftedTag = currentCandidateName + ":body-side-clearance";
                            // The shifted placement counts as valid if it is already inside the
                            // fold face or becomes so after a snap. The snapped transform from
                            // this test is not kept; the snap is redone below from the same
                            // shifted transform.
                            bool stillInside = IsCornerInnerFaceInsideFoldFace(
                                    shiftedTransform,
                                    sourceReference,
                                    targetFoldFace,
                                    Vector3d.Unset,
                                    distanceTolerance,
                                    shiftedTag)
                                || (TrySnapCornerTransformToFoldFace(
                                        shiftedTransform,
                                        sourceReference,
                                        targetFoldFace,
                                        distanceTolerance,
                                        shiftedTag,
                                        out Transform snappedShiftedTransform) &&
                                    IsCornerInnerFaceInsideFoldFace(
                                        snappedShiftedTransform,
                                        sourceReference,
                                        targetFoldFace,
                                        Vector3d.Unset,
                                        distanceTolerance,
                                        shiftedTag + ":translation-snapped"));
                            if (stillInside)
                            {
                                // The final snap is kept only if its result passes containment;
                                // otherwise the raw shifted transform becomes the selection.
                                if (TrySnapCornerTransformToFoldFace(
                                        shiftedTransform,
                                        sourceReference,
                                        targetFoldFace,
                                        distanceTolerance,
                                        shiftedTag,
                                        out Transform finalSnappedTransform) &&
                                    IsCornerInnerFaceInsideFoldFace(
                                        finalSnappedTransform,
                                        sourceReference,
                                        targetFoldFace,
                                        Vector3d.Unset,
                                        distanceTolerance,
                                        shiftedTag + ":final-snap"))
                                {
                                    selectedTransform = finalSnappedTransform;
                                }
                                else
                                {
                                    selectedTransform = shiftedTransform;
                                }
                                candidateHasClearance = true;
                                candidateLabel += "+body-side-clearance";
                                WriteCornerFitDiagnostic(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "[CornerFitPlacement] {0} candidate={1} applied body-side clearance shift=({2:F4},{3:F4},{4:F4})",
                                    diagnosticTag,
                                    candidateLabel,
                                    expectedBodySideDirection.X * bodySideClearanceDistance,
                                    expectedBodySideDirection.Y * bodySideClearanceDistance,
                                    expectedBodySideDirection.Z * bodySideClearanceDistance));
                            }
                            else
                            {
                                // On this path the candidate keeps its unshifted transform and
                                // candidateHasClearance stays false, so the 500 penalty below
                                // applies.
                                WriteCornerFitDiagnostic(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "[CornerFitPlacement] {0} candidate={1} required thickness clearance but the translation could not be validated on fold face.",
                                    diagnosticTag,
                                    candidateLabel));
                            }
                        }
                    }
                }

                // Collision is scored on the final selectedTransform, whether base, snapped or
                // shifted; lower is better.
                double collisionPenalty = EvaluateCornerCollisionPenalty(
                    sourceWorkpiece,
                    template,
                    sourceReference,
                    selectedTransform,
                    distanceTolerance);
                // 500 is half the cost of one face sample inside the workpiece. So a candidate
                // that needed clearance but did not get it loses to a shifted candidate unless
                // that one's penalty is at least 500 higher. Example: an unshifted penalty of 1.2
                // becomes 501.2 and loses to a shifted candidate at 3.0.
                if (clearanceRequired && !candidateHasClearance)
                {
                    collisionPenalty += 500.0;
                }

                WriteCornerFitDiagnostic(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CornerFitPlacement] {0} candidate={1} penalty={2:F4} clearance={3}",
                    diagnosticTag,
                    candidateLabel,
                    collisionPenalty,
                    candidateHasClearance ? "YES" : "NO"));

                // A later candidate replaces the best only when its penalty is lower by more than
                // DistanceTolerance, or when the two are within DistanceTolerance and only the
                // newcomer carries clearance. Example with tolerance 0.01 and best 3.000 without
                // clearance: 3.005 with clearance wins, 2.5 wins outright, and 3.005 without
                // clearance does not, so the earlier candidate keeps the tie.
                bool takeCandidate = false;
                if (!foundAny)
                {
                    takeCandidate = true;
                }
                else if (collisionPenalty < bestPenalty - DistanceTolerance)
                {
                    takeCandidate = true;
                }
                else if (Math.Abs(collisionPenalty - bestPenalty) <= DistanceTolerance
                         && candidateHasClearance
                         && !bestHasClearance)
                {
                    takeCandidate = true;
                }

                if (takeCandidate)
                {
                    foundAny = true;
                    bestPenalty = collisionPenalty;
                    bestHasClearance = candidateHasClearance;
                    bestLabel = candidateLabel;
                    resolvedTransform = selectedTransform;
                }
            }

            if (foundAny)
            {
                WriteCornerFitDiagnostic(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CornerFitPlacement] {0} selected={1} penalty={2:F4}",
                    diagnosticTag,
                    bestLabel,
                    bestPenalty));
            }

            // foundAny is false only when every candidate was invalid or was rejected by the
            // side-direction or containment checks.
            return foundAny;
        }

        /// <summary>
        /// Returns the cosine between the expected body-side direction and the source face's
        /// in-face tangent after the corner transform, or NaN when any input is invalid or
        /// degenerate. The tangent is normal × edge direction, so it lies in the face,
        /// perpendicular to the edge. Example: normal (0,0,1) and edge (1,0,0) give tangent
        /// (0,1,0). With the identity transform, expected (0,1,0) gives 1 and (0,-1,0) gives -1.
        /// </summary>
        private static double EvaluateCornerBodySideDot(
            FaceEdgeConstraintRef sourceReference,
            Transform cornerTransform,
            Vector3d expectedBodySideDirection)
        {
            if (!sourceReference.IsValid || !cornerTransform.IsValid)
            {
                return double.NaN;
            }

            Vector3d expectedDir = expectedBodySideDirection;
            if (!expectedDir.Unitize())
            {
                return double.NaN;
            }

            Vector3d sourceNormal = sourceReference.FaceNormal;
            if (!sourceNormal.Unitize())
            {
                return double.NaN;
            }

            Vector3d sourceEdgeDirection = sourceReference.EdgeDirection;
            if (!sourceEdgeDirection.Unitize())
            {
                return double.NaN;
            }

            Vector3d sourceTangent = Vector3d.CrossProduct(sourceNormal, sourceEdgeDirection);
            if (!sourceTangent.Unitize())
            {
                return double.NaN;
            }

            // Transforming a vector applies only the linear part, so the placement's translation
            // does not affect the direction; the second Unitize removes any scaling in the
            // transform.
            sourceTangent.Transform(cornerTransform);
            if (!sourceTangent.Unitize())
            {
                return double.NaN;
            }

            return Vector3d.Multiply(sourceTangent, expectedDir);
        }

        /// <summary>
        /// Reports whether template faces other than the reference face reach the workpiece within
        /// a band of offsets along the body-side direction, measured from the placed reference face
        /// point. overlapSampleCount counts overlapping samples. nearestDistance is the smallest
        /// workpiece distance among in-band samples (0 when inside), and minPositiveOffset is the
        /// smallest in-band offset. Both stay +Infinity on invalid input or when no sample falls in
        /// the band.
        /// </summary>
        private static bool DetectCornerThicknessOverlap(
            Brep sourceWorkpiece,
            CornerTemplate template,
            FaceEdgeConstraintRef sourceReference,
            Transform cornerTransform,
            Vector3d expectedBodySideDirection,
            double clearanceDistance,
            double tolerance,
            string diagnosticTag,
            out int overlapSampleCount,
            out double nearestDistance,
            out double minPositiveOffset)
        {
            overlapSampleCount = 0;
            nearestDistance = double.PositiveInfinity;
            minPositiveOffset = double.PositiveInfinity;
            if (sourceWorkpiece == null || !sourceWorkpiece.IsValid ||
                template == null ||
                !cornerTransform.IsValid ||
                !sourceReference.IsValid)
            {
                return false;
            }

            Vector3d overlapDir = expectedBodySideDirection;
            if (!overlapDir.Unitize())
            {
                return false;
            }

            Point3d sourceFacePoint = sourceReference.FacePoint;
            sourceFacePoint.Transform(cornerTransform);
            if (!sourceFacePoint.IsValid)
            {
                return false;
            }

            // Each threshold has a floor so tiny tolerances still give usable bands. Example with
            // tolerance 0.01 and clearance 18: pointTolerance is 0.01 and flushOffsetTolerance is
            // 0.2. The band runs from above 0.05 up to and including 18.2.
            double pointTolerance = Math.Max(tolerance, 1e-3);
            double flushOffsetTolerance = Math.Max(tolerance * 4.0, 0.2);
            double oppositeFaceOffsetMin = Math.Max(tolerance * 2.0, 0.05);
            double oppositeFaceOffsetMax = clearanceDistance + flushOffsetTolerance;
            bool foundOverlap = false;

            // Breps are walked by index because the reference face is identified by its brep index
            // and face index within the template.
            for (int brepIndex = 0; brepIndex < template.Breps.Count; brepIndex++)
            {
                Brep brep = template.Breps[brepIndex];
                if (brep == null || !brep.IsValid)
                {
                    continue;
                }

                for (int faceIndex = 0; faceIndex < brep.Faces.Count; faceIndex++)
                {
                    if (brepIndex == sourceReference.BrepIndex &&
                        faceIndex == sourceReference.FaceIndex)
                    {
                        continue; // Skip source face (fold face)
                    }

                    BrepFace otherFace = brep.Faces[faceIndex];
                    if (otherFace == null)
                    {
                        continue;
                    }

                    // Each face is copied and only the copy is transformed, so the template breps
                    // stay in their own coordinates. The vertices and edges read below therefore
                    // come out already placed.
                    Brep duplicatedFace = otherFace.DuplicateFace(duplicateMeshes: true);
                    if (duplicatedFace == null || !duplicatedFace.IsValid || duplicatedFace.Faces.Count == 0)
                    {
                        continue;
                    }

                    duplicatedFace.Transform(cornerTransform);
                    if (!duplicatedFace.IsValid || duplicatedFace.Faces.Count == 0)
                    {
                        continue;
                    }

                    BrepFace transformedFace = duplicatedFace.Faces[0];
                    if (transformedFace == null)
                    {
                        continue;
                    }

                    // Sample points: vertices + edge midpoints + face center
                    var samplePoints = new List<Point3d>();

                    foreach (var vertex in duplicatedFace.Vertices)
                    {
                        if (vertex != null && vertex.Location.IsValid)
                        {
                            samplePoints.Add(vertex.Location);
                        }
                    }

                    foreach (var edge in duplicatedFace.Edges)
                    {
                        if (edge != null && edge.IsValid)
                        {
                            // PointAtNormalizedLength(0.5) gives the arc-length midpoint of the
                            // edge, not the parameter midpoint.
                            Point3d mid = edge.PointAtNormalizedLength(0.5);
                            if (mid.IsValid)
                            {
                                samplePoints.Add(mid);
                            }
                        }
                    }

                    if (TryGetFaceSample(transformedFace, out Vector3d _, out Point3d faceCenter, out double _))
                    {
                        samplePoints.Add(faceCenter);
                    }

                    for (int sampleIndex = 0; sampleIndex < samplePoints.Count; sampleIndex++)
                    {
                        Point3d sample = samplePoints[sampleIndex];
                        if (!sample.IsValid)
                        {
                            continue;
                        }

                        // This is the signed distance of the sample along the unit body-side
                        // direction from the placed reference point, and positive values lie on
                        // the body side. Samples at or below the lower bound count as flush with
                        // the reference face. Those beyond clearance plus the flush tolerance lie
                        // past the thickness being checked.
                        double offset = Vector3d.Multiply(sample - sourceFacePoint, overlapDir);

                        // Filter out flush/coplanar faces
                        if (offset <= oppositeFaceOffsetMin || offset > oppositeFaceOffsetMax)
                        {
                            continue;
                        }

                        // minPositiveOffset is updated before the overlap test, so it records the
                        // nearest in-band sample whether or not that sample touches the workpiece.
                        if (offset < minPositiveOffset)
                        {
                            minPositiveOffset = offset;
                        }

                        // Board Overlap Check
                        bool overlaps = false;
                        double localNearestDist = double.PositiveInfinity;
                        double localClosestOffset = double.NaN;

                        // A point on or inside the workpiece within pointTolerance counts as
                        // overlap at distance 0. It leaves localClosestOffset as NaN, which the
                        // diagnostic prints as INSIDE.
                        if (sourceWorkpiece.IsPointInside(sample, pointTolerance, strictlyIn: false))
                        {
                            overlaps = true;
                            localNearestDist = 0.0;
                        }
                        else
                        {
                            // For an outside sample the closest workpiece point is searched
                            // without a distance limit. The sample overlaps only if it lies within
                            // flushOffsetTolerance of the workpiece and that closest point is
                            // itself in the offset band. Example with band (0.05, 18.2]: a sample
                            // 0.1 away whose closest point is at offset 6 overlaps; one whose
                            // closest point is at offset 0 does not.
                            if (sourceWorkpiece.ClosestPoint(
                                    sample,
                                    out Point3d closestPt,
                                    out ComponentIndex _,
                                    out double _, out double _,
                                    double.MaxValue,
                                    out Vector3d _))
                            {
                                localNearestDist = sample.DistanceTo(closestPt);
                                localClosestOffset = Vector3d.Multiply(closestPt - sourceFacePoint, overlapDir);
                                if (localNearestDist <= flushOffsetTolerance &&
                                    localClosestOffset > oppositeFaceOffsetMin &&
                                    localClosestOffset <= oppositeFaceOffsetMax)
                                {
                                    overlaps = true;
                                }
                            }
                        }

                        if (localNearestDist < nearestDistance)
                        {
                            nearestDistance = localNearestDist;
                        }

                        if (overlaps)
                        {
                            foundOverlap = true;
                            overlapSampleCount++;
                            WriteCornerFitDiagnostic(string.Format(
                                CultureInfo.InvariantCulture,
                                "[CornerFitThickness] {0} overlap face={1}/{2} sample={3} offset={4:F4} nearestDist={5:F4} closestOffset={6} point=({7:F4},{8:F4},{9:F4})",
                                diagnosticTag,
                                brepIndex,
                                faceIndex,
                                sampleIndex,
                                offset,
                                localNearestDist,
                                double.IsNaN(localClosestOffset) ? "INSIDE" : localClosestOffset.ToString("F4", CultureInfo.InvariantCulture),
                                sample.X,
                                sample.Y,
                                sample.Z));
                        }
                    }
                }
            }

            return foundOverlap;
        }

        /// <summary>
        /// Scores one placement with one sample point per non-reference template face. A sample on
        /// or inside the workpiece adds 1000, and an outside sample within 5 units adds 5 minus its
        /// distance, so nearer faces cost more. Example: samples at distances 2 and 4.5 plus one
        /// inside give 3 + 0.5 + 1000 = 1003.5. Invalid input returns MaxValue.
        /// </summary>
        private static double EvaluateCornerCollisionPenalty(
            Brep sourceWorkpiece,
            CornerTemplate template,
            FaceEdgeConstraintRef sourceReference,
            Transform cornerTransform,
            double tolerance)
        {
            if (sourceWorkpiece == null || !sourceWorkpiece.IsValid ||
                template == null ||
                !cornerTransform.IsValid)
            {
                return double.MaxValue;
            }

            double penalty = 0.0;
            for (int brepIndex = 0; brepIndex < template.Breps.Count; brepIndex++)
            {
                Brep brep = template.Breps[brepIndex];
                if (brep == null || !brep.IsValid)
                {
                    continue;
                }

                for (int faceIndex = 0; faceIndex < brep.Faces.Count; faceIndex++)
                {
                    if (brepIndex == sourceReference.BrepIndex &&
                        faceIndex == sourceReference.FaceIndex)
                    {
                        continue; // Skip source face (fold face)
                    }

                    BrepFace otherFace = brep.Faces[faceIndex];
                    if (otherFace == null)
                    {
                        continue;
                    }

                    Brep duplicatedFace = otherFace.DuplicateFace(duplicateMeshes: true);
                    if (duplicatedFace == null || !duplicatedFace.IsValid)
                    {
                        continue;
                    }

                    duplicatedFace.Transform(cornerTransform);
                    if (!duplicatedFace.IsValid || duplicatedFace.Faces.Count == 0)
                    {
                        continue;
                    }

                    // TryGetFaceSample supplies the point used for the face; a face that yields no
                    // sample adds nothing to the penalty.
                    if (!TryGetFaceSample(duplicatedFace.Faces[0], out Vector3d _, out Point3d sample, out double _))
                    {
                        continue;
                    }

                    if (sourceWorkpiece.IsPointInside(sample, Math.Max(tolerance, 1e-3), strictlyIn: false))
                    {
                        penalty += 1000.0;
                    }
                    else
                    {
                        // The 5.0 maximum distance makes ClosestPoint fail for samples farther
                        // away, so those faces contribute zero rather than a negative amount.
                        if (sourceWorkpiece.ClosestPoint(
                                sample,
                                out Point3d closestPoint,
                                out ComponentIndex _,
                                out double _, out double _,
                                5.0,
                                out Vector3d _))
                        {
                            double dist = sample.DistanceTo(closestPoint);

                            if (dist < 5.0)
                            {
                                penalty += (5.0 - dist);
                            }
                        }
                    }
                }
            }

            return penalty;
        }

        /// <summary>
        /// Gives the perpendicular distance from point to the infinite line through linePoint by
        /// removing the offset's component along the unit direction. Example: point (3,4,0) and a
        /// line through the origin along (2,0,0) give diff (3,4,0), projection (3,0,0) and a result
        /// of 4. A zero direction falls back to the distance to linePoint.
        /// </summary>
        private static double DistancePointToLine(Point3d point, Point3d linePoint, Vector3d lineDir)
        {
            Vector3d dir = lineDir;
            if (!dir.Unitize())
            {
                return point.DistanceTo(linePoint);
            }

            Vector3d diff = point - linePoint;
            Vector3d proj = dir * Vector3d.Multiply(diff, dir);
            return (diff - proj).Length;
        }

        /// <summary>
        /// Builds a plane at the insertion point, oriented by the largest planar face among the
        /// breps. X follows the direction FindLongestEdgeDirection returns for that face's linear
        /// edges, Z is the face normal and Y is Z × X. Returns false with WorldXY when there are no
        /// breps, no planar face with positive area, or no linear edges on the chosen face.
        /// </summary>
        private static bool TryGetTemplatePlacementPlane(
            List<Brep> breps,
            Point3d insertion,
            double tolerance,
            out Plane plane)
        {
            plane = Plane.WorldXY;
            if (breps == null || breps.Count == 0)
            {
                return false;
            }

            BrepFace? bestFace = null;
            Plane bestFacePlane = Plane.WorldXY;
            double bestArea = 0.0;
            foreach (Brep brep in breps)
            {
                if (brep == null || !brep.IsValid)
                {
                    continue;
                }

                foreach (BrepFace face in brep.Faces)
                {
                    if (face == null || !TryGetPlane(face, out Plane candidatePlane))
                    {
                        continue;
                    }

                    double area;
                    // Area is computed on a single-face copy; any failure scores the face as zero
                    // area, so it cannot be chosen.
                    try
                    {
                        Brep? faceBrep = face.DuplicateFace(false);
                        area = faceBrep == null
                            ? 0.0
                            : AreaMassProperties.Compute(faceBrep)?.Area ?? 0.0;
                    }
                    catch
                    {
                        area = 0.0;
                    }

                    // The strict comparison keeps the first face found among equal areas. Because
                    // bestArea starts at 0, a zero-area face is never selected.
                    if (area <= bestArea)
                    {
                        continue;
                    }

                    bestArea = area;
                    bestFace = face;
                    bestFacePlane = candidatePlane;
                }
            }

            if (bestFace == null || bestArea <= 1e-10)
            {
                return false;
            }

            var edges = CollectLinearEdges(bestFace, tolerance);
            if (edges.Count == 0)
            {
                return false;
            }

            // An edge of a planar face lies in its plane, so this direction is normally
            // perpendicular to the face normal; the fallbacks keep a usable axis when a vector
            // cannot be unitized.
            Vector3d xAxis = FindLongestEdgeDirection(edges);
            if (!xAxis.Unitize())
            {
                xAxis = bestFacePlane.XAxis;
            }

            Vector3d zAxis = bestFacePlane.Normal;
            if (!zAxis.Unitize())
            {
                zAxis = bestFacePlane.ZAxis;
            }

            Vector3d yAxis = Vector3d.CrossProduct(zAxis, xAxis);
            if (!yAxis.Unitize())
            {
                yAxis = bestFacePlane.YAxis;
            }

            // The origin is the insertion point, not a point on the face, so only the orientation
            // comes from the template.
            plane = new Plane(insertion, xAxis, yAxis);
            return true;
        }

        /// <summary>
        /// Merges items that share a trimmed Number into one BrepGroup, in first-appearance order.
        /// Comparison is ordinal, so case and inner spacing matter, and blank or missing numbers
        /// share one placeholder group. The first item of each number represents its group, and
        /// every non-empty SourceId is collected, duplicates included. Example: numbers " A1", "A1
        /// ", "", "B2" give groups A1 (two ids), the placeholder and B2.
        /// </summary>
        private static List<BrepGroup> GroupByNumber(List<BrepItem> items)
        {
            var groupOrder = new List<string>();
            var groupMap = new Dictionary<string, (BrepItem Item, List<Guid> SourceIds)>(StringComparer.Ordinal);
            foreach (var item in items)
            {
                string key = string.IsNullOrWhiteSpace(item.Number)
                    ? "<未编号>"
                    : item.Number.Trim();
                if (!groupMap.TryGetValue(key, out var value))
                {
                    value = (item, new List<Guid>());
                    groupMap[key] = value;
                    groupOrder.Add(key);
                }

                if (item.SourceId != Guid.Empty)
                {
                    value.SourceIds.Add(item.SourceId);
                }

                groupMap[key] = value;
            }

            var groups = new List<BrepGroup>(groupOrder.Count);
            foreach (string key in groupOrder)
            {
                var value = groupMap[key];
                groups.Add(new BrepGroup(key, value.Item, value.SourceIds));
            }

            return groups;
        }

        /// <summary>
        /// Projects every brep edge through cameraPoint onto targetPlane and returns one
        /// CurveProjection per edge, holding the projected curve and the edge's 3D length. Its flag
        /// is true only when all three sampled points of the edge are blocked by the occluder mesh.
        /// Without a valid occluderMesh, a fast render mesh of the brep itself is built and used.
        /// </summary>
        private static IEnumerable<CurveProjection> PerspectiveProjectCurves(
            Brep brep,
            Plane targetPlane,
            Point3d cameraPoint,
            double tolerance,
            Mesh? occluderMesh = null)
        {
            var projections = new List<CurveProjection>();
            if (brep == null || !brep.IsValid)
            {
                return projections;
            }

            Mesh? mesh = occluderMesh;
            if (mesh == null || !mesh.IsValid)
            {
                // Meshing can return null or null entries, so the pieces are appended into one
                // mesh that a single ray test can query.
                Mesh?[] builtMeshes = Mesh.CreateFromBrep(brep, MeshingParameters.FastRenderMesh);
                builtMeshes ??= Array.Empty<Mesh>();
                mesh = new Mesh();
                foreach (Mesh? m in builtMeshes)
                {
                    if (m != null)
                    {
                        mesh.Append(m);
                    }
                }

                mesh.Normals.ComputeNormals();
                mesh.Compact();
            }

            Vector3d normal = targetPlane.Normal;
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }

            foreach (BrepEdge edge in brep.Edges)
            {
                Curve? edgeCurve = edge.DuplicateCurve();
                if (edgeCurve == null || !edgeCurve.IsValid)
                {
                    continue;
                }

                Interval domain = edgeCurve.Domain;
                // The samples sit at 25%, 50% and 75% of the parameter domain, which need not
                // match those fractions of the edge's length.
                double[] testNormalizedParams =
                {
                    domain.ParameterAt(0.25),
                    domain.ParameterAt(0.50),
                    domain.ParameterAt(0.75)
                };

                // The edge is hidden only if every sample ray hits the mesh before reaching its
                // sample. One clear ray, or a sample at the camera position, marks the whole edge
                // visible.
                bool isHidden = true;
                foreach (double t in testNormalizedParams)
                {
                    Vector3d dir = edgeCurve.PointAt(t) - cameraPoint;
                    double maxT = dir.Length;
                    if (maxT <= RhinoMath.ZeroTolerance)
                    {
                        isHidden = false;
                        break;
                    }

                    dir.Unitize();
                    Ray3d ray = new Ray3d(cameraPoint, dir);
                    double hitT = Rhino.Geometry.Intersect.Intersection.MeshRay(mesh, ray);

                    // MeshRay returns a negative value when nothing is hit. A hit within 10 ×
                    // tolerance of the sample's own distance is treated as reaching the sample, so
                    // it does not hide the edge.
                    if (hitT < 0 || hitT >= maxT - tolerance * 10.0)
                    {
                        isHidden = false;
                        break;
                    }
                }

                if (!edgeCurve.TryGetPolyline(out Polyline polyline))
                {
                    // For curves that are not polylines, convert into polyline by sampling
                    int subdivisionCount = Math.Max(2, (int)(edgeCurve.GetLength() / (tolerance * 10.0)));
                    var pts = new List<Point3d>();
                    for (int i = 0; i <= subdivisionCount; i++)
                    {
                        double t = domain.ParameterAt(i / (double)subdivisionCount);
                        pts.Add(edgeCurve.PointAt(t));
                    }
                    polyline = new Polyline(pts);
                }

                var projectedPoints = new Point3d[polyline.Count];
                // This is a central projection: with P = camera + λ·dir on the plane, λ =
                // n·(origin − camera) / n·dir. Example: camera (0,0,10), plane z = 0 and point
                // (1,0,5) give dir (1,0,-5), n·dir = -5 and planeDot = -10. So λ = 2 and the
                // projected point is (2,0,0).
                double planeDot = normal * (targetPlane.Origin - cameraPoint);
                for (int i = 0; i < polyline.Count; i++)
                {
                    Point3d worldPt = polyline[i];
                    Vector3d dir = worldPt - cameraPoint;
                    double dn = normal * dir;
                    // A ray parallel to the plane, or one meeting it only behind the camera (λ ≤
                    // 0), has no usable perspective image, so the point is dropped orthogonally
                    // onto the plane instead.
                    if (Math.Abs(dn) <= RhinoMath.ZeroTolerance)
                    {
                        projectedPoints[i] = targetPlane.ClosestPoint(worldPt);
                    }
                    else
                    {
                        double lambda = planeDot / dn;
                        if (lambda <= 0.0)
                        {
                            projectedPoints[i] = targetPlane.ClosestPoint(worldPt);
                        }
                        else
                        {
                            projectedPoints[i] = cameraPoint + dir * lambda;
                        }
                    }
                }

                var projectedPoly = new Polyline(projectedPoints);
                if (projectedPoly.IsValid && projectedPoly.Count >= 2)
                {
                    var polyCrv = new PolylineCurve(projectedPoly);
                    // The stored length is that of the 3D edge, not of the projected polyline.
                    projections.Add(new CurveProjection(polyCrv, CurveLength(edgeCurve), isHidden, -1));
                }
            }

            return projections;
        }

        /// <summary>
        /// Converts azimuth and pitch in degrees into a unit direction. Azimuth turns
        /// counter-clockwise from +X in the XY plane, and positive pitch tilts the direction
        /// downward. Example: (0,0) gives (1,0,0), (90,0) gives (0,1,0) and (0,90) gives (0,0,-1).
        /// (45,30) gives about (0.612,0.612,-0.5).
        /// </summary>
        private static Vector3d DirectionFromAzimuthPitchDeg(double azimuthDeg, double pitchDeg)
        {
            double az = RhinoMath.ToRadians(azimuthDeg);
            double pitch = RhinoMath.ToRadians(pitchDeg);
            double cos = Math.Cos(pitch);
            return new Vector3d(
                cos * Math.Cos(az),
                cos * Math.Sin(az),
                -Math.Sin(pitch));
        }

        /// <summary>
        /// Reads the thickness user string as millimetres and converts it to the document's model
        /// units. Returns false for missing, unparsable, zero or negative values. Example: "18" in
        /// a metre document gives 18 × 0.001 = 0.018; in a millimetre document it stays 18.
        /// </summary>
        private static bool TryGetThicknessInDocUnits(RhinoDoc doc, ObjectAttributes attributes, out double thicknessDocUnits)
        {
            thicknessDocUnits = 0.0;
            if (doc == null || attributes == null)
            {
                return false;
            }

            string raw = attributes.GetUserString(ThicknessUserKey) ?? string.Empty;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            if (!TryParseDoubleLoose(raw, out double parsed))
            {
                return false;
            }

            if (parsed <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            double scale = RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            // A scale that is NaN, infinite or not positive falls back to 1, leaving the
            // millimetre value unchanged.
            if (double.IsNaN(scale) || double.IsInfinity(scale) || scale <= RhinoMath.ZeroTolerance)
            {
                scale = 1.0;
            }

            thicknessDocUnits = parsed * scale;
            return thicknessDocUnits > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Keeps only digits, '.', ',', signs and exponent letters, turns each comma into a dot,
        /// then parses with the invariant culture and, failing that, the current culture. Example:
        /// "18mm" becomes "18" and "1,5 mm" becomes "1.5". "18-20" stays as it is, fails both
        /// parses and returns false.
        /// </summary>
        private static bool TryParseDoubleLoose(string raw, out double value)
        {
            value = 0.0;
            if (string.IsNullOrWhiteSpace(raw))
            {
                return false;
            }

            string trimmed = raw.Trim();
            var buffer = new char[trimmed.Length];
            int count = 0;
            foreach (char c in trimmed)
            {
                if ((c >= '0' && c <= '9') || c == '.' || c == ',' || c == '-' || c == '+' || c == 'e' || c == 'E')
                {
                    buffer[count++] = c;
                }
            }

            if (count <= 0)
            {
                return false;
            }

            string normalized = new string(buffer, 0, count).Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                   || double.TryParse(normalized, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
        }
    }
}
