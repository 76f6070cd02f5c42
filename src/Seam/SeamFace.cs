/*
 * Builds strip-shaped seam faces that rise a given height from a set of Brep edges, offset along
 * directions lying in a cut plane (or along surface normals when asked), then joins them and
 * orients them toward a given normal. The constructor materializes the edges and runs
 * GetSeamFaces, which groups edges by distance to the cut plane and handles each group by one of
 * three routes. An open three-edge chain becomes a single loft. A group lying on one face, or a
 * two-edge corner, is joined directly. Any other group gets per-edge faces that are split by the
 * Brep's naked edges and cleared of contained, overlapping and duplicate pieces before joining.
 * Each per-edge face comes from MakeFace, which takes its top corners from a shared-corner
 * dictionary keyed by topology vertex index or rounded coordinates, from compensated side curves
 * that follow a neighboring face, or from a plain offset, while extra quad patches fill reverse
 * corners between adjacent edges.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using Rhino;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Linq;
using Rhino.Runtime;
using System.Diagnostics;

namespace ModelingCommands.Seam
{
    /// <summary>
    /// Holds the result of one seam build. Every value is computed in the constructor and only read
    /// afterwards, so changing a parameter means building a new instance.
    /// </summary>
    sealed class SeamFace
    {
        /// <summary>
        /// User-string key that MarkDouble sets to "double" on floating pieces judged duplicates of
        /// an earlier piece and to an empty value on the rest. RemoveOverlap keeps only pieces
        /// whose value is not "double".
        /// </summary>
        const string DuplicateFaceTag = "is_double";
        /// <summary>
        /// Lower bound on the absolute corner-turn product in TryCreateReverseCornerFace. Edge
        /// tangents and the cut normal are unit vectors, so the product cannot exceed the length of
        /// the first offset vector, which is usually about the height. With smaller heights the
        /// parallelogram patch is suppressed unless a resolved intersection top point exists.
        /// </summary>
        const double ReverseCornerMinTurnMagnitude = 3.0;

        /// <summary>
        /// The default angle tolerance is one degree expressed in radians. tolerance is the model
        /// distance tolerance used for every endpoint match, plane-distance test, split and join
        /// below.
        /// </summary>
        public SeamFace(double height, IEnumerable<BrepEdge> bottom, Plane cutPlane, Vector3d normalDirection, bool reverse = false, double tolerance = 0.1, double angleToleranceRadians = 0.0174532925199432957, bool preferSurfaceNormalOffsets = false, bool allowSimpleCornerDirect = true, bool forceSharedCornerTopPoints = false)
        {
            this.Height = height;
            this.Reverse = reverse;
            this.Tolerance = tolerance;
            this.AngleTolerance = angleToleranceRadians;
            this.PreferSurfaceNormalOffsets = preferSurfaceNormalOffsets;
            this.AllowSimpleCornerDirect = allowSimpleCornerDirect;
            this.ForceSharedCornerTopPoints = forceSharedCornerTopPoints;

            // Materializing once lets the null check run before any work and fixes the edge order.
            // A null sequence throws; an empty one yields no faces and a null Brep.
            var bottomList = bottom?.ToList();

            if (bottomList is null)
            {
                throw new ArgumentNullException(nameof(bottom));
            }

            this.Bottom = bottomList;

            // All geometry work runs here, synchronously. Faces can be empty when every group
            // fails, and it may mix joined polysurfaces with loose single faces from the fallback
            // paths.
            this.Faces = GetSeamFaces(height, reverse, Bottom, cutPlane, normalDirection, tolerance, angleToleranceRadians, preferSurfaceNormalOffsets, allowSimpleCornerDirect, forceSharedCornerTopPoints);

            // Taken from the first input edge only; null when no edges were given.
            this.Brep = Bottom.FirstOrDefault()?.Brep;
        }

        public double Height { get; }
        public bool Reverse { get; }
        public double Tolerance { get; }
        public double AngleTolerance { get; }
        public bool PreferSurfaceNormalOffsets { get; }
        public bool AllowSimpleCornerDirect { get; }
        public bool ForceSharedCornerTopPoints { get; }
        /// <summary>
        /// Input edges in caller order, copied into a list so repeated reads do not enumerate the
        /// source again.
        /// </summary>
        public IReadOnlyList<BrepEdge> Bottom { get; }
        /// <summary>
        /// Result breps after JustifyNormals has flipped any whose first face points against the
        /// constructor's normal direction.
        /// </summary>
        public IReadOnlyList<Brep> Faces { get; }
        public Brep? Brep { get; }

        #region STATIC METHODS

        /// <summary>
        /// 执行安全分割
        /// </summary>
        static List<Brep> GetSeamFaces(double height, bool reverse, IReadOnlyList<BrepEdge> edges, Plane cutPlane, Vector3d fNormal, double tol, double angleTolRad, bool preferSurfaceNormalOffsets, bool allowSimpleCornerDirect, bool forceSharedCornerTopPoints)
        {
            // GroupEdgesOnPlane puts every on-plane edge into the first group it forms, regardless
            // of whether the edges connect. An edge whose scan finds no unvisited on-plane edge
            // gets a group of its own.
            var groups = GroupEdgesOnPlane(edges, cutPlane, tol);
            var output = new List<Brep>();
            // Counter used only to label diagnostics. It also advances for skipped groups, so
            // logged indices follow the grouping order.
            int groupIndex = 0;

            foreach (var group in groups)
            {
                var groupIdx = groupIndex++;
                // An empty group is logged and skipped. The outcome string passed to each log call
                // records which exit a group took.
                if (group.Count == 0)
                {
                    LogGroupDiagnostics(groupIdx, 0, 0, 0, 0, 0, 0, 0, 0, "empty_group");
                    continue;
                }

                // Naked boundary edges of the first edge's Brep. In the standard route the ones
                // lying on the cut plane become the splitter; the count is logged for every
                // outcome.
                var outerEdges = FindOuterEdges(group[0].Brep, tol);
                // Either classification lets the group skip the split and cleanup steps below. The
                // first covers edges that are all naked edges of one planar face lying in the cut
                // plane; the second covers exactly two edges touching at an end.
                var coplanarSingleFaceGroup = IsCoplanarSingleFaceGroup(group, cutPlane, tol);
                var simpleCornerGroup = IsSimpleCornerGroup(group, tol);

                // ========== 直接分割分支 ==========
                bool useDirectMode = coplanarSingleFaceGroup || (allowSimpleCornerDirect && simpleCornerGroup);
                // A simple corner with direct mode disabled is only logged and then goes through
                // the standard split route.
                if (simpleCornerGroup && !allowSimpleCornerDirect)
                {
                    ZidongZhebianDiagnostics.Log("SeamFaceGroupMode", $"group_index={groupIdx}; simple_corner_direct=disabled; edge_count={group.Count}");
                }

                // ---------- 创建面 ----------
                bool useSharedCornerTopPoints = preferSurfaceNormalOffsets || forceSharedCornerTopPoints;
                // Shared top points are built only when offsets follow surface normals or the
                // caller forces them. Otherwise the dictionary is empty, and every connected
                // endpoint in MakeFace falls back to endpoint plus normal times height.
                var sharedCornerTopPoints = useSharedCornerTopPoints
                    ? BuildSharedCornerTopPoints(group, height, reverse, cutPlane, tol, preferSurfaceNormalOffsets)
                    : new Dictionary<string, Point3d>(StringComparer.Ordinal);
                if (useSharedCornerTopPoints)
                {
                    ZidongZhebianDiagnostics.Log(
                        "SeamFaceGroupMode",
                        $"group_index={groupIdx}; shared_corner_top_points=enabled; count={sharedCornerTopPoints.Count}");
                }
                // The whole-chain shortcut is tried only for groups of exactly three edges whose
                // offsets stay in the cut plane. On success it replaces per-edge faces, corner
                // patches, splitting and joining for this group.
                var preferThreeEdgeChainGroup = !preferSurfaceNormalOffsets && group.Count == 3;
                // On success the loft is the group's only output, and every stage count in the log
                // is set to one.
                if (preferThreeEdgeChainGroup &&
                    TryBuildThreeEdgePlanarChainFace(group, height, reverse, cutPlane, tol, out var directThreeEdgeFace) &&
                    directThreeEdgeFace is not null)
                {
                    ZidongZhebianDiagnostics.Log(
                        "SeamFaceGroupMode",
                        $"group_index={groupIdx}; direct_three_edge_chain=success; edge_count={group.Count}");
                    output.Add(directThreeEdgeFace);
                    LogGroupDiagnostics(
                        groupIdx,
                        group.Count,
                        outerEdges.Count,
                        addedFaces: 1,
                        trimmedFaces: 1,
                        singleFaces: 1,
                        overlapFaces: 1,
                        cleanFaces: 1,
                        emittedFaces: 1,
                        outcome: "direct_three_edge_chain");
                }
                else
                {
                    // A failed shortcut falls through to the per-edge route below, so a three-edge
                    // group can still produce faces.
                    if (preferThreeEdgeChainGroup)
                    {
                        ZidongZhebianDiagnostics.Log(
                            "SeamFaceGroupMode",
                            $"group_index={groupIdx}; direct_three_edge_chain=failed; edge_count={group.Count}");
                    }

                var facesList = new List<Brep>();
                foreach (var e in group)
                {
                    // MakeFace returns null when neither an edge surface nor a planar fill can be
                    // made. Such an edge leaves a gap instead of stopping the group.
                    var faceOutput = MakeFace(e, height, reverse, group, cutPlane, tol, preferSurfaceNormalOffsets, sharedCornerTopPoints);
                    if (faceOutput is not null)
                        facesList.Add(faceOutput);
                }

                // Corner patches are added before the mode split, so the direct and standard
                // routes both receive them.
                var reverseCornerFaces = BuildReverseCornerFaces(group, height, reverse, cutPlane, tol, preferSurfaceNormalOffsets, sharedCornerTopPoints);
                if (reverseCornerFaces.Count > 0)
                {
                    ZidongZhebianDiagnostics.Log(
                        "SeamFaceCorner",
                        $"group_index={groupIdx}; reverse_corner_faces={reverseCornerFaces.Count}; edge_count={group.Count}");
                    facesList.AddRange(reverseCornerFaces);
                }

                // Nothing was built for this group, neither a per-edge face nor a corner patch.
                if (facesList.Count == 0)
                {
                    LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, 0, 0, 0, 0, 0, 0, "make_face_failed");
                    continue;
                }

                // Direct route: no splitting or containment checks. Invalid faces are dropped and
                // the rest are joined.
                if (useDirectMode)
                {
                    var assemblyFaces = facesList.Where(static face => face is not null && face.IsValid).ToList();
                    if (assemblyFaces.Count == 0)
                    {
                        LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, 0, 0, 0, 0, 0, "direct_invalid");
                        continue;
                    }

                    // If joining fails at every trial tolerance, the valid faces are emitted
                    // unjoined so the group still contributes geometry.
                    var directJoined = JoinFacesWithTolerance(assemblyFaces, tol);
                    if (directJoined.Length == 0)
                    {
                        foreach (var face in assemblyFaces)
                        {
                            output.Add(face);
                        }
                        LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, assemblyFaces.Count, assemblyFaces.Count, assemblyFaces.Count, assemblyFaces.Count, assemblyFaces.Count, "direct_fallback");
                        continue;
                    }

                    foreach (var joinedFace in directJoined)
                    {
                        // Merges adjacent coplanar faces inside each joined brep in place, using
                        // the tolerances given to the constructor.
                        joinedFace.MergeCoplanarFaces(tol, angleTolRad);
                        output.Add(joinedFace);
                    }

                    LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, assemblyFaces.Count, assemblyFaces.Count, assemblyFaces.Count, assemblyFaces.Count, directJoined.Length, "direct");
                    continue;
                }

                // ========== 标准分割流程 ==========
                // ---------- 拆分面 ----------
                var splitter = new CurveList(GetBottom(outerEdges, cutPlane, tol));
                // Standard route: each face is cut by the naked on-plane edges collected into the
                // splitter, and only one piece is kept per face.
                var refinedFaces = new List<Brep>();

                foreach (var face in facesList)
                {
                    // When the split yields several pieces, only the largest by area survives,
                    // with a NaN area counted as zero; for pieces of area 12 and 3, the 12 piece
                    // is kept. A null or empty result means the face was not cut, and it is kept
                    // whole.
                    var splits = face.Split(splitter, tol);
                    if (splits == null || splits.Length == 0)
                    {
                        refinedFaces.Add(face);
                    }
                    else if (splits.Length > 1)
                    {
                        var firstSplit = splits.OrderByDescending(p => 
                        {
                            var area = p.GetArea();
                            return double.IsNaN(area) ? 0.0 : area;
                        }).First();
                        refinedFaces.Add(firstSplit);
                    }
                    else if (splits.Length == 1)
                    {
                        refinedFaces.Add(splits[0]);
                    }
                }

                // Drops faces whose projected outline lies within another face's outline, before
                // overlap trimming.
                var cleanFaces = RemoveIncluded(refinedFaces, cutPlane, tol);
                // Joins the on-plane boundary curves. Only the first joined curve goes to
                // RemoveOverlap as the bottom reference, and a failed join ends the group with no
                // output.
                var bottoms = Curve.JoinCurves(splitter, tol);

                if (bottoms == null || bottoms.Length == 0)
                {
                    LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, refinedFaces.Count, cleanFaces.Count, 0, 0, 0, "bottom_join_failed");
                    continue;
                }

                // Pieces produced by mutual splitting are kept outright if they touch the bottom
                // curve. The rest pass another containment pass and duplicate marking, and
                // containment is then checked once more on the combined result.
                var overlapTrimmedFaces = RemoveOverlap(cleanFaces, bottoms[0], cutPlane, tol);
                var overlapCleanFaces = RemoveIncluded(overlapTrimmedFaces, cutPlane, tol);
                if (overlapCleanFaces.Count == 0)
                {
                    LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, refinedFaces.Count, cleanFaces.Count, overlapTrimmedFaces.Count, 0, 0, "clean_empty");
                    continue;
                }

                // Same fallback as the direct route: valid faces that cannot be joined are emitted
                // one by one and counted.
                var joined = JoinFacesWithTolerance(overlapCleanFaces, tol);
                if (joined.Length == 0)
                {
                    var fallbackCount = 0;
                    foreach (var face in overlapCleanFaces)
                    {
                        if (face is not null && face.IsValid)
                        {
                            output.Add(face);
                            fallbackCount++;
                        }
                    }
                    LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, refinedFaces.Count, cleanFaces.Count, overlapTrimmedFaces.Count, overlapCleanFaces.Count, fallbackCount, "join_failed_fallback");
                    continue;
                }

                foreach (var joinedFace in joined)
                {
                    joinedFace.MergeCoplanarFaces(tol, angleTolRad);
                    output.Add(joinedFace);
                }
                LogGroupDiagnostics(groupIdx, group.Count, outerEdges.Count, facesList.Count, refinedFaces.Count, cleanFaces.Count, overlapTrimmedFaces.Count, overlapCleanFaces.Count, joined.Length, "joined");
                }
            }

            // Flips each output brep whose first face's mid-domain normal points against fNormal;
            // the breps are modified in place.
            return JustifyNormals(output, fNormal, tol);
        }

        static bool TryBuildThreeEdgePlanarChainFace(
            IReadOnlyList<BrepEdge> group,
            double height,
            bool reverse,
            Plane cutPlane,
            double tol,
            out Brep? face)
        {
            face = null;
            // Needs exactly three edges and a valid cut plane. Every failure below returns false
            // with face left null, so the caller switches to the per-edge route.
            if (group is null || group.Count != 3 || !cutPlane.IsValid)
            {
                return false;
            }

            // Orders the three edges into one open polycurve. A closed loop, a branch, or a gap
            // larger than the tolerance rejects the shortcut.
            if (!TryBuildOrderedOpenChain(group, tol, out var orderedChainCurve, out var implicitSeamEdge, out var hasNonLinearChainEdge))
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=ordered_chain_failed");
                return false;
            }

            // implicitSeamEdge is the first non-linear edge, or the longest edge when all are
            // straight. It supplies the reference offset direction.
            if (implicitSeamEdge is null ||
                orderedChainCurve is null ||
                !orderedChainCurve.IsValid)
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=representative_edge_missing");
                return false;
            }

            // A fully straight chain is still lofted; the log only records that the longest edge
            // served as reference.
            if (!hasNonLinearChainEdge)
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    $"direct_three_edge_chain=linear_chain_fallback; representative_edge={implicitSeamEdge.EdgeIndex}");
            }

            // Same sign rule as MakeFace: GetNormal's direction is negated unless reverse is set,
            // so the chain offsets to the side the per-edge faces would use.
            var seamReferenceNormal = GetNormal(implicitSeamEdge.Brep, cutPlane, implicitSeamEdge);
            if (!reverse)
            {
                seamReferenceNormal = -seamReferenceNormal;
            }

            if (!seamReferenceNormal.Unitize())
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=reference_normal_failed");
                return false;
            }

            // Offsets the whole chain in the cut plane by plus and minus height. It keeps the
            // candidate nearest the reference side, aligned to run the same way as the bottom
            // chain.
            if (!TryBuildPlanarOffsetWholeChainCurve(
                    orderedChainCurve,
                    cutPlane,
                    height,
                    seamReferenceNormal,
                    tol,
                    out var topWholeChainCurve) ||
                topWholeChainCurve is null)
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=whole_chain_offset_failed");
                return false;
            }

            // Endpoint validity is checked here because the fallback below builds its closing
            // lines from these four points.
            var bottomStart = orderedChainCurve.PointAtStart;
            var bottomEnd = orderedChainCurve.PointAtEnd;
            var topStart = topWholeChainCurve.PointAtStart;
            var topEnd = topWholeChainCurve.PointAtEnd;
            if (!bottomStart.IsValid || !bottomEnd.IsValid || !topStart.IsValid || !topEnd.IsValid)
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=endpoints_invalid");
                return false;
            }

            // A straight loft between the bottom chain and its offset gives one surface spanning
            // all three edges with no seams between them. The first valid brep is taken.
            var loft = Brep.CreateFromLoft(
                new[] { orderedChainCurve, topWholeChainCurve },
                Point3d.Unset,
                Point3d.Unset,
                LoftType.Normal,
                false);
            var loftFace = loft?.FirstOrDefault(static brep => brep is not null && brep.IsValid);
            if (loftFace is not null)
            {
                face = loftFace;
                return true;
            }

            // Fallback loop for the edge surface: the bottom chain from start to end, a line up at
            // the end, the top reversed to run end to start, and a line down at the start, so the
            // four curves meet head to tail.
            var closingStart = new LineCurve(bottomEnd, topEnd);
            var closingEnd = new LineCurve(topStart, bottomStart);
            var reversedTop = topWholeChainCurve.DuplicateCurve();
            if (reversedTop is null)
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=top_reverse_failed");
                return false;
            }

            reversedTop.Reverse();
            var edgeSurface = Brep.CreateEdgeSurface(new Curve[]
            {
                orderedChainCurve,
                closingStart,
                reversedTop,
                closingEnd
            });
            if (edgeSurface is null || !edgeSurface.IsValid)
            {
                ZidongZhebianDiagnostics.Log(
                    "SeamFaceGroupMode",
                    "direct_three_edge_chain=edge_surface_failed");
                return false;
            }

            face = edgeSurface;
            return true;
        }

        static bool TryBuildOrderedOpenChain(
            IReadOnlyList<BrepEdge> group,
            double tol,
            out Curve? chainCurve,
            out BrepEdge? representativeEdge,
            out bool hasNonLinearEdge)
        {
            chainCurve = null;
            representativeEdge = null;
            hasNonLinearEdge = false;

            if (group is null || group.Count != 3)
            {
                return false;
            }

            // Endpoints are bucketed by GetEndpointKey, so endpoints at one topology vertex share
            // a bucket even if their coordinates differ slightly. A proper open chain of three
            // edges leaves two single-entry buckets at its free ends.
            var endpointMap = new Dictionary<string, List<(BrepEdge Edge, bool IsStart, Point3d Point)>>(StringComparer.Ordinal);
            foreach (var edge in group)
            {
                if (edge is null)
                {
                    return false;
                }

                AddEndpoint(endpointMap, edge, true, tol);
                AddEndpoint(endpointMap, edge, false, tol);

                // The representative edge is the first non-linear edge in group order;
                // hasNonLinearEdge reports whether any exists.
                if (!IsEdgeLinear(edge, tol))
                {
                    hasNonLinearEdge = true;
                    representativeEdge ??= edge;
                }
            }

            // With only straight edges the longest one is chosen; a null edge counts as length
            // zero.
            representativeEdge ??= group.OrderByDescending(edge => edge?.GetLength() ?? 0.0).FirstOrDefault();
            if (representativeEdge is null)
            {
                return false;
            }

            // Starts at an endpoint whose bucket holds only itself, which is a free end of the
            // chain. In a closed triangle every bucket holds two endpoints, so no start is found
            // and the method fails.
            var firstStep = endpointMap
                .SelectMany(pair => pair.Value)
                .FirstOrDefault(endpoint =>
                    endpointMap.TryGetValue(GetEndpointKey(endpoint.Edge, endpoint.IsStart, endpoint.Point, tol), out var stepEntries) &&
                    stepEntries.Count == 1);
            if (firstStep.Edge is null)
            {
                return false;
            }

            var orderedCurves = new List<Curve>(group.Count);
            var visitedEdgeIndices = new HashSet<int>();
            var currentEdge = firstStep.Edge;
            // currentReversed true means the edge already runs away from the chain's current
            // point, so its duplicate is kept as is. False means the duplicate is reversed so that
            // it starts there.
            var currentReversed = firstStep.IsStart;

            for (var step = 0; step < group.Count; step++)
            {
                // An edge index seen a second time means the walk looped back, which is rejected.
                if (currentEdge is null || !visitedEdgeIndices.Add(currentEdge.EdgeIndex))
                {
                    return false;
                }

                var curve = currentEdge.DuplicateCurve();
                if (curve is null || !curve.IsValid)
                {
                    return false;
                }

                if (!currentReversed)
                {
                    curve.Reverse();
                }

                // Each new piece must start where the previous one ended, within max(tol, 1e-6);
                // with tol 0 a gap of up to 1e-6 is still accepted.
                if (orderedCurves.Count > 0 &&
                    orderedCurves[orderedCurves.Count - 1].PointAtEnd.DistanceTo(curve.PointAtStart) > Math.Max(tol, 1e-6))
                {
                    return false;
                }

                orderedCurves.Add(curve);
                // After the last edge no neighbor search is needed.
                if (step == group.Count - 1)
                {
                    break;
                }

                // The next edge must touch the far end of the current edge in chain direction. A
                // candidate touching with its start keeps its direction; one touching with its end
                // is reversed.
                var currentEnd = currentReversed ? currentEdge.PointAtEnd : currentEdge.PointAtStart;
                BrepEdge? nextEdge = null;
                var nextReversed = false;
                foreach (var candidate in group)
                {
                    if (candidate is null || visitedEdgeIndices.Contains(candidate.EdgeIndex))
                    {
                        continue;
                    }

                    if (currentEnd.DistanceTo(candidate.PointAtStart) <= tol)
                    {
                        nextEdge = candidate;
                        nextReversed = true;
                        break;
                    }

                    if (currentEnd.DistanceTo(candidate.PointAtEnd) <= tol)
                    {
                        nextEdge = candidate;
                        nextReversed = false;
                        break;
                    }
                }

                if (nextEdge is null)
                {
                    return false;
                }

                currentEdge = nextEdge;
                currentReversed = nextReversed;
            }

            if (orderedCurves.Count != group.Count)
            {
                return false;
            }

            var joined = new PolyCurve();
            foreach (var curve in orderedCurves)
            {
                joined.AppendSegment(curve);
            }

            // A closed result is rejected, so only open chains reach the loft.
            if (!joined.IsValid || joined.IsClosed)
            {
                return false;
            }

            chainCurve = joined;
            return true;
        }

        static bool TryBuildPlanarOffsetWholeChainCurve(
            Curve bottomCurve,
            Plane cutPlane,
            double height,
            Vector3d referenceNormal,
            double tol,
            out Curve? curve)
        {
            curve = null;
            if (bottomCurve is null || !bottomCurve.IsValid || !cutPlane.IsValid)
            {
                return false;
            }

            Curve? bestCurve = null;
            var bestScore = double.MaxValue;
            // Target point: the chain's arc-length midpoint pushed by height along the reference
            // normal. The offset whose midpoint is nearest this point lies on the wanted side.
            var bestPoint = bottomCurve.PointAtNormalizedLength(0.5) + referenceNormal * height;

            // Both signs are tried because the side Curve.Offset moves toward depends on the
            // curve's direction relative to the plane.
            foreach (var distance in new[] { height, -height })
            {
                Curve[]? offsetCurves = null;
                try
                {
                    // An exception from the offset is treated like an empty result.
                    offsetCurves = bottomCurve.Offset(cutPlane, distance, tol, CurveOffsetCornerStyle.Sharp);
                }
                catch
                {
                    offsetCurves = null;
                }

                if (offsetCurves is null || offsetCurves.Length == 0)
                {
                    continue;
                }

                foreach (var candidate in offsetCurves)
                {
                    // Closed offset pieces are skipped; only open curves are scored.
                    if (candidate is null || !candidate.IsValid || candidate.IsClosed)
                    {
                        continue;
                    }

                    var mid = candidate.PointAtNormalizedLength(0.5);
                    // Example: height 2, reference normal (0,1,0) and a bottom midpoint at the
                    // origin give a target of (0,2,0). A candidate with midpoint (0,2.01,0) then
                    // beats one at (0,-2,0).
                    var score = mid.IsValid ? mid.DistanceTo(bestPoint) : double.MaxValue;
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestCurve = candidate;
                    }
                }
            }

            if (bestCurve is null)
            {
                return false;
            }

            var aligned = bestCurve.DuplicateCurve();
            if (aligned is null || !aligned.IsValid)
            {
                return false;
            }

            // Matches orientation to the bottom chain by comparing summed endpoint distances. If
            // the offset's start lies near the bottom's end, reversing it keeps the loft from
            // twisting.
            var directScore = aligned.PointAtStart.DistanceTo(bottomCurve.PointAtStart) + aligned.PointAtEnd.DistanceTo(bottomCurve.PointAtEnd);
            var reverseScore = aligned.PointAtStart.DistanceTo(bottomCurve.PointAtEnd) + aligned.PointAtEnd.DistanceTo(bottomCurve.PointAtStart);
            if (reverseScore < directScore)
            {
                aligned.Reverse();
            }

            curve = aligned;
            return true;
        }

        /// <summary>
        /// 判断 group 中所有边是否共面且相邻同一面，如果是则可以直接作为一个整体处理，无需分割
        /// </summary>
        static bool IsCoplanarSingleFaceGroup(IReadOnlyList<BrepEdge> group, Plane cutPlane, double tol)
        {
            if (group is null || group.Count == 0 || !cutPlane.IsValid)
            {
                return false;
            }

            // Every edge must have exactly one adjacent face, and that face index must be the same
            // for all edges.
            int? sharedFaceIndex = null;
            BrepFace? sharedFace = null;

            foreach (var edge in group)
            {
                if (edge is null)
                {
                    return false;
                }

                var adjacentFaces = edge.AdjacentFaces();
                if (adjacentFaces.Length != 1)
                {
                    return false;
                }

                if (!sharedFaceIndex.HasValue)
                {
                    sharedFaceIndex = adjacentFaces[0];
                    // The face is looked up once, from the first edge's Brep. A missing Brep
                    // leaves it null, and the group is rejected below.
                    sharedFace = edge.Brep?.Faces.ElementAtOrDefault(sharedFaceIndex.Value);
                    continue;
                }

                if (adjacentFaces[0] != sharedFaceIndex.Value)
                {
                    return false;
                }
            }

            if (sharedFace is null)
            {
                return false;
            }

            // A non-planar face falls back to a plane fitted through the edge endpoints.
            if (!sharedFace.TryGetPlane(out Plane sharedPlane) && !TryFitPlaneFromEdgeEndpoints(group, out sharedPlane))
            {
                return false;
            }

            var sharedNormal = sharedPlane.Normal;
            var cutNormal = cutPlane.Normal;
            if (!sharedNormal.Unitize() || !cutNormal.Unitize())
            {
                return false;
            }

            // Parallel and antiparallel normals both pass, within one degree either way; a face
            // normal of (0,0,-1) against a cut normal of (0,0,1) gives an angle of pi and passes.
            var planeNormalAngle = Vector3d.VectorAngle(sharedNormal, cutNormal);
            var normalTol = RhinoMath.ToRadians(1.0);
            if (planeNormalAngle > normalTol &&
                Math.Abs(planeNormalAngle - Math.PI) > normalTol)
            {
                return false;
            }

            // Being parallel is not enough: the face plane's origin must also lie on the cut plane
            // within max(tol, 1e-6).
            return Math.Abs(cutPlane.DistanceTo(sharedPlane.Origin)) <= Math.Max(tol, 0.000001);
        }

        static bool IsSimpleCornerGroup(IReadOnlyList<BrepEdge> group, double tol)
        {
            if (group is null || group.Count != 2)
            {
                return false;
            }

            var firstEdge = group[0];
            var secondEdge = group[1];
            if (firstEdge is null || secondEdge is null)
            {
                return false;
            }

            // True when the two edges share at least one endpoint in any of the four start/end
            // pairings; two edges that coincide at both ends also pass.
            var pointTolerance = Math.Max(tol, 0.000001);
            return firstEdge.PointAtStart.DistanceTo(secondEdge.PointAtStart) <= pointTolerance ||
                   firstEdge.PointAtStart.DistanceTo(secondEdge.PointAtEnd) <= pointTolerance ||
                   firstEdge.PointAtEnd.DistanceTo(secondEdge.PointAtStart) <= pointTolerance ||
                   firstEdge.PointAtEnd.DistanceTo(secondEdge.PointAtEnd) <= pointTolerance;
        }

        static bool TryFitPlaneFromEdgeEndpoints(IReadOnlyList<BrepEdge> edges, out Plane plane)
        {
            plane = Plane.Unset;
            if (edges is null || edges.Count == 0)
            {
                return false;
            }

            // Null edges are skipped. Fewer than three gathered points fail in
            // TryFitPlaneFromPoints.
            var points = new List<Point3d>(edges.Count * 2);
            foreach (var edge in edges)
            {
                if (edge is null)
                {
                    continue;
                }

                points.Add(edge.PointAtStart);
                points.Add(edge.PointAtEnd);
            }

            return TryFitPlaneFromPoints(points, out plane);
        }

        static bool TryFitPlaneFromPoints(IReadOnlyList<Point3d> points, out Plane plane)
        {
            plane = Plane.Unset;
            if (points is null || points.Count < 3)
            {
                return false;
            }

            // Picks three non-collinear points greedily: the first point, the first one distinct
            // from it, and the first one off their line. For (0,0,0), (0,0,0), (1,0,0), (2,0,0),
            // (0,1,0), the second is (1,0,0); (2,0,0) is skipped as collinear and (0,1,0) becomes
            // the third.
            var origin = points[0];
            Point3d? secondPoint = null;
            foreach (var point in points)
            {
                if (point.DistanceTo(origin) > RhinoMath.ZeroTolerance)
                {
                    secondPoint = point;
                    break;
                }
            }

            if (!secondPoint.HasValue)
            {
                return false;
            }

            var xVector = secondPoint.Value - origin;
            if (!xVector.Unitize())
            {
                return false;
            }

            Point3d? thirdPoint = null;
            foreach (var point in points)
            {
                var candidate = point - origin;
                if (candidate.Length <= RhinoMath.ZeroTolerance)
                {
                    continue;
                }

                // With a unit x vector, the cross product's length equals the candidate's distance
                // from the line, so points within ZeroTolerance of that line are rejected.
                var cross = Vector3d.CrossProduct(xVector, candidate);
                if (cross.Length > RhinoMath.ZeroTolerance)
                {
                    thirdPoint = point;
                    break;
                }
            }

            if (!thirdPoint.HasValue)
            {
                return false;
            }

            plane = new Plane(origin, secondPoint.Value, thirdPoint.Value);
            return plane.IsValid;
        }


        /// <summary>
        /// 分组共面边（根据平面距离）
        /// </summary>
        /// <param name="edges">显式 auto_zhebian 输入边</param>
        /// <param name="plane">切铣平面</param>
        static List<List<BrepEdge>> GroupEdgesOnPlane(IReadOnlyList<BrepEdge> edges, Plane plane, double tol)
        {
            // Grouping uses plane distance only, so edges on the plane but far apart still share
            // one group.
            var groups = new List<List<BrepEdge>>();
            var visited = new HashSet<BrepEdge>();

            foreach (var edge in edges)
            {
                // The first outer pass that finds an on-plane edge collects every on-plane edge,
                // so later passes see them as visited.
                if (visited.Contains(edge)) 
                    continue;

                var group = new List<BrepEdge>();

                foreach (var e in edges)
                {
                    var d1 = Math.Abs(plane.DistanceTo(e.PointAtStart));
                    var d2 = Math.Abs(plane.DistanceTo(e.PointAtEnd));

                    // Both ends must be within tol of the plane. An edge that crosses the plane,
                    // or touches it at one end only, does not qualify.
                    if (d1 <= tol && d2 <= tol && !visited.Contains(e))
                    {
                        group.Add(e);
                        visited.Add(e);
                    }
                }

                // 如果 group 为空（当前边不在切铣平面上），当前边单独成组
                if (group.Count == 0) 
                    group.Add(edge);

                groups.Add(group);
            }

            return groups;
        }

        /// <summary>
        /// 找出外边（只被一个面包含）
        /// </summary>
        static List<BrepEdge> FindOuterEdges(Brep brep, double tolerance)
        {
            var outerEdges = new List<BrepEdge>();

            // 尝试把所有面 JoinBreps 成一个整体 Brep（如果所有面确实相连或能相连的话）
            var breps = Brep.JoinBreps(new[] { brep }, tolerance);

            // Iterates the joined result when JoinBreps returned something, otherwise the input
            // Brep itself.
            foreach (var wholeBrep in (breps != null && breps.Length > 0) ? breps : new[] { brep })
            {
                foreach (var edge in wholeBrep.Edges)
                {
                    var curve = edge.EdgeCurve;
                    if (curve == null)
                        continue;

                    // 忽略太短的边
                    if (curve.GetLength() < tolerance)
                        continue;

                    // 判断是否为边缘（只属于一个面的边）
                    if (edge.AdjacentFaces().Length == 1)
                    {
                        outerEdges.Add(edge);
                    }
                }
            }

            // Edges from every joined piece are returned together; GetBottom later keeps only
            // those lying on the cut plane.
            return outerEdges;

        }

        static Brep? MakeFace(BrepEdge edge, double height, bool reverse, IReadOnlyList<BrepEdge> group, Plane cutPlane, double tol, bool preferSurfaceNormalOffsets, IReadOnlyDictionary<string, Point3d> sharedCornerTopPoints)
        {
            // Builds one face over a single edge. The bottom is the edge, the sides run from each
            // endpoint to its top point, and the top joins the two top points; a bent side makes
            // it a planar fill with more than four boundary curves.
            var brep = edge.Brep;
            // Recomputed for each edge of the group. When true, the offset direction becomes the
            // cut plane normal, signed to agree with GetNormal's result.
            var useCoplanarCutPlaneNormal = !preferSurfaceNormalOffsets && IsCoplanarSingleFaceGroup(group, cutPlane, tol);
            var normal = GetNormal(brep, cutPlane, edge, null, preferSurfaceNormalOffsets);
            if (useCoplanarCutPlaneNormal)
            {
                var alignedCutNormal = cutPlane.Normal;
                if (alignedCutNormal.Unitize())
                {
                    if (Vector3d.Multiply(alignedCutNormal, normal) < 0)
                    {
                        alignedCutNormal = -alignedCutNormal;
                    }

                    normal = alignedCutNormal;
                }
            }

            // Negated unless reverse is set, the same convention as TryGetOffsetDirection and the
            // three-edge shortcut, so all offsets in one build agree on their side.
            if (!reverse)
            {
                normal = -normal;
            }

            var startPoint = edge.PointAtStart;
            var endPoint = edge.PointAtEnd;
            var curves = new List<Curve>();

            // 处理起点连接
            List<Curve> startSideCurves;
            Point3d startTop;
            // A free endpoint, one touching no other edge of the group, may get a side that
            // follows the neighboring face via BuildAdvancedSideCurve, possibly as two segments.
            if (!IsPointConnected(edge, startPoint, group, tol))
            {
                (startSideCurves, startTop) = BuildAdvancedSideCurve(edge, startPoint, normal, height, cutPlane, tol);
                curves.AddRange(startSideCurves);
            }
            else
            {
                // A connected endpoint takes the shared corner top point stored under its endpoint
                // key, so both faces meeting there end at the same point. Without one it is a
                // straight offset by height.
                startTop = TryGetSharedCornerTopPoint(sharedCornerTopPoints, edge, true, tol, out var sharedTopStart)
                    ? sharedTopStart
                    : startPoint + normal * height;
                startSideCurves = new List<Curve> { new LineCurve(startPoint, startTop) };
                curves.AddRange(startSideCurves);
            }

            // 处理终点连接
            List<Curve> endSideCurves;
            Point3d endTop;
            if (!IsPointConnected(edge, endPoint, group, tol))
            {
                (endSideCurves, endTop) = BuildAdvancedSideCurve(edge, endPoint, normal, height, cutPlane, tol);
                curves.AddRange(endSideCurves);
            }
            else
            {
                endTop = TryGetSharedCornerTopPoint(sharedCornerTopPoints, edge, false, tol, out var sharedTopEnd)
                    ? sharedTopEnd
                    : endPoint + normal * height;
                endSideCurves = new List<Curve> { new LineCurve(endPoint, endTop) };
                curves.AddRange(endSideCurves);
            }

            // The edge duplicate runs start to end and the top runs end to start, so the side and
            // top curves close a loop with the bottom.
            curves.Add(edge.DuplicateCurve());
            // A straight edge always gets a straight top line. A curved edge gets an offset or
            // interpolated top, and a null result falls back to the same straight line.
            var topCurve = IsEdgeLinear(edge, tol)
                ? null
                : BuildTopEdgeCurve(edge, startTop, endTop, brep, cutPlane, normal, height, tol, preferSurfaceNormalOffsets);
            if (topCurve is not null)
            {
                // Reversed so it runs from the end top to the start top, matching the
                // straight-line fallback.
                topCurve.Reverse();
                curves.Add(topCurve);
            }
            else
            {
                curves.Add(new LineCurve(endTop, startTop));
            }

            Brep? surface = null;
            // Exactly four curves means each side is one segment, and an edge surface can span
            // them. More curves, from a two-segment side, are joined into a loop that is filled
            // only if it is planar.
            if (curves.Count == 4)
            {
                var edgeSurface = Brep.CreateEdgeSurface(curves);
                if (edgeSurface is not null)
                {
                    surface = edgeSurface;
                }
            }
            else
            {
                var planar = Brep.CreatePlanarBreps(Curve.JoinCurves(curves, tol), tol);
                if (planar?.Length > 0)
                {
                    surface = planar[0];
                }
            }
            return surface;
        }

        static bool IsPointConnected(BrepEdge edge, Point3d point, IReadOnlyList<BrepEdge> group, double tol)
        {
            // Compares with strict less-than against tol and skips the edge itself by reference,
            // so the edge's own other end never counts as a connection.
            foreach (var e in group)
            {
                if (ReferenceEquals(e, edge)) continue;
                if (point.DistanceTo(e.PointAtStart) < tol || point.DistanceTo(e.PointAtEnd) < tol)
                    return true;
            }
            return false;
        }

        static (List<Curve>, Point3d) BuildAdvancedSideCurve(BrepEdge edge, Point3d start, Vector3d normal, double height, Plane plane, double tol)
        {
            // Looks for a face at this endpoint other than the edge's own faces. Without one, the
            // side is a straight offset of height along normal.
            var adjacentFaces = edge.AdjacentFaces();
            var brep = edge.Brep;
            var oldFace = GetOtherFaceWithPoint(adjacentFaces, edge, start, tol);

            if (oldFace is not null)
            {
                // Compares the edge's first adjacent face with the neighbor face. A reverse result
                // demands the two-segment compensated corner, a positive result also accepts a
                // single slid segment, and either falls back to the straight offset when
                // compensation fails.
                var newFace = brep.Faces[adjacentFaces[0]];
                var result = IsAngleReverse(edge, newFace, oldFace, tol);

                if (result.type == "reverse")
                {
                    if (TryBuildCompensatedSideCurve(brep, edge, start, normal, height, plane, tol, oldFace.FaceIndex, true, out var reverseCurves, out var reverseTop))
                    {
                        return (reverseCurves, reverseTop);
                    }

                    var top = start + normal * height;
                    return (new List<Curve> { new LineCurve(start, top) }, top);
                }
                else
                {
                    if (TryBuildCompensatedSideCurve(brep, edge, start, normal, height, plane, tol, oldFace.FaceIndex, false, out var positiveCurves, out var positiveTop))
                    {
                        return (positiveCurves, positiveTop);
                    }

                    var top = start + normal * height;
                    return (new List<Curve> { new LineCurve(start, top) }, top);
                }
            }
            else
            {
                var top = start + normal * height;
                return (new List<Curve> { new LineCurve(start, top) }, top);
            }
        }

        static bool TryBuildCompensatedSideCurve(
            Brep brep,
            BrepEdge edge,
            Point3d start,
            Vector3d normal,
            double height,
            Plane plane,
            double tol,
            int targetFaceIndex,
            bool requireExtendedCorner,
            out List<Curve> curves,
            out Point3d topPoint)
        {
            curves = new List<Curve>();
            topPoint = Point3d.Unset;

            BrepEdge? curve2Edge = null;
            Point3d curve2End = Point3d.Unset;
            Vector3d ptVec = Vector3d.Zero;
            // Takes the first Brep edge, other than this one, that borders the target face and
            // lies on the cut plane at both ends. Its end away from start becomes curve2End.
            foreach (var candidate in brep.Edges)
            {
                if (ReferenceEquals(candidate, edge))
                {
                    continue;
                }

                if (candidate.AdjacentFaces().Any(i => i == targetFaceIndex))
                {
                    var distStart = Math.Abs(plane.DistanceTo(candidate.PointAtStart));
                    var distEnd = Math.Abs(plane.DistanceTo(candidate.PointAtEnd));
                    if (distStart <= tol && distEnd <= tol)
                    {
                        curve2End = start.DistanceTo(candidate.PointAtEnd) < tol
                            ? candidate.PointAtStart
                            : candidate.PointAtEnd;
                        // ptVec runs from the neighbor edge's far end to start, so moving along it
                        // from start continues past start in line with that edge.
                        ptVec = start - curve2End;
                        curve2Edge = candidate;
                        break;
                    }
                }
            }

            // No qualifying neighbor edge, or one with zero chord length, means no compensation.
            if (ptVec.Length <= RhinoMath.ZeroTolerance || curve2Edge is null)
            {
                return false;
            }

            // The length is read before Unitize, which rescales the vector in place.
            var ptVecLength = ptVec.Length;
            // SolveCos returns the slide length whose component along normal equals height. A 60
            // degree angle between ptVec and normal gives cos 0.5, so height 2 slides 4, capped at
            // max(5 times height, chord length).
            var topDistance = SolveCos(ptVec, normal, height, tol);
            ptVec.Unitize();
            topPoint = start + ptVec * topDistance;
            curves.Add(new LineCurve(start, topPoint));

            // The slide fits within the neighbor edge's chord length, so one segment is enough.
            if (topDistance <= ptVecLength)
            {
                return true;
            }

            // Otherwise the slide is clamped to the chord length, and a second segment may
            // continue along another edge found at curve2End.
            topPoint = start + ptVec * ptVecLength;
            curves[0] = new LineCurve(start, topPoint);
            // Only a neighbor edge classified as not positive gets the second segment. GetCurve2
            // picks an edge at curve2End that lies nearly in the plane spanned by this edge's
            // chord and the normal.
            if (!IsCurve2Positive(brep, curve2Edge, edge, tol))
            {
                var curve2 = GetCurve2(curve2Edge, curve2End, edge, normal, tol);
                if (curve2 is not null)
                {
                    // The second segment points from curve2End toward whichever end of the found
                    // edge is not at curve2End.
                    var curve2Vec = (curve2End.DistanceTo(curve2.PointAtStart) > tol
                        ? curve2.PointAtStart
                        : curve2.PointAtEnd) - curve2End;
                    curve2Vec.Unitize();
                    // SolveX gives (topDistance minus chord) times height over sqrt(topDistance
                    // squared plus height squared); height 2, topDistance 4 and chord 3 give 2
                    // over about 4.472, about 0.447.
                    var curve2Distance = SolveX(height, topDistance, ptVecLength);
                    var topPoint2 = topPoint + curve2Vec * curve2Distance;
                    curves.Add(new LineCurve(topPoint, topPoint2));
                    topPoint = topPoint2;
                    return true;
                }
            }

            // Without a second segment, the clamped single segment is accepted only when an
            // extended corner is not required. For reverse corners false is returned, and the
            // caller uses the straight offset.
            return !requireExtendedCorner;
        }

        static List<Brep> BuildReverseCornerFaces(
            IReadOnlyList<BrepEdge> group,
            double height,
            bool reverse,
            Plane cutPlane,
            double tol,
            bool preferSurfaceNormalOffsets,
            IReadOnlyDictionary<string, Point3d> sharedCornerTopPoints)
        {
            var faces = new List<Brep>();
            // A group with at most one edge has no corners, so no patches are built.
            if (group is null || group.Count <= 1)
            {
                return faces;
            }

            var endpointMap = new Dictionary<string, List<(BrepEdge Edge, bool IsStart, Point3d Point)>>(StringComparer.Ordinal);
            foreach (var edge in group)
            {
                AddEndpoint(endpointMap, edge, true, tol);
                AddEndpoint(endpointMap, edge, false, tol);
            }

            var createdPairs = new HashSet<string>(StringComparer.Ordinal);
            // Buckets holding two or more endpoints are corners, and every pair of different edges
            // in such a bucket is tried.
            foreach (var endpoints in endpointMap.Values)
            {
                if (endpoints.Count < 2)
                {
                    continue;
                }

                for (var i = 0; i < endpoints.Count; i++)
                {
                    for (var j = i + 1; j < endpoints.Count; j++)
                    {
                        var first = endpoints[i];
                        var second = endpoints[j];
                        // A closed edge can put its own start and end in one bucket; it is not
                        // paired with itself.
                        if (first.Edge.EdgeIndex == second.Edge.EdgeIndex)
                        {
                            continue;
                        }

                        var lower = Math.Min(first.Edge.EdgeIndex, second.Edge.EdgeIndex);
                        var upper = Math.Max(first.Edge.EdgeIndex, second.Edge.EdgeIndex);
                        // The key combines the ordered edge indices with the rounded point, so
                        // each edge pair gets at most one patch per location even if it shows up
                        // in more than one bucket.
                        var key = $"{lower}:{upper}:{GetStablePointKey(first.Point, tol)}";
                        if (!createdPairs.Add(key))
                        {
                            continue;
                        }

                        // TryCreateReverseCornerFace rejects pairs whose offsets lie inside the
                        // turn, straight pairs and degenerate shapes; only the remaining pairs
                        // yield a patch.
                        if (TryCreateReverseCornerFace(first.Edge, first.IsStart, second.Edge, second.IsStart, first.Point, height, reverse, cutPlane, tol, preferSurfaceNormalOffsets, sharedCornerTopPoints, out var cornerFace))
                        {
                            ZidongZhebianDiagnostics.Log(
                                "SeamFaceCorner",
                                FormattableString.Invariant($"pair={first.Edge.EdgeIndex}-{second.Edge.EdgeIndex}; shared={GetStablePointKey(first.Point, tol)}; area={cornerFace!.GetArea():F6}"));
                            faces.Add(cornerFace);
                        }
                    }
                }
            }

            return faces;
        }

        static void AddEndpoint(Dictionary<string, List<(BrepEdge Edge, bool IsStart, Point3d Point)>> map, BrepEdge edge, bool isStart, double tol)
        {
            if (edge is null)
            {
                return;
            }

            // Both ends of each edge are stored. The tuple keeps the edge, which end it was and
            // the exact point.
            var point = isStart ? edge.PointAtStart : edge.PointAtEnd;
            var key = GetEndpointKey(edge, isStart, point, tol);
            if (!map.TryGetValue(key, out var list))
            {
                list = new List<(BrepEdge Edge, bool IsStart, Point3d Point)>();
                map[key] = list;
            }

            list.Add((edge, isStart, point));
        }

        static string GetEndpointKey(BrepEdge edge, bool isStart, Point3d point, double tol)
        {
            // Prefers the topology vertex index, giving keys like "v:7". Only an endpoint without
            // a vertex uses rounded coordinates such as "p:10,23,0", so endpoints match by vertex
            // identity first and by tolerance only as a fallback.
            var vertexIndex = isStart ? edge.StartVertex?.VertexIndex ?? -1 : edge.EndVertex?.VertexIndex ?? -1;
            if (vertexIndex >= 0)
            {
                return $"v:{vertexIndex}";
            }

            return $"p:{GetStablePointKey(point, tol)}";
        }

        static Dictionary<string, Point3d> BuildSharedCornerTopPoints(
            IReadOnlyList<BrepEdge> group,
            double height,
            bool reverse,
            Plane cutPlane,
            double tol,
            bool preferSurfaceNormalOffsets)
        {
            var sharedTopPoints = new Dictionary<string, Point3d>(StringComparer.Ordinal);
            // A group with at most one edge has no corners and gets an empty dictionary.
            if (group is null || group.Count <= 1)
            {
                return sharedTopPoints;
            }

            var endpointMap = new Dictionary<string, List<(BrepEdge Edge, bool IsStart, Point3d Point)>>(StringComparer.Ordinal);
            foreach (var edge in group)
            {
                AddEndpoint(endpointMap, edge, true, tol);
                AddEndpoint(endpointMap, edge, false, tol);
            }

            foreach (var pair in endpointMap)
            {
                var endpoints = pair.Value;
                // Only buckets with exactly two endpoints count as corners. A free end, or a
                // vertex joining three or more group edges, gets no shared top point.
                if (endpoints is null || endpoints.Count != 2)
                {
                    continue;
                }

                var sharedPoint = endpoints[0].Point;
                // First choice: the intersection of the two edges' offset top curves, which places
                // the shared top where both strip tops meet.
                if (TryResolveSharedCornerTopPointFromCurves(
                        endpoints,
                        height,
                        reverse,
                        cutPlane,
                        tol,
                        preferSurfaceNormalOffsets,
                        out var intersectedTopPoint))
                {
                    sharedTopPoints[pair.Key] = intersectedTopPoint;
                    ZidongZhebianDiagnostics.Log(
                        "SharedCornerTopPoint",
                        $"key={pair.Key}; mode=curve_intersection; origin={FormatPoint(sharedPoint)}; top={FormatPoint(intersectedTopPoint)}");
                    continue;
                }

                // Second choice: the unit average of the two endpoint offset directions, pushed
                // out by height from the corner. Directions (1,0,0) and (0,1,0) sum to (1,1,0),
                // which unitizes to about (0.707,0.707,0); height 2 then gives a top about 1.414
                // along both x and y.
                var accumulatedDirection = Vector3d.Zero;
                Vector3d? firstDirection = null;

                foreach (var endpoint in endpoints)
                {
                    var parameter = endpoint.IsStart
                                        ? endpoint.Edge.Domain.T0
                                        : endpoint.Edge.Domain.T1;
                    if (!TryGetOffsetDirection(endpoint.Edge, parameter, cutPlane, reverse, preferSurfaceNormalOffsets, out var direction))
                    {
                        continue;
                    }

                    accumulatedDirection += direction;
                    firstDirection ??= direction;
                }

                if (!firstDirection.HasValue)
                {
                    continue;
                }

                var firstExactParameter = endpoints[0].IsStart ? endpoints[0].Edge.Domain.T0 : endpoints[0].Edge.Domain.T1;
                var secondExactParameter = endpoints[1].IsStart ? endpoints[1].Edge.Domain.T0 : endpoints[1].Edge.Domain.T1;
                if (!TryGetOffsetDirection(endpoints[0].Edge, firstExactParameter, cutPlane, reverse, preferSurfaceNormalOffsets, out var firstExactDirection) ||
                    !TryGetOffsetDirection(endpoints[1].Edge, secondExactParameter, cutPlane, reverse, preferSurfaceNormalOffsets, out var secondExactDirection))
                {
                    continue;
                }

                // Directions within five degrees of equal or of opposite are skipped. For
                // near-equal directions the average matches either edge's own offset, and
                // near-opposite ones nearly cancel.
                var exactAngle = Vector3d.VectorAngle(firstExactDirection, secondExactDirection);
                if (!RhinoMath.IsValidDouble(exactAngle))
                {
                    continue;
                }

                var oppositeTolerance = RhinoMath.ToRadians(5.0);
                if (exactAngle <= oppositeTolerance ||
                    Math.Abs(exactAngle - Math.PI) <= oppositeTolerance)
                {
                    continue;
                }

                var averagedDirection = accumulatedDirection;
                // A zero sum falls back to the first direction alone.
                if (!averagedDirection.Unitize())
                {
                    averagedDirection = firstDirection.Value;
                    if (!averagedDirection.Unitize())
                    {
                        continue;
                    }
                }

                var sharedTopPoint = sharedPoint + averagedDirection * height;
                if (sharedTopPoint.IsValid)
                {
                    sharedTopPoints[pair.Key] = sharedTopPoint;
                    ZidongZhebianDiagnostics.Log(
                        "SharedCornerTopPoint",
                        FormattableString.Invariant($"key={pair.Key}; mode=average_direction; origin={FormatPoint(sharedPoint)}; top={FormatPoint(sharedTopPoint)}; angle_deg={RhinoMath.ToDegrees(exactAngle):F3}"));
                    continue;
                }

                // Reached only when the averaged top point is invalid; the corner is then left
                // without an entry.
                ZidongZhebianDiagnostics.Log(
                    "SharedCornerTopPoint",
                    $"key={pair.Key}; mode=invalid_average_top; origin={FormatPoint(sharedPoint)}");
            }

            return sharedTopPoints;
        }

        static bool TryResolveSharedCornerTopPointFromCurves(
            IReadOnlyList<(BrepEdge Edge, bool IsStart, Point3d Point)> endpoints,
            double height,
            bool reverse,
            Plane cutPlane,
            double tol,
            bool preferSurfaceNormalOffsets,
            out Point3d topPoint)
        {
            topPoint = Point3d.Unset;
            if (endpoints is null || endpoints.Count != 2)
            {
                return false;
            }

            // Timed only to report the elapsed time in the log.
            var cornerTimer = Stopwatch.StartNew();

            if (!TryBuildCornerTopCurve(
                    endpoints[0].Edge,
                    endpoints[0].IsStart,
                    height,
                    reverse,
                    cutPlane,
                    tol,
                    preferSurfaceNormalOffsets,
                    out var firstCurve,
                    out var firstCurveEnd,
                    out var firstRawTopPoint) ||
                !TryBuildCornerTopCurve(
                    endpoints[1].Edge,
                    endpoints[1].IsStart,
                    height,
                    reverse,
                    cutPlane,
                    tol,
                    preferSurfaceNormalOffsets,
                    out var secondCurve,
                    out var secondCurveEnd,
                    out var secondRawTopPoint))
            {
                ZidongZhebianDiagnostics.Log(
                    "SharedCornerTopPoint",
                    "mode=curve_intersection_failed; reason=build_corner_top_curve_failed");
                return false;
            }

            // Hits farther than this from either raw top point are ignored. Height 2 and tol 0.1
            // give max(6, max(2, 1)) = 6.
            var acceptedIntersectionDistance = Math.Max(height * 3.0, Math.Max(tol * 20.0, 1.0));
            if (TryFindCornerCurveIntersection(
                    firstCurve,
                    secondCurve,
                    firstRawTopPoint,
                    secondRawTopPoint,
                    acceptedIntersectionDistance,
                    tol,
                    out topPoint))
            {
                cornerTimer.Stop();
                ZidongZhebianDiagnostics.Log(
                    "SharedCornerTopPoint",
                    $"mode=curve_intersection_hit; elapsed_ms={cornerTimer.ElapsedMilliseconds}; top={FormatPoint(topPoint)}");
                return true;
            }

            // If the unextended curves miss, both are extended at their shared end by two growing
            // lengths, 3 and then 6 for height 2 and tol 0.1. The distance limit stays the same.
            foreach (var extension in new[]
                     {
                         Math.Max(height * 1.5, Math.Max(tol * 20.0, 1.0)),
                         Math.Max(height * 3.0, Math.Max(tol * 40.0, 2.0))
                     })
            {
                var extendedFirstCurve = ExtendCornerCurve(firstCurve, firstCurveEnd, extension);
                var extendedSecondCurve = ExtendCornerCurve(secondCurve, secondCurveEnd, extension);
                if (extendedFirstCurve is null || extendedSecondCurve is null)
                {
                    continue;
                }

                if (TryFindCornerCurveIntersection(
                        extendedFirstCurve,
                        extendedSecondCurve,
                        firstRawTopPoint,
                        secondRawTopPoint,
                        acceptedIntersectionDistance,
                        tol,
                        out topPoint))
                {
                    cornerTimer.Stop();
                    ZidongZhebianDiagnostics.Log(
                        "SharedCornerTopPoint",
                        FormattableString.Invariant($"mode=curve_intersection_hit_extended; elapsed_ms={cornerTimer.ElapsedMilliseconds}; extension={extension:F3}; top={FormatPoint(topPoint)}"));
                    return true;
                }
            }

            cornerTimer.Stop();
            ZidongZhebianDiagnostics.Log(
                "SharedCornerTopPoint",
                $"mode=curve_intersection_miss; elapsed_ms={cornerTimer.ElapsedMilliseconds}; firstRaw={FormatPoint(firstRawTopPoint)}; secondRaw={FormatPoint(secondRawTopPoint)}");

            return false;
        }

        static string FormatPoint(Point3d point)
        {
            if (!point.IsValid)
            {
                return "invalid";
            }

            // The invariant culture keeps a dot as the decimal separator, so log lines read the
            // same on every locale.
            return string.Create(
                CultureInfo.InvariantCulture,
                $"{point.X:F3},{point.Y:F3},{point.Z:F3}");
        }

        internal static bool TryResolveCornerTopPointForPair(
            BrepEdge primaryEdge,
            bool primaryAtStart,
            BrepEdge neighborEdge,
            bool neighborAtStart,
            double height,
            Plane cutPlane,
            double tol,
            out Point3d topPoint)
        {
            // Resolves the top point at a corner between two given edges, using the non-reverse
            // side and in-plane offsets. The primary edge's endpoint is taken as the corner.
            topPoint = Point3d.Unset;
            if (primaryEdge is null || neighborEdge is null || !cutPlane.IsValid)
            {
                return false;
            }

            var endpoints = new[]
            {
                (
                    Edge: primaryEdge,
                    IsStart: primaryAtStart,
                    Point: primaryAtStart ? primaryEdge.PointAtStart : primaryEdge.PointAtEnd
                ),
                (
                    Edge: neighborEdge,
                    IsStart: neighborAtStart,
                    Point: neighborAtStart ? neighborEdge.PointAtStart : neighborEdge.PointAtEnd
                )
            };

            // Same curve-intersection attempt as BuildSharedCornerTopPoints.
            if (TryResolveSharedCornerTopPointFromCurves(
                    endpoints,
                    height,
                    reverse: false,
                    cutPlane,
                    tol,
                    preferSurfaceNormalOffsets: false,
                    out topPoint))
            {
                return topPoint.IsValid;
            }

            // Unlike BuildSharedCornerTopPoints, the averaged fallback here has no five-degree
            // check, so near-opposite directions still yield a point when their sum is non-zero.
            var accumulatedDirection = Vector3d.Zero;
            Vector3d? firstDirection = null;

            foreach (var endpoint in endpoints)
            {
                var parameter = endpoint.IsStart
                    ? endpoint.Edge.Domain.T0
                    : endpoint.Edge.Domain.T1;
                if (!TryGetOffsetDirection(endpoint.Edge, parameter, cutPlane, false, false, out var direction))
                {
                    continue;
                }

                accumulatedDirection += direction;
                firstDirection ??= direction;
            }

            if (!firstDirection.HasValue)
            {
                return false;
            }

            var averagedDirection = accumulatedDirection;
            if (!averagedDirection.Unitize())
            {
                averagedDirection = firstDirection.Value;
                if (!averagedDirection.Unitize())
                {
                    return false;
                }
            }

            var sharedPoint = endpoints[0].Point;
            topPoint = sharedPoint + averagedDirection * height;
            return topPoint.IsValid;
        }

        internal static IReadOnlyDictionary<string, Point3d> BuildExperimentalSharedCornerTopPoints(
            IReadOnlyList<BrepEdge> group,
            Plane cutPlane,
            double height,
            double tol,
            bool preferSurfaceNormalOffsets)
        {
            // Fixes reverse to false, so the results match a SeamFace built without reverse.
            return BuildSharedCornerTopPoints(group, height, false, cutPlane, tol, preferSurfaceNormalOffsets);
        }

        internal static IReadOnlyDictionary<string, Point3d> BuildExperimentalGroupEndpointTargets(
            IReadOnlyList<BrepEdge> group,
            Plane cutPlane,
            double height,
            double tol,
            bool preferSurfaceNormalOffsets)
        {
            var targets = new Dictionary<string, Point3d>(StringComparer.Ordinal);
            if (group is null || group.Count == 0 || !cutPlane.IsValid)
            {
                return targets;
            }

            // Shared tops are computed once and reused for every endpoint lookup.
            var sharedCornerTopPoints = BuildSharedCornerTopPoints(group, height, false, cutPlane, tol, preferSurfaceNormalOffsets);
            foreach (var edge in group)
            {
                // Edges without a Brep are skipped.
                if (edge?.Brep is null)
                {
                    continue;
                }

                if (TryResolveExperimentalEndpointTopPoint(
                        edge,
                        true,
                        group,
                        cutPlane,
                        height,
                        tol,
                        preferSurfaceNormalOffsets,
                        sharedCornerTopPoints,
                        out var startTopPoint))
                {
                    // Endpoints sharing a key overwrite each other, and the later edge in group
                    // order wins. At a shared corner both usually resolve to the same stored
                    // point.
                    var startKey = GetExperimentalEndpointKey(edge, true, tol);
                    if (!string.IsNullOrWhiteSpace(startKey))
                    {
                        targets[startKey] = startTopPoint;
                    }
                }

                if (TryResolveExperimentalEndpointTopPoint(
                        edge,
                        false,
                        group,
                        cutPlane,
                        height,
                        tol,
                        preferSurfaceNormalOffsets,
                        sharedCornerTopPoints,
                        out var endTopPoint))
                {
                    var endKey = GetExperimentalEndpointKey(edge, false, tol);
                    if (!string.IsNullOrWhiteSpace(endKey))
                    {
                        targets[endKey] = endTopPoint;
                    }
                }
            }

            return targets;
        }

        internal static string GetExperimentalEndpointKey(BrepEdge edge, bool isStart, double tol)
        {
            // Returns an empty string for a null edge; callers drop whitespace keys.
            if (edge is null)
            {
                return string.Empty;
            }

            var point = isStart ? edge.PointAtStart : edge.PointAtEnd;
            return GetEndpointKey(edge, isStart, point, tol);
        }

        static bool TryResolveExperimentalEndpointTopPoint(
            BrepEdge edge,
            bool isStart,
            IReadOnlyList<BrepEdge> group,
            Plane cutPlane,
            double height,
            double tol,
            bool preferSurfaceNormalOffsets,
            IReadOnlyDictionary<string, Point3d> sharedCornerTopPoints,
            out Point3d topPoint)
        {
            topPoint = Point3d.Unset;
            if (edge?.Brep is null)
            {
                return false;
            }

            // Follows MakeFace's endpoint logic with reverse fixed to false, returning only the
            // top point.
            var point = isStart ? edge.PointAtStart : edge.PointAtEnd;
            var useCoplanarCutPlaneNormal = !preferSurfaceNormalOffsets && IsCoplanarSingleFaceGroup(group, cutPlane, tol);
            var normal = GetNormal(edge.Brep, cutPlane, edge, null, preferSurfaceNormalOffsets);
            if (useCoplanarCutPlaneNormal)
            {
                var alignedCutNormal = cutPlane.Normal;
                if (alignedCutNormal.Unitize())
                {
                    if (Vector3d.Multiply(alignedCutNormal, normal) < 0)
                    {
                        alignedCutNormal = -alignedCutNormal;
                    }

                    normal = alignedCutNormal;
                }
            }

            // Always negated, which is the non-reverse side.
            normal = -normal;
            if (!normal.Unitize())
            {
                return false;
            }

            if (IsPointConnected(edge, point, group, tol))
            {
                topPoint = TryGetSharedCornerTopPoint(sharedCornerTopPoints, edge, isStart, tol, out var sharedTopPoint)
                    ? sharedTopPoint
                    : point + normal * height;
                return topPoint.IsValid;
            }

            (_, topPoint) = BuildAdvancedSideCurve(edge, point, normal, height, cutPlane, tol);
            // A free endpoint takes the top of the advanced side curve, which may be slid along a
            // neighbor face; the side curves themselves are discarded.
            return topPoint.IsValid;
        }

        static bool TryBuildCornerTopCurve(
            BrepEdge edge,
            bool sharedAtStart,
            double height,
            bool reverse,
            Plane cutPlane,
            double tol,
            bool preferSurfaceNormalOffsets,
            out Curve? curve,
            out CurveEnd sharedCurveEnd,
            out Point3d rawSharedTopPoint)
        {
            curve = null;
            sharedCurveEnd = sharedAtStart ? CurveEnd.Start : CurveEnd.End;
            rawSharedTopPoint = Point3d.Unset;
            if (edge?.Brep is null)
            {
                return false;
            }

            // Raw tops are each endpoint plus its exact-end offset direction times height. They
            // ignore any stored shared points, so these curves can be intersected to find one.
            if (!TryComputeRawOffsetEndpoint(edge, true, cutPlane, reverse, height, preferSurfaceNormalOffsets, out var rawTopStart) ||
                !TryComputeRawOffsetEndpoint(edge, false, cutPlane, reverse, height, preferSurfaceNormalOffsets, out var rawTopEnd))
            {
                return false;
            }

            // The raw top at the shared end is the reference point for accepting intersections.
            rawSharedTopPoint = sharedAtStart ? rawTopStart : rawTopEnd;

            var normal = GetNormal(edge.Brep, cutPlane, edge, null, preferSurfaceNormalOffsets);
            if (!reverse)
            {
                normal = -normal;
            }

            Curve? topCurve = null;
            if (!IsEdgeLinear(edge, tol))
            {
                topCurve = BuildTopEdgeCurve(
                    edge,
                    rawTopStart,
                    rawTopEnd,
                    edge.Brep,
                    cutPlane,
                    normal,
                    height,
                    tol,
                    preferSurfaceNormalOffsets);
            }

            // A straight edge gets a straight top line. sharedCurveEnd tells ExtendCornerCurve
            // which end to lengthen.
            curve = topCurve ?? new LineCurve(rawTopStart, rawTopEnd);
            return curve.IsValid && rawSharedTopPoint.IsValid;
        }

        static bool TryComputeRawOffsetEndpoint(
            BrepEdge edge,
            bool isStart,
            Plane cutPlane,
            bool reverse,
            double height,
            bool preferSurfaceNormalOffsets,
            out Point3d point)
        {
            point = Point3d.Unset;
            if (edge is null)
            {
                return false;
            }

            // The direction is sampled at the exact domain end, not at the edge midpoint that
            // GetNormal uses by default.
            var parameter = isStart ? edge.Domain.T0 : edge.Domain.T1;
            if (!TryGetOffsetDirection(edge, parameter, cutPlane, reverse, preferSurfaceNormalOffsets, out var direction))
            {
                return false;
            }

            var endpoint = isStart ? edge.PointAtStart : edge.PointAtEnd;
            if (!endpoint.IsValid)
            {
                return false;
            }

            point = endpoint + direction * height;
            return point.IsValid;
        }

        static Curve? ExtendCornerCurve(Curve? source, CurveEnd curveEnd, double extensionLength)
        {
            if (source is null || !source.IsValid || extensionLength <= RhinoMath.ZeroTolerance)
            {
                return null;
            }

            try
            {
                // Tries a smooth extension first, then a straight-line one. Exceptions and invalid
                // results count as failure, and null is returned when both fail.
                var extended = source.Extend(curveEnd, extensionLength, CurveExtensionStyle.Smooth);
                if (extended is not null && extended.IsValid)
                {
                    return extended;
                }
            }
            catch
            {
            }

            try
            {
                var lineExtended = source.Extend(curveEnd, extensionLength, CurveExtensionStyle.Line);
                if (lineExtended is not null && lineExtended.IsValid)
                {
                    return lineExtended;
                }
            }
            catch
            {
            }

            return null;
        }

        static bool TryFindCornerCurveIntersection(
            Curve? firstCurve,
            Curve? secondCurve,
            Point3d firstReferencePoint,
            Point3d secondReferencePoint,
            double maxAcceptedDistance,
            double tol,
            out Point3d intersectionPoint)
        {
            intersectionPoint = Point3d.Unset;
            if (firstCurve is null || secondCurve is null ||
                !firstCurve.IsValid || !secondCurve.IsValid)
            {
                return false;
            }

            // The intersection and overlap tolerances are both tol.
            var intersections = Intersection.CurveCurve(firstCurve, secondCurve, tol, tol);
            if (intersections is null || intersections.Count == 0)
            {
                return false;
            }

            var bestScore = double.MaxValue;
            foreach (var evt in intersections)
            {
                Point3d candidate;
                if (evt.IsPoint)
                {
                    // A point event is represented by the midpoint of the two curves' hit points.
                    candidate = 0.5 * (evt.PointA + evt.PointB);
                }
                else if (evt.IsOverlap)
                {
                    // An overlap is represented by the first curve's point at the lower parameter
                    // of the overlap range.
                    candidate = evt.OverlapA.T0 <= evt.OverlapA.T1
                        ? firstCurve.PointAt(evt.OverlapA.T0)
                        : firstCurve.PointAt(evt.OverlapA.T1);
                }
                else
                {
                    continue;
                }

                if (!candidate.IsValid)
                {
                    continue;
                }

                // Candidates beyond maxAcceptedDistance from either raw top are rejected. Among
                // the rest the smallest summed distance wins, so a hit 1.2 and 0.8 away (score
                // 2.0) beats one 1.0 and 1.5 away (2.5).
                var distanceToFirst = candidate.DistanceTo(firstReferencePoint);
                var distanceToSecond = candidate.DistanceTo(secondReferencePoint);
                if (distanceToFirst > maxAcceptedDistance || distanceToSecond > maxAcceptedDistance)
                {
                    continue;
                }

                var score = distanceToFirst + distanceToSecond;
                if (score >= bestScore)
                {
                    continue;
                }

                bestScore = score;
                intersectionPoint = candidate;
            }

            return intersectionPoint.IsValid;
        }

        static bool TryGetSharedCornerTopPoint(
            IReadOnlyDictionary<string, Point3d> sharedCornerTopPoints,
            BrepEdge edge,
            bool isStart,
            double tol,
            out Point3d topPoint)
        {
            topPoint = Point3d.Unset;
            if (sharedCornerTopPoints is null || edge is null)
            {
                return false;
            }

            // The key is rebuilt the way BuildSharedCornerTopPoints stored it, so both edges
            // meeting at a corner find the same entry. A stored invalid point counts as a miss.
            var point = isStart ? edge.PointAtStart : edge.PointAtEnd;
            var key = GetEndpointKey(edge, isStart, point, tol);
            return sharedCornerTopPoints.TryGetValue(key, out topPoint) && topPoint.IsValid;
        }

        static string GetStablePointKey(Point3d point, double tol)
        {
            // Each coordinate is divided by the tolerance (at least 1e-6) and rounded to a whole
            // number. Tol 0.1 and point (1.04, 2.26, 0) give "10,23,0".
            var safeTol = Math.Max(tol, 1e-6);
            var x = (long)Math.Round(point.X / safeTol);
            var y = (long)Math.Round(point.Y / safeTol);
            var z = (long)Math.Round(point.Z / safeTol);
            return $"{x},{y},{z}";
        }

        static bool TryCreateReverseCornerFace(
            BrepEdge firstEdge,
            bool firstIsStart,
            BrepEdge secondEdge,
            bool secondIsStart,
            Point3d sharedPoint,
            double height,
            bool reverse,
            Plane cutPlane,
            double tol,
            bool preferSurfaceNormalOffsets,
            IReadOnlyDictionary<string, Point3d> sharedCornerTopPoints,
            out Brep? cornerFace)
        {
            cornerFace = null;

            // The second edge's endpoint must coincide with the corner within tol.
            var secondPoint = secondIsStart ? secondEdge.PointAtStart : secondEdge.PointAtEnd;
            if (sharedPoint.DistanceTo(secondPoint) > tol)
            {
                return false;
            }

            // Top points come from the shared-corner dictionary when present. Both endpoints at a
            // corner share one key, so with an entry they get the same point, the offset vectors
            // are equal, and the cross-product test below rejects the patch.
            if (!TryGetOffsetEndpoint(firstEdge, firstIsStart, cutPlane, reverse, height, preferSurfaceNormalOffsets, sharedCornerTopPoints, tol, out var firstTop) ||
                !TryGetOffsetEndpoint(secondEdge, secondIsStart, cutPlane, reverse, height, preferSurfaceNormalOffsets, sharedCornerTopPoints, tol, out var secondTop))
            {
                return false;
            }

            var firstBottomVec = firstTop - sharedPoint;
            var secondBottomVec = secondTop - sharedPoint;
            // Only checks that neither offset has zero length; the unit copies are not used
            // afterwards.
            if (!firstBottomVec.Unitize() || !secondBottomVec.Unitize())
            {
                return false;
            }

            var firstCornerVec = firstTop - sharedPoint;
            var secondCornerVec = secondTop - sharedPoint;
            // Fourth corner of the parallelogram spanned by the two offsets: corner (0,0,0) with
            // tops (0,2,0) and (2,0,0) gives (2,2,0).
            var cornerTopPoint = sharedPoint + firstCornerVec + secondCornerVec;
            if (!cornerTopPoint.IsValid)
            {
                return false;
            }

            var resolvedCornerTopPoint = cornerTopPoint;
            var usedResolvedCornerTop = false;
            // A resolved intersection point replaces the parallelogram corner only if it lies more
            // than tol from both tops.
            if (TryResolveSharedCornerTopPointFromCurves(
                    new[]
                    {
                        (Edge: firstEdge, IsStart: firstIsStart, Point: sharedPoint),
                        (Edge: secondEdge, IsStart: secondIsStart, Point: secondPoint)
                    },
                    height,
                    reverse,
                    cutPlane,
                    tol,
                    preferSurfaceNormalOffsets,
                    out var sharedCornerResolvedTopPoint) &&
                sharedCornerResolvedTopPoint.IsValid &&
                sharedCornerResolvedTopPoint.DistanceTo(firstTop) > tol &&
                sharedCornerResolvedTopPoint.DistanceTo(secondTop) > tol)
            {
                resolvedCornerTopPoint = sharedCornerResolvedTopPoint;
                usedResolvedCornerTop = true;
            }

            var cornerCross = Vector3d.CrossProduct(firstCornerVec, secondCornerVec);
            // Near-parallel offsets would give a degenerate patch and are rejected; the limit is
            // max(tol squared, 1e-8).
            if (cornerCross.Length <= Math.Max(tol * tol, 1e-8))
            {
                return false;
            }

            // Both directions follow the path through the corner: the first edge arriving at the
            // corner and the second leaving it.
            var firstEdgeDirection = firstIsStart ? -firstEdge.TangentAtStart : firstEdge.TangentAtEnd;
            var secondEdgeDirection = secondIsStart ? secondEdge.TangentAtStart : -secondEdge.TangentAtEnd;

            // edgeCross along the cut normal gives the path's turn direction, and offsetCross
            // gives the side of the first edge its offset lies on. A negative product means the
            // offset lies on the outside of the turn, where the two strip tops move apart.
            var edgeCross = Vector3d.CrossProduct(firstEdgeDirection, secondEdgeDirection);
            var offsetCross = Vector3d.CrossProduct(firstEdgeDirection, firstCornerVec);

            var cutNormal = cutPlane.Normal;
            // Falls back to world Z when the cut plane normal has zero length.
            if (!cutNormal.Unitize())
            {
                cutNormal = Vector3d.ZAxis;
            }

            var edgeSign = Vector3d.Multiply(edgeCross, cutNormal);
            var offsetSign = Vector3d.Multiply(offsetCross, cutNormal);
            var reverseCornerTurn = edgeSign * offsetSign;
            ZidongZhebianDiagnostics.Log(
                "ReverseCornerCheck",
                FormattableString.Invariant($"pair={firstEdge.EdgeIndex}-{secondEdge.EdgeIndex}; edgeSign={edgeSign:F6}; offsetSign={offsetSign:F6}; cornerTurn={reverseCornerTurn:F6}"));

            // A zero or positive product means the offsets lie inside the turn or the edges run
            // straight, so no patch is built.
            if (reverseCornerTurn >= 0)
            {
                return false;
            }

            // A small turn is patched only when a resolved intersection top was found.
            if (!usedResolvedCornerTop &&
                Math.Abs(reverseCornerTurn) < ReverseCornerMinTurnMagnitude)
            {
                ZidongZhebianDiagnostics.Log(
                    "ReverseCornerCheck",
                    FormattableString.Invariant($"pair={firstEdge.EdgeIndex}-{secondEdge.EdgeIndex}; suppressed=small_turn; absCornerTurn={Math.Abs(reverseCornerTurn):F6}; threshold={ReverseCornerMinTurnMagnitude:F6}"));
                return false;
            }
            ZidongZhebianDiagnostics.Log(
                "ReverseCornerCheck",
                $"pair={firstEdge.EdgeIndex}-{secondEdge.EdgeIndex}; cornerTopMode={(usedResolvedCornerTop ? "resolved" : "parallelogram")}; cornerTop={FormatPoint(resolvedCornerTopPoint)}");

            // Closed quad from the corner through the first top, the corner top and the second
            // top, back to the corner.
            var polyLine = new Polyline(new[]
            {
                sharedPoint,
                firstTop,
                resolvedCornerTopPoint,
                secondTop,
                sharedPoint
            });

            if (!polyLine.IsValid || !polyLine.IsClosed)
            {
                return false;
            }

            var cornerCurve = new PolylineCurve(polyLine);
            // The quad is filled only if its points are coplanar within tol; otherwise no patch
            // results.
            var cornerFaces = Brep.CreatePlanarBreps(cornerCurve, tol);
            if (cornerFaces is null)
            {
                return false;
            }

            var cornerBrep = cornerFaces.FirstOrDefault(static b => b is not null && b.IsValid);
            if (cornerBrep is null)
            {
                return false;
            }

            cornerFace = cornerBrep;
            return true;
        }

        static bool TryGetOffsetEndpoint(BrepEdge edge, bool isStart, Plane cutPlane, bool reverse, double height, bool preferSurfaceNormalOffsets, IReadOnlyDictionary<string, Point3d> sharedCornerTopPoints, double tol, out Point3d point)
        {
            point = Point3d.Unset;
            if (edge is null)
            {
                return false;
            }

            // A shared corner point takes priority over the raw endpoint offset.
            if (TryGetSharedCornerTopPoint(sharedCornerTopPoints, edge, isStart, tol, out point))
            {
                return true;
            }

            var parameter = isStart ? edge.Domain.T0 : edge.Domain.T1;
            if (!TryGetOffsetDirection(edge, parameter, cutPlane, reverse, preferSurfaceNormalOffsets, out var direction))
            {
                return false;
            }

            var basePoint = isStart ? edge.PointAtStart : edge.PointAtEnd;
            if (!basePoint.IsValid)
            {
                return false;
            }

            point = basePoint + direction * height;
            return point.IsValid;
        }

        static Curve? BuildTopEdgeCurve(BrepEdge edge, Point3d startTop, Point3d endTop, Brep brep, Plane cutPlane, Vector3d referenceNormal, double height, double tol, bool preferSurfaceNormalOffsets)
        {
            if (edge is null || brep is null)
            {
                return null;
            }

            // With in-plane offsets, a true planar offset of the edge, snapped to the given top
            // points, is preferred over sampling.
            if (!preferSurfaceNormalOffsets &&
                cutPlane.IsValid &&
                TryBuildPlanarOffsetTopCurve(edge, cutPlane, height, startTop, endTop, tol, out var planarOffsetCurve))
            {
                return planarOffsetCurve;
            }

            var points = new List<Point3d>();
            if (startTop.IsValid)
            {
                points.Add(startTop);
            }

            // Otherwise points are sampled at evenly spaced parameters, not arc length, between
            // the two top points. An edge 23 long with tol 0.1 uses spacing 5, so 6 samples with 4
            // interior points at normalized 0.2, 0.4, 0.6 and 0.8.
            var samples = CalculateTopCurveSamples(edge, tol);
            var curveDomain = edge.Domain;
            for (int sample = 1; sample < samples - 1; sample++)
            {
                double normalized = (double)sample / (samples - 1);
                double parameter = curveDomain.ParameterAt(normalized);

                var offsetPoint = TryComputeOffsetPoint(
                    brep,
                    edge,
                    cutPlane,
                    parameter,
                    referenceNormal,
                    height,
                    preferSurfaceNormalOffsets);
                // Samples where no offset could be computed are left out instead of failing the
                // whole curve.
                if (offsetPoint.HasValue)
                {
                    points.Add(offsetPoint.Value);
                }
            }

            if (endTop.IsValid)
            {
                points.Add(endTop);
            }

            if (points.Count < 2)
            {
                return null;
            }

            try
            {
                // Cubic interpolation through the end tops and samples. A null or invalid result
                // makes the method return null, and MakeFace then draws a straight top.
                var interpolated = Curve.CreateInterpolatedCurve(points, 3);
                if (interpolated is not null && interpolated.IsValid)
                {
                    return interpolated;
                }
            }
            catch
            {
                /* 插值失败时回退为直线，保证结果仍可用 */
            }

            return null;
        }

        static bool TryBuildPlanarOffsetTopCurve(
            BrepEdge edge,
            Plane cutPlane,
            double height,
            Point3d startTop,
            Point3d endTop,
            double tol,
            out Curve? curve)
        {
            curve = null;
            if (edge is null || !cutPlane.IsValid || !startTop.IsValid || !endTop.IsValid)
            {
                return false;
            }

            var bottomCurve = edge.DuplicateCurve();
            if (bottomCurve is null || !bottomCurve.IsValid)
            {
                return false;
            }

            Curve? bestCurve = null;
            var bestScore = double.MaxValue;
            var reverseNeeded = false;

            // Both offset sides are scored against the wanted top points in both orientations. The
            // lowest summed endpoint distance wins, and that curve is reversed if its better
            // orientation was backwards.
            foreach (var distance in new[] { height, -height })
            {
                Curve[]? offsetCurves = null;
                try
                {
                    offsetCurves = bottomCurve.Offset(cutPlane, distance, tol, CurveOffsetCornerStyle.Sharp);
                }
                catch
                {
                    offsetCurves = null;
                }

                if (offsetCurves is null || offsetCurves.Length == 0)
                {
                    continue;
                }

                foreach (var candidate in offsetCurves)
                {
                    if (candidate is null || !candidate.IsValid)
                    {
                        continue;
                    }

                    var directScore = candidate.PointAtStart.DistanceTo(startTop) + candidate.PointAtEnd.DistanceTo(endTop);
                    var reverseScore = candidate.PointAtStart.DistanceTo(endTop) + candidate.PointAtEnd.DistanceTo(startTop);
                    var reverseCandidate = reverseScore < directScore;
                    var score = Math.Min(directScore, reverseScore);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestCurve = candidate;
                        reverseNeeded = reverseCandidate;
                    }
                }
            }

            if (bestCurve is null)
            {
                return false;
            }

            var aligned = bestCurve.DuplicateCurve();
            if (aligned is null || !aligned.IsValid)
            {
                return false;
            }

            if (reverseNeeded)
            {
                aligned.Reverse();
            }

            try
            {
                // The ends are pinned to the exact top points so the top meets the side lines.
                // Failures are ignored here, and validity is checked afterwards.
                aligned.SetStartPoint(startTop);
                aligned.SetEndPoint(endTop);
            }
            catch
            {
            }

            if (!aligned.IsValid)
            {
                return false;
            }

            curve = aligned;
            return true;
        }

        static bool IsEdgeLinear(BrepEdge edge, double tol)
        {
            // An edge without any curve counts as linear, which gives it a straight top line.
            var curve = edge?.EdgeCurve ?? edge?.DuplicateCurve();
            if (curve is null)
            {
                return true;
            }

            // A non-positive tolerance is replaced by ZeroTolerance so IsLinear gets a usable
            // value.
            if (tol <= 0)
            {
                tol = RhinoMath.ZeroTolerance;
            }

            return curve.IsLinear(tol > RhinoMath.ZeroTolerance ? tol : RhinoMath.ZeroTolerance);
        }

        static int CalculateTopCurveSamples(BrepEdge edge, double tol)
        {
            var curve = edge?.EdgeCurve ?? edge?.DuplicateCurve();
            var length = curve?.GetLength() ?? edge?.GetLength() ?? 0.0;

            // Target spacing is twice the tolerance but at least 5 model units. The count is
            // length over spacing rounded up plus one, clamped to 2 through 32, and a near-zero
            // length gives 2, meaning no interior samples.
            var desiredSpacing = Math.Max(tol * 2.0, 5.0);
            if (desiredSpacing <= RhinoMath.SqrtEpsilon)
            {
                desiredSpacing = 5.0;
            }

            var samples = length <= RhinoMath.SqrtEpsilon
                ? 2
                : (int)Math.Ceiling(length / desiredSpacing) + 1;

            return Math.Max(2, Math.Min(samples, 32));
        }

        static Point3d? TryComputeOffsetPoint(Brep brep, BrepEdge edge, Plane cutPlane, double parameter, Vector3d referenceNormal, double height, bool preferSurfaceNormalOffsets)
        {
            if (brep is null || edge is null)
            {
                return null;
            }

            // The normal is evaluated at this parameter and flipped to agree with the reference
            // normal, so sampled points stay on the same side as the end tops.
            var normal = GetNormal(brep, cutPlane, edge, parameter, preferSurfaceNormalOffsets);
            var hasReferenceNormal = referenceNormal.IsValid && referenceNormal.Length > RhinoMath.ZeroTolerance;

            if (normal.IsTiny(RhinoMath.ZeroTolerance) && !hasReferenceNormal)
            {
                return null;
            }

            if (hasReferenceNormal && Vector3d.Multiply(normal, referenceNormal) < 0)
            {
                normal = -normal;
            }

            if (!normal.Unitize())
            {
                return null;
            }

            var basePoint = edge.PointAt(parameter);
            if (!basePoint.IsValid)
            {
                return null;
            }

            return basePoint + normal * height;
        }

        static bool TryGetOffsetDirection(
            BrepEdge edge,
            double parameter,
            Plane cutPlane,
            bool reverse,
            bool preferSurfaceNormalOffsets,
            out Vector3d direction)
        {
            direction = Vector3d.Zero;
            if (edge?.Brep is null)
            {
                return false;
            }

            // Shared sign rule: GetNormal negated unless reverse is set. A zero normal fails.
            var normal = GetNormal(edge.Brep, cutPlane, edge, parameter, preferSurfaceNormalOffsets);
            if (!reverse)
            {
                normal = -normal;
            }

            if (!normal.Unitize())
            {
                return false;
            }

            direction = normal;
            return true;
        }

        /// <summary>
        /// 根据 curve1 附近的 curve2 获得应该使用哪个
        /// </summary>
        static BrepEdge? GetCurve2(BrepEdge edge, Point3d pivot, BrepEdge oldEdge, Vector3d normal, double tol)
        {
            // Builds a test plane through this edge's end, spanned by the old edge's chord and the
            // normal; planeVec is its normal.
            var ptVec = oldEdge.PointAtStart - oldEdge.PointAtEnd;
            var temp = edge.PointAtEnd + ptVec;
            var temp1 = edge.PointAtEnd + normal;
            var planeTest = new Plane(edge.PointAtEnd, temp, temp1);
            var planeVec = planeTest.Normal;
            planeVec.Unitize();

            var brep = oldEdge.Brep;
            // nextPt is the edge's end away from the pivot. Candidates touching it are excluded,
            // so the search only sees other edges branching at the pivot.
            var nextPt = pivot.DistanceTo(edge.PointAtEnd) < tol ? edge.PointAtStart : edge.PointAtEnd;
            var minLength = Math.Max(tol * 5.0, 1e-6);
            var planeTol = RhinoMath.ToRadians(10.0);

            foreach (var e in brep.Edges)
            {
                if (ReferenceEquals(e, edge))
                    continue;
                if (e.GetLength() < minLength)
                    continue;
                if (!(pivot.DistanceTo(e.PointAtStart) < tol || pivot.DistanceTo(e.PointAtEnd) < tol))
                    continue;
                if (nextPt.DistanceTo(e.PointAtEnd) <= tol || nextPt.DistanceTo(e.PointAtStart) <= tol)
                    continue;

                var lineVec = e.PointAtStart - e.PointAtEnd;
                var lineAngle = Vector3d.VectorAngle(lineVec, planeVec);

                // An edge whose chord is within ten degrees of perpendicular to planeVec lies
                // nearly in the test plane. The first such edge in Brep order is returned.
                if (Math.Abs(lineAngle - (Math.PI / 2)) <= planeTol)
                {
                    return e;
                }
            }
            return null;
        }

        static bool IsCurve2Positive(Brep brep, BrepEdge e, BrepEdge edge, double tol)
        {
            // Compares the first adjacent face of each edge, with the original edge's chord
            // midpoint as the probe.
            var F1 = e.AdjacentFaces();
            var F2 = edge.AdjacentFaces();
            var fi1 = brep.Faces[F1[0]];
            var fi2 = brep.Faces[F2[0]];
            var result = IsAngleReverse(edge, fi1, fi2, tol);

            return result.type == "positive";
        }

        /// <summary>
        /// 求余弦定理
        /// </summary>
        static double SolveCos(Vector3d ptVec, Vector3d normal, double height, double tol)
        {
            var ptUnit = new Vector3d(ptVec);
            var normalUnit = new Vector3d(normal);
            if (!ptUnit.Unitize() || !normalUnit.Unitize())
            {
                return Math.Max(height, tol);
            }

            // Taking the absolute cosine means the slide length ignores whether ptVec points with
            // or against normal.
            var cosOuter = Math.Abs(Vector3d.Multiply(ptUnit, normalUnit));
            var cosTol = Math.Max(tol, 1e-6);
            if (cosOuter <= cosTol)
            {
                // ptVec 与法向接近垂直时不要返回 +Inf，保守回退到当前偏移量附近。
                return Math.Max(height, cosTol * 10.0);
            }

            // Capped at max(5 times height, chord length) and floored at height. For height 2, cos
            // 0.1 and chord 3, the raw 20 is capped at 10.
            var distance = height / cosOuter;
            var maxSensibleDistance = Math.Max(height * 5.0, ptVec.Length);
            if (maxSensibleDistance > RhinoMath.ZeroTolerance)
            {
                distance = Math.Min(distance, maxSensibleDistance);
            }

            return Math.Max(distance, height);
        }


        static double SolveX(double height, double dis, double length)
        {
            // a is the overshoot beyond the neighbor edge and b the hypotenuse of the slide and
            // the height; the result scales the overshoot by height over b.
            var a = dis - length;
            var b = Math.Sqrt(dis * dis + height * height);
            var k = height;

            return a * k / b;
        }

        /// <summary>
        /// 解决内外圆角问题
        /// </summary>
        static BrepFace? GetOtherFaceWithPoint(int[] adjacentFaces, BrepEdge edge, Point3d startPt, double tol)
        {
            var brep = edge.Brep;
            // Faces already adjacent to the edge are excluded by index. Edges touching the point
            // within tol, compared as squared distances, are collected first.
            var adjacentFaceSet = new HashSet<int>(adjacentFaces);
            double tolSq = tol * tol;
            var edgeIndex = edge.EdgeIndex;

            var nearby = new List<BrepEdge>();
            foreach (var candidate in brep.Edges)
            {
                if (candidate.EdgeIndex == edgeIndex)
                    continue;

                if (candidate.PointAtStart.DistanceToSquared(startPt) <= tolSq ||
                    candidate.PointAtEnd.DistanceToSquared(startPt) <= tolSq)
                {
                    nearby.Add(candidate);
                }
            }

            // The first foreign face in Brep edge order wins. Null means the endpoint touches only
            // the edge's own faces.
            foreach (var e in nearby)
            {
                foreach (var i in e.AdjacentFaces())
                {
                    if (!adjacentFaceSet.Contains(i))
                        return brep.Faces[i];
                }
            }
            return null;
        }

        /// <summary>
        /// 是否夹角相交？是返回 reverse，否则为 positive
        /// </summary>
        static (double degrees, string type) IsAngleReverse(BrepEdge edge, BrepFace f1, BrepFace f2, double tol)
        {
            var curve = edge.EdgeCurve ?? edge.ToNurbsCurve(); // 先用 EdgeCurve，若没有就退回 NurbsCurve
            // The probe is the chord midpoint, which for a curved edge can lie off the edge.
            var mid = 0.5 * (curve.PointAtStart + curve.PointAtEnd);

            // 把 mid 投到两个面上，拿到最近点的 (u,v)，然后取各自面的法向
            if (!f1.ClosestPoint(mid, out var u1, out var v1))
            {
                // 优雅降级：若投影失败，退回 positive（不翻转）
                return (0, "positive");
            }
            if (!f2.ClosestPoint(mid, out var u2, out var v2))
            {
                return (0, "positive");
            }

            var n1 = f1.NormalAt(u1, v1);
            var n2 = f2.NormalAt(u2, v2);
            n1.Unitize();
            n2.Unitize();

            // 面积质心只用于下面的方向判断，用 using 确保非托管资源及时释放
            using (var amp1 = AreaMassProperties.Compute(f1))
            using (var amp2 = AreaMassProperties.Compute(f2))
            {
                // A null mass computation falls back to the face point nearest the probe.
                var c1 = amp1?.Centroid ?? f1.PointAt(u1, v1);
                var c2 = amp2?.Centroid ?? f2.PointAt(u2, v2);
                var vec = c2 - c1;
                vec.Unitize();

                var rawDeg = RhinoMath.ToDegrees(Vector3d.VectorAngle(n1, n2));

                // 沿 vec 应该是“面 B 的正侧”。如果 vec 与 n2 反向则判为 reverse
                var degVN = RhinoMath.ToDegrees(Vector3d.VectorAngle(vec, n2));

                // Vectors (1,0,0) and (-1,0,0) are 180 degrees apart, giving reverse. An n2 of
                // (0,0,1) gives exactly 90 degrees, which stays positive.
                string returnStr = (degVN > 90) ? "reverse" : "positive";
                var deg = (returnStr == "reverse") ? -rawDeg : rawDeg;
                return (deg, returnStr);
            }
        }


        static Brep[] JoinFacesWithTolerance(IReadOnlyList<Brep> faces, double tol)
        {
            if (faces is null || faces.Count == 0)
            {
                return Array.Empty<Brep>();
            }

            // One face needs no join and is returned alone if valid.
            if (faces.Count == 1)
            {
                var single = faces[0];
                if (single is null || !single.IsValid)
                {
                    LogJoinDiagnostics(faces.Count, 0, 0.0, 0, false);
                    return Array.Empty<Brep>();
                }

                LogJoinDiagnostics(faces.Count, 0, 0.0, 1, true);
                return new[] { single };
            }

            // 逐步放宽容差，帮助在边界条件下合并
            var tolTrials = new[] { Math.Max(tol, RhinoMath.ZeroTolerance), Math.Max(tol * 2.0, RhinoMath.ZeroTolerance), Math.Max(tol * 5.0, RhinoMath.ZeroTolerance) };
            // For tol 0.1 the trials are 0.1, 0.2 and 0.5. The first trial returning any brep
            // wins, even if it leaves several separate pieces.
            foreach (var t in tolTrials)
            {
                var res = Brep.JoinBreps(faces, t);
                if (res is not null && res.Length > 0)
                {
                    LogJoinDiagnostics(faces.Count, tolTrials.Length, t, res.Length, true);
                    return res;
                }
            }

            LogJoinDiagnostics(faces.Count, tolTrials.Length, 0.0, 0, false);
            return Array.Empty<Brep>();
        }

        static List<Brep> JustifyNormals(IEnumerable<Brep> faces, Vector3d direction, double tol)
        {
            var dir = new Vector3d(direction);
            // A zero direction leaves every face unchanged.
            if (!dir.Unitize())
            {
                return faces.ToList();
            }

            var result = new List<Brep>();
            var flippedFaces = 0;
            var totalFaces = 0;
            foreach (var brep in faces)
            {
                totalFaces++;
                // Only the first face of each brep is tested, so a joined brep is flipped as a
                // whole based on that face.
                var face = brep.Faces.FirstOrDefault();
                if (face is null)
                {
                    result.Add(brep);
                    continue;
                }

                // 使用面片中心参数评估法向，避免使用默认 SubDomain
                var domainU = face.Domain(0);
                var domainV = face.Domain(1);
                var u = 0.5 * (domainU.T0 + domainU.T1);
                var v = 0.5 * (domainV.T0 + domainV.T1);
                var normalVec = face.NormalAt(u, v);
                if (!normalVec.Unitize())
                {
                    result.Add(brep);
                    continue;
                }

                var dot = Vector3d.Multiply(normalVec, dir);
                // Small negative dot products, within 1e-6 of zero, are left unflipped.
                if (dot < -1e-6)
                {
                    brep.Flip();
                    flippedFaces++;
                }

                result.Add(brep);
            }

            LogNormalsDiagnostics(totalFaces, flippedFaces);

            return result;
        }

        static List<Curve> GetBottom(IEnumerable<BrepEdge> edges, Plane plane, double tol)
        {
            var result = new List<Curve>();
            foreach (var e in edges)
            {
                // Same both-ends-on-plane test as GroupEdgesOnPlane. Returns curve copies used as
                // split cutters and joined into the bottom loop.
                var d1 = Math.Abs(plane.DistanceTo(e.PointAtStart));
                var d2 = Math.Abs(plane.DistanceTo(e.PointAtEnd));
                if (d1 <= tol && d2 <= tol)
                    result.Add(e.DuplicateCurve());
            }
            return result;
        }

        static List<Brep> RemoveIncluded(IReadOnlyList<Brep> faces, Plane plane, double tol)
        {
            // Zero or one face returns a copy unchanged.
            if (faces.Count <= 1)
            {
                return faces.ToList();
            }

            var tolSq = Math.Max(tol * tol, 1e-9);
            var regions = new Curve[faces.Count];
            var areas = new double[faces.Count];

            for (int idx = 0; idx < faces.Count; idx++)
            {
                // A face with no closed boundary loop gets no region and is never compared or
                // removed.
                var joined = Curve.JoinCurves(faces[idx].DuplicateEdgeCurves(), tol);
                var closed = joined?.FirstOrDefault(c => c.IsClosed);
                if (closed is not null)
                {
                    regions[idx] = Curve.ProjectToPlane(closed, plane);
                }

                var area = faces[idx].GetArea();
                areas[idx] = double.IsNaN(area) ? 0.0 : area;
            }

            var toRemove = new HashSet<int>();
            for (int i = 0; i < faces.Count; i++)
            {
                if (toRemove.Contains(i) || regions[i] is null)
                {
                    continue;
                }

                for (int j = i + 1; j < faces.Count; j++)
                {
                    if (toRemove.Contains(j) || regions[j] is null)
                    {
                        continue;
                    }

                    // CreateBooleanDifference returns the first region minus the second, so diffJI
                    // holds region i minus region j and diffIJ holds j minus i.
                    var diffJI = Curve.CreateBooleanDifference(regions[i], regions[j], tol);
                    var diffIJ = Curve.CreateBooleanDifference(regions[j], regions[i], tol);

                    var areaJMinusI = CurvesArea(diffJI, tol);
                    var areaIMinusJ = CurvesArea(diffIJ, tol);

                    // Accordingly jInsideI is true when i lies within j, and iInsideJ when j lies
                    // within i. CurvesArea returns 0 for a null difference, so a failed boolean
                    // also reads as inside.
                    var jInsideI = areaJMinusI <= tolSq;
                    var iInsideJ = areaIMinusJ <= tolSq;

                    // Equal outlines drop the later face. Otherwise the face lying within the
                    // other is dropped, keeping the one with the larger outline.
                    if (jInsideI && iInsideJ)
                    {
                        toRemove.Add(j);
                    }
                    else if (iInsideJ && !jInsideI)
                    {
                        toRemove.Add(j);
                    }
                    else if (jInsideI && !iInsideJ)
                    {
                        toRemove.Add(i);
                    }

                    // Once i is removed, it is not compared any further.
                    if (toRemove.Contains(i))
                    {
                        break;
                    }
                }
            }

            // Surviving faces keep their input order.
            return faces.Where((_, idx) => !toRemove.Contains(idx)).ToList();
        }

        static double CurvesArea(Curve[]? curves, double tol)
        {
            if (curves is null)
            {
                return 0.0;
            }

            var total = 0.0;
            foreach (var curve in curves)
            {
                // Each difference curve is filled as a planar brep and its area added; a curve
                // that cannot be filled adds nothing.
                var breps = Brep.CreatePlanarBreps(curve, tol);
                if (breps is null)
                {
                    continue;
                }

                foreach (var br in breps)
                {
                    var area = br.GetArea();
                    if (!double.IsNaN(area))
                    {
                        total += area;
                    }
                }
            }
            return total;
        }

        static List<Brep> RemoveOverlap(IReadOnlyList<Brep> faces, Curve outerCurve, Plane plane, double tol)
        {
            // Kept faces and bottom pieces are held in sets, so adding the same brep object twice
            // keeps one copy.
            var keptFaces = new HashSet<Brep>();
            var bottomPieces = new HashSet<Brep>();
            var floatingPieces = new List<Brep>();
            var splitMultiCount = 0;

            for (int i = 0; i < faces.Count; i++)
            {
                var a = faces[i];
                // Each face is split by all the others. A face that is not cut keeps its whole
                // original.
                var others = faces.Where((_, idx) => idx != i).ToArray();
                var splits = a.Split(others, tol);
                if (splits == null || splits.Length <= 1)
                {
                    keptFaces.Add(a);
                    continue;
                }

                splitMultiCount++;
                foreach (var s in splits)
                {
                    // A piece meeting the bottom curve in at least one overlap curve or point is a
                    // bottom piece and is kept outright. Pieces touching nothing are floating.
                    var isIntersect = Intersection.CurveBrep(outerCurve, s, tol, out var overlap1, out var overlap2);
                    var overlapCount = (overlap1?.Length ?? 0) + (overlap2?.Length ?? 0);
                    if (isIntersect && overlapCount >= 1)
                    {
                        bottomPieces.Add(s);
                    }
                    else
                    {
                        floatingPieces.Add(s);
                    }
                }
            }

            // 优先保留与底边相交的片段
            keptFaces.UnionWith(bottomPieces);

            // Floating pieces go through containment removal and duplicate marking, and only
            // unmarked ones are kept.
            var filteredFloating = RemoveIncluded(floatingPieces, plane, tol);
            var duplicatesMarked = MarkDouble(filteredFloating, tol);
            var keptFloating = 0;
            foreach (var fs in filteredFloating)
            {
                if (!string.Equals(fs.GetUserString(DuplicateFaceTag), "double", StringComparison.OrdinalIgnoreCase))
                {
                    keptFaces.Add(fs);
                    keptFloating++;
                }
            }

            LogOverlapDiagnostics(
                faces.Count,
                splitMultiCount,
                bottomPieces.Count,
                floatingPieces.Count,
                filteredFloating.Count,
                duplicatesMarked,
                keptFloating,
                keptFaces.Count);

            return keptFaces.ToList();
        }

        static int MarkDouble(IReadOnlyCollection<Brep> faces, double tol)
        {
            if (faces is null || faces.Count <= 1)
            {
                return 0;
            }

            var faceList = faces.ToList();
            // Tags are cleared first, so marks from an earlier pass do not survive.
            foreach (var face in faceList)
            {
                face?.SetUserString(DuplicateFaceTag, string.Empty);
            }

            // Tol 0.1 gives an area tolerance of 0.04 and a centroid tolerance of 0.2.
            var epsArea = Math.Max(tol * tol * 4.0, 1e-8);
            var epsCenter = Math.Max(tol * 2.0, 1e-5);
            var duplicatesMarked = 0;

            var areas = new double[faceList.Count];
            var centers = new Point3d?[faceList.Count];

            for (int idx = 0; idx < faceList.Count; idx++)
            {
                var brep = faceList[idx];
                var area = brep.GetArea();
                areas[idx] = double.IsNaN(area) ? 0.0 : area;

                Point3d? center = null;
                // The using declaration disposes the mass properties at the end of each loop pass.
                using var amp = AreaMassProperties.Compute(brep);
                if (amp is not null)
                {
                    center = amp.Centroid;
                }

                // Without a centroid, the point at the middle of the first face's domain is used.
                if (!center.HasValue && brep.Faces.Count > 0)
                {
                    var face = brep.Faces[0];
                    var domainU = face.Domain(0);
                    var domainV = face.Domain(1);
                    var midU = 0.5 * (domainU.T0 + domainU.T1);
                    var midV = 0.5 * (domainV.T0 + domainV.T1);
                    center = face.PointAt(midU, midV);
                }

                centers[idx] = center;
            }

            var anchors = new List<(double Area, Point3d? Center, int Index)>();

            // The first face of each area-and-centroid cluster becomes an anchor. Later faces
            // within both tolerances of an anchor are tagged "double" and counted once each, and a
            // face without a center is neither an anchor nor tagged.
            for (int idx = 0; idx < faceList.Count; idx++)
            {
                var center = centers[idx];
                if (!center.HasValue)
                {
                    continue;
                }

                var foundDuplicate = false;
                foreach (var anchor in anchors)
                {
                    if (Math.Abs(areas[idx] - anchor.Area) > epsArea)
                    {
                        continue;
                    }

                    if (center.Value.DistanceTo(anchor.Center!.Value) <= epsCenter)
                    {
                        var sourceFace = faceList[idx];
                        if (!string.Equals(sourceFace.GetUserString(DuplicateFaceTag), "double", StringComparison.OrdinalIgnoreCase))
                        {
                            sourceFace.SetUserString(DuplicateFaceTag, "double");
                            duplicatesMarked++;
                        }
                        foundDuplicate = true;
                        break;
                    }
                }

                if (!foundDuplicate)
                {
                    anchors.Add((areas[idx], center, idx));
                }
            }

            EmitFloatingDiagnostics(faceList, areas, centers, epsArea, epsCenter);

            return duplicatesMarked;
        }

        static void EmitFloatingDiagnostics(IReadOnlyList<Brep> faceList, IReadOnlyList<double> areas, IReadOnlyList<Point3d?> centers, double epsArea, double epsCenter)
        {
            // For each untagged face, finds the other face with the smallest area difference,
            // breaking near-ties by centroid distance. A face whose best match lies within both
            // tolerances is passed over.
            var floatingIndices = new List<int>();
            for (int idx = 0; idx < faceList.Count; idx++)
            {
                if (!string.Equals(faceList[idx]?.GetUserString(DuplicateFaceTag), "double", StringComparison.OrdinalIgnoreCase))
                {
                    floatingIndices.Add(idx);
                }
            }

            if (floatingIndices.Count == 0)
            {
                return;
            }

            foreach (var idx in floatingIndices)
            {
                var center = centers[idx];
                if (!center.HasValue)
                {
                    continue;
                }

                var bestAreaDelta = double.PositiveInfinity;
                var bestCenterDist = double.PositiveInfinity;
                var hasCandidate = false;

                for (int other = 0; other < faceList.Count; other++)
                {
                    if (other == idx)
                    {
                        continue;
                    }

                    hasCandidate = true;
                    var otherCenter = centers[other];
                    var areaDiff = Math.Abs(areas[idx] - areas[other]);
                    var centerDist = otherCenter.HasValue
                                       ? center.Value.DistanceTo(otherCenter.Value)
                                       : double.PositiveInfinity;

                    if (areaDiff < bestAreaDelta || (Math.Abs(areaDiff - bestAreaDelta) <= RhinoMath.ZeroTolerance && centerDist < bestCenterDist))
                    {
                        bestAreaDelta = areaDiff;
                        bestCenterDist = centerDist;
                    }
                }

                if (hasCandidate && bestAreaDelta <= epsArea && bestCenterDist <= epsCenter)
                {
                    continue;
                }

                if (!double.IsInfinity(bestAreaDelta))
                {
                    bestAreaDelta.ToString("F6");
                }

                if (!double.IsInfinity(bestCenterDist))
                {
                    bestCenterDist.ToString("F6");
                }
            }
        }
        #endregion


        static Vector3d GetNormal(Brep brep, Plane cutPlane, BrepEdge edge, double? parameter = null, bool preferSurfaceNormalOffsets = false)
        {
            // Uses only the edge's first adjacent face.
            var faceIndex = edge.AdjacentFaces()[0];
            var face = brep.Faces[faceIndex];

            // Without a parameter, the edge's domain midpoint is used.
            var curveParam = parameter ?? edge.Domain.Mid;
            var midPoint = edge.PointAt(curveParam);
            var preferredOutward = cutPlane.Normal; // 预期切割平面从实体内部指向外侧（那个方向会是法相）
            if (!preferredOutward.Unitize())
            {
                preferredOutward = Vector3d.ZAxis;
            }
            var fallbackNormal = Vector3d.Unset;

            if (face.ClosestPoint(midPoint, out double u, out double v))
            {
                fallbackNormal = face.NormalAt(u, v);
                if (fallbackNormal.Unitize())
                {
                    if (preferSurfaceNormalOffsets)
                    {
                        return fallbackNormal;
                    }

                    // Removes the component along the cut normal so the offset lies in the cut
                    // plane. A face normal of (0.6,0,0.8) with cut normal (0,0,1) gives alignment
                    // 0.8, remainder (0.6,0,0) and unit (1,0,0).
                    var alignment = Vector3d.Multiply(fallbackNormal, preferredOutward);
                    var directionVec = fallbackNormal - preferredOutward * alignment;
                    if (directionVec.Unitize())
                    {
                        return directionVec;
                    }

                    // When the face normal is parallel to the cut normal, nothing remains after
                    // projection. A single-face edge then offsets along the face normal itself,
                    // out of the plane.
                    if (edge.AdjacentFaces().Length == 1)
                    {
                        // 显式输入边可能是单面悬边，此时直接沿面法向偏移。
                        return fallbackNormal;
                    }
                }
            }

            // Otherwise an in-plane direction perpendicular to the edge is used, signed by the
            // surface normal when one was found.
            if (TryGetEdgePerpFallback(edge, curveParam, preferredOutward, fallbackNormal, out var edgePerpDirection))
            {
                return edgePerpDirection;
            }

            // Last resort: the cut plane's X or Y axis, whichever is more aligned with the
            // reference normal, signed to agree with it.
            Vector3d xAxis = new Vector3d(cutPlane.XAxis);
            xAxis.Unitize();
            Vector3d yAxis = new Vector3d(cutPlane.YAxis);
            yAxis.Unitize();

            Vector3d referenceNormal = fallbackNormal.IsValid && fallbackNormal.Length > RhinoMath.ZeroTolerance ? fallbackNormal : preferredOutward;
            var xAlignment = Math.Abs(Vector3d.Multiply(xAxis, referenceNormal));
            var yAlignment = Math.Abs(Vector3d.Multiply(yAxis, referenceNormal));
            var basisVector = xAlignment >= yAlignment ? xAxis : yAxis;
            var basisAlignment = Vector3d.Multiply(basisVector, referenceNormal);
            var oriented = basisAlignment >= 0.0 ? 1.0 : -1.0;

            return basisVector * oriented;
        }

        static bool TryGetEdgePerpFallback(BrepEdge edge, double parameter, Vector3d planeNormal, Vector3d referenceNormal, out Vector3d direction)
        {
            direction = Vector3d.Zero;
            // A zero tangent falls back to the chord direction.
            var tangent = edge.TangentAt(parameter);
            if (!tangent.Unitize())
            {
                tangent = edge.PointAtEnd - edge.PointAtStart;
            }

            if (!tangent.Unitize())
            {
                return false;
            }

            // Projects the tangent into the plane. A tangent along the plane normal leaves
            // nothing, and the method fails.
            var projectedTangent = tangent - planeNormal * Vector3d.Multiply(tangent, planeNormal);
            if (!projectedTangent.Unitize())
            {
                return false;
            }

            // Crossing the plane normal with the in-plane tangent gives the in-plane
            // perpendicular. It is flipped to agree with a usable reference normal; a reference
            // perpendicular to it leaves the sign unchanged.
            var candidate = Vector3d.CrossProduct(planeNormal, projectedTangent);
            if (!candidate.Unitize())
            {
                return false;
            }

            if (referenceNormal.IsValid && referenceNormal.Length > RhinoMath.ZeroTolerance)
            {
                if (Vector3d.Multiply(candidate, referenceNormal) < 0)
                {
                    candidate = -candidate;
                }
            }

            direction = candidate;
            return true;
        }

        /// <summary>
        /// Writes one line per group with the count reached at each stage and the exit taken; the
        /// invariant culture keeps the numbers locale-independent.
        /// </summary>
        static void LogGroupDiagnostics(
            int groupIndex,
            int edgeCount,
            int outerEdgeCount,
            int addedFaces,
            int trimmedFaces,
            int singleFaces,
            int overlapFaces,
            int cleanFaces,
            int emittedFaces,
            string outcome)
        {
            ZidongZhebianDiagnostics.Log(
                "SeamFaceGroup",
                FormattableString.Invariant($"[SeamFace][Group] idx={groupIndex}; edges={edgeCount}; outer={outerEdgeCount}; added={addedFaces}; trimmed={trimmedFaces}; single={singleFaces}; overlap={overlapFaces}; clean={cleanFaces}; emitted={emittedFaces}; outcome={outcome}"));
        }

        /// <summary>
        /// Records how many faces went in, how many tolerance trials ran, the tolerance that
        /// succeeded, and how many breps came out.
        /// </summary>
        static void LogJoinDiagnostics(int inputFaces, int attemptCount, double usedTolerance, int resultCount, bool success)
        {
            ZidongZhebianDiagnostics.Log(
                "SeamFaceJoin",
                FormattableString.Invariant($"[SeamFace][Join] input_faces={inputFaces}; attempts={attemptCount}; used_tol={usedTolerance:F6}; result_count={resultCount}; success={(success ? "true" : "false")}"));
        }

        /// <summary>
        /// Records how many faces RemoveOverlap saw at each stage, from split faces through bottom
        /// and floating pieces to the final kept count.
        /// </summary>
        static void LogOverlapDiagnostics(
            int inputFaces,
            int splitMultiCount,
            int bottomPieces,
            int floatingPieces,
            int filteredFloating,
            int duplicatesMarked,
            int keptFloating,
            int finalKept)
        {
            ZidongZhebianDiagnostics.Log(
                "SeamFaceOverlap",
                FormattableString.Invariant($"[SeamFace][Overlap] input_faces={inputFaces}; split_multi={splitMultiCount}; bottom={bottomPieces}; floating={floatingPieces}; filtered_floating={filteredFloating}; duplicates_marked={duplicatesMarked}; kept_floating={keptFloating}; final_kept={finalKept}"));
        }

        /// <summary>
        /// The unchanged count is clamped at zero.
        /// </summary>
        static void LogNormalsDiagnostics(int totalFaces, int flippedFaces)
        {
            ZidongZhebianDiagnostics.Log(
                "SeamFaceNormals",
                FormattableString.Invariant($"[SeamFace][Normals] total_faces={totalFaces}; flipped_faces={flippedFaces}; unchanged_faces={Math.Max(0, totalFaces - flippedFaces)}"));
        }
    }
}
