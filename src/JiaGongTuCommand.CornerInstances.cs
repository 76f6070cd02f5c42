/*
 * Fits copies of a corner template along the fold segments of a workpiece's boundary loop and
 * gathers the accepted placements, hole placements and face highlights into a CornerInstances
 * result. BuildCornerInstances reads layout spacing and an optional hole specification from the
 * source object's user strings. It then builds the boundary loop and, for each fold segment,
 * resolves an inner-face constraint edge and steps along it at a fixed interval, solving a rigid
 * transform at each station. Passing stations are committed at once through a shared
 * CornerEmitContext. Stations that fail only the upright check may be held back and committed
 * after every segment is seen, unless their segment also produced a severe upright failure;
 * collected holes are finally cut into the workpiece when it is solid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Command = Rhino.Commands.Command;
using Result = Rhino.Commands.Result;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Returns null when the brep is invalid, the template or its constraint reference is
        /// missing, the loop has no fold segments, the first fold direction has zero length, or no
        /// instance, debug curve or highlight makes the result report HasAny; otherwise returns the
        /// filled CornerInstances.
        /// </summary>
        private static CornerInstances BuildCornerInstances(
            RhinoDoc doc,
            Brep brep,
            Guid sourceId,
            ObjectAttributes sourceAttributes,
            double tolerance,
            double angleToleranceRad)
        {
            if (brep == null || !brep.IsValid)
                return null;

            // An empty name here means the attributes are null or unnamed; diagnostics print it as
            // "<unnamed>", while metadata stores it as the empty string.
            var sourceName = sourceAttributes?.Name ?? string.Empty;
            WriteCornerFitDiagnostic(string.Format(
                CultureInfo.InvariantCulture,
                "[CornerFitStart] source={0} sourceId={1} faces={2} edges={3}",
                string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D"),
                brep.Faces.Count,
                brep.Edges.Count));
            // The template is looked up per tolerance, so a null result means no template fits
            // this document's tolerance and the whole source is skipped.
            var template = GetCornerTemplate(tolerance);
            if (template == null)
            {
                WriteCornerFitDiagnostic("[CornerFitStart] skipped: corner template unavailable.");
                return null;
            }

            if (!template.HasConstraintReference)
            {
                WriteCornerFitDiagnostic("[CornerFit] failed: corner template constraint reference is missing.");
                return null;
            }

            // Millimetre constants are scaled into model units; in a metre model UnitScale gives
            // 0.001, so each millimetre of gap becomes 0.001 units. A NaN or infinite result turns
            // the gap off, leaving the construction point on the contact point.
            var cornerInnerFaceGap = CornerInnerFaceGapMm * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            if (double.IsNaN(cornerInnerFaceGap) || double.IsInfinity(cornerInnerFaceGap))
                cornerInnerFaceGap = 0.0;

            double fitDistanceTol;
            double fitAngleTol;
            // Fitting uses its own distance and angle tolerances, resolved from the document and
            // the passed values, rather than the raw tolerance used for geometry queries.
            ResolveCornerFitTolerance(doc, tolerance, angleToleranceRad, out fitDistanceTol, out fitAngleTol);

            // Unlike the gap, an unusable scaled value here falls back to the unscaled millimetre
            // number instead of zero, so the short-edge fallback test below still has a positive
            // limit.
            var uprightFallbackMaxEdgeLength = UprightFallbackMaxEdgeLengthMm *
                                              RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            if (double.IsNaN(uprightFallbackMaxEdgeLength) || double.IsInfinity(uprightFallbackMaxEdgeLength) ||
                uprightFallbackMaxEdgeLength <= RhinoMath.ZeroTolerance)
            {
                uprightFallbackMaxEdgeLength = UprightFallbackMaxEdgeLengthMm;
            }

            WriteCornerFitDiagnostic(string.Format(
                CultureInfo.InvariantCulture,
                "[CornerFitTol] unit={0} distTol={1:F4} angleTolDeg={2:F4}",
                doc.ModelUnitSystem,
                fitDistanceTol,
                fitAngleTol * 180.0 / Math.PI));

            // These linear edges serve only as the second source of an inward direction when the
            // fold segment's own face gives none.
            var linearEdges = CollectLinearEdgeInfos(brep, tolerance);
            // Same millimetre-to-model conversion and raw-value fallback as the upright edge
            // limit; this distance bounds how far apart parallel edges may be to count as one
            // fold.
            var maxFoldParallelDistance = MaxFoldParallelDistance * RhinoMath.UnitScale(UnitSystem.Millimeters, doc.ModelUnitSystem);
            if (double.IsNaN(maxFoldParallelDistance) || double.IsInfinity(maxFoldParallelDistance) ||
                maxFoldParallelDistance <= RhinoMath.ZeroTolerance)
            {
                maxFoldParallelDistance = MaxFoldParallelDistance;
            }

            // Each key is parsed on its own inside TryGetLayoutDistances, so a false result means
            // no key was usable and all three values revert to the defaults.
            if (!TryGetLayoutDistances(sourceAttributes, out var layoutStart1, out var layoutStart2, out var layoutInterval))
            {
                layoutStart1 = DefaultLayoutStart1;
                layoutStart2 = DefaultLayoutStart2;
                layoutInterval = DefaultLayoutInterval;
            }

            // When no complete hole specification is stored, corners are still placed but no hole
            // placements are built.
            var hasCornerHoleSpec = TryGetCornerHoleSpec(sourceAttributes, out var cornerHoleSpec);
            // The reference plane fixes the loop's winding and supplies the normal used for the
            // last-resort inward direction; world XY stands in when none can be found.
            var layoutReferencePlane = TryGetLayoutReferencePlane(brep, tolerance, out var layoutReferencePlaneCandidate)
                ? layoutReferencePlaneCandidate
                : Plane.WorldXY;
            var boundarySegments = BuildBoundaryLoopSegments(
                brep,
                tolerance,
                angleToleranceRad,
                layoutReferencePlane,
                maxFoldParallelDistance,
                out var isClockwiseLoop);
            if (boundarySegments.Count == 0)
            {
                WriteCornerFitDiagnostic("[CornerFitStart] skipped: no boundary loop segments.");
                return null;
            }

            // Only fold segments receive corners; other boundary segments serve only to report
            // counts.
            var foldSegments = boundarySegments.Where(s => s.IsFold).ToList();
            if (foldSegments.Count == 0)
            {
                WriteCornerFitDiagnostic(string.Format(
                    CultureInfo.InvariantCulture,
                    "[CornerFitStart] skipped: no fold segments among {0} boundary segments.",
                    boundarySegments.Count));
                return null;
            }

            WriteCornerFitDiagnostic(string.Format(
                CultureInfo.InvariantCulture,
                "[CornerFitStart] boundarySegments={0} foldSegments={1} clockwise={2}",
                boundarySegments.Count,
                foldSegments.Count,
                isClockwiseLoop));

            // The first fold's direction is the reference axis for the red/non-red split below; a
            // zero-length direction leaves no axis, so the source is abandoned.
            var xAxis = foldSegments[0].Dir;
            if (!xAxis.Unitize())
                return null;

            // These collections are shared with the emit context, so additions made inside its
            // methods and in this loop land in the same lists and sets.
            var instances = new CornerInstances();
            var workpieceHolePlacements = new List<CornerHolePlacement>();
            var deferredUprightCornerCandidates = new List<DeferredUprightCornerCandidate>();
            var severeUprightFailureSegments = new HashSet<int>();
            var foldInnerFaceHighlightByKey = new Dictionary<string, Brep>(StringComparer.Ordinal);
            var approvedFoldHighlightKeys = new HashSet<string>(StringComparer.Ordinal);
            var segmentFoldHighlightKeys = new Dictionary<int, string>();
            var emit = new CornerEmitContext { segmentFoldHighlightKeys = segmentFoldHighlightKeys, approvedFoldHighlightKeys = approvedFoldHighlightKeys, sourceName = sourceName, sourceId = sourceId, workpieceHolePlacements = workpieceHolePlacements, instances = instances, template = template, tolerance = tolerance, fitDistanceTol = fitDistanceTol, brep = brep, doc = doc, severeUprightFailureSegments = severeUprightFailureSegments };
            // Ref locals alias the counters stored in the emit context, so increments here and
            // inside its methods accumulate in a single place that the final stats line reads.
            ref var strictPassCount = ref emit.strictPassCount;
            ref var strictRejectOverlapCount = ref emit.strictRejectOverlapCount;
            ref var fallbackPassCount = ref emit.fallbackPassCount;
            ref var committedCornerCount = ref emit.committedCornerCount;

            for (var i = 0; i < foldSegments.Count; i++)
            {
                var segInfo = foldSegments[i];
                var dir = segInfo.Dir;
                if (!dir.Unitize()) continue;

                // Segments alternate red and non-red by index (0, 2, 4 are red), but a red one
                // running opposite to the reference axis is demoted. For example, if segment 2
                // runs against segment 0, it uses the second start offset.
                var isRedSegment = i % 2 == 0;
                if (isRedSegment && IsOppositeDirection(dir, xAxis, angleToleranceRad))
                    isRedSegment = false;

                var faceNormalCandidate = Vector3d.Unset;
                Vector3d inward;
                // The inward direction is tried from the segment's face first, then from a nearby
                // parallel fold edge; only when both fail is it derived from the loop normal and
                // the winding.
                if (!TryGetFaceInwardDirection(segInfo, tolerance, out inward, out faceNormalCandidate) &&
                    !TryGetFoldInwardDirection(segInfo.Edge, linearEdges, angleToleranceRad, maxFoldParallelDistance, tolerance, out inward))
                {
                    var loopNormal = layoutReferencePlane.Normal;
                    if (!loopNormal.Unitize())
                        loopNormal = Vector3d.ZAxis;
                    // Worked case: with normal Z and direction X, a clockwise loop gives outward
                    // Z×X = +Y and inward −Y, while a counter-clockwise loop gives X×Z = −Y and
                    // inward +Y.
                    var outward = isClockwiseLoop
                        ? Vector3d.CrossProduct(loopNormal, dir)
                        : Vector3d.CrossProduct(dir, loopNormal);
                    if (!outward.Unitize())
                        outward = Vector3d.YAxis;
                    inward = -outward;
                }
                else if (!inward.Unitize())
                {
                    inward = Vector3d.YAxis;
                }

                // Without a usable face normal, one is built as direction × inward; direction X
                // with inward Y gives +Z.
                if (!faceNormalCandidate.IsValid || faceNormalCandidate.Length <= RhinoMath.ZeroTolerance)
                {
                    faceNormalCandidate = Vector3d.CrossProduct(dir, inward);
                    faceNormalCandidate.Unitize();
                }

                var foldInnerFaceNormal = ResolveFoldInnerFaceNormal(segInfo, inward, faceNormalCandidate);
                var constraintInward = inward;
                var foldResolved = false;
                var usedFallbackConstraint = false;
                // The strict inner-face match yields the highlight brep, the face index, a refined
                // normal, centre, inward direction, the contact offset applied to every station,
                // and the constraint edge; a failed match drops the whole segment.
                foldResolved = TryBuildFoldInnerFaceHighlight(
                    segInfo,
                    inward,
                    foldInnerFaceNormal,
                    tolerance,
                    $"seg={i}",
                    out var foldInnerFaceBrep,
                    out var foldInnerFaceIndex,
                    out var resolvedFoldInnerFaceNormal,
                    out var resolvedFoldInnerFaceCenter,
                    out var resolvedFoldInnerFaceConstraintInward,
                    out var contactOffset,
                    out var resolvedFoldInnerFaceConstraintEdge,
                    maxFoldParallelDistance);
                if (!foldResolved)
                {
                    WriteCornerFitDiagnostic($"[CornerFit] seg={i} rejected: strict fold inner-face match failed.");
                    continue;
                }

                if (foldResolved)
                {
                    if (foldInnerFaceBrep != null && foldInnerFaceBrep.IsValid)
                    {
                        var sourceBrepRef = segInfo.Edge?.Edge?.Brep;
                        if (sourceBrepRef != null && foldInnerFaceIndex >= 0)
                        {
                            // The key combines the owning brep's hash code and the face index, so
                            // fold segments on the same inner face share a single highlight entry.
                            // The first brep stored for a key is kept.
                            var foldKey = string.Format(
                                CultureInfo.InvariantCulture,
                                "{0}:{1}",
                                sourceBrepRef.GetHashCode(),
                                foldInnerFaceIndex);
                            segmentFoldHighlightKeys[i] = foldKey;
                            if (!foldInnerFaceHighlightByKey.ContainsKey(foldKey))
                                foldInnerFaceHighlightByKey[foldKey] = foldInnerFaceBrep;
                        }
                    }
                    // A negative dot means the refined normal points more than 90° away from the
                    // earlier estimate, so it is flipped to keep the same side before replacing
                    // it.
                    if (resolvedFoldInnerFaceNormal.IsValid &&
                        resolvedFoldInnerFaceNormal.Unitize())
                    {
                        if (foldInnerFaceNormal.IsValid &&
                            Vector3d.Multiply(resolvedFoldInnerFaceNormal, foldInnerFaceNormal) < 0.0)
                        {
                            resolvedFoldInnerFaceNormal = -resolvedFoldInnerFaceNormal;
                        }
                        foldInnerFaceNormal = resolvedFoldInnerFaceNormal;
                    }

                    if (resolvedFoldInnerFaceConstraintInward.IsValid &&
                        resolvedFoldInnerFaceConstraintInward.Unitize())
                    {
                        inward = resolvedFoldInnerFaceConstraintInward;
                        constraintInward = resolvedFoldInnerFaceConstraintInward;
                    }
                    else
                    {
                        constraintInward = inward;
                    }

                    if (resolvedFoldInnerFaceConstraintEdge.IsValid)
                    {
                        // A constraint edge whose face normal is too far from the fold normal is
                        // discarded here, which routes the segment to the boundary-edge fallback
                        // below.
                        if (foldInnerFaceNormal.IsValid &&
                            Vector3d.Multiply(resolvedFoldInnerFaceConstraintEdge.FaceNormal, foldInnerFaceNormal) <
                            InnerFaceNormalCosThreshold)
                        {
                            WriteCornerFitDiagnostic($"[CornerFit] seg={i} failed: fold inner-face normal does not match resolved normal.");
                            resolvedFoldInnerFaceConstraintEdge = FaceEdgeConstraintRef.Unset;
                        }

                        if (resolvedFoldInnerFaceConstraintEdge.IsValid)
                        {
                            // When the matched constraint edge is not the segment's own edge,
                            // inward is taken from the reversed contact offset. If that offset has
                            // zero length, the current inward is simply flipped instead.
                            if (segInfo.Edge?.Edge != null &&
                                resolvedFoldInnerFaceConstraintEdge.EdgeIndex != segInfo.Edge.Edge.EdgeIndex)
                            {
                                var seamInward = -contactOffset;
                                if (seamInward.IsValid && seamInward.Unitize())
                                {
                                    constraintInward = seamInward;
                                    WriteCornerFitDiagnostic(string.Format(
                                        CultureInfo.InvariantCulture,
                                        "[CornerFit] seg={0} info: seam-edge inward resolved from contact offset dir=({1:F4},{2:F4},{3:F4})",
                                        i,
                                        constraintInward.X,
                                        constraintInward.Y,
                                        constraintInward.Z));
                                }
                                else
                                {
                                    constraintInward = -constraintInward;
                                }
                            }

                            // The constraint edge is reoriented against the final inward direction
                            // so the solver sees a consistent edge direction and face side.
                            resolvedFoldInnerFaceConstraintEdge = OrientConstraintEdgeToInward(
                                resolvedFoldInnerFaceConstraintEdge,
                                constraintInward);
                        }
                    }
                }

                var startOffset = isRedSegment ? layoutStart1 : layoutStart2;
                // A segment shorter than its start offset gets no station; for instance, a length
                // of 30 with a start of 50 is skipped.
                if (segInfo.Length + tolerance < startOffset) continue;

                // Fallback: rebuild a constraint from the segment's own boundary edge on the
                // matched fold face. Each normal source is tried in turn, down to world Z, and the
                // face centre or else the edge midpoint is used as the estimated point.
                if (!resolvedFoldInnerFaceConstraintEdge.IsValid && foldResolved)
                {
                    if (segInfo.Edge?.Edge != null && segInfo.Edge.Edge.Brep != null)
                    {
                        var boundaryEdge = segInfo.Edge.Edge;
                        var boundaryBrep = boundaryEdge.Brep;
                        var foldFaceIndex = foldInnerFaceIndex;
                        if (foldFaceIndex >= 0 && foldFaceIndex < boundaryBrep.Faces.Count)
                        {
                            var boundaryFace = boundaryBrep.Faces[foldFaceIndex];
                            var boundaryFaceNormal = resolvedFoldInnerFaceNormal;
                            if (!boundaryFaceNormal.IsValid || !boundaryFaceNormal.Unitize())
                                boundaryFaceNormal = foldInnerFaceNormal;
                            if (!boundaryFaceNormal.IsValid || !boundaryFaceNormal.Unitize())
                                boundaryFaceNormal = faceNormalCandidate;
                            if (!boundaryFaceNormal.IsValid || !boundaryFaceNormal.Unitize())
                                boundaryFaceNormal = Vector3d.ZAxis;

                            var boundaryEstimatedPoint = resolvedFoldInnerFaceCenter;
                            if (!boundaryEstimatedPoint.IsValid)
                                boundaryEstimatedPoint = boundaryEdge.PointAtNormalizedLength(0.5);

                            if (TryBuildConstraintFromSpecificEdge(
                                boundaryFace,
                                foldFaceIndex,
                                boundaryFaceNormal,
                                boundaryEstimatedPoint,
                                boundaryEdge,
                                dir,
                                out var boundaryEdgeFallback) &&
                                boundaryEdgeFallback.IsValid)
                            {
                                WriteCornerFitDiagnostic($"[CornerFit] seg={i} warning: fallback to boundary-edge constraint.");
                                resolvedFoldInnerFaceConstraintEdge = OrientConstraintEdgeToInward(
                                    boundaryEdgeFallback,
                                    constraintInward);
                                // Placements built on this constraint are counted as fallback
                                // passes rather than strict passes.
                                usedFallbackConstraint = true;
                            }
                        }
                    }
                }

                if (!resolvedFoldInnerFaceConstraintEdge.IsValid)
                {
                    WriteCornerFitDiagnostic($"[CornerFit] seg={i} failed: fold inner-face/contact-edge reference unavailable.");
                    continue;
                }

                // Stations run from the start offset in steps of the interval while within the
                // segment length plus tolerance. For example, start 50, interval 100 and length
                // 320 give d = 50, 150 and 250, because 350 exceeds 320 plus tolerance.
                for (var d = startOffset; d <= segInfo.Length + tolerance; d += layoutInterval)
                {
                    var diagnosticTag = $"seg={i},d={d:0.###}";
                    var activeFoldConstraint = resolvedFoldInnerFaceConstraintEdge;
                    // The station point is shifted by the contact offset and projected onto the
                    // constraint edge; if projection fails the unprojected point is used.
                    var foldBasePoint = segInfo.Start + dir * d + contactOffset;
                    if (!TryProjectPointToConstraintEdge(activeFoldConstraint, foldBasePoint, out var targetContactPoint))
                        targetContactPoint = foldBasePoint;
                    var targetConstructionPoint = targetContactPoint;
                    // The gap pushes the target off the contact face along the constraint's face
                    // normal; gaps within DistanceTolerance are ignored.
                    if (Math.Abs(cornerInnerFaceGap) > DistanceTolerance)
                        targetConstructionPoint += activeFoldConstraint.FaceNormal * cornerInnerFaceGap;
                    var solvedRigidTransform = TrySolveCornerRigidTransform(
                        template.ConstraintReference,
                        activeFoldConstraint,
                        constraintInward,
                        targetConstructionPoint,
                        fitDistanceTol,
                        fitAngleTol,
                        diagnosticTag,
                        out var rigidTransform,
                        out var validation,
                        out var placementMetadata,
                        out var debugCurves);
                    if (activeFoldConstraint.IsValid)
                    {
                        // A failed solve, or one that fails only the upright check, is retried
                        // with the target edge reversed, since the edge direction decides which
                        // way the template faces.
                        if (!solvedRigidTransform || !placementMetadata.UprightPass)
                        {
                            var reversedFoldConstraint = activeFoldConstraint.ReverseEdgeDirection();
                            if (reversedFoldConstraint.IsValid)
                            {
                                // Weights make each check outrank all lower ones combined (8 >
                                // 4+2+1). For example, validation with upright scores 9 and beats
                                // inward, orientation and upright together at 7.
                                int ComputeSolveScore(CornerFitValidation v, CornerPlacementMetadata m)
                                {
                                    var score = 0;
                                    if (v.IsPass) score += 8;
                                    if (m.InwardPass) score += 4;
                                    if (m.OrientationPass) score += 2;
                                    if (m.UprightPass) score += 1;
                                    return score;
                                }

                                var reversedTargetRigidTransform = TrySolveCornerRigidTransform(
                                    template.ConstraintReference,
                                    reversedFoldConstraint,
                                    constraintInward,
                                    targetConstructionPoint,
                                    fitDistanceTol,
                                    fitAngleTol,
                                    diagnosticTag + ":target-reversed",
                                    out var reversedTargetTransform,
                                    out var reversedValidation,
                                    out var reversedPlacementMetadata,
                                    out var reversedDebugCurves);

                                // The reversed result replaces the original only when the original
                                // did not solve. That happens when the reversed one solved, scored
                                // higher, or tied with an upright dot greater by more than
                                // DistanceTolerance.
                                var chooseReversed = false;
                                var solveScore = ComputeSolveScore(validation, placementMetadata);
                                var reversedScore = ComputeSolveScore(reversedValidation, reversedPlacementMetadata);
                                if (reversedTargetRigidTransform && !solvedRigidTransform)
                                {
                                    chooseReversed = true;
                                }
                                else if (!solvedRigidTransform && reversedScore > solveScore)
                                {
                                    chooseReversed = true;
                                }
                                else if (!solvedRigidTransform && reversedScore == solveScore &&
                                         reversedPlacementMetadata.UprightDot > placementMetadata.UprightDot + DistanceTolerance)
                                {
                                    chooseReversed = true;
                                }

                                if (chooseReversed)
                                {
                                    WriteCornerFitDiagnostic($"[CornerFit] {diagnosticTag} info: switched to reversed target edge direction.");
                                    activeFoldConstraint = reversedFoldConstraint;
                                    solvedRigidTransform = reversedTargetRigidTransform;
                                    validation = reversedValidation;
                                    placementMetadata = reversedPlacementMetadata;
                                    // The tag is reset so later diagnostics and metadata carry the
                                    // station tag without the reversed-attempt suffix.
                                    placementMetadata.DiagnosticTag = diagnosticTag;
                                    debugCurves = reversedDebugCurves;
                                    rigidTransform = reversedTargetTransform;
                                }
                            }
                        }
                    }
                    // From here on the contact point includes the gap offset, and that is what the
                    // placement context receives.
                    targetContactPoint = targetConstructionPoint;

                    // An unsolved station that passed validation, inward and orientation checks
                    // failed on uprightness alone and may still be placed.
                    var legacyUprightFallbackCandidate = !solvedRigidTransform &&
                        placementMetadata.ValidationPass &&
                        placementMetadata.InwardPass &&
                        placementMetadata.OrientationPass &&
                        !placementMetadata.UprightPass;
                    // Only a mild upright failure, with an upright dot at or above the minimum, is
                    // eligible; a NaN dot counts as severe.
                    var shortEdgeUprightFallbackCandidate = legacyUprightFallbackCandidate &&
                        !double.IsNaN(placementMetadata.UprightDot) &&
                        placementMetadata.UprightDot >= UprightFallbackMinDot;
                    var shortEdgeUprightFallback = shortEdgeUprightFallbackCandidate &&
                        activeFoldConstraint.EdgeLength <= uprightFallbackMaxEdgeLength + fitDistanceTol;
                    var multiFoldUprightFallback = shortEdgeUprightFallbackCandidate &&
                        foldSegments.Count >= UprightFallbackMinMultiFoldCount;
                    // A mild failure is deferred when the constraint edge is short (within the
                    // limit plus fit tolerance) or the source has enough fold segments.
                    var deferUprightFallback = shortEdgeUprightFallback || multiFoldUprightFallback;
                    var transformToEmit = rigidTransform;
                    var recoveredByTranslationSnap = false;
                    BrepFace cornerInstanceFaceToEmit = null;
                    var finalized = false;
                    if (solvedRigidTransform || deferUprightFallback)
                    {
                        var foldContext = new FoldResolutionContext { foldResolved = foldResolved, seg = segInfo, foldFaceIndex = foldInnerFaceIndex, constraintInward = constraintInward };
                        var placementContext = new CornerPlacementContext { validation = validation, placementMetadata = placementMetadata, diagnosticTag = diagnosticTag, activeFoldConstraint = activeFoldConstraint, targetContactPoint = targetContactPoint };
                        // Final placement against the fold face may adjust the transform,
                        // recovering it by a translation snap, and returns the instance face used
                        // for holes. A failure drops the station without adding debug curves.
                        finalized = emit.TryResolveFoldFacePlacement(rigidTransform, out transformToEmit, out cornerInstanceFaceToEmit, out recoveredByTranslationSnap, ref foldContext, ref placementContext);
                        if (!finalized)
                        {
                            continue;
                        }
                    }

                    if (finalized && (solvedRigidTransform || deferUprightFallback))
                    {
                        placementMetadata.SourceName = sourceName;
                        placementMetadata.SourceIdText = sourceId == Guid.Empty
                            ? string.Empty
                            : sourceId.ToString("D");
                        placementMetadata.SegmentIndex = i;
                        placementMetadata.Distance = d;
                        placementMetadata.IsRedSegment = isRedSegment;
                        placementMetadata.UsedFallbackConstraint = usedFallbackConstraint;
                        placementMetadata.RecoveredByTranslationSnap = recoveredByTranslationSnap;
                        // Overlap is recorded as passed for every placement that reaches this
                        // point.
                        placementMetadata.OverlapPass = true;
                        placementMetadata.FaceError = validation.FaceError;
                        placementMetadata.EdgeError = validation.EdgeError;
                        placementMetadata.NormalDot = validation.NormalDot;
                        placementMetadata.ValidationPass = validation.IsPass;

                        CornerHolePlacement holePlacement = null;
                        if (hasCornerHoleSpec)
                        {
                            // Holes are laid out against the same source-edge direction the solver
                            // used, so a reversed solve reverses the template reference too.
                            var usedConstraint = placementMetadata.UsedReversedSourceEdge
                                ? template.ConstraintReference.ReverseEdgeDirection()
                                : template.ConstraintReference;
                            // The hole placement follows the emitted transform, so any translation
                            // snap applied during finalization also moves the holes.
                            holePlacement = BuildCornerHolePlacement(
                                template,
                                usedConstraint,
                                transformToEmit,
                                cornerHoleSpec,
                                foldInnerFaceIndex,
                                cornerInstanceFaceToEmit,
                                fitDistanceTol,
                                diagnosticTag);
                        }

                        // Deferred candidates are not counted, not added to instances and do not
                        // approve their highlight yet; all three happen only if they survive
                        // severity filtering.
                        if (deferUprightFallback)
                        {
                            placementMetadata.Status = shortEdgeUprightFallback
                                ? "UPRIGHT_FALLBACK_SHORT_EDGE"
                                : "UPRIGHT_FALLBACK_MULTI_FOLD";
                            deferredUprightCornerCandidates.Add(
                                new DeferredUprightCornerCandidate(transformToEmit, placementMetadata, holePlacement));
                            WriteCornerFitDiagnostic(string.Format(
                                CultureInfo.InvariantCulture,
                                "[CornerFitDeferred] source={0} sourceId={1} {2} deferred: upright-only failure strategy={3} dotZ={4:F6} foldSegments={5}.",
                                string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                                sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D"),
                                diagnosticTag,
                                shortEdgeUprightFallback ? "SHORT_EDGE" : "MULTI_FOLD",
                                placementMetadata.UprightDot,
                                foldSegments.Count));
                        }
                        else
                        {
                            if (usedFallbackConstraint)
                                fallbackPassCount++;
                            else
                                strictPassCount++;

                            // Only committed placements approve their fold highlight; faces with
                            // no committed corner end on the rejected highlight layer.
                            segmentFoldHighlightKeys.TryGetValue(i, out var approvedFoldKey);
                            if (!string.IsNullOrWhiteSpace(approvedFoldKey))
                                approvedFoldHighlightKeys.Add(approvedFoldKey);

                            WriteCornerFitDiagnostic(string.Format(
                                CultureInfo.InvariantCulture,
                                "[CornerFitEmit] source={0} sourceId={1} {2} fallback={3} translationSnap={4} validation={5} overlap={6} orientation={7} upright={8} inward={9} status={10}",
                                string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                                sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D"),
                                diagnosticTag,
                                usedFallbackConstraint ? "YES" : "NO",
                                recoveredByTranslationSnap ? "YES" : "NO",
                                placementMetadata.ValidationPass ? "PASS" : "FAIL",
                                placementMetadata.OverlapPass ? "PASS" : "FAIL",
                                placementMetadata.OrientationPass ? "PASS" : "FAIL",
                                placementMetadata.UprightPass ? "PASS" : "FAIL",
                                placementMetadata.InwardPass ? "PASS" : "FAIL",
                                placementMetadata.Status));
                            // The corner instance is added even when its hole placement is missing
                            // or invalid; only valid holes are later cut into the workpiece.
                            if (holePlacement != null && holePlacement.IsValid)
                                workpieceHolePlacements.Add(holePlacement);
                            instances.AddInstance(template, transformToEmit, tolerance, placementMetadata, holePlacement);
                            committedCornerCount++;
                        }
                    }
                    else
                    {
                        if (legacyUprightFallbackCandidate)
                        {
                            if (!shortEdgeUprightFallbackCandidate)
                            {
                                // A severe upright failure marks its segment, and every deferred
                                // candidate from that segment is discarded after the loop.
                                severeUprightFailureSegments.Add(i);
                                WriteCornerFitDiagnostic(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "[CornerFitFallback] source={0} sourceId={1} {2} rejected: severe upright-only failure dotZ={3:F6}.",
                                    string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                                    sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D"),
                                    diagnosticTag,
                                    placementMetadata.UprightDot));
                            }
                            else
                            {
                                WriteCornerFitDiagnostic(string.Format(
                                    CultureInfo.InvariantCulture,
                                    "[CornerFitFallback] source={0} sourceId={1} {2} not deferred: mild upright-only failure requires short-edge (<= {3:F4}) or multi-fold source, edgeLength={4:F4}, foldSegments={5}.",
                                    string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                                    sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D"),
                                    diagnosticTag,
                                    uprightFallbackMaxEdgeLength,
                                    activeFoldConstraint.EdgeLength,
                                    foldSegments.Count));
                            }
                        }

                        // Debug curves are kept only for stations that were not placed or
                        // deferred, so failed fits can be inspected.
                        if (debugCurves != null && debugCurves.Count > 0)
                            instances.AddDebugCurves(debugCurves);
                    }
                }
            }

            // Filtering waits until all segments are done, because a severe failure at a later
            // station can block candidates deferred earlier on the same segment.
            if (deferredUprightCornerCandidates.Count > 0)
            {
                var compatibleDeferredCandidates = deferredUprightCornerCandidates
                    .Where(emit.IsOutsideSevereUprightFailure)
                    .ToList();
                var discardedDeferredCandidatesBySeverity = deferredUprightCornerCandidates
                    .Where(emit.IsInSevereUprightFailure)
                    .ToList();
                if (discardedDeferredCandidatesBySeverity.Count > 0)
                {
                    // Segment indices of discarded candidates are deduplicated and sorted for the
                    // log, skipping any candidate without metadata.
                    var blockedSegments = discardedDeferredCandidatesBySeverity
                        .Select(candidate => candidate.Metadata?.SegmentIndex ?? -1)
                        .Where(index => index >= 0)
                        .Distinct()
                        .OrderBy(index => index)
                        .ToArray();
                    WriteCornerFitDiagnostic(string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFitFallback] source={0} sourceId={1} discarded {2} upright-only deferred candidate(s) because the same segment also contains severe upright-only failures. blockedSegments={3}",
                        string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                        sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D"),
                        discardedDeferredCandidatesBySeverity.Count,
                        blockedSegments.Length > 0 ? string.Join(",", blockedSegments.Select(index => index.ToString(CultureInfo.InvariantCulture))) : "<none>"));
                }

                if (compatibleDeferredCandidates.Count > 0)
                {
                    // The label records whether these deferred corners stand alone or sit
                    // alongside corners already committed in the loop.
                    emit.CommitDeferredUprightCandidates(
                        compatibleDeferredCandidates,
                        committedCornerCount == 0 ? "NO_STRICT_PASS" : "STRICT_AND_DEFERRED_COMPATIBLE");
                }
                else
                {
                    WriteCornerFitDiagnostic(string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFitFallback] source={0} sourceId={1} no compatible upright-only deferred candidate remains after severe segment filtering.",
                        string.IsNullOrWhiteSpace(sourceName) ? "<unnamed>" : sourceName,
                        sourceId == Guid.Empty ? "<empty>" : sourceId.ToString("D")));
                }
            }

            foreach (var pair in foldInnerFaceHighlightByKey)
            {
                var foldHighlight = pair.Value;
                if (foldHighlight == null || !foldHighlight.IsValid)
                    continue;

                // Faces approved by a committed corner go to the highlight layer and the rest to
                // the rejected layer, so both kinds stay visible.
                var highlightLayer = approvedFoldHighlightKeys.Contains(pair.Key)
                    ? FoldInnerFaceHighlightLayer
                    : FoldInnerFaceRejectedHighlightLayer;
                foldHighlight.SetUserString(LayerUserKey, highlightLayer);
                ApplyGeneratedCornerHighlightMetadata(
                    foldHighlight,
                    sourceId,
                    sourceName,
                    "fold-inner-face");
                instances.HighlightBreps.Add(foldHighlight);
            }

            WriteCornerFitDiagnostic(string.Format(
                CultureInfo.InvariantCulture,
                "[CornerFitStats] strict-pass={0} strict-reject-overlap={1} fallback-pass={2}",
                strictPassCount,
                strictRejectOverlapCount,
                fallbackPassCount));
            if (!instances.HasAny)
            {
                WriteCornerFitDiagnostic("[CornerFitStats] no corner instances produced for source.");
            }

            if (workpieceHolePlacements.Count > 0)
            {
                // Holes are cut into the workpiece only for a solid brep; for an open one the
                // instances keep their holes but the workpiece brep is left unset.
                if (brep.IsSolid)
                {
                    instances.WorkpieceBrep = ApplyHolePlacementsToWorkpieceBrep(
                        brep,
                        workpieceHolePlacements,
                        fitDistanceTol);
                }
                else
                {
                    WriteCornerFitDiagnostic("[CornerFitWorkpiece] skipped rebuilding display brep for non-solid workpiece.");
                }
            }

            // A source that yields nothing returns null rather than an empty result.
            return instances.HasAny ? instances : null;
        }

        /// <summary>
        /// Reads the start offset for red segments (layout_start1), for the others (layout_start2)
        /// and the station interval (layout_start3). Any missing, unparsable or non-positive value
        /// keeps its default, and true means at least one key was accepted.
        /// </summary>
        private static bool TryGetLayoutDistances(
            ObjectAttributes sourceAttributes,
            out double start1,
            out double start2,
            out double interval)
        {
            start1 = DefaultLayoutStart1;
            start2 = DefaultLayoutStart2;
            interval = DefaultLayoutInterval;

            if (sourceAttributes == null)
                return false;

            var foundAny = false;
            if (TryParseDouble(sourceAttributes.GetUserString("layout_start1"), out var parsedStart1) &&
                parsedStart1 > RhinoMath.ZeroTolerance)
            {
                start1 = parsedStart1;
                foundAny = true;
            }

            if (TryParseDouble(sourceAttributes.GetUserString("layout_start2"), out var parsedStart2) &&
                parsedStart2 > RhinoMath.ZeroTolerance)
            {
                start2 = parsedStart2;
                foundAny = true;
            }

            if (TryParseDouble(sourceAttributes.GetUserString("layout_start3"), out var parsedInterval) &&
                parsedInterval > RhinoMath.ZeroTolerance)
            {
                interval = parsedInterval;
                foundAny = true;
            }

            return foundAny;
        }

        /// <summary>
        /// Builds a hole specification only when count, diameter and edge distance are all valid;
        /// spacing is required only for more than one hole. Any gap leaves the spec disabled and
        /// returns false.
        /// </summary>
        private static bool TryGetCornerHoleSpec(ObjectAttributes sourceAttributes, out CornerHoleSpec spec)
        {
            spec = CornerHoleSpec.Disabled;
            if (sourceAttributes == null)
                return false;

            if (!TryParsePositiveInt(sourceAttributes.GetUserString(CornerHoleCountUserKey), out var count) ||
                count <= 0)
            {
                return false;
            }

            // Diameter must be positive, while an edge distance of zero is allowed.
            if (!TryParseDouble(sourceAttributes.GetUserString(CornerHoleDiameterUserKey), out var diameter) ||
                diameter <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            if (!TryParseDouble(sourceAttributes.GetUserString(CornerHoleEdgeDistanceUserKey), out var edgeDistance) ||
                edgeDistance < 0.0)
            {
                return false;
            }

            // A single hole needs no spacing and keeps zero; two or more need a positive spacing
            // or the whole spec is rejected.
            var spacing = 0.0;
            if (count > 1 &&
                (!TryParseDouble(sourceAttributes.GetUserString(CornerHoleSpacingUserKey), out spacing) ||
                 spacing <= RhinoMath.ZeroTolerance))
            {
                return false;
            }

            spec = new CornerHoleSpec(count, spacing, diameter, edgeDistance);
            return spec.IsEnabled;
        }

        /// <summary>
        /// Accepts a positive integer written as an integer or as a number within DistanceTolerance
        /// of one. "3.0" gives 3, while "2.5" rounds to 2 and fails because the 0.5 difference is
        /// too large.
        /// </summary>
        private static bool TryParsePositiveInt(string raw, out int value)
        {
            value = 0;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            var text = raw.Trim();
            // An integer text that parses to zero or a negative number returns false here without
            // trying the floating-point path.
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                return value > 0;

            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue))
            {
                var rounded = (int)Math.Round(doubleValue);
                if (rounded > 0 && Math.Abs(doubleValue - rounded) <= DistanceTolerance)
                {
                    value = rounded;
                    return true;
                }
            }

            // Reached for text that parses as neither number, or as a non-integral or non-positive
            // value, so the result is reset to zero.
            value = 0;
            return false;
        }
    }
}
