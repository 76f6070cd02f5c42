/*
 * Turns one sheet-metal brep into layout data: its naked straight edges are traced into an ordered
 * clockwise outline, its largest planar face gives a reference plane, and inward and normal
 * directions are found for individual boundary edges. Several selectors scan candidate faces (the
 * faces next to an edge, the faces of corner breps, the faces of template breps) and rank them by
 * a normal dot product, then by distance to a target point or by containing a probe point, then by
 * area. TryGetFaceSample supplies the normal, centroid and area that these rankings compare.
 * IsPointOnFaceInterior is the trimmed-face test behind the probes on either side of an edge. The
 * fold and corner highlights hand back duplicated faces through out parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;

namespace ModelingCommands
{
    /// <summary>
    /// 钣金加工图录排版命令。
    /// </summary>
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// 取模板 breps/曲线包围盒角点中沿 plane 法向距离最远的点；无有效几何时返回 fallback。
        /// </summary>
        private static Point3d ComputeTemplateBulkPoint(
            IReadOnlyList<Brep> breps,
            IReadOnlyList<Curve> curves,
            Plane plane,
            Point3d fallback)
        {
            // An invalid plane has no usable normal, so the fallback is returned before any corner
            // is measured.
            if (!plane.IsValid)
                return fallback;

            // bestAbs starts below any real distance, so the first valid corner is always taken; a
            // value still negative at the end means no valid geometry was seen.
            double bestAbs = -1.0;
            Point3d best = fallback;

            // Keeps the corner farthest from the plane on either side, because the distance is
            // absolute. Example: plane WorldXY with corners at z = 0 and z = -5 picks a z = -5
            // corner with d = 5. The strict comparison keeps the earliest corner among equal
            // distances.
            void Consider(Point3d v)
            {
                double d = Math.Abs(Vector3d.Multiply(v - plane.Origin, plane.Normal));
                if (d > bestAbs) { bestAbs = d; best = v; }
            }

            if (breps != null)
            {
                foreach (Brep bp in breps)
                {
                    if (bp == null || !bp.IsValid)
                        continue;

                    // GetBoundingBox(true) asks for an accurate box, so the corners follow the
                    // geometry itself rather than its control points.
                    BoundingBox bb = bp.GetBoundingBox(true);
                    if (!bb.IsValid)
                        continue;

                    foreach (Point3d c in bb.GetCorners())
                        Consider(c);
                }
            }

            // Curve corners compete in the same scan as brep corners, so the result is the
            // farthest corner across both lists.
            if (curves != null)
            {
                foreach (Curve cv in curves)
                {
                    if (cv == null || !cv.IsValid)
                        continue;

                    BoundingBox bb = cv.GetBoundingBox(true);
                    if (!bb.IsValid)
                        continue;

                    foreach (Point3d c in bb.GetCorners())
                        Consider(c);
                }
            }

            return bestAbs < 0 ? fallback : best;
        }

        /// <summary>
        /// Traces the naked straight edges into one chained loop of segments, makes the loop
        /// clockwise on referencePlane and rotates it so the segment nearest the top-left target
        /// comes first. isClockwise is true on every return path: early returns keep the default,
        /// and a counter-clockwise loop is reversed before the flag is set.
        /// </summary>
        private static List<LoopSegment> BuildBoundaryLoopSegments(
            Brep brep,
            double tolerance,
            double angleToleranceRad,
            Plane referencePlane,
            double foldMaxContactOffset,
            out bool isClockwise)
        {
            isClockwise = true;
            var segments = new List<LoopSegment>();
            if (brep == null || !brep.IsValid)
                return segments;

            var allEdges = new List<EdgeLineInfo>();
            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge == null)
                    continue;

                // Edges no longer than the tolerance and curved edges are dropped, so slivers and
                // arcs never become segments.
                if (edge.GetLength() <= tolerance)
                    continue;

                if (!edge.IsLinear(tolerance))
                    continue;

                Point3d a = edge.PointAtStart;
                Point3d b = edge.PointAtEnd;
                Vector3d dir = b - a;
                // A chord that cannot be unitized gives no direction, so the edge is skipped
                // rather than stored with an invalid Dir.
                if (!dir.Unitize())
                    continue;

                allEdges.Add(new EdgeLineInfo(edge, a, b, dir, edge.GetLength()));
            }

            var boundaryEdges = new List<BoundaryEdgeInfo>();
            foreach (EdgeLineInfo candidate in allEdges)
            {
                // Only edges with exactly one adjacent face are kept; edges shared by two faces
                // are not part of the outline.
                int[] adjacentFaces = candidate.Edge.AdjacentFaces();
                if (adjacentFaces == null || adjacentFaces.Length != 1)
                    continue;

                // The fold flag is computed once per edge here and carried into each LoopSegment
                // built from that edge.
                bool isFold = IsBoundaryEdgeOnFoldLikeFace(candidate, tolerance, foldMaxContactOffset);
                boundaryEdges.Add(new BoundaryEdgeInfo(candidate, isFold));
            }

            if (boundaryEdges.Count == 0)
                return segments;

            // Rule: The first segment must start at the corner with max left (-X) and max top (Y=Max) of the bounding box.
            BoundingBox bounds = brep.GetBoundingBox(true);
            // Z comes from the box center, leaving minimum X and maximum Y as the coordinates that
            // set the start target.
            var startTarget = new Point3d(bounds.Min.X, bounds.Max.Y, bounds.Center.Z);

            // A negative seed index means no endpoint could be matched, and an empty list is
            // returned.
            Point3d startPoint = FindClosestEndpoint(boundaryEdges, startTarget, tolerance, out int seedIndex);
            if (seedIndex < 0)
                return segments;

            // When an edge is found at the chosen start point it replaces the seed, so the walk
            // begins on an edge that touches startPoint.
            int refinedSeedIndex = FindEdgeAtPoint(boundaryEdges, startPoint, tolerance, true);
            if (refinedSeedIndex >= 0)
                seedIndex = refinedSeedIndex;

            // The endpoint-to-edge-index map is built once and reused by every step of the walk to
            // find the edge sharing the current end.
            Dictionary<PointKey, List<int>> endpointToEdges = BuildEndpointAdjacency(boundaryEdges, tolerance);
            var visited = new HashSet<int>();

            Point3d currentPoint = startPoint;
            int currentEdgeIndex = seedIndex;

            // Each pass adds one edge, so Count + 5 passes is a hard stop if the chain never
            // returns to startPoint; visited is handed to the next-edge lookup on every step.
            for (int guard = 0; guard < boundaryEdges.Count + 5; guard++)
            {
                // TryOrientEdge yields the end point and direction of the edge entered at
                // currentPoint; if it fails, the walk stops and the partial chain is kept.
                if (!TryOrientEdge(boundaryEdges[currentEdgeIndex], currentPoint, tolerance, out Point3d segmentEnd, out Vector3d dir))
                    break;

                segments.Add(new LoopSegment(
                    boundaryEdges[currentEdgeIndex],
                    currentPoint,
                    segmentEnd,
                    dir,
                    boundaryEdges[currentEdgeIndex].Length,
                    boundaryEdges[currentEdgeIndex].IsFold));

                visited.Add(currentEdgeIndex);

                // Check if loop has closed
                if (segments.Count > 1 && PointsClose(segmentEnd, startPoint, tolerance))
                    break;

                // The closing test runs before this lookup, so a closed outline stops above; a
                // failed lookup here leaves an open chain that is still normalized and returned.
                if (!TryGetNextEdgeIndex(endpointToEdges, boundaryEdges, currentEdgeIndex, segmentEnd, dir, visited, tolerance, out int nextEdgeIndex))
                    break;

                currentEdgeIndex = nextEdgeIndex;
                currentPoint = segmentEnd;
            }

            // Fewer than two segments give no meaningful area, so the list is returned with the
            // default clockwise flag.
            if (segments.Count < 2)
                return segments;

            // 统一闭环方向：按整体轮廓在参考平面上的有向面积判断，非顺时针时反转。
            double signedArea = SignedArea(
                segments.Select(s => s.Start).ToList(),
                referencePlane);
            // A negative SignedArea of the segment start points on referencePlane counts as
            // clockwise.
            isClockwise = signedArea < 0.0;
            
            if (!isClockwise)
            {
                // Both reversals are needed, because reversing the list alone would leave each
                // segment pointing the old way. Example: A→B, B→C, C→A becomes C→A, B→C, A→B after
                // the list reverse, then A→C, C→B, B→A after each segment is flipped, a chain that
                // runs round the other way.
                segments.Reverse();
                for (int i = 0; i < segments.Count; i++)
                {
                    segments[i] = segments[i].Reverse();
                }
                isClockwise = true;
            }

            // Reversal moves the start segment away from the front, so the loop is rotated to put
            // the segment closest to the top-left target first again; rotation keeps both cyclic
            // order and direction.
            int anchorIndex = FindSegmentIndexClosestTo(segments, startTarget);
            if (anchorIndex > 0)
                segments = RotateSegments(segments, anchorIndex);

            return segments;
        }

        /// <summary>
        /// Returns the plane of the largest-area face for which TryGetPlane succeeds; on failure
        /// the out plane is WorldXY and the result is false.
        /// </summary>
        private static bool TryGetLayoutReferencePlane(Brep brep, double tolerance, out Plane plane)
        {
            plane = Plane.WorldXY;
            if (brep == null || !brep.IsValid)
                return false;

            BrepFace bestFace = null;
            Plane bestPlane = Plane.WorldXY;
            double bestArea = 0.0;

            foreach (BrepFace face in brep.Faces)
            {
                if (face == null)
                    continue;

                if (!TryGetPlane(face, out Plane facePlane))
                    continue;

                double area = 0.0;
                // Area is measured on a duplicated single face, so it covers only that face's
                // trimmed region; any exception counts as zero area, and that face cannot win.
                try
                {
                    using Brep faceBrep = face.DuplicateFace(true);
                    using AreaMassProperties faceAmp = faceBrep != null ? AreaMassProperties.Compute(faceBrep) : null;
                    area = faceAmp?.Area ?? 0.0;
                }
                catch
                {
                    area = 0.0;
                }

                // The strict comparison keeps the earlier of two equal-area faces, and a zero-area
                // face never beats the starting bestArea of 0.
                if (area <= bestArea)
                {
                    continue;
                }

                bestArea = area;
                bestFace = face;
                bestPlane = facePlane;
            }

            // A best area at or below 1e-10 is treated as having no planar face at all.
            if (bestFace == null || bestArea <= 1e-10 || !bestPlane.IsValid)
                return false;

            plane = bestPlane;

            return true;
        }

        /// <summary>
        /// Applies the same length, linearity and direction filters as the first pass of
        /// BuildBoundaryLoopSegments, but keeps naked and shared edges alike.
        /// </summary>
        private static List<EdgeLineInfo> CollectLinearEdgeInfos(Brep brep, double tolerance)
        {
            var allEdges = new List<EdgeLineInfo>();
            if (brep == null || !brep.IsValid)
                return allEdges;

            foreach (BrepEdge edge in brep.Edges)
            {
                if (edge == null || edge.GetLength() <= tolerance || !edge.IsLinear(tolerance))
                    continue;

                Point3d a = edge.PointAtStart;
                Point3d b = edge.PointAtEnd;
                Vector3d dir = b - a;
                if (!dir.Unitize())
                    continue;

                allEdges.Add(new EdgeLineInfo(edge, a, b, dir, edge.GetLength()));
            }

            return allEdges;
        }

        /// <summary>
        /// Finds the nearest edge that runs parallel or antiparallel to the boundary edge and
        /// overlaps it along the edge line, then returns the unit vector from the boundary line
        /// toward that edge.
        /// </summary>
        private static bool TryGetFoldInwardDirection(
            BoundaryEdgeInfo edge,
            List<EdgeLineInfo> allEdges,
            double angleToleranceRad,
            double maxDistance,
            double tolerance,
            out Vector3d inward)
        {
            inward = Vector3d.Unset;
            if (edge == null || allEdges == null || allEdges.Count == 0)
                return false;

            // Vector3d is a struct, so unitizing this copy leaves edge.Dir untouched.
            Vector3d dir = edge.Dir;
            if (!dir.Unitize())
                return false;

            double nearestDistance = double.MaxValue;
            Vector3d nearestInward = Vector3d.Unset;

            foreach (EdgeLineInfo candidate in allEdges)
            {
                if (ReferenceEquals(candidate.Edge, edge.Edge))
                    continue;

                double angle = Vector3d.VectorAngle(dir, candidate.Dir);
                // A candidate passes when its angle is within tolerance of 0 or of π, so edges
                // running either way along the boundary count as parallel.
                if (angle > angleToleranceRad && Math.Abs(Math.PI - angle) > angleToleranceRad)
                    continue;

                Vector3d toCandidate = candidate.Start - edge.Start;
                // Removing the component along dir leaves the perpendicular offset from the
                // boundary line to the candidate's start; for parallel edges its length is the
                // distance between the two lines.
                Vector3d normalVector = toCandidate - dir * (toCandidate * dir);
                double distance = normalVector.Length;
                if (distance > maxDistance + tolerance)
                    continue;

                // The boundary edge spans 0 to Length along dir from its start, and the
                // candidate's ends are projected onto the same axis. Example: Length 100 and a
                // candidate projecting to 90..150 overlap on 90..100 and it is kept; a candidate
                // at 110..150 is skipped when 110 > 100 + tolerance.
                double edgeMinParam = 0.0;
                double edgeMaxParam = edge.Length;
                double cStart = Vector3d.Multiply(candidate.Start - edge.Start, dir);
                double cEnd = Vector3d.Multiply(candidate.End - edge.Start, dir);
                double candidateMinParam = Math.Min(cStart, cEnd);
                double candidateMaxParam = Math.Max(cStart, cEnd);
                if (Math.Max(edgeMinParam, candidateMinParam) > Math.Min(edgeMaxParam, candidateMaxParam) + tolerance)
                    continue;

                // A collinear candidate has a zero offset and no direction, so it is skipped here
                // even though it passed the distance test.
                if (!normalVector.Unitize())
                    continue;

                // Only a strictly nearer candidate replaces the current one, so the first
                // candidate found at a given distance is kept.
                if (!(distance < nearestDistance))
                    continue;

                nearestDistance = distance;
                nearestInward = normalVector;
            }

            if (nearestDistance < double.MaxValue && nearestInward.IsValid && nearestInward.Length > RhinoMath.ZeroTolerance)
            {
                inward = nearestInward;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Points the unitized reference normal toward the brep's bounding-box center. Example: a
        /// plane at z = 0 with normal +Z and a box center at z = -3 gives a signed value of -3, so
        /// the normal flips to -Z. On an early false return insideNormal still holds the plane
        /// normal or the Z axis. A center lying on the plane keeps the original sign.
        /// </summary>
        private static bool TryGetInsideNormal(Brep brep, Plane referencePlane, out Vector3d insideNormal)
        {
            insideNormal = referencePlane.Normal;
            if (!insideNormal.Unitize())
                insideNormal = Vector3d.ZAxis;

            if (brep == null || !brep.IsValid || !referencePlane.IsValid)
                return false;

            BoundingBox bbox = brep.GetBoundingBox(true);
            // The inaccurate box is computed only when the accurate one is invalid.
            if (!bbox.IsValid)
                bbox = brep.GetBoundingBox(false);
            if (!bbox.IsValid)
                return false;

            Point3d bodyDirectionPoint = bbox.Center;
            double centerSigned = Vector3d.Multiply(bodyDirectionPoint - referencePlane.Origin, insideNormal);
            if (centerSigned < 0)
                insideNormal = -insideNormal;

            return true;
        }

        /// <summary>
        /// At the edge midpoint, finds the direction that lies in the face, runs perpendicular to
        /// the segment and points onto the single adjacent face; the face normal found there is
        /// returned as well. Edges with any other number of adjacent faces fail.
        /// </summary>
        private static bool TryGetFaceInwardDirection(LoopSegment seg, double tolerance, out Vector3d inward, out Vector3d faceNormal)
        {
            inward = Vector3d.Unset;
            faceNormal = Vector3d.Unset;
            if (seg == null)
                return false;

            BrepEdge sourceEdge = seg.Edge?.Edge;
            if (sourceEdge == null)
                return false;

            int[] adjacentFaces = sourceEdge.AdjacentFaces();
            if (adjacentFaces == null || adjacentFaces.Length != 1)
                return false;

            Brep brep = sourceEdge.Brep;
            if (brep == null)
                return false;

            BrepFace face = brep.Faces[adjacentFaces[0]];
            if (face == null)
                return false;

            Point3d midPoint = sourceEdge.PointAtNormalizedLength(0.5);
            double uLocal;
            double vLocal;
            if (!face.ClosestPoint(midPoint, out uLocal, out vLocal))
                return false;

            Vector3d localNormal = face.NormalAt(uLocal, vLocal);
            if (!localNormal.Unitize())
                return false;

            faceNormal = localNormal;

            Vector3d tangent = seg.Dir;
            if (!tangent.Unitize())
                return false;

            // normal × tangent lies in the face's tangent plane and is perpendicular to the edge,
            // so it points either onto the face or off it; the probes below decide which.
            Vector3d candidateInward = Vector3d.CrossProduct(localNormal, tangent);
            if (!candidateInward.Unitize())
                return false;

            // Probes sit at least 1 unit away, or ten tolerances when that is larger. Example:
            // tolerance 0.01 gives 1.0, and tolerance 0.5 gives 5.0.
            double sampleOffset = Math.Max(tolerance * 10.0, 1.0);
            Point3d samplePlus = midPoint + candidateInward * sampleOffset;
            Point3d sampleMinus = midPoint - candidateInward * sampleOffset;

            bool plusOnFace = IsPointOnFaceInterior(face, samplePlus);
            bool minusOnFace = IsPointOnFaceInterior(face, sampleMinus);
            // When both probes land on the face or both miss it, the side is ambiguous and no
            // direction is returned, although faceNormal has already been set.
            if (plusOnFace == minusOnFace)
                return false;

            inward = plusOnFace ? candidateInward : -candidateInward;
            if (!inward.Unitize())
                return false;

            return true;
        }

        /// <summary>
        /// Projects the point onto the underlying surface and tests the projected parameters
        /// against the trims. Interior and boundary hits both count; only Exterior is rejected, and
        /// the point's distance from the surface is not checked.
        /// </summary>
        private static bool IsPointOnFaceInterior(BrepFace face, Point3d point)
        {
            if (face == null)
                return false;

            double u;
            double v;
            if (!face.ClosestPoint(point, out u, out v))
                return false;

            return face.IsPointOnFace(u, v) != PointFaceRelation.Exterior;
        }

        /// <summary>
        /// Builds the fold's inner-face normal as tangent × inward and flips it to agree with the
        /// fallback normal. When the tangent, the inward vector or their cross product cannot be
        /// unitized, it returns the fallback, or the Z axis when no fallback is usable.
        /// </summary>
        private static Vector3d ResolveFoldInnerFaceNormal(
            LoopSegment seg,
            Vector3d inward,
            Vector3d fallbackFaceNormal)
        {
            Vector3d fallback = fallbackFaceNormal;
            // Short-circuit evaluation means Unitize runs only on a valid fallback; an unusable
            // fallback becomes Unset, which turns off the sign alignment below.
            if (!fallback.IsValid || !fallback.Unitize())
                fallback = Vector3d.Unset;

            if (seg == null)
            {
                return fallback.IsValid ? fallback : Vector3d.ZAxis;
            }

            Vector3d tangent = seg.Dir;
            if (!tangent.Unitize())
            {
                return fallback.IsValid ? fallback : Vector3d.ZAxis;
            }

            Vector3d candidateInward = inward;
            if (!candidateInward.Unitize())
            {
                return fallback.IsValid ? fallback : Vector3d.ZAxis;
            }

            Vector3d innerNormal = Vector3d.CrossProduct(tangent, candidateInward);
            if (!innerNormal.Unitize())
            {
                return fallback.IsValid ? fallback : Vector3d.ZAxis;
            }

            if (fallback.IsValid)
            {
                // Only the sign comes from the fallback. Example: innerNormal (0,0,1) with
                // fallback (0.2,0,-0.98) gives a negative dot, so (0,0,-1) is returned.
                double dot = Vector3d.Multiply(innerNormal, fallback);
                if (dot < 0.0)
                    innerNormal = -innerNormal;
            }

            return innerNormal;
        }

        /// <summary>
        /// Chooses one of the faces next to the segment's source edge as the fold's inner face and
        /// returns a duplicate of it as the highlight. When that face can be sampled, the call also
        /// fills its normal and point, plus an optional constraint reference with its contact
        /// offset and inward direction. A resolved strip width above maxContactOffset rejects the
        /// whole call.
        /// </summary>
        private static bool TryBuildFoldInnerFaceHighlight(
            LoopSegment seg,
            Vector3d inward,
            Vector3d expectedNormal,
            double tolerance,
            string diagnosticTag,
            out Brep highlightFace,
            out int faceIndex,
            out Vector3d faceNormal,
            out Point3d facePoint,
            out Vector3d inwardFromFace,
            out Vector3d contactOffsetFromBoundary,
            out FaceEdgeConstraintRef constraintReference,
            double maxContactOffset)
        {
            highlightFace = null;
            faceIndex = -1;
            faceNormal = Vector3d.Unset;
            facePoint = Point3d.Unset;
            inwardFromFace = Vector3d.Unset;
            // Outputs start as Unset or Zero so callers can tell which optional results were
            // filled; the contact offset defaults to Zero rather than Unset.
            contactOffsetFromBoundary = Vector3d.Zero;
            constraintReference = FaceEdgeConstraintRef.Unset;
            if (seg == null)
                return false;

            BrepEdge sourceEdge = seg.Edge?.Edge;
            if (sourceEdge == null)
                return false;

            int[] adjacentFaces = sourceEdge.AdjacentFaces();
            // Unlike TryGetFaceInwardDirection, any positive number of adjacent faces is accepted
            // here.
            if (adjacentFaces == null || adjacentFaces.Length == 0)
                return false;

            Brep brep = sourceEdge.Brep;
            if (brep == null || !brep.IsValid)
                return false;

            Point3d mid = sourceEdge.PointAtNormalizedLength(0.5);
            double sampleOffset = Math.Max(tolerance * 10.0, 1.0);
            Vector3d sampleDir = inward;
            sampleDir.Unitize();
            // testPoint is the midpoint moved inward by the same probe offset as in
            // TryGetFaceInwardDirection; a face that contains it ranks above one that does not.
            Point3d testPoint = mid + sampleDir * sampleOffset;
            Vector3d desired = expectedNormal;
            // Without a valid expected normal, every sampled face scores a normalDot of 0, so
            // inside and area decide the ranking.
            bool hasDesired = desired.IsValid && desired.Unitize();

            int bestIndex = -1;
            bool bestInside = false;
            double bestNormalDot = double.NegativeInfinity;
            double bestArea = double.NegativeInfinity;

            // Ranks adjacent faces in this order: the first face seen, then a face containing
            // testPoint over one that does not, then a normalDot higher by more than
            // DistanceTolerance, then, at equal normalDot, a larger area. It writes the outer
            // best* variables only when some face qualifies, so a failed pass leaves them
            // untouched.
            bool TrySelectBestAdjacentFace(bool requireNormalMatch, string mode)
            {
                int localIndex = -1;
                bool localInside = false;
                double localNormalDot = double.NegativeInfinity;
                double localArea = double.NegativeInfinity;

                foreach (int adjFaceIndex in adjacentFaces)
                {
                    if (adjFaceIndex < 0 || adjFaceIndex >= brep.Faces.Count)
                        continue;

                    BrepFace adjFace = brep.Faces[adjFaceIndex];
                    if (adjFace == null)
                        continue;

                    bool inside = IsPointOnFaceInterior(adjFace, testPoint);
                    double normalDot = double.NegativeInfinity;
                    if (TryGetFaceSample(adjFace, out Vector3d adjNormal, out _, out _))
                    {
                        normalDot = hasDesired ? Vector3d.Multiply(adjNormal, desired) : 0.0;
                    }

                    WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} mode={mode} face={adjFaceIndex} inside={inside} normalDot={normalDot:F6} areaPending=YES"));
                    // The strict pass compares the absolute dot, so a face whose normal points
                    // opposite the expected normal still matches; faces that could not be sampled
                    // are dropped only in this pass.
                    if (requireNormalMatch && hasDesired && (double.IsNegativeInfinity(normalDot) || Math.Abs(normalDot) < InnerFaceNormalCosThreshold))
                        continue;

                    using AreaMassProperties amp = AreaMassProperties.Compute(adjFace);
                    // Area is computed only for faces that pass the filter, which is why the first
                    // diagnostic line for a face reports it as pending.
                    double faceArea = amp?.Area ?? 0.0;
                    WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} mode={mode} face={adjFaceIndex} inside={inside} normalDot={normalDot:F6} area={faceArea:F4}"));

                    bool better = false;
                    if (localIndex < 0)
                    {
                        better = true;
                    }
                    else if (inside != localInside)
                    {
                        // When inside differs from the current best, this face wins only if it is
                        // the one that contains testPoint.
                        better = inside;
                    }
                    else if (normalDot > localNormalDot + DistanceTolerance)
                    {
                        better = true;
                    }
                    else if (Math.Abs(normalDot - localNormalDot) <= DistanceTolerance && faceArea > localArea + Math.Max(tolerance, 1e-8))
                    {
                        better = true;
                    }

                    if (!better)
                        continue;

                    localInside = inside;
                    localNormalDot = normalDot;
                    localArea = faceArea;
                    localIndex = adjFaceIndex;
                }

                if (localIndex < 0)
                    return false;

                bestIndex = localIndex;
                bestInside = localInside;
                bestNormalDot = localNormalDot;
                bestArea = localArea;
                return true;
            }

            bool usedRelaxedFallback = false;
            bool hasStrictMatch = TrySelectBestAdjacentFace(true, "strict");
            // The relaxed pass runs only with an expected normal, because without one the strict
            // pass filtered nothing and a second pass would pick the same face.
            if (!hasStrictMatch && hasDesired)
            {
                usedRelaxedFallback = TrySelectBestAdjacentFace(false, "relaxed");
                if (usedRelaxedFallback)
                {
                    WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} warning: relaxed-normal fallback selected face={bestIndex} normalDot={bestNormalDot:F6} area={bestArea:F4}"));
                }
            }

            if (bestIndex < 0)
            {
                WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} failed: no adjacent face matched boundary edge={sourceEdge.EdgeIndex} adjacentFaceCount={adjacentFaces.Length}"));
                return false;
            }

            BrepFace selectedFace = brep.Faces[bestIndex];
            if (selectedFace == null)
                return false;

            WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} selectedFace={bestIndex} inside={bestInside} normalDot={bestNormalDot:F6} area={bestArea:F4} relaxedFallback={(usedRelaxedFallback ? "YES" : "NO")}"));

            Brep faceBrep = selectedFace.DuplicateFace(true);
            if (faceBrep == null || !faceBrep.IsValid)
                return false;

            // Normal, point and constraint outputs are filled only when the face samples and the
            // segment direction unitizes; otherwise the face is still returned with those outputs
            // at their defaults.
            if (TryGetFaceSample(selectedFace, out Vector3d nSample, out Point3d pSample, out _))
            {
                faceNormal = nSample;
                facePoint = pSample;
                Vector3d boundaryTangent = seg.Dir;
                if (boundaryTangent.Unitize())
                {
                    // An unresolved strip width is tolerated, but a resolved width above
                    // maxContactOffset plus tolerance rejects the face, and a limit at or below
                    // ZeroTolerance turns the check off. Example: width 12 against a limit of 10
                    // with tolerance 0.01 is rejected.
                    if (!TryGetFoldFaceStripWidth(
                        selectedFace,
                        sourceEdge,
                        boundaryTangent,
                        faceNormal,
                        mid,
                        tolerance,
                        out double selectedStripWidth,
                        out Vector3d _))
                    {
                        WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} warning: selected face={bestIndex} has no resolved strip width against boundary edge={sourceEdge.EdgeIndex}; will continue and allow boundary-edge fallback."));
                    }
                    else if (maxContactOffset > RhinoMath.ZeroTolerance && selectedStripWidth > maxContactOffset + tolerance)
                    {
                        WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} rejected: selected face={bestIndex} stripWidth={selectedStripWidth:F4} exceeds maxContactOffset={maxContactOffset:F4}; large fold face is not eligible for corner placement/highlight."));
                        return false;
                    }

                    // A missing constraint reference only leaves its three outputs at their
                    // defaults; the highlight is still returned.
                    if (TryBuildFoldConstraintReference(
                        selectedFace,
                        sourceEdge,
                        bestIndex,
                        faceNormal,
                        facePoint,
                        boundaryTangent,
                        mid,
                        tolerance,
                        out var refChosen,
                        out var contactOffset,
                        out var selectedInward,
                        maxContactOffset))
                    {
                        constraintReference = refChosen;
                        contactOffsetFromBoundary = contactOffset;
                        inwardFromFace = selectedInward;
                    }
                    else
                    {
                        WriteCornerFitDiagnostic(FormattableString.Invariant($"[CornerFitFoldPick] {diagnosticTag} warning: selected face={bestIndex} has no valid internal fold constraint edge against boundary edge={sourceEdge.EdgeIndex}; boundary-edge fallback may be used."));
                    }
                }
            }

            highlightFace = faceBrep;
            // bestIndex indexes the source brep's faces, not the single-face duplicate that is
            // handed out.
            ApplyFoldHighlightFaceMetadata(highlightFace, bestIndex);
            faceIndex = bestIndex;
            return true;
        }

        /// <summary>
        /// Scans every face of every corner brep and returns a duplicate of the best one: a higher
        /// dot with targetNormal beyond DistanceTolerance first, then a centroid nearer
        /// targetPoint, then a larger area.
        /// </summary>
        private static bool TryBuildCornerInnerFaceHighlight(
            IReadOnlyList<Brep> cornerBreps,
            Vector3d targetNormal,
            bool hasTargetNormal,
            Point3d targetPoint,
            bool hasTargetPoint,
            double tolerance,
            out Brep highlightFace)
        {
            highlightFace = null;
            if (cornerBreps == null || cornerBreps.Count == 0)
                return false;

            BrepFace bestFace = null;
            double bestDot = double.NegativeInfinity;
            double bestCenterDistance = double.MaxValue;
            double bestArea = double.NegativeInfinity;

            foreach (Brep brep in cornerBreps)
            {
                if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
                    continue;

                for (int i = 0; i < brep.Faces.Count; i++)
                {
                    BrepFace face = brep.Faces[i];
                    if (!TryGetFaceSample(face, out Vector3d normal, out Point3d center, out double area))
                        continue;

                    double dot = hasTargetNormal ? Vector3d.Multiply(normal, targetNormal) : 0.0;
                    // Unlike the strict fold pass, this filter uses the signed dot, so faces that
                    // point away from targetNormal are excluded.
                    if (hasTargetNormal && dot < InnerFaceNormalCosThreshold)
                        continue;

                    // Without a target normal or target point, that score is 0 for every face and
                    // never separates candidates. Squared distances are compared, so the tie
                    // margin is tolerance squared with a floor of 1e-8; for example, tolerance
                    // 0.01 gives 1e-4.
                    double centerDistance = hasTargetPoint ? center.DistanceToSquared(targetPoint) : 0.0;

                    bool better = false;
                    if (bestFace == null)
                    {
                        better = true;
                    }
                    else if (dot > bestDot + DistanceTolerance)
                    {
                        better = true;
                    }
                    else if (Math.Abs(dot - bestDot) <= DistanceTolerance &&
                             centerDistance < bestCenterDistance - Math.Max(tolerance * tolerance, 1e-8))
                    {
                        better = true;
                    }
                    else if (Math.Abs(dot - bestDot) <= DistanceTolerance &&
                             Math.Abs(centerDistance - bestCenterDistance) <= Math.Max(tolerance * tolerance, 1e-8) &&
                             area > bestArea + Math.Max(tolerance, 1e-8))
                    {
                        better = true;
                    }

                    if (!better)
                        continue;

                    bestFace = face;
                    bestDot = dot;
                    bestCenterDistance = centerDistance;
                    bestArea = area;
                }
            }

            if (bestFace == null)
                return false;

            Brep faceBrep = bestFace.DuplicateFace(true);
            if (faceBrep == null || !faceBrep.IsValid)
                return false;

            highlightFace = faceBrep;
            return true;
        }

        /// <summary>
        /// Takes the normal at the middle of the surface's parameter domain, and replaces center
        /// with the area centroid whenever area properties are available; area stays 0 when they
        /// are not. A face whose normal or point at the domain midpoint is invalid is rejected.
        /// </summary>
        private static bool TryGetFaceSample(
            BrepFace face,
            out Vector3d normal,
            out Point3d center,
            out double area)
        {
            normal = Vector3d.Unset;
            center = Point3d.Unset;
            area = 0.0;

            if (face == null)
                return false;

            // ParameterAt(0.5) is the midpoint of each domain interval and does not depend on the
            // trims.
            double u = face.Domain(0).ParameterAt(0.5);
            double v = face.Domain(1).ParameterAt(0.5);
            Point3d p = face.PointAt(u, v);
            Vector3d n = face.NormalAt(u, v);
            if (!n.IsValid || !n.Unitize())
                return false;

            if (!p.IsValid)
                return false;

            using AreaMassProperties amp = AreaMassProperties.Compute(face);
            if (amp != null)
            {
                area = amp.Area;
                if (amp.Centroid.IsValid)
                    p = amp.Centroid;
            }

            normal = n;
            center = p;
            return true;
        }

        /// <summary>
        /// Succeeds only for an area above RhinoMath.ZeroTolerance; on failure area still holds the
        /// computed value, which may be 0.
        /// </summary>
        private static bool TryGetFaceArea(BrepFace face, out double area)
        {
            area = 0.0;
            if (face == null)
                return false;

            using AreaMassProperties amp = AreaMassProperties.Compute(face);
            area = amp?.Area ?? 0.0;
            return area > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// Finds the template face that best matches a tagged normal and point, using the same
        /// three-step ranking as the corner search. It also reports how far the tagged point lies
        /// from that face's plane, measured along the face normal.
        /// </summary>
        private static bool TryResolveTemplateInnerFaceReference(
            IReadOnlyList<Brep> breps,
            Vector3d taggedNormal,
            Point3d taggedPoint,
            bool hasTaggedPoint,
            double tolerance,
            out Vector3d resolvedNormal,
            out Point3d resolvedPoint,
            out double pointOffset)
        {
            resolvedNormal = Vector3d.Unset;
            resolvedPoint = Point3d.Unset;
            pointOffset = 0.0;
            if (breps == null || breps.Count == 0)
                return false;

            Vector3d target = taggedNormal;
            bool hasTarget = target.IsValid && target.Unitize();
            // With a tagged point the normal filter loosens to a cosine of 0.5, so normals within
            // 60 degrees pass and the point then decides among them; without one,
            // InnerFaceNormalCosThreshold applies.
            double normalThreshold = hasTaggedPoint ? 0.5 : InnerFaceNormalCosThreshold;

            bool found = false;
            double bestDot = double.NegativeInfinity;
            double bestCenterDistance = double.MaxValue;
            double bestArea = double.NegativeInfinity;
            Vector3d bestNormal = Vector3d.Unset;
            Point3d bestPoint = Point3d.Unset;

            foreach (Brep brep in breps)
            {
                if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
                    continue;

                foreach (BrepFace face in brep.Faces)
                {
                    if (!TryGetFaceSample(face, out Vector3d normal, out Point3d center, out double area))
                        continue;

                    double dot = hasTarget ? Vector3d.Multiply(normal, target) : 0.0;
                    if (hasTarget && dot < normalThreshold)
                        continue;

                    double centerDistance = hasTaggedPoint ? center.DistanceToSquared(taggedPoint) : 0.0;
                    // The first accepted face is taken outright; each later face must beat it by
                    // the tolerance margins.
                    bool better = !found;
                    if (!better)
                    {
                        if (dot > bestDot + DistanceTolerance)
                            better = true;
                        else if (Math.Abs(dot - bestDot) <= DistanceTolerance &&
                                 centerDistance < bestCenterDistance - Math.Max(tolerance * tolerance, 1e-8))
                            better = true;
                        else if (Math.Abs(dot - bestDot) <= DistanceTolerance &&
                                 Math.Abs(centerDistance - bestCenterDistance) <= Math.Max(tolerance * tolerance, 1e-8) &&
                                 area > bestArea + Math.Max(tolerance, 1e-8))
                            better = true;
                    }

                    if (!better)
                        continue;

                    found = true;
                    bestDot = dot;
                    bestCenterDistance = centerDistance;
                    bestArea = area;
                    bestNormal = normal;
                    bestPoint = center;
                }
            }

            if (!found || !bestPoint.IsValid || !bestNormal.IsValid)
                return false;

            if (!bestNormal.Unitize())
                return false;

            resolvedNormal = bestNormal;
            resolvedPoint = bestPoint;
            // The offset counts only the separation along the resolved normal. Example: best
            // centroid (0,0,2), tagged point (5,5,0) and normal (0,0,1) give an offset of 2.
            pointOffset = hasTaggedPoint
                ? Math.Abs(Vector3d.Multiply(bestPoint - taggedPoint, bestNormal))
                : 0.0;
            return true;
        }
    }
}
