/*
 * Computes drill-hole positions on a corner template face, moves them into world space, and cuts
 * them into workpiece and corner breps. BuildCornerHolePlacement calls TryBuildCornerHoleCenters,
 * which measures the contact face width and lays out a symmetric row of centers parallel to the
 * reference edge. Each center is checked against the source face and the optional fold face, then
 * transformed by placementXf. The resulting CornerHolePlacement is consumed by
 * ApplyHolePlacementsToWorkpieceBrep or ApplyHolePlacementToCornerBreps. Cutting first tries a
 * boolean difference with capped cylinders; open breps can instead have the entry face, and an
 * opposed exit face, split by the hole circles and rejoined.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;


namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Builds one placement for the holes of a single corner. It returns null when the centers
        /// cannot be built, when the diameter gives a radius at or below zero tolerance, or when no
        /// holes result. Every hole shares the transformed face normal and the radius. The
        /// placement records the template brep and face indices for the corner side and
        /// workpieceFaceIndex for the workpiece side.
        /// </summary>
        private static CornerHolePlacement? BuildCornerHolePlacement(
            CornerTemplate template,
            FaceEdgeConstraintRef sourceReference,
            Transform placementXf,
            CornerHoleSpec holeSpec,
            int workpieceFaceIndex,
            BrepFace? targetFoldFace,
            double tolerance,
            string diagnosticTag)
        {
            if (template == null || !sourceReference.IsValid || !placementXf.IsValid || !holeSpec.IsEnabled)
                return null;

            if (!TryBuildCornerHoleCenters(
                    template,
                    sourceReference,
                    placementXf,
                    holeSpec,
                    targetFoldFace,
                    tolerance,
                    diagnosticTag,
                    out var worldCenters,
                    out var worldNormal))
            {
                return null;
            }

            // A diameter of 6 gives a radius of 3. A zero or negative diameter returns null here
            // even though centers were found.
            var radius = holeSpec.Diameter * 0.5;
            if (radius <= RhinoMath.ZeroTolerance)
                return null;

            var holes = new List<HoleDefinition>(worldCenters.Count);
            foreach (var worldCenter in worldCenters)
            {
                holes.Add(new HoleDefinition(worldCenter, worldNormal, radius));
            }

            if (holes.Count == 0)
                return null;

            return new CornerHolePlacement(
                sourceReference.BrepIndex,
                sourceReference.FaceIndex,
                workpieceFaceIndex,
                diagnosticTag,
                holes);
        }

        /// <summary>
        /// Works in template coordinates first. The reference edge midpoint is shifted inward along
        /// outerDirection and then along the edge, and each result is transformed by placementXf.
        /// If any single center fails a face check the whole set is abandoned, so a spec never
        /// yields a partial row. On success worldNormal is the source face normal, transformed and
        /// unitized.
        /// </summary>
        private static bool TryBuildCornerHoleCenters(
            CornerTemplate template,
            FaceEdgeConstraintRef sourceReference,
            Transform placementXf,
            CornerHoleSpec holeSpec,
            BrepFace? targetFoldFace,
            double tolerance,
            string diagnosticTag,
            out List<Point3d> centers,
            out Vector3d worldNormal)
        {
            // Outputs are set before any guard, so every early false leaves an empty list and an
            // unset normal.
            centers = new List<Point3d>();
            worldNormal = Vector3d.Unset;

            if (template == null || !sourceReference.IsValid || !placementXf.IsValid || !holeSpec.IsEnabled)
                return false;

            if (sourceReference.BrepIndex < 0 || sourceReference.BrepIndex >= template.Breps.Count)
                return false;

            var sourceBrep = template.Breps[sourceReference.BrepIndex];
            if (sourceBrep == null || !sourceBrep.IsValid || sourceReference.FaceIndex < 0 || sourceReference.FaceIndex >= sourceBrep.Faces.Count)
                return false;

            var sourceFace = sourceBrep.Faces[sourceReference.FaceIndex];
            if (sourceFace == null)
                return false;

            var edgeDirection = sourceReference.EdgeDirection;
            if (!edgeDirection.Unitize())
                return false;

            var sourceNormal = sourceReference.FaceNormal;
            if (!sourceNormal.Unitize())
                return false;

            // Normal × edge direction gives an in-plane vector perpendicular to the edge. Its sign
            // follows the stored edge direction, so it may point off the face;
            // TryGetCornerContactFaceWidth can reverse it through the ref parameter.
            var outerDirection = Vector3d.CrossProduct(sourceNormal, edgeDirection);
            if (!outerDirection.Unitize())
                return false;

            // outerDirection is passed by ref and may come back reversed, so it is only used for
            // placement after this call.
            if (!TryGetCornerContactFaceWidth(sourceFace, sourceReference, ref outerDirection, out var faceWidth))
            {
                WriteCornerFitDiagnostic($"[CornerHole] {diagnosticTag} skipped: cannot resolve corner face width.");
                return false;
            }

            // The hole sits EdgeDistance back from the far parallel edge, measured from the
            // reference edge: a width of 20 and an EdgeDistance of 5 put centers 15 from the
            // reference edge. The test rejects an EdgeDistance at or above width minus tolerance,
            // or at or below tolerance, so a center never lands on either edge.
            var effectiveEdgeDistance = faceWidth - holeSpec.EdgeDistance;
            if (effectiveEdgeDistance <= tolerance || effectiveEdgeDistance >= faceWidth - tolerance)
            {
                WriteCornerFitDiagnostic(FormattableString.Invariant(
                    $"[CornerHole] {diagnosticTag} skipped: edgeDistance={holeSpec.EdgeDistance:F4} is outside usable face width={faceWidth:F4}."));
                return false;
            }

            var localEdgeMid = sourceReference.EdgeMidPoint;

            // Offsets run along the edge, symmetric about its midpoint. A Count of 0 or less
            // yields no offsets, so the final centers.Count check returns false.
            foreach (var offsetAlongEdge in BuildSymmetricHoleOffsets(holeSpec.Count, holeSpec.Spacing))
            {
                // Example: midpoint at the origin, outerDirection +Y, effective distance 15 and
                // offset -10 along +X give a local center of (-10, 15, 0).
                var localCenter = localEdgeMid + outerDirection * effectiveEdgeDistance + edgeDirection * offsetAlongEdge;
                // This check uses the untransformed point against the template face, so it has to
                // come before the transform.
                if (!IsPointOnFaceInterior(sourceFace, localCenter))
                {
                    WriteCornerFitDiagnostic(FormattableString.Invariant(
                        $"[CornerHole] {diagnosticTag} skipped: local center ({localCenter.X:F4},{localCenter.Y:F4},{localCenter.Z:F4}) is outside corner contact face."));
                    return false;
                }

                var worldCenter = localCenter;
                worldCenter.Transform(placementXf);
                // The fold face check is optional; with a null targetFoldFace only the template
                // face check applies.
                if (targetFoldFace != null && !IsPointOnFaceInterior(targetFoldFace, worldCenter))
                {
                    WriteCornerFitDiagnostic(FormattableString.Invariant(
                        $"[CornerHole] {diagnosticTag} skipped: world center ({worldCenter.X:F4},{worldCenter.Y:F4},{worldCenter.Z:F4}) is outside fold face."));
                    return false;
                }

                centers.Add(worldCenter);
            }

            // The normal goes through the same placementXf as the centers so the two stay
            // consistent. A transform with scale changes its length, which is why it is unitized
            // afterwards.
            worldNormal = sourceNormal;
            worldNormal.Transform(placementXf);
            // The centers list can already be filled when this returns false because the normal
            // failed; the caller then discards them.
            return worldNormal.IsValid && worldNormal.Unitize() && centers.Count > 0;
        }

        /// <summary>
        /// Finds the face width as the distance from the reference edge to the farthest other
        /// straight edge of the same face that runs nearly parallel to it. Each edge is measured by
        /// projecting its midpoint onto outerDirection. Positive distances win. Only when none lies
        /// on the positive side is the farthest negative edge used, and outerDirection is then
        /// reversed to point at it.
        /// </summary>
        private static bool TryGetCornerContactFaceWidth(
            BrepFace sourceFace,
            FaceEdgeConstraintRef sourceReference,
            ref Vector3d outerDirection,
            out double faceWidth)
        {
            faceWidth = 0.0;
            if (sourceFace == null || !sourceReference.IsValid)
                return false;

            var edgeDirection = sourceReference.EdgeDirection;
            if (!edgeDirection.Unitize())
                return false;

            if (!outerDirection.Unitize())
                return false;

            double maxDistance = double.NegativeInfinity;
            double maxAbsDistance = double.NegativeInfinity;
            double signedMaxAbsDistance = 0.0;

            var adjacentEdges = sourceFace.AdjacentEdges();
            var brep = sourceFace.Brep;
            if (adjacentEdges == null || brep == null || !brep.IsValid)
                return false;

            foreach (var edgeIndex in adjacentEdges)
            {
                // The reference edge itself is skipped, because its midpoint would give a distance
                // of zero.
                if (edgeIndex < 0 || edgeIndex >= brep.Edges.Count || edgeIndex == sourceReference.EdgeIndex)
                    continue;

                var edge = brep.Edges[edgeIndex];
                // Curved edges are ignored, so a far side bounded only by arcs yields no width.
                if (edge == null || !edge.IsValid || !edge.IsLinear(DistanceTolerance))
                    continue;

                var edgeVector = edge.PointAtEnd - edge.PointAtStart;
                if (!edgeVector.Unitize())
                    continue;

                // An absolute cosine below 0.98 (roughly 11.5 degrees off) counts as not parallel.
                // The absolute value accepts edges stored in either direction.
                if (Math.Abs(Vector3d.Multiply(edgeVector, edgeDirection)) < 0.98)
                    continue;

                var edgeMid = edge.PointAtNormalizedLength(0.5);
                // Example: reference midpoint at the origin, outerDirection +Y, and a parallel
                // edge with its midpoint at (5, 20, 0) give a distance of 20.
                var distance = Vector3d.Multiply(edgeMid - sourceReference.EdgeMidPoint, outerDirection);
                if (distance > maxDistance)
                    maxDistance = distance;

                var absDistance = Math.Abs(distance);
                if (absDistance > maxAbsDistance)
                {
                    maxAbsDistance = absDistance;
                    signedMaxAbsDistance = distance;
                }
            }

            // Example: if the only parallel edge sits at -20, maxDistance stays -20. The second
            // branch then reverses outerDirection and returns a width of 20.
            if (maxDistance > RhinoMath.ZeroTolerance)
            {
                faceWidth = maxDistance;
                return true;
            }

            if (maxAbsDistance > RhinoMath.ZeroTolerance)
            {
                if (signedMaxAbsDistance < 0.0)
                    outerDirection = -outerDirection;
                faceWidth = maxAbsDistance;
                return true;
            }

            // This is reached when there is no parallel straight edge, or when all such edges lie
            // at zero distance.
            return false;
        }

        /// <summary>
        /// Yields offsets centred on zero with the given pitch. Odd counts include zero: 3 with
        /// spacing 10 gives -10, 0, 10. Even counts straddle zero by half a pitch: 4 with spacing
        /// 10 gives -15, -5, 5, 15. A count of 1 gives 0 whatever the spacing.
        /// </summary>
        private static IEnumerable<double> BuildSymmetricHoleOffsets(int count, double spacing)
        {
            if (count <= 0)
                yield break;

            if (count == 1)
            {
                yield return 0.0;
                yield break;
            }

            // The low-bit test picks odd counts; counts of zero or less have already returned.
            if ((count & 1) == 1)
            {
                var halfCount = count / 2;
                for (var offsetIndex = -halfCount; offsetIndex <= halfCount; offsetIndex++)
                    yield return offsetIndex * spacing;
                yield break;
            }

            var pairCount = count / 2;
            for (var offsetIndex = -pairCount; offsetIndex < pairCount; offsetIndex++)
                yield return (offsetIndex + 0.5) * spacing;
        }

        /// <summary>
        /// Cuts all placements into one copy of the workpiece, in order, each through the face
        /// index it records. If a placement is invalid or its rebuild returns null, the previous
        /// brep is kept and the loop goes on. The result must pass IsUsableWorkpieceDisplayBrep,
        /// otherwise a fresh duplicate of the source is returned. Null comes back only for an
        /// invalid source, a null placement list or a failed duplicate.
        /// </summary>
        private static Brep? ApplyHolePlacementsToWorkpieceBrep(
            Brep sourceBrep,
            IEnumerable<CornerHolePlacement> placements,
            double tolerance)
        {
            if (sourceBrep == null || !sourceBrep.IsValid || placements == null)
                return null;

            var rebuilt = sourceBrep.DuplicateBrep();
            if (rebuilt == null || !rebuilt.IsValid)
                return null;

            // When the copy can be made solid, later rebuilds start from the solid. Otherwise the
            // open copy is kept and its holes may go through the face-split path.
            if (TryPrepareBrepForHoleBoolean(rebuilt, tolerance, out var prepared) && prepared != null && prepared.IsValid)
                rebuilt = prepared;

            foreach (var placement in placements)
            {
                // Only the sign of the face index is checked here; an index past the last face
                // makes RebuildBrepWithCylindricalHoles return an unchanged duplicate.
                if (placement == null || !placement.IsValid || placement.WorkpieceFaceIndex < 0)
                    continue;

                var updatedWorkpiece = RebuildBrepWithCylindricalHoles(rebuilt, placement.WorkpieceFaceIndex, placement.Holes, tolerance);
                if (updatedWorkpiece != null && updatedWorkpiece.IsValid)
                    rebuilt = updatedWorkpiece;
            }

            if (!IsUsableWorkpieceDisplayBrep(sourceBrep, rebuilt, tolerance, out var rejectionReason))
            {
                WriteCornerFitDiagnostic(
                    $"[CornerFitWorkpiece] rejected rebuilt workpiece brep: {rejectionReason}. Fallback to original workpiece brep.");
                return sourceBrep.DuplicateBrep();
            }

            return rebuilt;
        }

        /// <summary>
        /// Accepts a rebuilt brep only if it is a single connected piece and its bounding-box
        /// diagonal is not below max(10 × tolerance, half the source diagonal). Example: a source
        /// diagonal of 100 with tolerance 0.01 needs a candidate diagonal of at least 49.99.
        /// rejectionReason carries a short text for the diagnostic.
        /// </summary>
        private static bool IsUsableWorkpieceDisplayBrep(
            Brep sourceBrep,
            Brep candidate,
            double tolerance,
            out string rejectionReason)
        {
            rejectionReason = string.Empty;
            if (sourceBrep == null || !sourceBrep.IsValid)
            {
                rejectionReason = "source brep invalid";
                return false;
            }

            if (candidate == null || !candidate.IsValid)
            {
                rejectionReason = "candidate brep invalid";
                return false;
            }

            // Exceptions from the component query are caught and turned into a rejection instead
            // of escaping to the caller.
            try
            {
                var components = candidate.GetConnectedComponents();
                if (components != null && components.Length > 1)
                {
                    rejectionReason = $"connectedComponents={components.Length}";
                    return false;
                }
            }
            catch (Exception ex)
            {
                rejectionReason = $"GetConnectedComponents failed: {ex.GetType().Name}";
                return false;
            }

            var sourceBounds = sourceBrep.GetBoundingBox(true);
            var candidateBounds = candidate.GetBoundingBox(true);
            // If either box is invalid the size test is skipped and the candidate is accepted.
            if (sourceBounds.IsValid && candidateBounds.IsValid)
            {
                var sourceDiagonal = sourceBounds.Diagonal.Length;
                var candidateDiagonal = candidateBounds.Diagonal.Length;
                var minimumExpected = Math.Max(tolerance * 10.0, sourceDiagonal * 0.5);
                if (candidateDiagonal + tolerance < minimumExpected)
                {
                    rejectionReason = FormattableString.Invariant(
                        $"candidate bbox diagonal shrank too much source={sourceDiagonal:F4} candidate={candidateDiagonal:F4}");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies one placement to a list of corner breps in place. With exactly one brep,
        /// CornerBrepIndex is not consulted and a boolean subtraction is tried on that brep.
        /// Otherwise the brep at CornerBrepIndex is rebuilt through CornerFaceIndex. Any failure
        /// leaves the list entry unchanged.
        /// </summary>
        private static void ApplyHolePlacementToCornerBreps(
            List<Brep> breps,
            CornerHolePlacement placement,
            double tolerance)
        {
            if (breps == null || placement == null || !placement.IsValid)
                return;

            if (breps.Count == 1)
            {
                var singleBrep = breps[0];
                if (singleBrep == null || !singleBrep.IsValid)
                    return;

                if (TryBooleanSubtractHoles(singleBrep, placement.Holes, tolerance, out var brepWithHoles)
                    && brepWithHoles != null
                    && brepWithHoles.IsValid)
                {
                    breps[0] = brepWithHoles;
                }
                return;
            }

            if (placement.CornerBrepIndex < 0 || placement.CornerBrepIndex >= breps.Count)
                return;

            var cornerBrep = breps[placement.CornerBrepIndex];
            if (cornerBrep == null || !cornerBrep.IsValid)
                return;

            var updatedCornerBrep = RebuildBrepWithCylindricalHoles(cornerBrep, placement.CornerFaceIndex, placement.Holes, tolerance);
            if (updatedCornerBrep != null && updatedCornerBrep.IsValid)
                breps[placement.CornerBrepIndex] = updatedCornerBrep;
        }

        /// <summary>
        /// Tries a boolean cut of all holes first. If that fails, a solid source comes back
        /// unchanged. Only open breps go on to split the entry face, plus an exit face found
        /// opposite every hole, and rejoin. An invalid face index or an empty hole list returns a
        /// plain duplicate.
        /// </summary>
        private static Brep? RebuildBrepWithCylindricalHoles(
            Brep sourceBrep,
            int entryFaceIndex,
            IReadOnlyList<HoleDefinition> entryHoles,
            double tolerance)
        {
            if (sourceBrep == null || !sourceBrep.IsValid)
                return null;
            if (entryFaceIndex < 0 || entryFaceIndex >= sourceBrep.Faces.Count || entryHoles == null || entryHoles.Count == 0)
                return sourceBrep.DuplicateBrep();

            if (TryBooleanSubtractHoles(sourceBrep, entryHoles, tolerance, out var booleanRebuilt))
                return booleanRebuilt;

            if (sourceBrep.IsSolid)
                return sourceBrep.DuplicateBrep();

            var holesByFaceIndex = new Dictionary<int, List<HoleDefinition>>
            {
                [entryFaceIndex] = new List<HoleDefinition>(entryHoles)
            };

            // The exit face is added only when every hole exits through the same face; otherwise
            // only the entry face is opened.
            if (TryBuildExitHoleDefinitions(sourceBrep, entryFaceIndex, entryHoles, tolerance, out var exitFaceIndex, out var exitHoles)
                && exitFaceIndex >= 0
                && exitHoles.Count > 0)
            {
                holesByFaceIndex[exitFaceIndex] = new List<HoleDefinition>(exitHoles);
            }

            return RebuildBrepWithFaceHoles(sourceBrep, holesByFaceIndex, tolerance);
        }

        /// <summary>
        /// Finds the exit point of each entry hole on another face. It succeeds only when every
        /// hole finds one and all of them land on the same face, so exitHoles lines up index for
        /// index with entryHoles. On any miss it returns false with exitFaceIndex at -1, though
        /// exitHoles may hold partial entries.
        /// </summary>
        private static bool TryBuildExitHoleDefinitions(
            Brep sourceBrep,
            int entryFaceIndex,
            IReadOnlyList<HoleDefinition> entryHoles,
            double tolerance,
            out int exitFaceIndex,
            out List<HoleDefinition> exitHoles)
        {
            exitFaceIndex = -1;
            exitHoles = new List<HoleDefinition>();
            if (sourceBrep == null || !sourceBrep.IsValid
                || entryFaceIndex < 0
                || entryFaceIndex >= sourceBrep.Faces.Count
                || entryHoles == null
                || entryHoles.Count == 0)
            {
                return false;
            }

            var resolvedExitFace = -1;
            foreach (var entryHole in entryHoles)
            {
                if (!TryFindNearestOppositeHole(
                        sourceBrep,
                        entryFaceIndex,
                        entryHole,
                        tolerance,
                        out var currentExitFace,
                        out var exitHole))
                {
                    return false;
                }

                if (resolvedExitFace < 0)
                    resolvedExitFace = currentExitFace;
                else if (resolvedExitFace != currentExitFace)
                    return false;

                exitHoles.Add(exitHole);
            }

            if (resolvedExitFace < 0 || exitHoles.Count != entryHoles.Count)
                return false;

            exitFaceIndex = resolvedExitFace;
            return true;
        }

        /// <summary>
        /// Casts a line through the hole center along its normal and picks the nearest intersection
        /// on another face whose outward normal opposes the hole normal. The line reaches equally
        /// to both sides of the center, so hits behind it count too. The exit hole takes that face
        /// point, the face normal and the entry radius.
        /// </summary>
        private static bool TryFindNearestOppositeHole(
            Brep sourceBrep,
            int entryFaceIndex,
            HoleDefinition entryHole,
            double tolerance,
            out int exitFaceIndex,
            out HoleDefinition exitHole)
        {
            exitFaceIndex = -1;
            exitHole = default;

            if (sourceBrep == null || !sourceBrep.IsValid || !entryHole.Center.IsValid || entryHole.Radius <= RhinoMath.ZeroTolerance)
                return false;

            var direction = entryHole.Normal;
            if (!direction.IsValid || !direction.Unitize())
                return false;

            var bounds = sourceBrep.GetBoundingBox(true);
            // The length is the largest of 3 × the bbox diagonal, 8 × the radius, and 100 × the
            // larger of tolerance and DistanceTolerance. The line spans half of it on each side of
            // the center.
            var halfLength = bounds.IsValid ? bounds.Diagonal.Length * 3.0 : 0.0;
            halfLength = Math.Max(halfLength, entryHole.Radius * 8.0);
            halfLength = Math.Max(halfLength, Math.Max(tolerance, DistanceTolerance) * 100.0);
            if (halfLength <= RhinoMath.ZeroTolerance)
                return false;

            var line = new Line(entryHole.Center - direction * (halfLength * 0.5), entryHole.Center + direction * (halfLength * 0.5));
            if (!line.IsValid)
                return false;

            var curve = new LineCurve(line);
            var bestDistance = double.MaxValue;
            // Hits within max(10 × tolerance, 0.001) of the center are taken to be the entry point
            // itself and skipped.
            var sameFaceThreshold = Math.Max(tolerance * 10.0, 0.001);
            var maxReasonableDistance = GetMaxReasonableHoleWallDistance(entryHole, tolerance);

            for (var faceIndex = 0; faceIndex < sourceBrep.Faces.Count; faceIndex++)
            {
                if (faceIndex == entryFaceIndex)
                    continue;

                var face = sourceBrep.Faces[faceIndex];
                if (face == null)
                    continue;
                if (!Intersection.CurveBrepFace(curve, face, tolerance, out _, out var intersections) || intersections == null || intersections.Length == 0)
                    continue;

                foreach (var intersection in intersections)
                {
                    if (!intersection.IsValid)
                        continue;

                    var distance = intersection.DistanceTo(entryHole.Center);
                    if (distance <= sameFaceThreshold || distance >= bestDistance)
                        continue;

                    // Each hit is projected back onto the face, and hits in trimmed-away regions
                    // are rejected through IsPointOnFace.
                    if (!face.ClosestPoint(intersection, out var u, out var v) || face.IsPointOnFace(u, v) == PointFaceRelation.Exterior)
                        continue;

                    var point = face.PointAt(u, v);
                    if (!point.IsValid)
                        continue;
                    var normal = face.NormalAt(u, v);
                    // NormalAt returns the surface normal; negating it for reversed faces gives
                    // the face's direction as used in the brep.
                    if (face.OrientationIsReversed)
                        normal = -normal;
                    if (!normal.Unitize())
                        continue;
                    // A dot product above -0.5 rejects faces less than 120 degrees from opposed,
                    // such as side walls crossed at a shallow angle.
                    if (Vector3d.Multiply(normal, direction) > -0.5)
                        continue;

                    bestDistance = distance;
                    exitFaceIndex = faceIndex;
                    exitHole = new HoleDefinition(point, normal, entryHole.Radius);
                }
            }

            // The out values stay set when the distance limit fails, but false is returned.
            if (exitFaceIndex < 0)
                return false;

            return bestDistance <= maxReasonableDistance;
        }

        /// <summary>
        /// The limit is max(20 × radius, max(100 × tolerance, 1)). Radius 2.5 with tolerance 0.01
        /// gives 50; radius 0.01 gives 1.
        /// </summary>
        private static double GetMaxReasonableHoleWallDistance(HoleDefinition hole, double tolerance)
        {
            var radiusBased = hole.Radius > RhinoMath.ZeroTolerance ? hole.Radius * 20.0 : 0.0;
            var minimumAbsolute = Math.Max(tolerance * 100.0, 1.0);
            return Math.Max(radiusBased, minimumAbsolute);
        }

        /// <summary>
        /// Builds an uncapped cylinder from the entry center toward the exit center, with the entry
        /// radius and the distance between the centers as its length. It returns null when a center
        /// is invalid, the centers coincide, or the radius is at zero tolerance.
        /// </summary>
        private static Brep? CreateHoleWallBrep(HoleDefinition entryHole, HoleDefinition exitHole)
        {
            var axis = exitHole.Center - entryHole.Center;
            var length = axis.Length;
            if (!entryHole.Center.IsValid || !exitHole.Center.IsValid || entryHole.Radius <= RhinoMath.ZeroTolerance || length <= RhinoMath.ZeroTolerance)
                return null;

            if (!axis.Unitize())
                return null;

            var plane = new Plane(entryHole.Center, axis);
            if (!plane.IsValid)
                return null;

            var circle = new Circle(plane, entryHole.Radius);
            var cylinder = new Cylinder(circle, length);
            if (!cylinder.IsValid)
                return null;

            return cylinder.ToBrep(false, false);
        }

        /// <summary>
        /// Rebuilds a brep face by face. Faces with holes are replaced by their split pieces minus
        /// the hole disks, and the other faces are duplicated. Everything is then joined, and the
        /// joined piece with the most faces wins, with ties keeping the earlier one. If joining
        /// gives nothing usable, a duplicate of the source is returned.
        /// </summary>
        private static Brep? RebuildBrepWithFaceHoles(
            Brep sourceBrep,
            IReadOnlyDictionary<int, List<HoleDefinition>> holesByFaceIndex,
            double tolerance)
        {
            if (sourceBrep == null || !sourceBrep.IsValid)
                return null;

            var faceBreps = new List<Brep>();
            for (var faceIndex = 0; faceIndex < sourceBrep.Faces.Count; faceIndex++)
            {
                var face = sourceBrep.Faces[faceIndex];
                if (face == null)
                    continue;

                if (holesByFaceIndex != null
                    && holesByFaceIndex.TryGetValue(faceIndex, out var holeDefinitions)
                    && holeDefinitions != null
                    && holeDefinitions.Count > 0)
                {
                    var splitFaces = SplitFaceByHoles(face, holeDefinitions, tolerance);
                    // If splitting produced nothing, the face falls through to a plain duplicate
                    // below.
                    if (splitFaces.Count > 0)
                    {
                        faceBreps.AddRange(splitFaces);
                        continue;
                    }
                }

                var duplicatedFace = face.DuplicateFace(false);
                if (duplicatedFace != null && duplicatedFace.IsValid)
                    faceBreps.Add(duplicatedFace);
            }

            if (faceBreps.Count == 0)
                return sourceBrep.DuplicateBrep();

            // Joining can return several pieces when faces do not meet within tolerance, hence the
            // selection that follows.
            var joinedBreps = Brep.JoinBreps(faceBreps, tolerance);
            if (joinedBreps != null && joinedBreps.Length > 0)
            {
                Brep? bestBrep = null;
                var bestScore = -1;
                foreach (var candidate in joinedBreps)
                {
                    if (candidate == null || !candidate.IsValid)
                        continue;

                    var candidateScore = candidate.Faces.Count;
                    if (candidateScore > bestScore)
                    {
                        bestBrep = candidate;
                        bestScore = candidateScore;
                    }
                }

                if (bestBrep != null)
                    return bestBrep;
            }

            return sourceBrep.DuplicateBrep();
        }

        /// <summary>
        /// Splits a face along each hole circle and drops every piece that contains a hole center,
        /// leaving openings. Circles are pulled onto the face so they follow curved surfaces; if
        /// pulling returns nothing, the unpulled circle is used. Whenever the split fails or drops
        /// everything, the unsplit face is returned, so the caller always gets at least one face
        /// when duplication works.
        /// </summary>
        private static List<Brep> SplitFaceByHoles(
            BrepFace face,
            IReadOnlyList<HoleDefinition> holes,
            double tolerance)
        {
            var results = new List<Brep>();
            if (face == null)
                return results;

            var holeWireCurves = new List<Curve>();
            foreach (var hole in holes)
            {
                var originalCircle = hole.ToNurbsCurve();
                if (originalCircle == null || !originalCircle.IsValid)
                    continue;

                var pulledCurves = originalCircle.PullToBrepFace(face, tolerance);
                if (pulledCurves != null && pulledCurves.Length > 0)
                {
                    foreach (var pulledCurve in pulledCurves)
                    {
                        if (pulledCurve != null && pulledCurve.IsValid)
                            holeWireCurves.Add(pulledCurve);
                    }
                }
                else
                {
                    holeWireCurves.Add(originalCircle);
                }
            }

            if (holeWireCurves.Count == 0)
            {
                var unsplit = face.DuplicateFace(false);
                if (unsplit != null && unsplit.IsValid)
                    results.Add(unsplit);
                return results;
            }

            // The split returns one brep whose faces are the pieces cut by the hole curves.
            var splitResults = face.Split(holeWireCurves, tolerance);
            if (splitResults == null || !splitResults.IsValid || splitResults.Faces.Count == 0)
            {
                var fallback = face.DuplicateFace(false);
                if (fallback != null && fallback.IsValid)
                    results.Add(fallback);
                return results;
            }

            foreach (var candidateFace in splitResults.Faces)
            {
                if (candidateFace == null)
                    continue;

                // A piece containing any hole center is taken to be a disk cut out by that hole.
                var removeAsHoleFace = false;
                foreach (var hole in holes)
                {
                    if (!IsPointOnFaceInterior(candidateFace, hole.Center))
                        continue;

                    removeAsHoleFace = true;
                    break;
                }

                if (removeAsHoleFace)
                    continue;

                var duplicatedFace = candidateFace.DuplicateFace(false);
                if (duplicatedFace != null && duplicatedFace.IsValid)
                    results.Add(duplicatedFace);
            }

            if (results.Count == 0)
            {
                var fallbackFace = face.DuplicateFace(false);
                if (fallbackFace != null && fallbackFace.IsValid)
                    results.Add(fallbackFace);
            }

            return results;
        }

        /// <summary>
        /// Subtracts capped cylinders from a solid copy of the source, one hole at a time, keeping
        /// only the largest resulting piece after each cut. Every hole must succeed: a failed
        /// cutter or difference returns false with rebuilt still null, so callers never receive a
        /// partial result. The source must be solid or become solid through
        /// TryPrepareBrepForHoleBoolean.
        /// </summary>
        private static bool TryBooleanSubtractHoles(
            Brep sourceBrep,
            IReadOnlyList<HoleDefinition> holes,
            double tolerance,
            out Brep? rebuilt)
        {
            rebuilt = null;
            if (sourceBrep == null || !sourceBrep.IsValid || holes == null || holes.Count == 0)
                return false;

            var currentBrep = sourceBrep.DuplicateBrep();
            if (currentBrep == null || !currentBrep.IsValid)
                return false;

            if (!TryPrepareBrepForHoleBoolean(currentBrep, tolerance, out var preparedBrep)
                || preparedBrep == null
                || !preparedBrep.IsValid
                || !preparedBrep.IsSolid)
            {
                return false;
            }
            currentBrep = preparedBrep;

            var appliedAny = false;
            foreach (var hole in holes)
            {
                if (!TryBuildHoleCutterBrep(currentBrep, hole, tolerance, out var cutter)
                    || cutter == null
                    || !cutter.IsValid)
                {
                    return false;
                }

                var difference = Brep.CreateBooleanDifference(currentBrep, cutter, tolerance);
                var nextBrep = SelectLargestBrep(difference);
                // If the default difference gives nothing valid, it is retried once with
                // manifoldOnly set to false. The retry is skipped when the tolerance is at or
                // below zero tolerance.
                if ((nextBrep == null || !nextBrep.IsValid) && tolerance > RhinoMath.ZeroTolerance)
                {
                    difference = Brep.CreateBooleanDifference(currentBrep, cutter, tolerance, false);
                    nextBrep = SelectLargestBrep(difference);
                }

                if (nextBrep == null || !nextBrep.IsValid)
                    return false;

                // Each later hole is cut from the result of the previous cut, so the holes
                // accumulate.
                currentBrep = nextBrep;
                appliedAny = true;
            }

            if (!appliedAny || !currentBrep.IsValid)
                return false;

            rebuilt = currentBrep;
            return true;
        }

        /// <summary>
        /// Makes a capped cylinder along the hole normal, centred on the hole center and long
        /// enough to pass through the whole brep. Its length is max(3 × the bbox diagonal, 8 × the
        /// radius, 100 × max(tolerance, DistanceTolerance)). Example: a diagonal of 100 and a
        /// radius of 3 give a length of 300, running from 150 behind the center to 150 ahead of it.
        /// </summary>
        private static bool TryBuildHoleCutterBrep(
            Brep sourceBrep,
            HoleDefinition hole,
            double tolerance,
            out Brep? cutter)
        {
            cutter = null;
            if (sourceBrep == null || !sourceBrep.IsValid || !hole.Center.IsValid || hole.Radius <= RhinoMath.ZeroTolerance)
                return false;

            var direction = hole.Normal;
            if (!direction.IsValid || !direction.Unitize())
                return false;

            var sourceBounds = sourceBrep.GetBoundingBox(true);
            var cutterHalfLength = sourceBounds.IsValid ? sourceBounds.Diagonal.Length * 3.0 : 0.0;
            cutterHalfLength = Math.Max(cutterHalfLength, hole.Radius * 8.0);
            cutterHalfLength = Math.Max(cutterHalfLength, Math.Max(tolerance, DistanceTolerance) * 100.0);
            if (cutterHalfLength <= RhinoMath.ZeroTolerance)
                return false;

            var plane = new Plane(hole.Center - direction * (cutterHalfLength * 0.5), direction);
            if (!plane.IsValid)
                return false;

            var cylinder = new Cylinder(new Circle(plane, hole.Radius), cutterHalfLength);
            if (!cylinder.IsValid)
                return false;

            // Both caps are requested so the cutter is a closed solid for the boolean difference.
            cutter = cylinder.ToBrep(true, true);
            return cutter != null && cutter.IsValid;
        }

        /// <summary>
        /// Picks the piece with the largest absolute volume. If volume mass properties cannot be
        /// computed it falls back to bounding-box volume, and failing that to face count. Only a
        /// strictly greater score replaces the best, so ties keep the earlier piece. It returns
        /// null for empty or all-invalid input.
        /// </summary>
        private static Brep? SelectLargestBrep(Brep[] breps)
        {
            if (breps == null || breps.Length == 0)
                return null;

            Brep? best = null;
            var bestScore = double.NegativeInfinity;
            foreach (var candidate in breps)
            {
                if (candidate == null || !candidate.IsValid)
                    continue;

                var score = double.NegativeInfinity;
                var volumeMass = VolumeMassProperties.Compute(candidate);
                if (volumeMass != null)
                    score = Math.Abs(volumeMass.Volume);

                if (double.IsNegativeInfinity(score))
                {
                    var bounds = candidate.GetBoundingBox(true);
                    if (bounds.IsValid)
                        score = Math.Abs(bounds.Volume);
                }

                if (double.IsNegativeInfinity(score))
                    score = candidate.Faces.Count;

                if (score <= bestScore)
                    continue;

                best = candidate;
                bestScore = score;
            }

            return best;
        }

        /// <summary>
        /// Produces a solid brep for hole booleans. A solid source is duplicated directly; an open
        /// one is passed to TryCreateSolidBrep, whose result decides the return value.
        /// </summary>
        private static bool TryPrepareBrepForHoleBoolean(Brep sourceBrep, double tolerance, out Brep? prepared)
        {
            prepared = null;
            if (sourceBrep == null || !sourceBrep.IsValid)
                return false;

            if (sourceBrep.IsSolid)
            {
                prepared = sourceBrep.DuplicateBrep();
                return prepared != null && prepared.IsValid;
            }

            return TryCreateSolidBrep(new[] { sourceBrep }, tolerance, out prepared);
        }
    }
}
