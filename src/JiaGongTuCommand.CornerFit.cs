/*
 * Fits a corner template onto a fold face and checks the placement. TrySolveCornerRigidTransform
 * builds a rigid plane-to-plane transform from a source face/edge reference onto a target
 * reference. It scores that transform with EvaluateCornerFitConstraints plus inward, orientation
 * and upright checks, and retries once with the source edge reversed.
 * IsCornerInnerFaceInsideFoldFace and TrySnapCornerTransformToFoldFace take a transform that has
 * already been solved and test or translate it against the target BrepFace. Sample points for
 * these come from TryCollectTransformedCornerInnerFaceSamplePoints. These methods share the static
 * template state s_cornerTemplate, s_cornerInnerFacePoint and s_cornerInnerFaceNormal, with their
 * s_cornerHas… flags. They report through WriteCornerFitDiagnostic, and failed solves produce
 * tagged debug line curves.
 */
using System.Globalization;
using Rhino;
using Rhino.Display;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;

namespace ModelingCommands;

public sealed partial class JiaGongTuCommand : ExpiringCommandBase
{
    /// <summary>
    /// Returns true only when face, edge and normal validation, the inward check, the orientation
    /// check and the upright check all pass. On a false return from a later stage, result still
    /// holds the best transform found, and placementMetadata and debugCurves hold that attempt's
    /// numbers and visuals. Early failures leave result as identity.
    /// </summary>
    private static bool TrySolveCornerRigidTransform(
        FaceEdgeConstraintRef sourceReference,
        FaceEdgeConstraintRef targetReference,
        Vector3d targetInwardDirection,
        Point3d targetContactPoint,
        double distanceTolerance,
        double angleToleranceRad,
        string diagnosticTag,
        out Transform result,
        out CornerFitValidation validation,
        out CornerPlacementMetadata placementMetadata,
        out List<Curve> debugCurves)
    {
        // Every out parameter gets a defined value first, so each early return leaves the caller
        // identity, an invalid validation and an empty curve list.
        result = Transform.Identity;
        validation = CornerFitValidation.Invalid;
        placementMetadata = new CornerPlacementMetadata
        {
            DiagnosticTag = diagnosticTag,
        };
        debugCurves = [];
        if (!sourceReference.IsValid)
        {
            WriteCornerFitDiagnostic($"[CornerFit] {diagnosticTag} failed: invalid source CornerInnerFace + ContactEdge reference.");
            return false;
        }
        if (!targetReference.IsValid)
        {
            WriteCornerFitDiagnostic($"[CornerFit] {diagnosticTag} failed: invalid target FoldInnerFace + ContactEdge reference.");
            return false;
        }

        // The target plane is anchored on the contact point projected onto the target edge. When
        // TryProjectPointToConstraintEdge fails, the target edge midpoint is used instead.
        Point3d targetProjectedContact;
        if (!TryProjectPointToConstraintEdge(targetReference, targetContactPoint, out targetProjectedContact))
        {
            targetProjectedContact = targetReference.EdgeMidPoint;
        }

        // hasTargetInward ends up false for an invalid or zero-length direction, because Unitize
        // returns false on a zero vector. In that case the inward flip and the inward dot are
        // skipped.
        Vector3d targetInward = targetInwardDirection;
        bool hasTargetInward = targetInward.IsValid;
        if (hasTargetInward)
        {
            hasTargetInward = targetInward.Unitize();
        }

        if (!TryBuildConstraintPlane(
                targetProjectedContact,
                targetReference.EdgeDirection,
                targetReference.FaceNormal,
                out var targetPlane))
        {
            WriteCornerFitDiagnostic($"[CornerFit] {diagnosticTag} failed: cannot build target constraint plane.");
            return false;
        }

        // Example: angleToleranceRad = 0.001 is raised to 0.2° ≈ 0.00349 rad. Its sine, about
        // 0.00349, then competes with DistanceTolerance as the dot threshold. The threshold is
        // small, so the orientation check only asks each mapped axis to lie on the same side as
        // its target axis, not to be closely aligned.
        var effectiveAngleTolerance = Math.Max(angleToleranceRad, RhinoMath.ToRadians(0.2));
        var orientationDotTolerance = Math.Max(DistanceTolerance, Math.Sin(effectiveAngleTolerance));

        // Builds a right-handed source frame with X along the edge and Z as the face normal made
        // orthogonal to X. Y = Z×X, which equals the inward vector normal×X. It then maps that
        // frame onto targetPlane and measures the result. It returns false only when the frame is
        // degenerate, and returns true even when checks fail, leaving the pass flags to tell.
        bool TryEvaluateWithReference(
            FaceEdgeConstraintRef referenceCandidate,
            out Transform transformCandidate,
            out CornerFitValidation validationCandidate,
            out Plane sourcePlaneCandidate,
            out double inwardDotCandidate,
            out bool inwardPassCandidate,
            out double orientationDotMinCandidate,
            out bool orientationPassCandidate,
            out string orientationAxesCandidate,
            out double uprightDotCandidate,
            out bool uprightPassCandidate)
        {
            transformCandidate = Transform.Identity;
            validationCandidate = CornerFitValidation.Invalid;
            sourcePlaneCandidate = Plane.WorldXY;
            inwardDotCandidate = double.NaN;
            inwardPassCandidate = false;
            orientationDotMinCandidate = double.NaN;
            orientationPassCandidate = false;
            orientationAxesCandidate = "N/A";
            uprightDotCandidate = double.NaN;
            uprightPassCandidate = false;

            // A zero or invalid edge direction cannot define the X axis, so this reference is
            // rejected.
            Vector3d sourceX = referenceCandidate.EdgeDirection;
            if (!sourceX.IsValid || !sourceX.Unitize())
            {
                return false;
            }

            // Enforce physical inward orientation: source inward must align with target inward.
            Vector3d sourceInward = Vector3d.CrossProduct(referenceCandidate.FaceNormal, sourceX);
            // The inward vector is normal×edge. It is zero when the normal is parallel to the
            // edge, and then no frame can be built.
            if (!sourceInward.IsValid || !sourceInward.Unitize())
            {
                return false;
            }
            // Negating X and inward together leaves the normal alone, so the frame stays
            // right-handed. Y = Z×(−X) flips with them and still equals the inward vector.
            if (hasTargetInward && Vector3d.Multiply(sourceInward, targetInward) < 0.0)
            {
                sourceX = -sourceX;
                sourceInward = -sourceInward;
            }

            // Removing the X component makes Z exactly perpendicular to X even when the stored
            // normal is slightly tilted. Example: normal (0, 0.1, 1) with X = (0, 1, 0), once
            // unitized and stripped of its X part, gives Z = (0, 0, 1).
            Vector3d sourceZ = referenceCandidate.FaceNormal;
            if (sourceZ.IsValid && sourceZ.Unitize())
            {
                sourceZ = sourceZ - sourceX * Vector3d.Multiply(sourceZ, sourceX);
            }
            else
            {
                // Uses the raw normal when it cannot be unitized. If it is still degenerate after
                // projection, the Unitize check below rejects it.
                sourceZ = referenceCandidate.FaceNormal - sourceX * Vector3d.Multiply(referenceCandidate.FaceNormal, sourceX);
            }
            if (!sourceZ.IsValid || !sourceZ.Unitize())
            {
                return false;
            }
            var sourceY = Vector3d.CrossProduct(sourceZ, sourceX);
            if (!sourceY.IsValid || !sourceY.Unitize())
            {
                return false;
            }
            // The origin is the source edge midpoint, so PlaneToPlane carries that midpoint onto
            // the target plane origin and each source axis onto the matching target axis.
            sourcePlaneCandidate = new Plane(referenceCandidate.EdgeMidPoint, sourceX, sourceY);
            if (!sourcePlaneCandidate.IsValid)
            {
                return false;
            }

            var sourceToTarget = Transform.PlaneToPlane(sourcePlaneCandidate, targetPlane);
            transformCandidate = sourceToTarget;

            // The inward dot is left as NaN when the mapped inward vector degenerates. A value ≥ 0
            // means the mapped inward side faces the same way as targetInward.
            if (hasTargetInward)
            {
                var transformedSourceInward = sourceInward;
                transformedSourceInward.Transform(sourceToTarget);
                if (transformedSourceInward.IsValid && transformedSourceInward.Unitize())
                {
                    inwardDotCandidate = Vector3d.Multiply(transformedSourceInward, targetInward);
                    inwardPassCandidate = inwardDotCandidate >= 0.0;
                }
            }

            // Axes and targets are unitized before taking dots, so each dot is the cosine of the
            // angle between a mapped source axis and its target axis. The min over x, y and z is
            // kept for the metadata.
            var transformedAxes = new[] { sourceX, sourceY, sourceZ };
            transformedAxes[0].Transform(sourceToTarget);
            transformedAxes[1].Transform(sourceToTarget);
            transformedAxes[2].Transform(sourceToTarget);
            transformedAxes[0].Unitize();
            transformedAxes[1].Unitize();
            transformedAxes[2].Unitize();
            var targetAxes = new[] { targetPlane.XAxis, targetPlane.YAxis, targetPlane.ZAxis };
            targetAxes[0].Unitize();
            targetAxes[1].Unitize();
            targetAxes[2].Unitize();
            var xDot = Vector3d.Multiply(transformedAxes[0], targetAxes[0]);
            var yDot = Vector3d.Multiply(transformedAxes[1], targetAxes[1]);
            var zDot = Vector3d.Multiply(transformedAxes[2], targetAxes[2]);
            orientationDotMinCandidate = Math.Min(xDot, Math.Min(yDot, zDot));
            orientationAxesCandidate =
                $"x={xDot.ToString("F6", CultureInfo.InvariantCulture)},y={yDot.ToString("F6", CultureInfo.InvariantCulture)},z={zDot.ToString("F6", CultureInfo.InvariantCulture)},min={orientationDotMinCandidate.ToString("F6", CultureInfo.InvariantCulture)}";
            // All three axis cosines must reach orientationDotTolerance. One axis pointing the
            // wrong way fails the check.
            orientationPassCandidate = xDot >= orientationDotTolerance && yDot >= orientationDotTolerance && zDot >= orientationDotTolerance;

            // The upright test uses the transformed edge endpoints rather than EdgeDirection. It
            // requires the real edge vector to rise along the target plane's Z axis by at least
            // DistanceTolerance. Any degenerate vector leaves uprightDot as NaN and the check
            // failing.
            var transformedSourceEdgeStart = referenceCandidate.EdgeStart;
            transformedSourceEdgeStart.Transform(sourceToTarget);
            var transformedSourceEdgeEnd = referenceCandidate.EdgeEnd;
            transformedSourceEdgeEnd.Transform(sourceToTarget);
            var sourceEdgeTransformed = transformedSourceEdgeEnd - transformedSourceEdgeStart;
            if (sourceEdgeTransformed.IsValid && sourceEdgeTransformed.Unitize())
            {
                var targetZAxis = targetPlane.ZAxis;
                if (targetZAxis.IsValid && targetZAxis.Unitize())
                {
                    var uprightDot = Vector3d.Multiply(sourceEdgeTransformed, targetZAxis);
                    uprightDotCandidate = uprightDot;
                    uprightPassCandidate =
                        double.IsFinite(uprightDot) &&
                        uprightDot >= DistanceTolerance;
                }
            }

            // Face, edge and normal errors come from comparing the mapped reference with
            // targetReference under the caller's tolerances.
            validationCandidate = EvaluateCornerFitConstraints(
                transformCandidate,
                referenceCandidate,
                targetReference,
                distanceTolerance,
                angleToleranceRad);
            return true;
        }

        // If even the frame cannot be built for the given edge direction, the reversed edge is not
        // tried.
        FaceEdgeConstraintRef primaryReference = sourceReference;
        if (!TryEvaluateWithReference(
                primaryReference,
                out result,
                out validation,
                out var sourcePlane,
                out var inwardDot,
                out var inwardPass,
                out var orientationDotMin,
                out var orientationPass,
                out var orientationAxes,
                out var uprightDot,
                out var uprightPass))
        {
            WriteCornerFitDiagnostic($"[CornerFit] {diagnosticTag} failed: cannot build source constraint plane or rigid transform.");
            return false;
        }

        // Any failed check triggers one evaluation with the source edge direction reversed. The
        // reversed result is adopted only by the rule below.
        var usedReversedSourceEdge = false;
        var needsReversedRetry =
            !inwardPass ||
            !validation.IsPass ||
            !orientationPass ||
            !uprightPass;
        if (needsReversedRetry)
        {
            var reversedReference = sourceReference.ReverseEdgeDirection();
            if (TryEvaluateWithReference(
                    reversedReference,
                    out var reversedTransform,
                    out var reversedValidation,
                    out var reversedPlane,
                    out var reversedInwardDot,
                    out var reversedInwardPass,
                    out var reversedOrientationDotMin,
                    out var reversedOrientationPass,
                    out var reversedOrientationAxes,
                    out var reversedUprightDot,
                    out var reversedUprightPass))
            {
                // The reversed result replaces the current one only when it passes every check and
                // the current one does not. It also replaces it when the current one passes but
                // the reversed uprightDot is higher by more than DistanceTolerance. Example:
                // current 0.30 and reversed 0.80 with a tolerance of 0.001 switches to the
                // reversed edge.
                var currentPass = validation.IsPass && inwardPass && orientationPass && uprightPass;
                var reversedPass = reversedValidation.IsPass && reversedInwardPass && reversedOrientationPass && reversedUprightPass;
                var reversedBetter =
                    reversedPass &&
                    (
                        !uprightPass
                        || reversedUprightDot > uprightDot + DistanceTolerance
                    );
                if (reversedBetter || (!currentPass && reversedPass))
                {
                    // The parameter itself is reassigned so that the diagnostics, metadata and
                    // debug curves below describe the reversed reference actually used.
                    sourceReference = reversedReference;
                    result = reversedTransform;
                    validation = reversedValidation;
                    sourcePlane = reversedPlane;
                    inwardDot = reversedInwardDot;
                    inwardPass = reversedInwardPass;
                    orientationDotMin = reversedOrientationDotMin;
                    orientationPass = reversedOrientationPass;
                    orientationAxes = reversedOrientationAxes;
                    uprightDot = reversedUprightDot;
                    uprightPass = reversedUprightPass;
                    usedReversedSourceEdge = true;
                    WriteCornerFitDiagnostic($"[CornerFit] {diagnosticTag} info: switched to reversed source edge direction.");
                }
            }
        }

        // Invariant culture keeps the decimal separator fixed, so the log lines parse the same way
        // on every locale.
        WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
            $"[CornerFitOrientation] {diagnosticTag} axes={orientationAxes} tol={orientationDotTolerance:F6} pass={(orientationPass ? "PASS" : "FAIL")}"));
        WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
            $"[CornerFitUpright] {diagnosticTag} dotZ={(double.IsNaN(uprightDot) ? "N/A" : uprightDot.ToString("F6", CultureInfo.InvariantCulture))} pass={(uprightPass ? "PASS" : "FAIL")}"));
        WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
            $"[CornerFitRef] {diagnosticTag} source brep={sourceReference.BrepIndex} face={sourceReference.FaceIndex} edge={sourceReference.EdgeIndex} len={sourceReference.EdgeLength:F4} dir=({sourceReference.EdgeDirection.X:F4},{sourceReference.EdgeDirection.Y:F4},{sourceReference.EdgeDirection.Z:F4}) target brep={targetReference.BrepIndex} face={targetReference.FaceIndex} edge={targetReference.EdgeIndex} len={targetReference.EdgeLength:F4} dir=({targetReference.EdgeDirection.X:F4},{targetReference.EdgeDirection.Y:F4},{targetReference.EdgeDirection.Z:F4}) inwardDot={(hasTargetInward ? inwardDot.ToString("F6", CultureInfo.InvariantCulture) : "N/A")}"));
        // statusText combines the same four checks as the return value, so "OK" in the log and
        // metadata always matches a true return.
        var statusText = (validation.IsPass && inwardPass && orientationPass && uprightPass) ? "OK" : "FAIL";
        WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
            $"[CornerFitFinal] {diagnosticTag} faceErr={validation.FaceError:F4} edgeErr={validation.EdgeError:F4} normalDot={validation.NormalDot:F6} inwardDot={(hasTargetInward ? inwardDot.ToString("F6", CultureInfo.InvariantCulture) : "N/A")} faceCheck={(validation.FacePass ? "PASS" : "FAIL")} edgeCheck={(validation.EdgePass ? "PASS" : "FAIL")} normalCheck={(validation.NormalPass ? "PASS" : "FAIL")} inwardCheck={(inwardPass ? "PASS" : "FAIL")} orientationCheck={(orientationPass ? "PASS" : "FAIL")} uprightCheck={(uprightPass ? "PASS" : "FAIL")} status={statusText}"));
        placementMetadata.UsedReversedSourceEdge = usedReversedSourceEdge;
        placementMetadata.InwardDot = inwardDot;
        placementMetadata.InwardPass = inwardPass;
        placementMetadata.OrientationAxes = orientationAxes;
        // TryEvaluateOrientation recomputes the per-axis dots from the final transform for the
        // metadata. When it fails, the metadata falls back to the flag from the evaluation. The
        // return value always uses the evaluation's orientationPass, not orientationPassByAxes.
        var orientationContext = new TargetConstraintContext { targetPlane = targetPlane, orientationDotTolerance = orientationDotTolerance };
        if (TryEvaluateOrientation(
                result,
                out var xDot,
                out var yDot,
                out var zDot,
                out var orientationPassByAxes,
                ref orientationContext))
        {
            placementMetadata.XDot = xDot;
            placementMetadata.YDot = yDot;
            placementMetadata.ZDot = zDot;
            placementMetadata.OrientationPass = orientationPassByAxes;
        }
        else
        {
            placementMetadata.OrientationPass = orientationPass;
        }
        placementMetadata.UprightDot = uprightDot;
        placementMetadata.UprightPass = uprightPass;
        placementMetadata.FaceError = validation.FaceError;
        placementMetadata.EdgeError = validation.EdgeError;
        placementMetadata.NormalDot = validation.NormalDot;
        placementMetadata.ValidationPass = validation.IsPass;
        placementMetadata.Status = statusText;

        // Debug curves are built only for a failed fit, so a successful solve returns an empty
        // list.
        if (!validation.IsPass || !inwardPass || !orientationPass || !uprightPass)
        {
            debugCurves = BuildCornerFitDebugCurves(
                result,
                sourceReference,
                targetReference,
                sourcePlane,
                targetPlane,
                distanceTolerance);
        }

        return validation.IsPass && inwardPass && orientationPass && uprightPass;
    }

    /// <summary>
    /// Decides whether the transformed corner inner face sits on or above the target fold face.
    /// When sample points can be collected, every sample must pass. The anchor checks run
    /// afterwards, and when s_cornerInnerFacePoint is available its result decides. If the inward
    /// vector before or after transforming is degenerate, the method returns true once the samples
    /// have passed.
    /// </summary>
    private static bool IsCornerInnerFaceInsideFoldFace(
        Transform cornerTransform,
        FaceEdgeConstraintRef sourceReference,
        BrepFace targetFoldFace,
        Vector3d targetInwardDirection,
        double distanceTolerance,
        string diagnosticTag)
    {
        if (!cornerTransform.IsValid || !sourceReference.IsValid || targetFoldFace is null)
        {
            return false;
        }

        // Example: tolerance 0.01 gives max(0.04, 0.2) = 0.2. Tolerance 0.1 gives 0.4.
        var surfaceDistanceTol = Math.Max(distanceTolerance * 4.0, 0.2);

        // A probe fails only when its closest point lies in the trimmed-away exterior, or when it
        // is below the surface by more than distanceTolerance and also farther than
        // surfaceDistanceTol. A failed closest-point search counts as inside. A non-empty
        // probeName turns on logging.
        bool IsInsideTargetFace(Point3d probePoint, string probeName)
        {
            if (!targetFoldFace.ClosestPoint(probePoint, out var u, out var v))
            {
                if (!string.IsNullOrWhiteSpace(probeName))
                {
                    // This only feeds the log line: the probe's offset along the normal at surface
                    // parameters (0.5, 0.5).
                    var fromFaceCenter = probePoint - targetFoldFace.PointAt(0.5, 0.5);
                    var fallbackPlaneOffset = Vector3d.Multiply(fromFaceCenter, targetFoldFace.NormalAt(0.5, 0.5));
                    WriteCornerFitDiagnostic(
                        $"[CornerFitInside] {probeName} probe PASS closest(fallback) plane={fallbackPlaneOffset:F4}");
                }
                return true;
            }

            // Points that project into a trimmed-away region are rejected whatever their distance.
            if (targetFoldFace.IsPointOnFace(u, v) == PointFaceRelation.Exterior)
            {
                return false;
            }

            var surfacePoint = targetFoldFace.PointAt(u, v);
            var distance = surfacePoint.DistanceTo(probePoint);
            var direction = probePoint - surfacePoint;
            var planeOffset = Vector3d.Multiply(direction, targetFoldFace.NormalAt(u, v));
            // planeOffset is the signed offset along the surface normal at the closest point.
            // Example: a probe 5 units above an interior point gives planeOffset = 5 and passes on
            // the plane test although it is far from the surface. A probe 1 unit below it fails
            // both tests when the distance tolerance is 0.2.
            var insideByPlane = planeOffset >= -distanceTolerance;
            var insideByDist = distance <= surfaceDistanceTol;
            if (!string.IsNullOrWhiteSpace(probeName))
            {
                WriteCornerFitDiagnostic(
                    $"[CornerFitInside] {probeName} probe {((insideByPlane || insideByDist) ? "PASS" : "FAIL")} dist={distance:F4} plane={planeOffset:F4} dU={(u - 0.5):F4} dV={(v - 0.5):F4}");
            }
            return insideByPlane || insideByDist;
        }

        // When the transformed inner face cannot be rebuilt, this block is skipped and only the
        // anchor checks below decide.
        if (TryCollectTransformedCornerInnerFaceSamplePoints(
                cornerTransform,
                sourceReference,
                distanceTolerance,
                out var faceSamplePoints))
        {
            var worstFaceDistance = 0.0;
            for (var sampleIndex = 0; sampleIndex < faceSamplePoints.Count; sampleIndex++)
            {
                var samplePoint = faceSamplePoints[sampleIndex];
                // The first failing sample rejects the whole placement. Its distance to the face
                // is recomputed here just for the log, and is NaN when the closest point cannot be
                // found.
                if (!IsInsideTargetFace(samplePoint, $"face-sample[{sampleIndex}]"))
                {
                    var outcomeDistance = targetFoldFace.ClosestPoint(samplePoint, out var u, out var v)
                        ? targetFoldFace.PointAt(u, v).DistanceTo(samplePoint)
                        : double.NaN;
                    WriteCornerFitDiagnostic(
                        $"[CornerFitOverlap] {diagnosticTag} face-sample[{sampleIndex}] outside fold-face interior/near-surface (dist={outcomeDistance:F4}).");
                    return false;
                }

                // The worst distance is tracked only for the summary log line and does not affect
                // the result.
                if (targetFoldFace.ClosestPoint(samplePoint, out var su, out var sv))
                {
                    var d = targetFoldFace.PointAt(su, sv).DistanceTo(samplePoint);
                    if (d > worstFaceDistance)
                    {
                        worstFaceDistance = d;
                    }
                }
            }
            WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
                $"[CornerFitOverlap] {diagnosticTag} full-face sample pass count={faceSamplePoints.Count} maxDist={worstFaceDistance:F4}"));
        }

        // The inward vector is normal×edge in source space, carried through the transform and
        // flipped to agree with targetInward when that can be unitized.
        var sourceInward = Vector3d.CrossProduct(sourceReference.FaceNormal, sourceReference.EdgeDirection);
        if (!sourceInward.Unitize())
        {
            return true;
        }
        sourceInward.Transform(cornerTransform);
        if (!sourceInward.Unitize())
        {
            return true;
        }

        var inward = targetInwardDirection;
        if (inward.Unitize() && Vector3d.Multiply(sourceInward, inward) < 0.0)
        {
            sourceInward = -sourceInward;
        }

        var sourceEdgeDir = sourceReference.EdgeDirection;
        sourceEdgeDir.Transform(cornerTransform);
        if (!sourceEdgeDir.Unitize())
        {
            sourceEdgeDir = Vector3d.CrossProduct(sourceInward, targetFoldFace.NormalAt(0.5, 0.5));
        }
        if (!sourceEdgeDir.Unitize())
        {
            sourceEdgeDir = Vector3d.XAxis;
        }

        // The anchor is the reference FacePoint carried into place by the transform.
        var probeDist = Math.Max(distanceTolerance * 4.0, 1.0);
        var sourceFacePoint = sourceReference.FacePoint;
        sourceFacePoint.Transform(cornerTransform);

        var endpointInsidePass = IsInsideTargetFace(sourceFacePoint, "constraint-anchor");
        // When a tagged inner face point exists it overrides the constraint anchor. A tagged point
        // outside rejects the placement, and a tagged point inside accepts it even if the
        // constraint anchor failed.
        if (s_cornerHasInnerFacePoint && s_cornerInnerFacePoint.IsValid)
        {
            var taggedFacePoint = s_cornerInnerFacePoint;
            taggedFacePoint.Transform(cornerTransform);
            var taggedInsidePass = IsInsideTargetFace(taggedFacePoint, "tagged-anchor");
            if (!taggedInsidePass)
            {
                return false;
            }

            if (!endpointInsidePass)
            {
                WriteCornerFitDiagnostic(
                    $"[CornerFitOverlap] {diagnosticTag} info: accepted by tagged-anchor while constraint-anchor deviates; using tagged CornerInnerFace as authoritative.");
            }
            return true;
        }

        return endpointInsidePass;
    }

    /// <summary>
    /// Rebuilds the referenced corner inner face in its transformed position from the template
    /// breps and samples it. The samples are every valid vertex, every edge's midpoint by arc
    /// length, and the first face's centroid. Example: a plain four-sided face yields 4 + 4 + 1 = 9
    /// points. Returns false when no face can be rebuilt or no point is collected.
    /// </summary>
    private static bool TryCollectTransformedCornerInnerFaceSamplePoints(
        Transform cornerTransform,
        FaceEdgeConstraintRef sourceReference,
        double tolerance,
        out List<Point3d> samplePoints)
    {
        samplePoints = [];
        if (!cornerTransform.IsValid || !sourceReference.IsValid)
        {
            return false;
        }

        // No template means there is nothing to rebuild the inner face from.
        if (s_cornerTemplate is null || !s_cornerTemplate.HasAny || s_cornerTemplate.Breps.Count == 0)
        {
            return false;
        }

        Brep? cornerFaceHighlight = null;
        var templateIndex = -1;
        var breps = s_cornerTemplate.Breps;

        // BrepIndex is read as a list index when it is in range. Otherwise it is compared against
        // each template brep's GetHashCode. Example: with 3 breps, BrepIndex 2 picks the third
        // brep directly, while a value such as 9000 is searched for among the hash codes.
        if (sourceReference.BrepIndex >= 0)
        {
            if (sourceReference.BrepIndex < breps.Count)
            {
                templateIndex = sourceReference.BrepIndex;
            }
            else
            {
                for (var i = 0; i < breps.Count; i++)
                {
                    var brep = breps[i];
                    if (brep is not null && brep.IsValid && brep.GetHashCode() == sourceReference.BrepIndex)
                    {
                        templateIndex = i;
                        break;
                    }
                }
            }
        }

        if (templateIndex >= 0 && templateIndex < breps.Count)
        {
            var source = breps[templateIndex];
            if (source is not null && source.IsValid &&
                sourceReference.FaceIndex >= 0 &&
                sourceReference.FaceIndex < source.Faces.Count)
            {
                // The duplicated face is a separate single-face brep, so transforming it leaves
                // the template untouched.
                var face = source.Faces[sourceReference.FaceIndex].DuplicateFace(true);
                if (face is not null && face.IsValid)
                {
                    face.Transform(cornerTransform);
                    if (face.IsValid)
                    {
                        cornerFaceHighlight = face;
                    }
                }
            }
        }

        // When the index route yields nothing, the whole template is duplicated and transformed.
        // TryBuildCornerInnerFaceHighlight then rebuilds the face from the tagged normal and point
        // carried by the same transform. This needs both the point tag and the normal tag.
        if (cornerFaceHighlight is null || !cornerFaceHighlight.IsValid || cornerFaceHighlight.Faces.Count == 0)
        {
            // Fallback: rebuild transformed face highlight directly from template breps using
            // the same tagged plane/normal used by the solver. This avoids dependence on
            // cross-reference hash mapping.
            if (s_cornerHasInnerFaceNormal &&
                s_cornerInnerFaceNormal.IsValid &&
                s_cornerHasInnerFacePoint &&
                s_cornerInnerFacePoint.IsValid)
            {
                var transformedTemplateBreps = new List<Brep>();
                foreach (var templateBrep in breps)
                {
                    var transformed = templateBrep?.DuplicateBrep();
                    if (transformed is null || !transformed.IsValid)
                    {
                        continue;
                    }
                    transformed.Transform(cornerTransform);
                    if (transformed.IsValid)
                    {
                        transformedTemplateBreps.Add(transformed);
                    }
                }

                if (transformedTemplateBreps.Count > 0)
                {
                    var transformedNormal = s_cornerInnerFaceNormal;
                    // Transforming a Vector3d applies only the linear part, so the normal stays a
                    // direction while the point picks up the translation as well.
                    transformedNormal.Transform(cornerTransform);
                    var transformedPoint = s_cornerInnerFacePoint;
                    transformedPoint.Transform(cornerTransform);
                    if (transformedNormal.Unitize() && transformedPoint.IsValid &&
                        TryBuildCornerInnerFaceHighlight(
                            transformedTemplateBreps,
                            transformedNormal,
                            true,
                            transformedPoint,
                            true,
                            tolerance,
                            out var rebuilt) &&
                        rebuilt is not null &&
                        rebuilt.IsValid &&
                        rebuilt.Faces.Count > 0)
                    {
                        cornerFaceHighlight = rebuilt;
                    }
                }
            }
        }

        if (cornerFaceHighlight is null || !cornerFaceHighlight.IsValid || cornerFaceHighlight.Faces.Count == 0)
        {
            // Cannot collect authoritative transformed InnerFace highlight from tags.
            return false;
        }

        foreach (var vertex in cornerFaceHighlight.Vertices)
        {
            if (vertex is null)
            {
                continue;
            }

            var location = vertex.Location;
            if (location.IsValid)
            {
                samplePoints.Add(vertex.Location);
            }
        }

        foreach (var edge in cornerFaceHighlight.Edges)
        {
            if (edge is null || !edge.IsValid)
            {
                continue;
            }

            // PointAtNormalizedLength(0.5) takes the midpoint by arc length, so curved edges
            // contribute a point on the curve and not on its chord.
            var edgeMidPoint = edge.PointAtNormalizedLength(0.5);
            if (edgeMidPoint.IsValid)
            {
                samplePoints.Add(edgeMidPoint);
            }
        }

        // Only the first face contributes a centroid. The sample is skipped when TryGetFaceSample
        // fails.
        var face0 = cornerFaceHighlight.Faces[0];
        if (face0 is not null &&
            TryGetFaceSample(face0, out _, out var centroid, out _))
        {
            samplePoints.Add(centroid);
        }

        return samplePoints.Count > 0;
    }

    /// <summary>
    /// Adds a pure translation that moves an anchor point onto its closest point on the fold face.
    /// The anchor is the tagged inner face point when present, otherwise the reference FacePoint.
    /// The move happens only when its length is above max(4×tolerance, 0.2) and at most 50.
    /// Otherwise the method returns false with snappedTransform equal to currentTransform. Example:
    /// with tolerance 0.01, gaps of 0.15 and 60 are left alone, while a gap of 3 is fully closed.
    /// </summary>
    private static bool TrySnapCornerTransformToFoldFace(
        Transform currentTransform,
        FaceEdgeConstraintRef sourceReference,
        BrepFace targetFoldFace,
        double distanceTolerance,
        string diagnosticTag,
        out Transform snappedTransform)
    {
        snappedTransform = currentTransform;
        if (!currentTransform.IsValid || !sourceReference.IsValid || targetFoldFace is null)
        {
            return false;
        }

        // Anchor-based snap. On any failure it returns false and the outer method repeats the same
        // anchor, closest-point and range steps below before giving up.
        bool TryBuildExplicitAnchorSnapTransform(Transform transform, out Transform explicitSnapped)
        {
            explicitSnapped = transform;

            Point3d anchorPoint;
            if (s_cornerHasInnerFacePoint && s_cornerInnerFacePoint.IsValid)
            {
                anchorPoint = s_cornerInnerFacePoint;
                anchorPoint.Transform(transform);
            }
            else
            {
                anchorPoint = sourceReference.FacePoint;
                anchorPoint.Transform(transform);
            }

            if (!anchorPoint.IsValid)
            {
                return false;
            }

            if (!targetFoldFace.ClosestPoint(anchorPoint, out var u, out var v))
            {
                return false;
            }

            var targetPoint = targetFoldFace.PointAt(u, v);
            if (!targetPoint.IsValid)
            {
                return false;
            }

            // A degenerate normal at the closest point is replaced by the face-level normal from
            // TryGetFaceSample. That normal is used only to split the move into components for the
            // log.
            var targetNormal = targetFoldFace.NormalAt(u, v);
            if (!targetNormal.Unitize())
            {
                if (!TryGetFaceSample(targetFoldFace, out targetNormal, out _, out _))
                {
                    return false;
                }

                if (!targetNormal.Unitize())
                {
                    return false;
                }
            }

            var deltaVec = targetPoint - anchorPoint;
            var deltaLength = deltaVec.Length;
            // An anchor already on the surface needs no snap, so false is returned and the caller
            // keeps the current transform.
            if (deltaLength <= RhinoMath.ZeroTolerance)
            {
                return false;
            }

            var minimumSnapDistance = Math.Max(distanceTolerance * 4.0, 0.2);
            const double MaxCornerAnchorSnapDistance = 50.0;
            if (deltaLength <= minimumSnapDistance || deltaLength > MaxCornerAnchorSnapDistance)
            {
                return false;
            }

            var normalComponent = Vector3d.Multiply(deltaVec, targetNormal);
            var normalVector = targetNormal * normalComponent;
            var planarVector = deltaVec - normalVector;
            var planarComponent = planarVector.Length;

            // Translation-only snap preserves the corner rotation fitted on the base plane.
            var translation = Transform.Translation(deltaVec);
            if (!translation.IsValid)
            {
                return false;
            }

            // Rhino composes right to left: the fitted transform is applied first, then the
            // translation. This keeps the rotation and shifts only the position.
            explicitSnapped = translation * transform;
            WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
                $"[CornerFitSnap] {diagnosticTag} translation anchor snap total={deltaLength:F4} normal={normalComponent:F4} planar={planarComponent:F4}"));
            return explicitSnapped.IsValid;
        }

        if (TryBuildExplicitAnchorSnapTransform(
                currentTransform,
                out var explicitSnapped))
        {
            snappedTransform = explicitSnapped;
            return true;
        }

        // This path picks the same anchor as the local function: the tagged inner face point when
        // valid, otherwise FacePoint.
        var sampleAnchor = sourceReference.FacePoint;
        if (s_cornerHasInnerFacePoint && s_cornerInnerFacePoint.IsValid)
        {
            sampleAnchor = s_cornerInnerFacePoint;
        }

        var sourcePoint = sampleAnchor;
        sourcePoint.Transform(currentTransform);
        if (!sourcePoint.IsValid)
        {
            return false;
        }

        if (!targetFoldFace.ClosestPoint(sourcePoint, out var u, out var v))
        {
            return false;
        }

        var targetPoint = targetFoldFace.PointAt(u, v);
        if (!targetPoint.IsValid)
        {
            return false;
        }

        var targetNormal = targetFoldFace.NormalAt(u, v);
        if (!targetNormal.Unitize())
        {
            if (!TryGetFaceSample(targetFoldFace, out targetNormal, out _, out _) || !targetNormal.Unitize())
            {
                return false;
            }
        }

        var vector = targetPoint - sourcePoint;
        var vectorLength = vector.Length;
        if (vectorLength <= RhinoMath.ZeroTolerance)
        {
            return false;
        }

        const double MaxCornerAnchorSnapDistance = 50.0;
        var minimumSnapDistance = Math.Max(distanceTolerance * 4.0, 0.2);
        // These are the same distance window and limits as the anchor snap: too small a gap is
        // treated as already seated, and more than 50 is treated as the wrong face.
        if (vectorLength <= minimumSnapDistance || vectorLength > MaxCornerAnchorSnapDistance)
        {
            return false;
        }

        var normalComponent = Vector3d.Multiply(vector, targetNormal);
        var normalVector = targetNormal * normalComponent;
        var planarVector = vector - normalVector;
        var planarComponentLength = planarVector.Length;

        var translation = Transform.Translation(vector);
        if (!translation.IsValid)
        {
            return false;
        }

        // Translation applied after the current transform. The normal and planar parts are
        // computed only for the diagnostic.
        snappedTransform = translation * currentTransform;
        WriteCornerFitDiagnostic(string.Create(CultureInfo.InvariantCulture,
            $"[CornerFitSnap] {diagnosticTag} translation anchor snap total={vectorLength:F4} normal={normalComponent:F4} planar={planarComponentLength:F4}"));
        return snappedTransform.IsValid;
    }

    /// <summary>
    /// Scores a transform against the target reference with three values. faceError is the distance
    /// of the mapped FacePoint from the target face plane. edgeError is the worst of four
    /// point-to-line distances between the two edges. normalDot is the cosine between the mapped
    /// and target normals. Any degenerate input gives CornerFitValidation.Invalid.
    /// </summary>
    private static CornerFitValidation EvaluateCornerFitConstraints(
        Transform transform,
        FaceEdgeConstraintRef sourceReference,
        FaceEdgeConstraintRef targetReference,
        double distanceTolerance,
        double angleToleranceRad)
    {
        if (!transform.IsValid || !sourceReference.IsValid || !targetReference.IsValid)
        {
            return CornerFitValidation.Invalid;
        }

        var transformedFacePoint = sourceReference.FacePoint;
        transformedFacePoint.Transform(transform);
        var transformedFaceNormal = sourceReference.FaceNormal;
        transformedFaceNormal.Transform(transform);
        if (!transformedFaceNormal.IsValid || !transformedFaceNormal.Unitize())
        {
            return CornerFitValidation.Invalid;
        }

        var targetFaceNormal = targetReference.FaceNormal;
        if (!targetFaceNormal.Unitize())
        {
            return CornerFitValidation.Invalid;
        }

        // Example: a mapped face point 0.003 above the plane through the target FacePoint gives
        // faceError 0.003, which passes a tolerance of 0.01. Its offset within the plane is not
        // measured here.
        var faceError = Math.Abs(Vector3d.Multiply(transformedFacePoint - targetReference.FacePoint, targetFaceNormal));
        var normalDot = Vector3d.Multiply(transformedFaceNormal, targetFaceNormal);

        var transformedEdgeStart = sourceReference.EdgeStart;
        transformedEdgeStart.Transform(transform);
        var transformedEdgeEnd = sourceReference.EdgeEnd;
        transformedEdgeEnd.Transform(transform);

        var transformedEdgeDirection = transformedEdgeEnd - transformedEdgeStart;
        if (!transformedEdgeDirection.Unitize())
        {
            return CornerFitValidation.Invalid;
        }

        var targetEdgeDirection = targetReference.EdgeDirection;
        if (!targetEdgeDirection.Unitize())
        {
            return CornerFitValidation.Invalid;
        }

        // Measuring in both directions catches a short edge lying on a long one. The source
        // endpoints can sit on the target line while the target endpoints lie far from the source
        // line, and that still raises the error.
        var edgeError = 0.0;
        edgeError = Math.Max(edgeError, DistancePointToLine(transformedEdgeStart, targetReference.EdgeStart, targetEdgeDirection));
        edgeError = Math.Max(edgeError, DistancePointToLine(transformedEdgeEnd, targetReference.EdgeStart, targetEdgeDirection));
        edgeError = Math.Max(edgeError, DistancePointToLine(targetReference.EdgeStart, transformedEdgeStart, transformedEdgeDirection));
        edgeError = Math.Max(edgeError, DistancePointToLine(targetReference.EdgeEnd, transformedEdgeStart, transformedEdgeDirection));
        // The absolute value lets antiparallel edges pass the angle test, so edge direction sign
        // is ignored here. The upright and inward checks handle it instead.
        var angleDot = Math.Abs(Vector3d.Multiply(transformedEdgeDirection, targetEdgeDirection));
        // Example: 1° gives a required cosine of about 0.99985. The 1e-8 floor keeps a zero
        // tolerance from demanding a dot of exactly 1.
        var angleCosTolerance = Math.Cos(Math.Max(angleToleranceRad, 1e-8));
        var facePass = faceError <= distanceTolerance;
        var edgePass = edgeError <= distanceTolerance && angleDot >= angleCosTolerance;
        // normalDot has no absolute value, so flipped normals (dot near −1) fail even when the
        // faces are coplanar.
        var normalPass = normalDot >= angleCosTolerance;

        return new CornerFitValidation(faceError, edgeError, normalDot, facePass, edgePass, normalPass);
    }

    /// <summary>
    /// Produces up to nine line curves for a failed fit. They are axis triads for the transformed
    /// source plane and the target plane, a link between the two edge midpoints, and the two face
    /// normals. A correct fit would make the two triads coincide, so visible divergence shows the
    /// mismatch.
    /// </summary>
    private static List<Curve> BuildCornerFitDebugCurves(
        Transform solvedTransform,
        FaceEdgeConstraintRef sourceReference,
        FaceEdgeConstraintRef targetReference,
        Plane sourcePlane,
        Plane targetPlane,
        double distanceTolerance)
    {
        var curves = new List<Curve>();
        if (!solvedTransform.IsValid || !sourceReference.IsValid || !targetReference.IsValid)
        {
            return curves;
        }

        var transformedSourcePlane = sourcePlane;
        transformedSourcePlane.Transform(solvedTransform);

        // Example: edges of length 10 and 4 with tolerance 0.01 give max(1.4, max(0.2, 1)) = 1.4.
        // The floor of 1 keeps axes visible on tiny edges.
        var axisLength = Math.Max(
            Math.Min(sourceReference.EdgeLength, targetReference.EdgeLength) * 0.35,
            Math.Max(distanceTolerance * 20.0, 1.0));

        void AddAxis(Plane plane)
        {
            var xCurve = CreateDebugLineCurve(plane.Origin, plane.Origin + plane.XAxis * axisLength);
            var yCurve = CreateDebugLineCurve(plane.Origin, plane.Origin + plane.YAxis * axisLength);
            var zCurve = CreateDebugLineCurve(plane.Origin, plane.Origin + plane.ZAxis * axisLength);
            if (xCurve is not null) curves.Add(xCurve);
            if (yCurve is not null) curves.Add(yCurve);
            if (zCurve is not null) curves.Add(zCurve);
        }

        AddAxis(transformedSourcePlane);
        AddAxis(targetPlane);

        var sourceMidPoint = sourceReference.EdgeMidPoint;
        sourceMidPoint.Transform(solvedTransform);
        var targetMidPoint = targetReference.EdgeMidPoint;
        var edgeLinkCurve = CreateDebugLineCurve(sourceMidPoint, targetMidPoint);
        if (edgeLinkCurve is not null)
        {
            curves.Add(edgeLinkCurve);
        }

        var sourceFacePoint = sourceReference.FacePoint;
        sourceFacePoint.Transform(solvedTransform);
        var sourceFaceNormal = sourceReference.FaceNormal;
        sourceFaceNormal.Transform(solvedTransform);
        // Normals are unitized so each drawn normal is exactly axisLength long, whatever length
        // the reference stores.
        sourceFaceNormal.Unitize();
        var targetFaceNormal = targetReference.FaceNormal;
        targetFaceNormal.Unitize();
        var sourceNormalCurve = CreateDebugLineCurve(sourceFacePoint, sourceFacePoint + sourceFaceNormal * axisLength);
        var targetNormalCurve = CreateDebugLineCurve(targetReference.FacePoint, targetReference.FacePoint + targetFaceNormal * axisLength);
        if (sourceNormalCurve is not null)
        {
            curves.Add(sourceNormalCurve);
        }
        if (targetNormalCurve is not null)
        {
            curves.Add(targetNormalCurve);
        }

        return curves;
    }

    /// <summary>
    /// Returns null for an invalid line, such as one whose start and end coincide, so callers skip
    /// it.
    /// </summary>
    private static Curve? CreateDebugLineCurve(Point3d start, Point3d end)
    {
        var line = new Line(start, end);
        if (!line.IsValid)
        {
            return null;
        }

        var curve = new LineCurve(line);
        // Each debug curve carries the LayerUserKey user string set to CornerFitDebugLayer.
        curve.SetUserString(LayerUserKey, CornerFitDebugLayer);
        return curve;
    }
}
