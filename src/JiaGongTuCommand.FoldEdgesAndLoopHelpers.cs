/*
 * Decides whether a boundary edge of a Brep lies on a narrow fold strip, and provides the helpers
 * that walk boundary edges into ordered loops. The fold test runs IsBoundaryEdgeOnFoldLikeFace,
 * then TryFindParallelFoldSupportEdge, then TryGetParallelEdgeOffsetAndOverlap. A naked edge
 * passes when its one face has another straight edge that is shared with a larger face, runs
 * nearly parallel to it, overlaps it along its direction and lies a bounded distance to one side.
 * TryGetFoldFaceStripWidth, TryGetFaceParallelEdgeOffset and HasParallelInternalFoldEdge reuse the
 * same overlap-and-offset test with simpler selection rules. The loop helpers file edge endpoints
 * under PointKey so TryGetNextEdgeIndex can choose the straightest continuation at each vertex,
 * while SignedArea gives a point loop's winding and RotateSegments changes a loop's starting
 * segment.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics.CodeAnalysis;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Checks that candidateEdge overlaps boundaryEdge along edgeDirection and is offset from it
        /// (measured along inPlanePerp) by more than a small minimum distance.
        /// </summary>
        private static bool TryGetParallelEdgeOffsetAndOverlap(
            BrepEdge boundaryEdge,
            Point3d boundaryMid,
            BrepEdge candidateEdge,
            Vector3d edgeDirection,
            Vector3d inPlanePerp,
            double tolerance,
            out double signedOffset,
            out double absOffset,
            out double overlapLength)
        {
            // Every output is zeroed first, so each false return still leaves defined values; a
            // late failure can leave overlapLength holding the computed value.
            signedOffset = 0.0;
            absOffset = 0.0;
            overlapLength = 0.0;

            if (boundaryEdge == null || candidateEdge == null || !boundaryMid.IsValid)
            {
                return false;
            }

            // Local copies are unitized so the dot products below are true lengths along each
            // axis; a zero direction or zero perpendicular makes the test meaningless and returns
            // false.
            Vector3d dir = edgeDirection;
            if (!dir.Unitize())
            {
                return false;
            }

            Vector3d perp = inPlanePerp;
            if (!perp.Unitize())
            {
                return false;
            }


            // ---- Check 1: overlap along the main direction ----
            // Project the candidate along `dir`; its projected span must overlap the boundary's span.
            Point3d bStart = boundaryEdge.PointAtStart;
            // The boundary is handled as the chord between its endpoints; bLine is used only for
            // its sense, and it fails to unitize when start and end coincide.
            Point3d bEnd = boundaryEdge.PointAtEnd;
            Vector3d bLine = bEnd - bStart;
            if (!bLine.Unitize())
            {
                return false;
            }
            // Swapping makes bStart the end that lies first along dir, so the boundary occupies
            // the parameter range [0, bLength] for the projections below.
            if (Vector3d.Multiply(bLine, dir) < 0.0)
            {
                Point3d swap = bStart;
                bStart = bEnd;
                bEnd = swap;
            }

            // Arc length is the span end; for a straight edge it equals the chord length, and an
            // edge no longer than tolerance cannot carry an overlap.
            double bLength = boundaryEdge.GetLength();
            if (bLength <= tolerance)
            {
                return false;
            }

            Point3d cStart = candidateEdge.PointAtStart;
            Point3d cEnd = candidateEdge.PointAtEnd;
            // tA and tB are the candidate endpoints' positions along dir measured from bStart, so
            // the candidate's own direction does not matter once min and max are taken.
            double tA = Vector3d.Multiply(cStart - bStart, dir);
            double tB = Vector3d.Multiply(cEnd - bStart, dir);
            double sMin = Math.Min(tA, tB);
            double sMax = Math.Max(tA, tB);   
            // The overlap is the intersection of [0, bLength] with [sMin, sMax]. Example: boundary
            // length 100, candidate ends projecting to 120 and 40 give sMin 40, sMax 120, overlap
            // from 40 to 100, length 60.
            double overlapStart = Math.Max(0.0, sMin);
            double overlapEnd = Math.Min(bLength, sMax);
            overlapLength = overlapEnd - overlapStart;
            // Disjoint spans give a negative length and touching spans give about zero; both fail
            // here.
            if (overlapLength <= tolerance)
            {
                return false;
            }

            // ---- Check 2: offset from the boundary ----
            // Measure the candidate midpoint's offset along `perp` and require it to exceed a small minimum.
            Point3d candidateMid = 0.5 * (cStart + cEnd);
            // The offset compares midpoints along perp only, so sliding the candidate along the
            // edge does not change it when perp is orthogonal to dir; the sign tells which side of
            // the boundary the candidate lies on.
            signedOffset = Vector3d.Multiply(candidateMid - boundaryMid, perp);
            absOffset = Math.Abs(signedOffset);

            // The minimum offset is ten tolerances, floored at 0.0001. With tolerance 0.001 it is
            // 0.01, so an edge collinear with the boundary is never reported.
            double minOffset = Math.Max(tolerance * 10.0, 0.0001);
            return absOffset > minOffset;
        }

        /// <summary>
        /// Searches the face's other edges for a fold support edge: straight, shared with a second
        /// face larger than this one, within about 11.5° of the boundary (|cos| ≥ 0.98) in either
        /// sense, overlapping it, and offset by more than the minimum and at most maxOffset plus
        /// tolerance. Among qualifiers it keeps the smallest offset, then the longest overlap, then
        /// the larger other face, each compared with a tolerance band.
        /// </summary>
        private static bool TryFindParallelFoldSupportEdge(
            BrepFace face,
            int faceIndex,
            BrepEdge boundaryEdge,
            Vector3d edgeDirection,
            Vector3d faceNormal,
            Point3d boundaryMid,
            double tolerance,
            double maxOffset,
            out BrepEdge supportEdge,
            out Vector3d resolvedDirection,
            out Vector3d inwardFromFace,
            out Vector3d contactOffsetFromBoundary,
            out double currentFaceArea,
            out double otherFaceArea,
            out double supportOffset,
            out double overlapLength)
        {
            // resolvedDirection stays Unset unless a support edge is chosen, and the final return
            // relies on that.
            supportEdge = null;
            resolvedDirection = Vector3d.Unset;
            inwardFromFace = Vector3d.Unset;
            contactOffsetFromBoundary = Vector3d.Zero;
            currentFaceArea = 0.0;
            otherFaceArea = 0.0;
            supportOffset = 0.0;
            overlapLength = 0.0;

            if (face == null || boundaryEdge == null || !boundaryMid.IsValid)
            {
                return false;
            }

            Vector3d dir = edgeDirection;
            if (!dir.Unitize())
            {
                return false;
            }

            // An unset or zero normal is replaced by the face normal at the surface point closest
            // to the boundary midpoint.
            Vector3d normal = faceNormal;
            if (!normal.IsValid || !normal.Unitize())
            {
                if (!face.ClosestPoint(boundaryMid, out double u, out double v))
                {
                    return false;
                }

                normal = face.NormalAt(u, v);
                if (!normal.Unitize())
                {
                    return false;
                }
            }

            // normal × dir lies in the face's tangent plane at right angles to the edge; its sign
            // is arbitrary until the probes below choose a side.
            Vector3d perp = Vector3d.CrossProduct(normal, dir);
            if (!perp.Unitize())
            {
                return false;
            }

            // Probes sit one unit, or ten tolerances if larger, on each side of the midpoint; with
            // tolerance 0.001 they are 1.0 away. Only when exactly one probe lies on the face does
            // it fix the inward side.
            double probeDistance = Math.Max(tolerance * 10.0, 1.0);
            Point3d positiveProbe = boundaryMid + perp * probeDistance;
            Point3d negativeProbe = boundaryMid - perp * probeDistance;
            bool positiveInside = IsPointOnFaceInterior(face, positiveProbe);
            bool negativeInside = IsPointOnFaceInterior(face, negativeProbe);

            if (positiveInside != negativeInside)
            {
                inwardFromFace = positiveInside ? perp : -perp;
            }
            else
            {
                // If interior probing is ambiguous, keep the local plane-space perpendicular direction.
                inwardFromFace = perp;
            }

            // The current face's area is needed before the loop because every candidate's other
            // face is compared against it.
            if (!TryGetFaceArea(face, out currentFaceArea))
            {
                return false;
            }

            double minOffsetLimit = Math.Max(tolerance * 10.0, 0.0001);
            // A positive finite maxOffset becomes the upper limit plus one tolerance of slack;
            // zero, negative or infinite values mean no upper limit.
            double maxOffsetLimit = maxOffset > RhinoMath.ZeroTolerance && !double.IsInfinity(maxOffset)
                ? maxOffset + tolerance
                : double.MaxValue;
            double bestOffset = double.MaxValue;
            double bestOverlap = double.NegativeInfinity;
            double bestOtherArea = double.NegativeInfinity;

            // AdjacentEdges lists the edges bounding this face, including the boundary itself,
            // which the index test below skips.
            int[] adjacentEdgeIndices = face.AdjacentEdges();
            Brep brep = face.Brep;
            if (adjacentEdgeIndices == null || adjacentEdgeIndices.Length == 0 || brep == null || !brep.IsValid)
            {
                return false;
            }

            foreach (int adjacentEdgeIndex in adjacentEdgeIndices)
            {
                if (adjacentEdgeIndex < 0 || adjacentEdgeIndex >= brep.Edges.Count)
                {
                    continue;
                }

                BrepEdge candidateEdge = brep.Edges[adjacentEdgeIndex];
                // Linearity is tested with the larger of the passed tolerance and
                // DistanceTolerance, and the boundary is excluded by edge index.
                if (candidateEdge == null ||
                    !candidateEdge.IsValid ||
                    !candidateEdge.IsLinear(Math.Max(tolerance, DistanceTolerance)) ||
                    candidateEdge.EdgeIndex == boundaryEdge.EdgeIndex)
                {
                    continue;
                }

                int[] candidateFaces = candidateEdge.AdjacentFaces();
                // An edge with fewer than two faces is naked and cannot separate this face from
                // another.
                if (candidateFaces == null || candidateFaces.Length < 2)
                {
                    continue;
                }

                int otherFaceIndex = -1;
                // The first listed face other than this one is taken; on an edge with more than
                // two faces the rest are ignored.
                foreach (int adjacentFaceIndex in candidateFaces)
                {
                    if (adjacentFaceIndex == faceIndex)
                    {
                        continue;
                    }

                    otherFaceIndex = adjacentFaceIndex;
                    break;
                }

                // The other face must exist and have a computable area; the test that follows then
                // demands it be larger than the current face by more than max(tolerance,
                // DistanceTolerance), so equal faces do not qualify.
                if (otherFaceIndex < 0 ||
                    otherFaceIndex >= brep.Faces.Count ||
                    !TryGetFaceArea(brep.Faces[otherFaceIndex], out double otherArea))
                {
                    continue;
                }

                // The face on the other side of the support edge must be larger than the current face.
                if (currentFaceArea >= otherArea - Math.Max(tolerance, DistanceTolerance))
                {
                    continue;
                }

                Vector3d candidateDir = candidateEdge.PointAtEnd - candidateEdge.PointAtStart;
                // |cos| ≥ 0.98 admits edges within about 11.5° of the boundary, whether they run
                // with it or against it.
                if (!candidateDir.Unitize() || Math.Abs(Vector3d.Multiply(candidateDir, dir)) < 0.98)
                {
                    continue;
                }

                // The offset is measured along inwardFromFace, so a positive signedOffset places
                // the candidate on the interior side found by probing.
                if (!TryGetParallelEdgeOffsetAndOverlap(
                        boundaryEdge,
                        boundaryMid,
                        candidateEdge,
                        dir,
                        inwardFromFace,
                        tolerance,
                        out double signedOffset,
                        out double offset,
                        out double overlap))
                {
                    continue;
                }

                // The overlap must be at least a fraction of the offset.
                var minOverlapFromOffsetRatio = Math.Max(minOffsetLimit, offset * FoldSupportMinOverlapToOffsetRatio);
                // Overlap must reach 40% of the offset but never less than the minimum offset.
                // Example: offset 20 needs overlap of at least 8 minus tolerance, so a short edge
                // far from the boundary is rejected.
                if (overlap + tolerance < minOverlapFromOffsetRatio)
                {
                    continue;
                }

                // The lower bound matches the one inside the overlap test; the upper bound comes
                // from maxOffset.
                if (offset <= minOffsetLimit || offset > maxOffsetLimit)
                {
                    continue;
                }

                // The first qualifier wins outright. A later one replaces it only when its offset
                // is smaller by more than the band, or the offsets tie within the band and its
                // overlap is clearly longer, or both tie and its other face is clearly larger.
                // Example with band 0.001: best offset 20.0000 with overlap 40, candidate 20.0005
                // with overlap 50, replaces it.
                var becomeBest = false;
                if (supportEdge == null)
                {
                    becomeBest = true;
                }
                else
                {
                    if (offset < bestOffset - Math.Max(tolerance, DistanceTolerance))
                    {
                        becomeBest = true;
                    }
                    else if (Math.Abs(offset - bestOffset) <= Math.Max(tolerance, DistanceTolerance))
                    {
                        if (overlap > bestOverlap + Math.Max(tolerance, DistanceTolerance))
                        {
                            becomeBest = true;
                        }
                        else if (Math.Abs(overlap - bestOverlap) <= Math.Max(tolerance, DistanceTolerance))
                        {
                            // Near ties: prefer the larger other face.
                            if (otherArea > bestOtherArea + Math.Max(tolerance, DistanceTolerance))
                            {
                                becomeBest = true;
                            }
                        }
                    }
                }

                if (becomeBest)
                {
                    supportEdge = candidateEdge;
                    resolvedDirection = candidateDir;
                    // The reported direction is flipped to agree with dir, so callers get the same
                    // sense however the support edge is parameterized.
                    if (Vector3d.Multiply(resolvedDirection, dir) < 0.0)
                    {
                        resolvedDirection = -resolvedDirection;
                    }

                    // The contact vector runs from the boundary midpoint along the inward
                    // direction by the signed offset, so it points to the support edge's side.
                    contactOffsetFromBoundary = inwardFromFace * signedOffset;

                    otherFaceArea = otherArea;
                    supportOffset = offset;
                    overlapLength = overlap;
                    bestOffset = offset;
                    bestOverlap = overlap;
                    bestOtherArea = otherArea;
                }
            }

            return supportEdge != null && resolvedDirection.IsValid;
        }

        /// <summary>
        /// 计算 fold 面内与 boundaryEdge 平行的内部 edge 相对 boundaryEdge 的偏移向量。
        /// 偏移向量沿 inPlanePerp 方向，取两条 edge 中点在该方向上的投影差。
        /// 找不到平行内部 edge 时返回 false。
        /// </summary>
        private static bool TryGetFaceParallelEdgeOffset(
            BrepFace face,
            BrepEdge boundaryEdge,
            Vector3d edgeDir,
            Point3d boundaryMid,
            Vector3d inPlanePerp,
            double tolerance,
            out Vector3d offset)
        {
            offset = Vector3d.Zero;
            if (face == null)
            {
                return false;
            }

            Vector3d dir = edgeDir;
            if (!dir.Unitize())
            {
                return false;
            }

            Vector3d perp = inPlanePerp;
            if (!perp.Unitize())
            {
                return false;
            }

            Brep brep = face.Brep;
            if (brep == null || !brep.IsValid)
            {
                return false;
            }

            int[] adjacentEdgeIndices = face.AdjacentEdges();
            if (adjacentEdgeIndices == null || adjacentEdgeIndices.Length == 0)
            {
                return false;
            }

            // A null boundary gives index -1, so no edge is skipped by index; the overlap helper
            // then rejects every candidate, because it needs the boundary.
            int boundaryEdgeIndex = boundaryEdge != null ? boundaryEdge.EdgeIndex : -1;
            double minOffsetLimit = Math.Max(tolerance * 10.0, 0.0001);

            // 找一条与 boundaryEdge 平行的「内部 edge」。
            // 内部 edge 是当前 fold 面 adjacent 的另一条直线段，方向必须跟 edgeDir 极接近平行（|cos| ≥ 0.98）。
            // 如果有多条内部平行 edge，选择偏移最小的那条。
            bool supportFound = false;
            double supportOffset = double.MaxValue;
            double supportSigned = 0.0;
            foreach (int idx in adjacentEdgeIndices)
            {
                if (idx < 0 || idx >= brep.Edges.Count)
                {
                    continue;
                }
                BrepEdge edge = brep.Edges[idx];
                // Linearity here uses DistanceTolerance alone, and no adjacent-face count or area
                // comparison is applied, unlike the fold support search.
                if (edge == null || !edge.IsValid || !edge.IsLinear(DistanceTolerance))
                {
                    continue;
                }
                if (boundaryEdgeIndex >= 0 && edge.EdgeIndex == boundaryEdgeIndex)
                {
                    // 跳过 boundaryEdge 自身
                    continue;
                }

                Point3d edgeStart = edge.PointAtStart;
                Vector3d candidateDir = edge.PointAtEnd - edgeStart;
                if (!candidateDir.Unitize())
                {
                    continue;
                }
                if (Math.Abs(Vector3d.Multiply(candidateDir, dir)) < 0.98)
                {
                    continue;
                }

                if (!TryGetParallelEdgeOffsetAndOverlap(
                        boundaryEdge,
                        boundaryMid,
                        edge,
                        dir,
                        perp,
                        tolerance,
                        out double signedOffset,
                        out double offsetFromEdge,
                        out _))
                {
                    continue;
                }
                if (offsetFromEdge <= minOffsetLimit)
                {
                    continue;
                }
                // Strict less-than keeps the first of equally offset edges; the signed value is
                // kept so the returned vector points toward the chosen edge.
                if (offsetFromEdge < supportOffset)
                {
                    supportOffset = offsetFromEdge;
                    supportSigned = signedOffset;
                    supportFound = true;
                }
            }

            if (!supportFound)
            {
                return false;
            }

            // Example: perp (0,1,0) and signed offset -12 give offset (0,-12,0).
            offset = perp * supportSigned;
            return true;
        }

        /// <summary>
        /// Returns true when another edge is parallel or antiparallel to the edge within the angle tolerance,
        /// lies within maxDistance of its line, and overlaps it along its direction.
        /// </summary>
        private static bool HasParallelEdgeWithinDistance(
            EdgeLineInfo edge,
            List<EdgeLineInfo> allEdges,
            double angleToleranceRad,
            double maxDistance,
            double tolerance)
        {
            // The perpendicular distance and the overlap parameters below treat edge.Dir as unit
            // length, with edge.Length as the far end of the edge's span.
            Vector3d dir = edge.Dir;
            foreach (EdgeLineInfo candidate in allEdges)
            {
                // Identity is by the underlying BrepEdge reference, so any other entry that wraps
                // the same edge is skipped too.
                if (object.ReferenceEquals(candidate.Edge, edge.Edge))
                {
                    continue;
                }
                double vectorAngle = Vector3d.VectorAngle(dir, candidate.Dir);
                // Angles near 0 or near π both pass, so an edge running the opposite way counts as
                // parallel.
                if (vectorAngle > angleToleranceRad && Math.Abs(Math.PI - vectorAngle) > angleToleranceRad)
                {
                    continue;
                }
                Vector3d p = candidate.Start - edge.Start;
                // Removing the along-edge component of the start-to-start vector leaves the
                // distance of candidate.Start from the edge's infinite line; only that one point
                // is tested.
                Vector3d distVec = p - dir * (p * dir);
                if (distVec.Length > maxDistance + tolerance)
                {
                    continue;
                }
                double edgeMinParam = 0.0;
                double edgeMaxParam = edge.Length;
                double cStart = Vector3d.Multiply(candidate.Start - edge.Start, dir);
                double cEnd = Vector3d.Multiply(candidate.End - edge.Start, dir);
                double candidateMinParam = Math.Min(cStart, cEnd);
                double candidateMaxParam = Math.Max(cStart, cEnd);
                double overlapStart = Math.Max(edgeMinParam, candidateMinParam);
                double overlapEnd = Math.Min(edgeMaxParam, candidateMaxParam);
                // Touching spans count, and a gap up to tolerance is allowed. Example: edge length
                // 100, candidate projecting from 100.0005 to 150, tolerance 0.001: overlapStart
                // 100.0005 is not above 100.001, so it passes.
                if (overlapStart > overlapEnd + tolerance)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Measures a fold strip as the offset to the nearest parallel edge of the face. It does
        /// not probe for the interior side, so stripOffset carries the sign of normal × dir, and it
        /// does not require that edge to be shared with another face.
        /// </summary>
        private static bool TryGetFoldFaceStripWidth(
            BrepFace face,
            BrepEdge boundaryEdge,
            Vector3d edgeDirection,
            Vector3d faceNormal,
            Point3d boundaryMid,
            double tolerance,
            out double stripWidth,
            out Vector3d stripOffset)
        {
            stripWidth = 0.0;
            stripOffset = Vector3d.Zero;

            if (face == null || boundaryEdge == null || !boundaryMid.IsValid)
            {
                return false;
            }

            Vector3d dir = edgeDirection;
            if (!dir.Unitize())
            {
                return false;
            }

            Vector3d normal = faceNormal;
            if (!normal.IsValid || !normal.Unitize())
            {
                if (!face.ClosestPoint(boundaryMid, out double u, out double v))
                {
                    return false;
                }

                normal = face.NormalAt(u, v);
                if (!normal.Unitize())
                {
                    return false;
                }
            }

            Vector3d perp = Vector3d.CrossProduct(normal, dir);
            if (!perp.Unitize())
            {
                return false;
            }

            // 用面内内部 edge 与 boundaryEdge 的偏移向量作为 fold 条带的方向与宽度
            if (!TryGetFaceParallelEdgeOffset(face, boundaryEdge, dir, boundaryMid, perp, tolerance, out stripOffset))
            {
                return false;
            }

            // When the width is not above ten tolerances (floor 0.0001) the result is false, but
            // stripWidth and stripOffset are still filled in.
            stripWidth = stripOffset.Length;
            double minWidth = Math.Max(tolerance * 10.0, 0.0001);
            return stripWidth > minWidth;
        }

        /// <summary>
        /// Reports whether any straight edge of the face that is shared with another face runs
        /// nearly parallel to the boundary, overlaps it and lies between the minimum offset and
        /// maxDistance plus tolerance. It returns on the first such edge, without ranking
        /// candidates or comparing face areas.
        /// </summary>
        private static bool HasParallelInternalFoldEdge(
            BrepFace face,
            BrepEdge boundaryEdge,
            Vector3d edgeDirection,
            Vector3d faceNormal,
            Point3d boundaryMid,
            double tolerance,
            double maxDistance)
        {
            if (face == null || boundaryEdge == null || !boundaryMid.IsValid)
            {
                return false;
            }

            Vector3d dir = edgeDirection;
            if (!dir.Unitize())
            {
                return false;
            }

            Vector3d normal = faceNormal;
            if (!normal.IsValid || !normal.Unitize())
            {
                if (!face.ClosestPoint(boundaryMid, out double u, out double v))
                {
                    return false;
                }

                normal = face.NormalAt(u, v);
                if (!normal.Unitize())
                {
                    return false;
                }
            }

            Vector3d perp = Vector3d.CrossProduct(normal, dir);
            if (!perp.Unitize())
            {
                return false;
            }

            Brep brep = face.Brep;
            if (brep == null || !brep.IsValid)
            {
                return false;
            }

            int[] adjacentEdgeIndices = face.AdjacentEdges();
            if (adjacentEdgeIndices == null || adjacentEdgeIndices.Length == 0)
            {
                return false;
            }

            int boundaryEdgeIndex = boundaryEdge.EdgeIndex;
            double minOffsetLimit = Math.Max(tolerance * 10.0, 0.0001);
            // A maxDistance at or below the zero tolerance removes the upper bound; an infinite
            // one also gives no bound, because infinity plus tolerance stays infinite.
            double maxOffsetLimit = maxDistance > RhinoMath.ZeroTolerance ? maxDistance + tolerance : double.MaxValue;

            foreach (int adjacentEdgeIndex in adjacentEdgeIndices)
            {
                if (adjacentEdgeIndex < 0 || adjacentEdgeIndex >= brep.Edges.Count || adjacentEdgeIndex == boundaryEdgeIndex)
                {
                    continue;
                }

                BrepEdge candidateEdge = brep.Edges[adjacentEdgeIndex];
                if (candidateEdge == null ||
                    !candidateEdge.IsValid ||
                    !candidateEdge.IsLinear(Math.Max(tolerance, DistanceTolerance)))
                {
                    continue;
                }

                int[] candidateAdjacentFaces = candidateEdge.AdjacentFaces();
                if (candidateAdjacentFaces == null || candidateAdjacentFaces.Length < 2)
                {
                    continue;
                }

                Vector3d candidateDir = candidateEdge.PointAtEnd - candidateEdge.PointAtStart;
                if (!candidateDir.Unitize() || Math.Abs(Vector3d.Multiply(candidateDir, dir)) < 0.98)
                {
                    continue;
                }

                if (!TryGetParallelEdgeOffsetAndOverlap(
                        boundaryEdge,
                        boundaryMid,
                        candidateEdge,
                        dir,
                        perp,
                        tolerance,
                        out _,
                        out double normalOffset,
                        out _))
                {
                    continue;
                }

                if (normalOffset <= minOffsetLimit || normalOffset > maxOffsetLimit)
                {
                    continue;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Classifies a boundary edge as a fold edge when its single face has a support edge found
        /// by TryFindParallelFoldSupportEdge, and logs the outcome on every call.
        /// </summary>
        private static bool IsBoundaryEdgeOnFoldLikeFace(EdgeLineInfo edge, double tolerance, double maxContactOffset)
        {
            if (edge == null || edge.Edge == null)
            {
                return false;
            }

            int[] adjacentFaces = edge.Edge.AdjacentFaces();
            // Edges with no face, or with two or more faces, are not naked boundary edges and are
            // rejected.
            if (adjacentFaces == null || adjacentFaces.Length != 1)
            {
                return false;
            }

            Brep brep = edge.Edge.Brep;
            if (brep == null || !brep.IsValid)
            {
                return false;
            }

            int faceIndex = adjacentFaces[0];
            if (faceIndex < 0 || faceIndex >= brep.Faces.Count)
            {
                return false;
            }

            BrepFace face = brep.Faces[faceIndex];
            if (face == null)
            {
                return false;
            }

            // The midpoint is taken at half the arc length, which for a straight edge is the chord
            // midpoint.
            Point3d boundaryMid = edge.Edge.PointAtNormalizedLength(0.5);
            Vector3d edgeDir = edge.Dir;
            if (!edgeDir.Unitize())
            {
                return false;
            }

            // If the closest-point query fails the normal stays Unset, and
            // TryFindParallelFoldSupportEdge then attempts its own normal lookup.
            Vector3d normal = Vector3d.Unset;
            if (face.ClosestPoint(boundaryMid, out double u, out double v))
            {
                normal = face.NormalAt(u, v);
                normal.Unitize();
            }

            // A maxContactOffset at or below the zero tolerance is passed as positive infinity,
            // which the callee treats as no upper limit.
            bool isFold = TryFindParallelFoldSupportEdge(
                face,
                faceIndex,
                edge.Edge,
                edgeDir,
                normal,
                boundaryMid,
                tolerance,
                maxContactOffset > RhinoMath.ZeroTolerance ? maxContactOffset : double.PositiveInfinity,
                out BrepEdge supportEdge,
                out _,
                out _,
                out _,
                out double currentArea,
                out double supportArea,
                out double offset,
                out double overlap);

            WriteCornerFitDiagnostic(string.Format(
                CultureInfo.InvariantCulture,
                "[CornerFitFoldClass] boundaryEdge={0} face={1} isFold={2} supportEdge={3} faceArea={4:F4} supportFaceArea={5:F4} offset={6:F4} overlap={7:F4}",
                edge.Edge.EdgeIndex,
                faceIndex,
                isFold,
                supportEdge != null ? supportEdge.EdgeIndex.ToString(CultureInfo.InvariantCulture) : "<none>",
                currentArea,
                supportArea,
                offset,
                overlap));

            return isFold;
        }

        /// <summary>
        /// a and b are value copies, so unitizing them leaves the caller's vectors alone. dot &lt;
        /// -cos(tol) means the angle exceeds π − tol; for 1° cosLimit ≈ 0.99985, so the vectors
        /// must be within 1° of opposite.
        /// </summary>
        private static bool IsOppositeDirection(Vector3d a, Vector3d b, double angleToleranceRad)
        {
            if (!a.Unitize() || !b.Unitize())
            {
                return false;
            }

            double cosLimit = Math.Cos(angleToleranceRad);
            double dot = Vector3d.Multiply(a, b);
            return dot < -cosLimit;
        }

        /// <summary>
        /// Orients an edge to leave currentPoint: nextPoint is its far end and direction points
        /// away from currentPoint. Start is tested first, so an edge with both ends at the point
        /// runs start to end.
        /// </summary>
        private static bool TryOrientEdge(BoundaryEdgeInfo edge, Point3d currentPoint, double tolerance, out Point3d nextPoint, out Vector3d direction)
        {
            if (PointsClose(edge.Start, currentPoint, tolerance))
            {
                nextPoint = edge.End;
                direction = edge.End - edge.Start;
                direction.Unitize();
                return true;
            }

            if (PointsClose(edge.End, currentPoint, tolerance))
            {
                nextPoint = edge.Start;
                direction = edge.Start - edge.End;
                direction.Unitize();
                return true;
            }

            nextPoint = Point3d.Unset;
            direction = Vector3d.Unset;
            return false;
        }

        /// <summary>
        /// Chooses the edge to follow from currentPoint in a boundary walk. It takes the edges
        /// filed under the point's PointKey, orients each away from the point and keeps the one
        /// whose direction has the largest dot product with currentDir, so the straightest
        /// continuation wins.
        /// </summary>
        private static bool TryGetNextEdgeIndex(
            Dictionary<PointKey, List<int>> adjacency,
            List<BoundaryEdgeInfo> edges,
            int currentEdgeIndex,
            Point3d currentPoint,
            Vector3d currentDir,
            HashSet<int> usedEdges,
            double tolerance,
            out int nextEdgeIndex)
        {
            nextEdgeIndex = -1;
            // The key must be built with the same tolerance used in BuildEndpointAdjacency for the
            // lookup to find the edges filed there.
            PointKey key = new PointKey(currentPoint, tolerance);
            if (!adjacency.TryGetValue(key, out List<int> candidates) || candidates.Count == 0)
            {
                return false;
            }

            double bestDot = double.NegativeInfinity;
            foreach (int candidate in candidates)
            {
                if (candidate == currentEdgeIndex)
                {
                    continue;
                }

                // Used edges are skipped only when more than one candidate is listed; a lone used
                // edge other than the current one can still be returned.
                if (usedEdges.Contains(candidate) && candidates.Count > 1)
                {
                    continue;
                }

                // TryOrientEdge checks the distance again, so an edge filed under this key whose
                // ends are farther than tolerance from the point is dropped.
                if (!TryOrientEdge(edges[candidate], currentPoint, tolerance, out Point3d _, out Vector3d nextDir))
                {
                    continue;
                }

                // Example: heading (1,0,0). A straight continuation gives dot 1, a 90° turn gives
                // 0 and a reversal gives −1; on a tie the first listed edge stays.
                double dot = Vector3d.Multiply(currentDir, nextDir);
                if (dot > bestDot)
                {
                    bestDot = dot;
                    nextEdgeIndex = candidate;
                }
            }

            return nextEdgeIndex >= 0;
        }

        /// <summary>
        /// Maps each endpoint key to the indices of the edges touching it; an edge whose two ends
        /// share a key is listed twice under that key.
        /// </summary>
        private static Dictionary<PointKey, List<int>> BuildEndpointAdjacency(List<BoundaryEdgeInfo> edges, double tolerance)
        {
            Dictionary<PointKey, List<int>> map = new Dictionary<PointKey, List<int>>();
            for (int i = 0; i < edges.Count; i++)
            {
                AddAdjacency(map, edges[i].Start, i, tolerance);
                AddAdjacency(map, edges[i].End, i, tolerance);
            }

            return map;
        }

        private static void AddAdjacency(Dictionary<PointKey, List<int>> map, Point3d point, int index, double tolerance)
        {
            PointKey key = new PointKey(point, tolerance);
            if (!map.TryGetValue(key, out List<int> list))
            {
                list = new List<int>();
                map[key] = list;
            }

            list.Add(index);
        }

        /// <summary>
        /// Returns the endpoint nearest target by squared distance, together with its edge index.
        /// On equal distances the earlier one is kept, start before end and lower index first; an
        /// empty list gives Point3d.Unset and -1.
        /// </summary>
        private static Point3d FindClosestEndpoint(List<BoundaryEdgeInfo> edges, Point3d target, double tolerance, out int edgeIndex)
        {
            edgeIndex = -1;
            Point3d best = Point3d.Unset;
            double bestDist = double.MaxValue;

            for (int i = 0; i < edges.Count; i++)
            {
                BoundaryEdgeInfo edge = edges[i];
                double d0 = edge.Start.DistanceToSquared(target);
                if (d0 < bestDist)
                {
                    bestDist = d0;
                    best = edge.Start;
                    edgeIndex = i;
                }

                double d1 = edge.End.DistanceToSquared(target);
                if (d1 < bestDist)
                {
                    bestDist = d1;
                    best = edge.End;
                    edgeIndex = i;
                }
            }

            if (edgeIndex < 0)
            {
                return Point3d.Unset;
            }

            return best;
        }

        /// <summary>
        /// Returns the index of an edge with an endpoint within tolerance of point. With preferFold
        /// the first touching fold edge returns at once; otherwise, or when no touching edge is a
        /// fold edge, the first touching edge wins, and -1 means none touched.
        /// </summary>
        private static int FindEdgeAtPoint(List<BoundaryEdgeInfo> edges, Point3d point, double tolerance, bool preferFold)
        {
            int bestIndex = -1;
            for (int i = 0; i < edges.Count; i++)
            {
                BoundaryEdgeInfo edge = edges[i];
                if (!PointsClose(edge.Start, point, tolerance) && !PointsClose(edge.End, point, tolerance))
                {
                    continue;
                }

                if (preferFold && edge.IsFold)
                {
                    return i;
                }

                if (bestIndex < 0)
                {
                    bestIndex = i;
                }
            }

            return bestIndex;
        }

        /// <summary>
        /// Invalid points never match. The tolerance is raised to at least DistanceTolerance and
        /// compared squared, so 0.001 accepts points up to 0.001 apart.
        /// </summary>
        private static bool PointsClose(Point3d a, Point3d b, double tolerance)
        {
            if (!a.IsValid || !b.IsValid)
            {
                return false;
            }

            double toleranceLocal = Math.Max(tolerance, DistanceTolerance);
            return a.DistanceToSquared(b) <= toleranceLocal * toleranceLocal;
        }

        /// <summary>
        /// Shoelace formula on world X and Y, ignoring Z; the area is positive for
        /// counter-clockwise order seen from +Z. Example: (0,0),(1,0),(1,1),(0,1) gives 1. Fewer
        /// than three points give 0.
        /// </summary>
        private static double SignedArea(IReadOnlyList<Point3d> points)
        {
            if (points == null || points.Count < 3)
            {
                return 0.0;
            }

            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                Point3d p0 = points[i];
                Point3d p1 = points[(i + 1) % points.Count];
                area += p0.X * p1.Y - p1.X * p0.Y;
            }

            return area * 0.5;
        }

        /// <summary>
        /// 在 plane 的平面坐标中计算有符号面积；plane 无效时按世界 XY 计算。
        /// </summary>
        private static double SignedArea(IReadOnlyList<Point3d> points, Plane plane)
        {
            if (points == null || points.Count < 3)
            {
                return 0.0;
            }

            if (!plane.IsValid)
            {
                return SignedArea(points);
            }

            double area = 0.0;
            for (int i = 0; i < points.Count; i++)
            {
                Point3d a = points[i];
                Point3d b = points[(i + 1) % points.Count];
                // Each point is remapped into plane coordinates, so the sign follows the plane's
                // own axes and normal rather than world Z; a pair that fails to remap adds nothing
                // to the sum.
                if (!plane.RemapToPlaneSpace(a, out Point3d a2)
                    || !plane.RemapToPlaneSpace(b, out Point3d b2))
                {
                    continue;
                }

                area += a2.X * b2.Y - b2.X * a2.Y;
            }

            return area * 0.5;
        }

        /// <summary>
        /// Returns the index of the segment whose start is nearest target; an empty list returns 0.
        /// </summary>
        private static int FindSegmentIndexClosestTo(List<LoopSegment> segments, Point3d target)
        {
            int bestIndex = 0;
            double bestDist = double.MaxValue;
            for (int i = 0; i < segments.Count; i++)
            {
                double dist = segments[i].Start.DistanceToSquared(target);
                if (dist < bestDist)
                {
                    bestDist = dist;
                    bestIndex = i;
                }
            }
            return bestIndex;
        }

        /// <summary>
        /// Returns a new list that starts at startIndex and wraps around, with the index taken
        /// modulo the count. Example: [A,B,C,D] with start 2 gives [C,D,A,B]. A start of 0 or below
        /// returns the same list, or a new empty list for null.
        /// </summary>
        private static List<LoopSegment> RotateSegments(List<LoopSegment> segments, int startIndex)
        {
            if (segments == null || segments.Count == 0 || startIndex <= 0)
            {
                return segments ?? new List<LoopSegment>();
            }
            List<LoopSegment> rotated = new List<LoopSegment>(segments.Count);
            for (int i = 0; i < segments.Count; i++)
            {
                int index = (startIndex + i) % segments.Count;
                rotated.Add(segments[index]);
            }
            return rotated;
        }
    }
}
