/*
 * Adds fold strips along the naked boundary edges of selected Breps in Rhino. RunCommandImpl first
 * gathers the target Breps and the parameters. For each Brep it groups connected boundary edges,
 * using either the default path or the experimental path, and keeps isolated long edges apart as
 * single edges. SeamFace turns each group into seam faces. Each single edge becomes one strip
 * offset along the negated face normal, clipped against what is already placed, and everything is
 * joined with a copy of the source Brep; if the join fails, the strips are added as separate
 * objects beside the untouched source.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using ModelingCommands.Seam;
using ModelingCommands.Web;

namespace ModelingCommands
{
    /// <summary>
    /// Command entry point whose work runs in RunCommandImpl; every helper below is static and
    /// shares no fields, so per-run values travel only as parameters.
    /// </summary>
    public sealed class ZidongZhebian : ExpiringCommandBase
    {
        /// <summary>
        /// Fold height used when neither a web preset nor the prompt supplies one, in model units.
        /// </summary>
        private const double DefaultFoldHeight = 20d;
        /// <summary>
        /// Minimum length an isolated edge must reach to get a strip; in face-loop grouping at
        /// least one edge of the loop must reach it.
        /// </summary>
        private const double DefaultLeastLength = 30d;
        /// <summary>
        /// Upper bound, in model units, on the across-face distance between a naked edge and a
        /// parallel shared edge for the face to count as an existing fold strip;
        /// IsLikelyExistingFoldFace raises it to 20 times the tolerance when that is larger.
        /// </summary>
        private const double FoldFaceDistanceThreshold = 30d;
        /// <summary>
        /// Number of points sampled along each edge when estimating the distance between two edges
        /// across a face.
        /// </summary>
        private const int SurfaceSampleCount = 20;
        /// <summary>
        /// A 3-degree limit used both to treat edges as parallel and, in ArePlanesCompatible, to
        /// treat face planes as parallel.
        /// </summary>
        private static readonly double ParallelAngleThresholdRadians = RhinoMath.ToRadians(3d);

        public ZidongZhebian()
        {
            // Stores the instance Rhino creates so Instance returns it.
            Instance = this;
        }

        ///<summary>The only instance of the ZidongZhebian command.</summary>
        public static ZidongZhebian Instance { get; private set; }

        public override string EnglishName => "ZidongZhebian";

        /// <summary>
        /// Runs one pass: targets, parameters, per-Brep grouping, fold creation and join. Returns
        /// Failure when no Brep got a fold, the picker's or prompt's Cancel when the user backs
        /// out, and Success otherwise.
        /// </summary>
        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            var targetResult = TryGetTargetBreps(doc, out var targets);
            // TryGetTargetBreps never reports Success with an empty list, so this mainly forwards
            // its Cancel or Failure.
            if (targetResult != Result.Success || targets == null || targets.Count == 0)
                return targetResult;

            var foldHeight = DefaultFoldHeight;
            var autoDetect = false;
            var useExperimentalMode = false;
            var leastLength = DefaultLeastLength;
            // Set when any value came from CommandInputBridge; the option prompt is then skipped,
            // so experimental mode stays off for preset-driven runs.
            var consumedWebInput = false;

            // The three presets are read independently, so a preset can supply only one value
            // while the others keep their defaults.
            if (CommandInputBridge.TryConsumeJiandanHeight(out var presetHeight))
            {
                foldHeight = presetHeight;
                consumedWebInput = true;
            }

            if (CommandInputBridge.TryConsumeZidongAutoDetect(out var presetAutoDetect))
            {
                autoDetect = presetAutoDetect;
                consumedWebInput = true;
            }

            if (CommandInputBridge.TryConsumeZidongLeastLength(out var presetLeastLength))
            {
                leastLength = presetLeastLength;
                consumedWebInput = true;
            }

            // The prompt appears only when no preset arrived, and it is the only place that can
            // switch experimental mode on.
            if (!consumedWebInput && !TryGetZidongParameters(doc, ref foldHeight, ref autoDetect, ref useExperimentalMode, ref leastLength))
                return Result.Cancel;

            // Diagnostics are reset once per run with a header holding the effective values in
            // invariant-culture form, so the log records exactly what the loop below uses.
            ZidongZhebianDiagnostics.Reset(
                $"mode={(useExperimentalMode ? "experimental" : "default")}; autoDetect={autoDetect}; foldHeight={foldHeight.ToString("F3", CultureInfo.InvariantCulture)}; leastLength={leastLength.ToString("F3", CultureInfo.InvariantCulture)}; targets={targets.Count}");
            ZidongZhebianDiagnostics.WriteRhinoAndLog("ZidongZhebian", $"ZidongZhebian diagnostics: {ZidongZhebianDiagnostics.LatestLogPath}");
            // Model tolerances are read once and reused for every target Brep.
            var tolerance = doc.ModelAbsoluteTolerance;
            var angleTolerance = doc.ModelAngleToleranceRadians;

            var processedBreps = 0;
            var createdFaces = 0;

            // The experimental banner is written once per run, not once per Brep.
            if (useExperimentalMode)
            {
                ZidongZhebianDiagnostics.WriteRhinoAndLog("ZidongZhebian", "ZidongZhebian 实验版：单面板按面环优先分组，多面件沿用原分组，并使用更严格的已折边识别。");
            }

            // Each target is handled on its own; a failure on one Brep only skips it and never
            // stops the others.
            foreach (var target in targets)
            {
                var brep = target.Brep;
                var label = target.DisplayName;
                var objectId = target.ObjectId;
                // An extrusion in the document is first swapped for an equal Brep object with the
                // same attributes, so objectId now names the new Brep and the join step deletes
                // that object.
                var existingObject = doc.Objects.FindId(objectId);
                if (existingObject is ExtrusionObject)
                {
                    var extrusionAttributes = existingObject.Attributes.Duplicate();
                    doc.Objects.Delete(objectId, true);
                    objectId = doc.Objects.AddBrep(brep, extrusionAttributes);
                    RhinoApp.WriteLine($"[{label}] 已将挤出物件转换为多重曲面。");
                }

                // Both grouping paths return multi-edge groups plus any isolated edges that passed
                // the minimum length.
                var groups = useExperimentalMode
                    ? BuildEdgeGroupsV2(brep, tolerance, autoDetect, leastLength, out var singleEdges)
                    : BuildEdgeGroups(brep, tolerance, autoDetect, leastLength, out singleEdges);
                LogGroupSummary(label, groups, singleEdges);
                // Corner top points from multi-edge groups are collected only in experimental
                // mode, keyed by edge endpoint, so single-edge strips can meet the group folds at
                // the same corner points.
                var experimentalEndpointTargets = useExperimentalMode
                    ? BuildExperimentalSingleEdgeEndpointTargets(groups, foldHeight, tolerance)
                    : null;
                // A Brep with neither groups nor single edges is logged and skipped without
                // touching the document.
                if (groups.Count == 0 && (singleEdges?.Count ?? 0) == 0)
                {
                    RhinoApp.WriteLine($"[{label}] 没有找到符合条件的折边分组。");
                    ZidongZhebianDiagnostics.Log("ZidongZhebian", $"[{label}] no_valid_groups");
                    continue;
                }

                var folds = new List<Brep>();
                foreach (var group in groups)
                {
                    // A group whose seam faces fail is reported and skipped; the other groups of
                    // the same Brep still proceed.
                    if (!TryCreateSeamFaces(group, foldHeight, tolerance, angleTolerance, useExperimentalMode, out var seamFaces))
                    {
                        RhinoApp.WriteLine($"[{label}] 跳过一个包含 {group.Edges.Count} 条边的分组：无法生成折边。");
                        continue;
                    }

                    folds.AddRange(seamFaces);
                }

                // Single-edge strips are built later, inside the join step or the fallback below,
                // so here they are only counted.
                var hasSingleEdge = singleEdges != null && singleEdges.Count > 0;
                if (folds.Count == 0 && !hasSingleEdge)
                {
                    RhinoApp.WriteLine($"[{label}] 未能创建任何折边。");
                    continue;
                }

                processedBreps++;
                // Each single edge counts as one face here even though its strip may later fail to
                // build or clip.
                createdFaces += folds.Count + (hasSingleEdge ? singleEdges.Count : 0);
                // Attributes come from the object now under objectId, which after an extrusion
                // swap is the new Brep; if that object is gone, document defaults are used.
                var sourceAttributes = doc.Objects.FindId(objectId)?.Attributes.Duplicate() ?? doc.CreateDefaultAttributes();
                // The copied id is cleared so the attributes passed to AddBrep carry no existing
                // object id.
                sourceAttributes.ObjectId = Guid.Empty;

                // On success TryJoinWithOriginal has already replaced the source object with the
                // joined result.
                if (TryJoinWithOriginal(doc, brep, objectId, folds, tolerance, singleEdges, foldHeight, sourceAttributes, useExperimentalMode, experimentalEndpointTargets))
                {
                    RhinoApp.WriteLine($"[{label}] 折边已与原模型合并，共生成 {folds.Count} 个折边面。");
                    ZidongZhebianDiagnostics.Log("ZidongZhebian", $"[{label}] join_with_original=success; foldBreps={folds.Count}; singleEdges={(hasSingleEdge ? singleEdges.Count : 0)}");
                }
                else
                {
                    RhinoApp.WriteLine($"[{label}] 折边已单独加入文档（与原模型合并失败，请手动检查）。");
                    ZidongZhebianDiagnostics.Log("ZidongZhebian", $"[{label}] join_with_original=failed; foldBreps={folds.Count}; singleEdges={(hasSingleEdge ? singleEdges.Count : 0)}");
                    // Fallback: the source stays in the document and each group fold is added as
                    // its own object with the source attributes.
                    foreach (var fold in folds)
                        doc.Objects.AddBrep(fold, sourceAttributes);
                    // placed starts with the source Brep and the group folds, and each accepted
                    // single strip is appended, so later strips are clipped against earlier ones
                    // too.
                    var placed = new List<Brep>(folds.Prepend(brep));
                    foreach (var edge in singleEdges ?? new List<BrepEdge>())
                    {
                        var single = BuildSingleEdgeFold(edge, foldHeight, tolerance, useExperimentalMode, experimentalEndpointTargets);
                        // In experimental mode the chord midpoint of the edge anchors piece
                        // selection; in default mode the largest piece wins.
                        var clipped = single == null ? null : ClipSingleFace(single, placed, tolerance, useExperimentalMode ? 0.5 * (edge.PointAtStart + edge.PointAtEnd) : (Point3d?)null, edge.EdgeIndex);
                        // A clipped strip joins placed only after the document accepted it, so
                        // placed matches what is actually in the model.
                        if (clipped != null && clipped.IsValid && doc.Objects.AddBrep(clipped, sourceAttributes) != Guid.Empty)
                            placed.Add(clipped);
                    }
                    doc.Views.Redraw();
                }
            }

            // Failure is reported only if no Brep received any group fold or single edge.
            if (processedBreps == 0)
            {
                RhinoApp.WriteLine("未对任何 Brep 生成折边。");
                return Result.Failure;
            }

            RhinoApp.WriteLine($"ZidongZhebian 完成，共处理 {processedBreps} 个 Brep，生成 {createdFaces} 个折边面。");
            ZidongZhebianDiagnostics.Log("ZidongZhebian", $"completed; processed={processedBreps}; totalCreatedFaces={createdFaces}");

            return Result.Success;
        }

        /// <summary>
        /// Writes one line per group listing each edge's index, length and adjacent face indices,
        /// then one line per single edge; the geometry is not affected.
        /// </summary>
        private static void LogGroupSummary(string label, IReadOnlyList<EdgeGroupData> groups, IReadOnlyList<BrepEdge> singleEdges)
        {
            var singleCount = singleEdges?.Count ?? 0;
            ZidongZhebianDiagnostics.Log("GroupSummary", $"[{label}] groups={groups.Count}; singleEdges={singleCount}");
            for (var groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var group = groups[groupIndex];
                var edgeDescriptions = group.Edges.Select(edge =>
                {
                    var adjacentFaces = edge.AdjacentFaces();
                    var faces = adjacentFaces == null || adjacentFaces.Length == 0
                        ? "none"
                        : string.Join(",", adjacentFaces.Select(index => index.ToString(CultureInfo.InvariantCulture)));
                    return $"edge={edge.EdgeIndex},len={edge.GetLength().ToString("F3", CultureInfo.InvariantCulture)},faces={faces}";
                });
                ZidongZhebianDiagnostics.Log("GroupSummary", $"[{label}] group[{groupIndex}] edges={group.Edges.Count}; {string.Join(" | ", edgeDescriptions)}");
            }

            if (singleEdges == null || singleEdges.Count == 0)
                return;

            foreach (var edge in singleEdges)
            {
                ZidongZhebianDiagnostics.Log("GroupSummary", $"[{label}] single edge={edge.EdgeIndex}; len={edge.GetLength().ToString("F3", CultureInfo.InvariantCulture)}");
            }
        }

        /// <summary>
        /// Collects corner top points from every group of two or more edges through SeamFace, keyed
        /// by the string SeamFace makes for an edge endpoint. The first valid point stored for a
        /// key wins, so a corner shared by two groups keeps the earlier group's value. No groups
        /// give an empty map.
        /// </summary>
        private static Dictionary<string, Point3d> BuildExperimentalSingleEdgeEndpointTargets(IReadOnlyList<EdgeGroupData> groups, double height, double tolerance)
        {
            var result = new Dictionary<string, Point3d>(StringComparer.Ordinal);
            if (groups == null || groups.Count == 0)
                return result;

            foreach (var group in groups)
            {
                // One-edge groups have no interior corner, so they contribute nothing.
                if (group?.Edges == null || group.Edges.Count < 2)
                    continue;

                foreach (var pair in SeamFace.BuildExperimentalGroupEndpointTargets(group.Edges, group.Plane, height, tolerance, false))
                {
                    // Invalid points are dropped rather than stored, so a lookup in this map never
                    // returns an invalid target.
                    if (!pair.Value.IsValid || result.ContainsKey(pair.Key))
                        continue;

                    result[pair.Key] = pair.Value;
                }
            }

            ZidongZhebianDiagnostics.Log("SingleEdgeTargets", $"count={result.Count}");

            return result;
        }

        /// <summary>
        /// Pairs a document object's id and name with a Brep copy taken from it; the Brep is
        /// required.
        /// </summary>
        private sealed class TargetBrepData
        {
            public TargetBrepData(Guid objectId, string name, Brep brep)
            {
                ObjectId = objectId;
                Name = name;
                Brep = brep ?? throw new ArgumentNullException(nameof(brep));
            }

            public Guid ObjectId { get; }

            public string Name { get; }

            public Brep Brep { get; }

            /// <summary>
            /// Falls back to the id text when the object has no usable name, so every log line has
            /// a label.
            /// </summary>
            public string DisplayName => !string.IsNullOrWhiteSpace(Name) ? Name : ObjectId.ToString();
        }

        /// <summary>
        /// Uses the current selection when it yields at least one Brep, without prompting;
        /// otherwise it asks for one or more objects. Ids are de-duplicated across both passes, so
        /// an object already seen in the selection pass is not taken again. Returns Cancel when
        /// nothing usable was picked.
        /// </summary>
        private static Result TryGetTargetBreps(RhinoDoc doc, out List<TargetBrepData> targets)
        {
            targets = new List<TargetBrepData>();
            var seenObjects = new HashSet<Guid>();

            var selected = doc.Objects.GetSelectedObjects(false, false);
            if (selected != null)
            {
                foreach (var rhinoObject in selected)
                {
                    if (rhinoObject == null || !seenObjects.Add(rhinoObject.Id))
                        continue;

                    if (TryExtractBrep(rhinoObject, out var selectedBrep))
                        targets.Add(new TargetBrepData(rhinoObject.Id, rhinoObject.Name, selectedBrep));
                }

                // If every pre-selected object failed conversion, the method falls through to the
                // prompt instead of failing.
                if (targets.Count > 0)
                {
                    RhinoApp.WriteLine($"使用当前已选中的 {targets.Count} 个 Brep。");
                    return Result.Success;
                }
            }

            var go = new GetObject();
            go.SetCommandPrompt("请选择用于折边的一个或多个 Brep");
            // Extrusions, surfaces and polysurfaces are all accepted, matching the cases
            // TryExtractBrep can convert.
            go.GeometryFilter = Rhino.DocObjects.ObjectType.Extrusion | Rhino.DocObjects.ObjectType.Surface | Rhino.DocObjects.ObjectType.PolysrfFilter | Rhino.DocObjects.ObjectType.Brep;
            go.SubObjectSelect = false;
            go.EnablePreSelect(true, true);
            go.EnableHighlight(true);
            // Keeps the existing selection when the user adds objects interactively.
            go.DeselectAllBeforePostSelect = false;

            // At least one object, with no upper limit.
            var pick = go.GetMultiple(1, 0);
            if (pick == GetResult.Cancel)
                return Result.Cancel;
            // Any result other than picked objects ends as Failure.
            if (pick != GetResult.Object)
                return Result.Failure;

            for (var i = 0; i < go.ObjectCount; i++)
            {
                var rhinoObject = go.Object(i)?.Object();
                if (rhinoObject == null || !seenObjects.Add(rhinoObject.Id))
                    continue;

                if (TryExtractBrep(rhinoObject, out var brep))
                    targets.Add(new TargetBrepData(rhinoObject.Id, rhinoObject.Name, brep));
            }

            // Cancel when none of the picks converted to a valid Brep.
            return targets.Count > 0 ? Result.Success : Result.Cancel;
        }

        /// <summary>
        /// Converts an object's geometry into a valid, compacted Brep of its own. Brep geometry is
        /// duplicated so later edits never touch the document's geometry, and extrusions and plain
        /// surfaces are converted. An invalid Brep matches none of the cases, leaves brep null and
        /// yields false.
        /// </summary>
        private static bool TryExtractBrep(RhinoObject obj, out Brep brep)
        {
            brep = null;
            if (obj == null)
                return false;

            switch (obj.Geometry)
            {
                case Brep tempBrep when tempBrep.IsValid:
                    brep = tempBrep.DuplicateBrep();
                    break;
                // Extrusion derives from Surface in RhinoCommon, so this case must stay ahead of
                // the surface case to get the ToBrep(true) conversion.
                case Extrusion extrusion:
                    // The true argument asks RhinoCommon to split kinky faces during conversion.
                    brep = extrusion.ToBrep(true);
                    break;
                case Surface surface:
                    brep = surface.ToBrep();
                    break;
            }

            if (brep == null || !brep.IsValid)
                return false;

            // Compact drops unused elements so the edge, face and vertex indices used later are
            // dense.
            brep.Compact();

            return true;
        }

        /// <summary>
        /// Shows one option prompt for height, auto-detect, experimental mode and minimum length.
        /// Clicking an option loops back to the prompt, and Enter or any other non-cancel result
        /// accepts the current values and copies them into the ref arguments. Returns false only on
        /// cancel, leaving the ref values unchanged.
        /// </summary>
        private static bool TryGetZidongParameters(RhinoDoc doc, ref double height, ref bool autoDetect, ref bool useExperimentalMode, ref double leastLength)
        {
            var getter = new GetOption();
            // The lower bound is the model tolerance, or RhinoMath.ZeroTolerance when the document
            // reports a non-positive tolerance, so neither height nor length can be zero or
            // negative.
            var heightOption = new OptionDouble(height, doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : RhinoMath.ZeroTolerance, double.MaxValue);
            var autoOption = new OptionToggle(autoDetect, "No", "Yes");
            var experimentalOption = new OptionToggle(useExperimentalMode, "Default", "Experimental");
            var leastOption = new OptionDouble(leastLength, doc.ModelAbsoluteTolerance > 0 ? doc.ModelAbsoluteTolerance : RhinoMath.ZeroTolerance, double.MaxValue);
            getter.SetCommandPrompt("设置折边参数（回车使用当前设置）");
            // Enter with no input ends the loop with the current option values.
            getter.AcceptNothing(true);
            getter.AddOptionDouble("FoldHeight", ref heightOption);
            getter.AddOptionToggle("AutoDetect", ref autoOption);
            getter.AddOptionToggle("ExperimentalMode", ref experimentalOption);
            getter.AddOptionDouble("MinimumLength", ref leastOption);

            GetResult result;
            do
            {
                result = getter.Get();
                if (result == GetResult.Cancel)
                    return false;
            } while (result == GetResult.Option);

            height = heightOption.CurrentValue;
            autoDetect = autoOption.CurrentValue;
            useExperimentalMode = experimentalOption.CurrentValue;
            leastLength = leastOption.CurrentValue;
            return true;
        }

        /// <summary>
        /// Default grouping: naked edges, optionally filtered by the per-edge fold test, grouped
        /// through shared vertices across faces, with coplanar faces still allowed to connect.
        /// </summary>
        private static List<EdgeGroupData> BuildEdgeGroups(Brep brep, double tolerance, bool autoDetect, double leastLength, out List<BrepEdge> singleEdges)
        {
            var candidates = CollectEdgeData(brep, tolerance, autoDetect);
            return BuildEdgeGroupsFromCandidates(brep, candidates, tolerance, leastLength, out singleEdges);
        }

        /// <summary>
        /// Experimental grouping, tried in order: a whole planar single-face boundary as one group;
        /// if the candidates span several faces, vertex grouping with coplanar links broken;
        /// otherwise one group per face loop, with leftover candidates renumbered and sent through
        /// that same vertex grouping. Single edges come only from vertex grouping.
        /// </summary>
        private static List<EdgeGroupData> BuildEdgeGroupsV2(Brep brep, double tolerance, bool autoDetect, double leastLength, out List<BrepEdge> singleEdges)
        {
            singleEdges = new List<BrepEdge>();
            var candidates = CollectEdgeDataV2(brep, tolerance, autoDetect);
            if (candidates.Count == 0)
                return new List<EdgeGroupData>();

            if (TryBuildSingleFaceBoundaryGroup(brep, candidates, tolerance, out var wholeFaceBoundaryGroup) && wholeFaceBoundaryGroup != null)
            {
                ZidongZhebianDiagnostics.Log("BuildEdgeGroupsV2", "single_face_boundary_group=selected");
                return new List<EdgeGroupData> { wholeFaceBoundaryGroup };
            }

            // Face-loop grouping applies only when every candidate lies on one face.
            if (!ShouldUseFaceLoopGroupingV2(candidates))
            {
                ZidongZhebianDiagnostics.Log("BuildEdgeGroupsV2", "face_loop_grouping=disabled; fallback=legacy");
                return BuildEdgeGroupsFromCandidates(brep, candidates, tolerance, leastLength, true, out singleEdges);
            }

            var assignedIndices = new HashSet<int>();
            // assignedIndices receives the candidate indices taken by face-loop groups.
            var result = BuildFaceLoopGroups(brep, candidates, tolerance, leastLength, assignedIndices);
            ZidongZhebianDiagnostics.Log("BuildEdgeGroupsV2", $"face_loop_grouping=enabled; assigned={assignedIndices.Count}; totalCandidates={candidates.Count}; groups={result.Count}");
            if (assignedIndices.Count == candidates.Count)
                return result;

            // Leftovers are renumbered from zero because BuildEdgeGroupsFromCandidates indexes the
            // candidate list by EdgeData.Index.
            var remainingCandidates = ReindexEdgeData(candidates.Where(candidate => !assignedIndices.Contains(candidate.Index)));
            if (remainingCandidates.Count == 0)
                return result;

            ZidongZhebianDiagnostics.Log("BuildEdgeGroupsV2", $"fallback_remaining_candidates={remainingCandidates.Count}");
            var fallback = BuildEdgeGroupsFromCandidates(brep, remainingCandidates, tolerance, leastLength, true, out var fallbackSingleEdges);
            result.AddRange(fallback);
            singleEdges.AddRange(fallbackSingleEdges);
            return result;
        }

        /// <summary>
        /// True only for two or more candidates that all lie on the same face; an empty or
        /// one-element list gives false.
        /// </summary>
        private static bool ShouldUseFaceLoopGroupingV2(IReadOnlyList<EdgeData> candidates)
        {
            if (candidates == null || candidates.Count <= 1)
                return false;

            var firstFaceIndex = candidates[0].FaceIndex;
            foreach (var candidate in candidates)
            {
                if (candidate.FaceIndex != firstFaceIndex)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Default overload: coplanar faces stay connected in the adjacency.
        /// </summary>
        private static List<EdgeGroupData> BuildEdgeGroupsFromCandidates(
            Brep brep,
            IReadOnlyList<EdgeData> candidates,
            double tolerance,
            double leastLength,
            out List<BrepEdge> singleEdges)
        {
            return BuildEdgeGroupsFromCandidates(brep, candidates, tolerance, leastLength, false, out singleEdges);
        }

        /// <summary>
        /// Groups candidates by breadth-first search over the vertex adjacency. A component never
        /// holds two candidates from the same face: a candidate whose face is already present is
        /// left unvisited and later starts its own component. One-edge components become single
        /// edges when at least leastLength long. Larger components become groups if a plane can be
        /// found; leastLength does not filter them.
        /// </summary>
        private static List<EdgeGroupData> BuildEdgeGroupsFromCandidates(
            Brep brep,
            IReadOnlyList<EdgeData> candidates,
            double tolerance,
            double leastLength,
            bool breakCoplanarFaceAdjacency,
            out List<BrepEdge> singleEdges)
        {
            singleEdges = new List<BrepEdge>();
            if (candidates == null || candidates.Count == 0)
                return new List<EdgeGroupData>();

            // A planar single-face boundary short-circuits the search and becomes the only group,
            // with no single edges.
            if (TryBuildSingleFaceBoundaryGroup(brep, candidates, tolerance, out var wholeFaceBoundaryGroup) && wholeFaceBoundaryGroup != null)
                return new List<EdgeGroupData> { wholeFaceBoundaryGroup };

            var adjacency = BuildAdjacency(brep, candidates, tolerance, breakCoplanarFaceAdjacency);
            var groups = new List<EdgeGroupData>();
            var visited = new HashSet<int>();

            for (var i = 0; i < candidates.Count; i++)
            {
                if (visited.Contains(i))
                    continue;

                var groupFaceTokens = new HashSet<int>();
                var queue = new Queue<int>();
                var component = new List<int>();
                queue.Enqueue(i);

                while (queue.Count > 0)
                {
                    var current = queue.Dequeue();
                    if (visited.Contains(current))
                        continue;

                    var candidate = candidates[current];
                    // A second candidate from a face already in this component is skipped without
                    // being marked visited, so the outer loop picks it up later as a new start.
                    if (!groupFaceTokens.Add(candidate.FaceIndex))
                        continue;

                    visited.Add(current);
                    component.Add(current);

                    if (!adjacency.TryGetValue(current, out var neighbours))
                        continue;

                    foreach (var next in neighbours)
                    {
                        if (visited.Contains(next))
                            continue;

                        queue.Enqueue(next);
                    }
                }

                // Example with leastLength 30: an isolated 45-unit edge becomes a single edge, and
                // a 20-unit one is dropped.
                if (component.Count <= 1)
                {
                    if (component.Count == 1)
                    {
                        var edge = candidates[component[0]].Edge;
                        if (edge != null && edge.GetLength() >= leastLength)
                            singleEdges.Add(edge);
                    }
                    continue;
                }

                // Every candidate in a component sits on a different face, so TryBuildGroupData
                // falls through to the fitted plane here; a component whose endpoints are all
                // collinear has no plane and is dropped.
                if (!TryBuildGroupData(component, candidates, tolerance, out var groupData) || groupData == null)
                    continue;

                groups.Add(groupData);
            }

            return groups;
        }

        /// <summary>
        /// Walks every loop of every face, outer and inner, and turns each loop's unassigned
        /// candidates into one group. A loop needs at least two candidates, at least one of them no
        /// shorter than leastLength; shorter companions still join. Grouped indices go into
        /// assignedIndices, so later loops and the caller skip them.
        /// </summary>
        private static List<EdgeGroupData> BuildFaceLoopGroups(
            Brep brep,
            IReadOnlyList<EdgeData> candidates,
            double tolerance,
            double leastLength,
            ISet<int> assignedIndices)
        {
            var result = new List<EdgeGroupData>();
            if (brep == null || candidates == null || candidates.Count == 0)
                return result;

            // Maps Brep edge index to candidate; if an edge index appears more than once, the
            // first candidate is kept.
            var candidateByEdgeIndex = candidates
                .GroupBy(candidate => candidate.Edge.EdgeIndex)
                .ToDictionary(group => group.Key, group => group.First());

            foreach (var face in brep.Faces)
            {
                if (face == null)
                    continue;

                foreach (var loop in face.Loops)
                {
                    var loopIndices = new List<int>();
                    var seenCandidateIndices = new HashSet<int>();
                    var hasGroupableBoundaryEdge = false;

                    foreach (var trim in loop.Trims)
                    {
                        var edge = trim?.Edge;
                        if (edge == null)
                            continue;

                        if (!candidateByEdgeIndex.TryGetValue(edge.EdgeIndex, out var candidate))
                            continue;

                        // Skips a candidate already taken by an earlier loop.
                        if (assignedIndices.Contains(candidate.Index))
                            continue;

                        // A loop can pass through the same edge twice, so each candidate is
                        // counted once per loop.
                        if (seenCandidateIndices.Add(candidate.Index))
                        {
                            loopIndices.Add(candidate.Index);
                            if (edge.GetLength() >= leastLength)
                                hasGroupableBoundaryEdge = true;
                        }
                    }

                    if (loopIndices.Count <= 1)
                        continue;

                    if (!hasGroupableBoundaryEdge)
                        continue;

                    if (!TryBuildGroupData(loopIndices, candidates, tolerance, out var groupData) || groupData == null)
                        continue;

                    ZidongZhebianDiagnostics.Log(
                        "FaceLoopGroup",
                        $"face={face.FaceIndex}; loopType={loop.LoopType}; edges={groupData.Edges.Count}; indices={string.Join(",", loopIndices)}");
                    result.Add(groupData);
                    foreach (var loopIndex in loopIndices)
                        assignedIndices.Add(loopIndex);
                }
            }

            return result;
        }

        /// <summary>
        /// Copies the candidates into new EdgeData numbered 0, 1, 2 in order, skipping entries
        /// without an edge, so Index again equals list position.
        /// </summary>
        private static List<EdgeData> ReindexEdgeData(IEnumerable<EdgeData> source)
        {
            var reindexed = new List<EdgeData>();
            var nextIndex = 0;
            foreach (var candidate in source)
            {
                if (candidate?.Edge == null)
                    continue;

                reindexed.Add(new EdgeData(nextIndex++, candidate.Edge, candidate.FaceIndex));
            }

            return reindexed;
        }

        /// <summary>
        /// Puts every candidate into one group when all of them lie on one face and within
        /// tolerance of one plane. The plane is the face's own plane if the face is planar,
        /// otherwise one fitted through the edge endpoints. Needs at least two candidates; a null
        /// edge or an endpoint off the plane gives false.
        /// </summary>
        private static bool TryBuildSingleFaceBoundaryGroup(
            Brep brep,
            IReadOnlyList<EdgeData> candidates,
            double tolerance,
            out EdgeGroupData group)
        {
            group = null;
            if (brep == null || candidates == null || candidates.Count <= 1)
                return false;

            var faceIndex = candidates[0].FaceIndex;
            if (faceIndex < 0 || faceIndex >= brep.Faces.Count)
                return false;

            foreach (var candidate in candidates)
            {
                if (candidate.FaceIndex != faceIndex)
                    return false;
            }

            var face = brep.Faces[faceIndex];
            if (face == null)
                return false;

            if (!face.TryGetPlane(out var plane))
            {
                var points = new List<Point3d>(candidates.Count * 2);
                foreach (var candidate in candidates)
                {
                    var edge = candidate.Edge;
                    if (edge == null)
                        return false;

                    points.Add(edge.PointAtStart);
                    points.Add(edge.PointAtEnd);
                }

                if (!TryComputePlane(points, out plane))
                    return false;
            }

            var normal = plane.Normal;
            // A degenerate normal falls back to world Z so the group always carries a usable
            // direction.
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;

            var edges = new List<BrepEdge>(candidates.Count);
            foreach (var candidate in candidates)
            {
                var edge = candidate.Edge;
                if (edge == null)
                    return false;

                // Only the two endpoints of each edge are checked against the plane.
                if (Math.Abs(plane.DistanceTo(edge.PointAtStart)) > tolerance ||
                    Math.Abs(plane.DistanceTo(edge.PointAtEnd)) > tolerance)
                    return false;

                edges.Add(edge);
            }

            group = new EdgeGroupData(edges, plane, normal);
            return true;
        }

        /// <summary>
        /// Lists naked edges as candidates numbered in Brep edge order, each tagged with its
        /// adjacent face. With auto-detect on, IsAlreadyFoldFaceEdge removes edges that look like
        /// the free side of an existing fold strip.
        /// </summary>
        private static List<EdgeData> CollectEdgeData(Brep brep, double tolerance, bool autoDetect)
        {
            var candidates = new List<EdgeData>();
            var sharedEdgesByFace = autoDetect ? BuildSharedEdgesByFace(brep) : null;
            var overallIndex = 0;

            foreach (var edge in brep.Edges)
            {
                // Only edges used by exactly one face are fold candidates.
                if (edge == null || edge.Valence != EdgeAdjacency.Naked)
                    continue;

                if (autoDetect && IsAlreadyFoldFaceEdge(edge, brep, sharedEdgesByFace))
                    continue;

                var adjacentFaces = edge.AdjacentFaces();
                if (adjacentFaces == null || adjacentFaces.Length == 0)
                    continue;

                candidates.Add(new EdgeData(overallIndex++, edge, adjacentFaces[0]));
            }

            return candidates;
        }

        /// <summary>
        /// Experimental candidate list: the same naked-edge scan, but auto-detect drops every edge
        /// whose face BuildFoldLikeFaceSet marks as an existing fold face, a test that also checks
        /// length ratio and bend angle.
        /// </summary>
        private static List<EdgeData> CollectEdgeDataV2(Brep brep, double tolerance, bool autoDetect)
        {
            var candidates = new List<EdgeData>();
            var foldFaceSet = autoDetect ? BuildFoldLikeFaceSet(brep, tolerance) : null;
            var overallIndex = 0;

            foreach (var edge in brep.Edges)
            {
                if (edge == null || edge.Valence != EdgeAdjacency.Naked)
                    continue;

                var adjacentFaces = edge.AdjacentFaces();
                if (adjacentFaces == null || adjacentFaces.Length == 0)
                    continue;

                var faceIndex = adjacentFaces[0];
                if (autoDetect && foldFaceSet != null && foldFaceSet.Contains(faceIndex))
                    continue;

                candidates.Add(new EdgeData(overallIndex++, edge, faceIndex));
            }

            return candidates;
        }

        /// <summary>
        /// Indices of faces that IsLikelyExistingFoldFace accepts; a null Brep gives an empty set.
        /// </summary>
        private static HashSet<int> BuildFoldLikeFaceSet(Brep brep, double tolerance)
        {
            var foldFaces = new HashSet<int>();
            if (brep == null)
                return foldFaces;

            for (var faceIndex = 0; faceIndex < brep.Faces.Count; faceIndex++)
            {
                var face = brep.Faces[faceIndex];
                if (face == null)
                    continue;

                if (!IsLikelyExistingFoldFace(face, tolerance))
                    continue;

                foldFaces.Add(faceIndex);
            }

            return foldFaces;
        }

        /// <summary>
        /// Recognises a face that is already a fold strip: exactly one naked edge, at least one
        /// shared edge, and some shared edge that is parallel within 3 degrees, of comparable
        /// length, close across the face, and bent against its neighbour. Example: a 100-unit naked
        /// edge with a 40-unit parallel shared edge gives ratio 0.4 and passes; a 30-unit one gives
        /// 0.3 and is skipped.
        /// </summary>
        private static bool IsLikelyExistingFoldFace(BrepFace face, double tolerance)
        {
            if (face?.Brep == null)
                return false;

            var openBoundaryEdges = new List<BrepEdge>();
            var sharedOrInternalEdges = new List<BrepEdge>();
            // Each edge is counted once per face, even when several trims use it.
            var seenEdgeIndices = new HashSet<int>();
            foreach (var loop in face.Loops)
            {
                foreach (var trim in loop.Trims)
                {
                    var edge = trim?.Edge;
                    if (edge == null || !seenEdgeIndices.Add(edge.EdgeIndex))
                        continue;

                    if (edge.Valence == EdgeAdjacency.Naked)
                        openBoundaryEdges.Add(edge);
                    else
                        sharedOrInternalEdges.Add(edge);
                }
            }

            // More than one naked edge means a panel rather than a strip; a face with no shared
            // edge has nothing to have been folded from.
            if (openBoundaryEdges.Count != 1 || sharedOrInternalEdges.Count == 0)
                return false;

            var openEdge = openBoundaryEdges[0];
            var openLength = openEdge.GetLength();
            if (!RhinoMath.IsValidDouble(openLength) || openLength <= tolerance)
                return false;

            foreach (var sharedEdge in sharedOrInternalEdges)
            {
                if (sharedEdge == null || !AreEdgesParallel(openEdge, sharedEdge, ParallelAngleThresholdRadians))
                    continue;

                var sharedLength = sharedEdge.GetLength();
                if (!RhinoMath.IsValidDouble(sharedLength) || sharedLength <= tolerance)
                    continue;

                var lengthRatio = Math.Min(openLength, sharedLength) / Math.Max(openLength, sharedLength);
                if (lengthRatio < 0.35)
                    continue;

                if (!TryEstimateOnFaceDistance(openEdge, sharedEdge, face, SurfaceSampleCount, out var distance))
                    continue;

                // With tolerance 0.01 the limit is max(30, 0.2) = 30; with tolerance 2 it becomes
                // 40.
                if (distance > Math.Max(FoldFaceDistanceThreshold, tolerance * 20.0))
                    continue;

                if (HasLikelyBendTransition(face, sharedEdge))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Decides whether the face and its neighbour across sharedEdge meet at an angle. A
        /// non-planar face or a degenerate normal counts as a bend. Otherwise the angle between the
        /// normals is folded into 0 to 90 degrees, so 170 degrees counts as 10, and 10 degrees or
        /// more is a bend.
        /// </summary>
        private static bool HasLikelyBendTransition(BrepFace face, BrepEdge sharedEdge)
        {
            if (face?.Brep == null || sharedEdge == null)
                return false;

            var adjacentFaces = sharedEdge.AdjacentFaces();
            if (adjacentFaces == null || adjacentFaces.Length < 2)
                return false;

            // Takes the first adjacent face that is not this one.
            var neighborIndex = adjacentFaces.FirstOrDefault(index => index != face.FaceIndex);
            if (neighborIndex < 0 || neighborIndex >= face.Brep.Faces.Count)
                return false;

            var neighbor = face.Brep.Faces[neighborIndex];
            if (neighbor == null)
                return false;

            if (!face.TryGetPlane(out var firstPlane) || !neighbor.TryGetPlane(out var secondPlane))
            {
                return true;
            }

            var normal1 = firstPlane.Normal;
            var normal2 = secondPlane.Normal;
            if (!normal1.Unitize() || !normal2.Unitize())
                return true;

            var angle = Vector3d.VectorAngle(normal1, normal2);
            if (!RhinoMath.IsValidDouble(angle))
                return false;

            if (angle > (Math.PI * 0.5))
                angle = Math.PI - angle;

            return angle >= RhinoMath.ToRadians(10.0);
        }

        /// <summary>
        /// Maps each face index to the edges it shares with at least one other face; naked edges
        /// are left out.
        /// </summary>
        private static Dictionary<int, List<BrepEdge>> BuildSharedEdgesByFace(Brep brep)
        {
            var map = new Dictionary<int, List<BrepEdge>>();
            if (brep == null)
                return map;

            foreach (var edge in brep.Edges)
            {
                if (edge == null)
                    continue;

                var adjacentFaces = edge.AdjacentFaces();
                if (adjacentFaces == null || adjacentFaces.Length < 2)
                    continue;

                foreach (var faceIndex in adjacentFaces)
                {
                    if (faceIndex < 0 || faceIndex >= brep.Faces.Count)
                        continue;

                    if (!map.TryGetValue(faceIndex, out var edges))
                    {
                        edges = new List<BrepEdge>();
                        map[faceIndex] = edges;
                    }

                    edges.Add(edge);
                }
            }

            return map;
        }

        /// <summary>
        /// Default auto-detect test for one naked edge: true when a face holding it also has
        /// another shared edge that is parallel within 3 degrees and closer than
        /// FoldFaceDistanceThreshold across that face. Unlike the experimental test, neither length
        /// ratio nor bend angle is checked.
        /// </summary>
        private static bool IsAlreadyFoldFaceEdge(BrepEdge outerEdge, Brep brep, IReadOnlyDictionary<int, List<BrepEdge>> sharedEdgesByFace)
        {
            if (outerEdge == null || brep == null || sharedEdgesByFace == null)
                return false;

            var adjacentFaces = outerEdge.AdjacentFaces();
            if (adjacentFaces == null || adjacentFaces.Length == 0)
                return false;

            foreach (var faceIndex in adjacentFaces)
            {
                if (faceIndex < 0 || faceIndex >= brep.Faces.Count || !sharedEdgesByFace.TryGetValue(faceIndex, out var sharedEdges) || sharedEdges.Count == 0)
                    continue;

                var face = brep.Faces[faceIndex];
                if (face == null)
                    continue;

                foreach (var sharedEdge in sharedEdges)
                {
                    if (sharedEdge == null || sharedEdge.EdgeIndex == outerEdge.EdgeIndex)
                        continue;

                    if (!AreEdgesParallel(outerEdge, sharedEdge, ParallelAngleThresholdRadians))
                        continue;

                    if (!TryEstimateOnFaceDistance(outerEdge, sharedEdge, face, SurfaceSampleCount, out var distance))
                        continue;

                    // Strictly below 30 units, with no tolerance scaling in this test.
                    if (distance < FoldFaceDistanceThreshold)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Compares edge tangents and treats opposite directions as parallel: 178 degrees folds to
        /// 2 and passes a 3-degree limit. False when either direction cannot be found.
        /// </summary>
        private static bool AreEdgesParallel(BrepEdge first, BrepEdge second, double angleToleranceRadians)
        {
            if (!TryGetEdgeDirection(first, out var firstDirection) || !TryGetEdgeDirection(second, out var secondDirection))
                return false;

            var angle = Vector3d.VectorAngle(firstDirection, secondDirection);
            if (!RhinoMath.IsValidDouble(angle))
                return false;

            if (angle > (Math.PI * 0.5))
                angle = Math.PI - angle;

            return angle <= angleToleranceRadians;
        }

        /// <summary>
        /// Direction from the tangent at mid-domain, then at mid-length if that is degenerate, then
        /// from the chord start to end; if the chord is also zero, it returns false.
        /// </summary>
        private static bool TryGetEdgeDirection(BrepEdge edge, out Vector3d direction)
        {
            direction = Vector3d.Unset;
            if (edge == null)
                return false;

            // Uses the edge's stored curve when available, otherwise a duplicate.
            var curve = edge.EdgeCurve ?? edge.DuplicateCurve();
            if (curve == null || !curve.IsValid)
                return false;

            var t = curve.Domain.Mid;
            var tangent = curve.TangentAt(t);
            if (!tangent.Unitize() && curve.NormalizedLengthParameter(0.5, out t))
                tangent = curve.TangentAt(t);

            if (!tangent.Unitize())
            {
                tangent = edge.PointAtEnd - edge.PointAtStart;
                if (!tangent.Unitize())
                    return false;
            }

            direction = tangent;
            return true;
        }

        /// <summary>
        /// Estimates the gap between two edges as the smallest distance between their samples after
        /// pulling them onto the face. On a planar face the samples are also projected onto its
        /// plane first. If either sample list is empty, distance stays double.MaxValue and the
        /// result is false.
        /// </summary>
        private static bool TryEstimateOnFaceDistance(BrepEdge firstEdge, BrepEdge secondEdge, BrepFace face, int sampleCount, out double distance)
        {
            distance = double.MaxValue;
            if (firstEdge == null || secondEdge == null || face == null)
                return false;

            var firstPoints = SamplePointsOnFace(firstEdge, face, sampleCount);
            var secondPoints = SamplePointsOnFace(secondEdge, face, sampleCount);
            if (firstPoints.Count == 0 || secondPoints.Count == 0)
                return false;

            if (face.TryGetPlane(out var facePlane))
            {
                var firstProjected = firstPoints.Select(facePlane.ClosestPoint).ToList();
                var secondProjected = secondPoints.Select(facePlane.ClosestPoint).ToList();
                distance = MinDistance(firstProjected, secondProjected);
                return RhinoMath.IsValidDouble(distance);
            }

            distance = MinDistance(firstPoints, secondPoints);
            return RhinoMath.IsValidDouble(distance);
        }

        /// <summary>
        /// Samples points evenly by arc length, falling back to even domain steps, and pulls each
        /// onto the face, keeping the raw curve point when the pull fails. At least two samples are
        /// taken; with 20 the positions are 0, 1/19 and so on up to 1.
        /// </summary>
        private static List<Point3d> SamplePointsOnFace(BrepEdge edge, BrepFace face, int sampleCount)
        {
            var points = new List<Point3d>();
            if (edge == null || face == null)
                return points;

            var curve = edge.EdgeCurve ?? edge.DuplicateCurve();
            if (curve == null || !curve.IsValid)
                return points;

            var safeCount = Math.Max(2, sampleCount);
            for (var i = 0; i < safeCount; i++)
            {
                var normalized = safeCount == 1 ? 0.0 : i / (double)(safeCount - 1);
                if (!curve.NormalizedLengthParameter(normalized, out var t))
                    t = curve.Domain.ParameterAt(normalized);

                var point = curve.PointAt(t);
                if (!point.IsValid)
                    continue;

                if (face.ClosestPoint(point, out var u, out var v))
                {
                    var onFace = face.PointAt(u, v);
                    if (onFace.IsValid)
                    {
                        points.Add(onFace);
                        continue;
                    }
                }

                points.Add(point);
            }

            return points;
        }

        /// <summary>
        /// Brute-force nearest pair across both lists; 20 samples each means 400 distance checks.
        /// Empty input gives double.MaxValue.
        /// </summary>
        private static double MinDistance(IReadOnlyList<Point3d> firstPoints, IReadOnlyList<Point3d> secondPoints)
        {
            if (firstPoints == null || secondPoints == null || firstPoints.Count == 0 || secondPoints.Count == 0)
                return double.MaxValue;

            var minDistance = double.MaxValue;
            foreach (var first in firstPoints)
            {
                foreach (var second in secondPoints)
                {
                    var distance = first.DistanceTo(second);
                    if (distance < minDistance)
                        minDistance = distance;
                }
            }

            return minDistance;
        }

        /// <summary>
        /// Links candidates that share a Brep vertex and lie on different faces; candidates on the
        /// same face are never linked. Each vertex collects the candidates ending on it, and every
        /// pair there is linked both ways without duplicates. With breakCoplanarFaceAdjacency,
        /// pairs on coplanar planar faces are also left unlinked and logged. Pairs are looked up by
        /// position, so EdgeData.Index must equal list position.
        /// </summary>
        private static Dictionary<int, List<int>> BuildAdjacency(Brep brep, IReadOnlyList<EdgeData> candidates, double tolerance, bool breakCoplanarFaceAdjacency)
        {
            var adjacency = candidates.ToDictionary(c => c.Index, _ => new List<int>());
            var vertexMap = new Dictionary<int, List<int>>();

            foreach (var candidate in candidates)
            {
                AddVertex(vertexMap, candidate.StartVertexIndex, candidate.Index);
                AddVertex(vertexMap, candidate.EndVertexIndex, candidate.Index);
            }

            // Example: candidates A, B and C meeting at one vertex on three different faces
            // produce the links A-B, A-C and B-C.
            foreach (var shared in vertexMap.Values)
            {
                for (var i = 0; i < shared.Count; i++)
                {
                    for (var j = i + 1; j < shared.Count; j++)
                    {
                        var first = shared[i];
                        var second = shared[j];
                        if (candidates[first].FaceIndex == candidates[second].FaceIndex)
                            continue;

                        if (breakCoplanarFaceAdjacency && AreCandidateFacesCoplanar(brep, candidates[first], candidates[second], tolerance))
                        {
                            ZidongZhebianDiagnostics.Log(
                                "BuildAdjacency",
                                $"coplanar_face_adjacency_skipped; edgeA={candidates[first].Edge.EdgeIndex}; faceA={candidates[first].FaceIndex}; edgeB={candidates[second].Edge.EdgeIndex}; faceB={candidates[second].FaceIndex}");
                            continue;
                        }

                        if (!adjacency[first].Contains(second))
                            adjacency[first].Add(second);
                        if (!adjacency[second].Contains(first))
                            adjacency[second].Add(first);
                    }
                }
            }

            return adjacency;
        }

        /// <summary>
        /// True only when both faces are planar and ArePlanesCompatible accepts their planes; a
        /// missing or curved face gives false, so links through curved faces are kept.
        /// </summary>
        private static bool AreCandidateFacesCoplanar(Brep brep, EdgeData first, EdgeData second, double tolerance)
        {
            if (brep == null || first == null || second == null)
                return false;
            if (first.FaceIndex < 0 || first.FaceIndex >= brep.Faces.Count)
                return false;
            if (second.FaceIndex < 0 || second.FaceIndex >= brep.Faces.Count)
                return false;

            var firstFace = brep.Faces[first.FaceIndex];
            var secondFace = brep.Faces[second.FaceIndex];
            if (firstFace == null || secondFace == null)
                return false;
            if (!firstFace.TryGetPlane(out var firstPlane) || !secondFace.TryGetPlane(out var secondPlane))
                return false;

            return ArePlanesCompatible(firstPlane, secondPlane, tolerance);
        }

        /// <summary>
        /// A vertex index of -1 is not recorded, so an edge end without a vertex links to nothing.
        /// </summary>
        private static void AddVertex(Dictionary<int, List<int>> map, int vertexIndex, int edgeIndex)
        {
            if (vertexIndex < 0)
                return;

            if (!map.TryGetValue(vertexIndex, out var edges))
            {
                edges = new List<int>();
                map[vertexIndex] = edges;
            }

            edges.Add(edgeIndex);
        }

        /// <summary>
        /// Turns candidate indices into a group with a plane and unit normal. A shared planar face
        /// is tried first; otherwise TryComputePlane fits a plane through all edge endpoints. Fewer
        /// than two indices, or collinear endpoints, give false.
        /// </summary>
        private static bool TryBuildGroupData(IReadOnlyList<int> groupIndices, IReadOnlyList<EdgeData> candidates, double tolerance, out EdgeGroupData data)
        {
            data = null;
            if (groupIndices.Count <= 1)
                return false;

            if (TryBuildSharedFaceGroupData(groupIndices, candidates, tolerance, out data))
                return data != null;

            var edges = new List<BrepEdge>(groupIndices.Count);
            var points = new List<Point3d>(groupIndices.Count * 2);

            foreach (var index in groupIndices)
            {
                var edge = candidates[index].Edge;
                edges.Add(edge);
                points.Add(edge.PointAtStart);
                points.Add(edge.PointAtEnd);
            }

            if (!TryComputePlane(points, out var plane))
                return false;

            var normal = plane.Normal;
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;

            data = new EdgeGroupData(edges, plane, normal);
            return true;
        }

        /// <summary>
        /// Succeeds only when every candidate is on the first candidate's face, that face is
        /// planar, and every endpoint lies within tolerance of the face plane; the group then uses
        /// the face plane directly.
        /// </summary>
        private static bool TryBuildSharedFaceGroupData(
            IReadOnlyList<int> groupIndices,
            IReadOnlyList<EdgeData> candidates,
            double tolerance,
            out EdgeGroupData data)
        {
            data = null;
            if (groupIndices == null || candidates == null || groupIndices.Count <= 1)
                return false;

            var firstCandidate = candidates[groupIndices[0]];
            var brep = firstCandidate.Edge?.Brep;
            if (brep == null)
                return false;

            var faceIndex = firstCandidate.FaceIndex;
            if (faceIndex < 0 || faceIndex >= brep.Faces.Count)
                return false;

            var face = brep.Faces[faceIndex];
            if (face == null || !face.TryGetPlane(out var faceLoopPlane))
                return false;

            var edges = new List<BrepEdge>(groupIndices.Count);
            foreach (var candidateIndex in groupIndices)
            {
                var candidate = candidates[candidateIndex];
                if (candidate.FaceIndex != faceIndex)
                    return false;

                var edge = candidate.Edge;
                if (edge == null)
                    return false;

                if (Math.Abs(faceLoopPlane.DistanceTo(edge.PointAtStart)) > tolerance ||
                    Math.Abs(faceLoopPlane.DistanceTo(edge.PointAtEnd)) > tolerance)
                    return false;

                edges.Add(edge);
            }

            var normal = faceLoopPlane.Normal;
            if (!normal.Unitize())
                normal = Vector3d.ZAxis;

            data = new EdgeGroupData(edges, faceLoopPlane, normal);
            return true;
        }

        /// <summary>
        /// Two planes are compatible when their normals are within 3 degrees, pointing the same or
        /// the opposite way, and the second plane's origin lies within tolerance of the first
        /// plane. Example: normals 178 degrees apart pass the angle test, and the offset then
        /// decides.
        /// </summary>
        private static bool ArePlanesCompatible(Plane first, Plane second, double tolerance)
        {
            var firstNormal = first.Normal;
            var secondNormal = second.Normal;
            if (!firstNormal.Unitize() || !secondNormal.Unitize())
                return false;

            var angle = Vector3d.VectorAngle(firstNormal, secondNormal);
            if (!RhinoMath.IsValidDouble(angle))
                return false;

            // VectorAngle lies in 0 to pi, so this rejects angles more than 3 degrees away from
            // both 0 and 180 degrees.
            if (angle > ParallelAngleThresholdRadians && Math.Abs(angle - Math.PI) > ParallelAngleThresholdRadians)
                return false;

            return Math.Abs(first.DistanceTo(second.Origin)) <= Math.Max(tolerance, RhinoMath.ZeroTolerance);
        }

        /// <summary>
        /// Builds a plane from three points of the list: the first point as origin, the first point
        /// distinct from it for the x direction, and the first point not collinear with that
        /// direction for y. The remaining points are ignored. Fewer than three points, or all
        /// points collinear, give false.
        /// </summary>
        private static bool TryComputePlane(IReadOnlyList<Point3d> points, out Plane plane)
        {
            plane = Plane.Unset;
            if (points.Count < 3)
                return false;

            var origin = points[0];
            Point3d? xPoint = null;
            foreach (var candidate in points)
            {
                if (candidate.DistanceTo(origin) > RhinoMath.ZeroTolerance)
                {
                    xPoint = candidate;
                    break;
                }
            }

            if (!xPoint.HasValue)
                return false;

            var xAxis = new Vector3d(xPoint.Value - origin);
            if (!xAxis.Unitize())
                return false;

            Point3d? yPoint = null;
            foreach (var candidate in points)
            {
                var vector = new Vector3d(candidate - origin);
                if (vector.Length <= RhinoMath.ZeroTolerance)
                    continue;

                var cross = Vector3d.CrossProduct(xAxis, vector);
                if (cross.Length > RhinoMath.ZeroTolerance)
                {
                    yPoint = candidate;
                    break;
                }
            }

            if (!yPoint.HasValue)
                return false;

            plane = new Plane(origin, xPoint.Value, yPoint.Value);
            return plane.IsValid;
        }

        /// <summary>
        /// Builds seam faces for one group through SeamFace. Experimental mode turns off the
        /// simple-corner shortcut and may force shared corner top points for three straight edges.
        /// Exceptions from SeamFace are caught, printed and reported as false, so one failing group
        /// never stops the command.
        /// </summary>
        private static bool TryCreateSeamFaces(EdgeGroupData group, double height, double tolerance, double angleTolerance, bool useExperimentalMode, out IReadOnlyList<Brep> faces)
        {
            faces = Array.Empty<Brep>();
            if (group.Edges.Count <= 1)
                return false;

            try
            {
                // A curved group touching a non-planar face, or several faces with disagreeing
                // planes, asks SeamFace for surface-normal offsets.
                var preferSurfaceNormalOffsets = ShouldPreferSurfaceNormalOffsets(group, tolerance);
                var allowSimpleCornerDirect = !useExperimentalMode;
                var useSharedCornerTopPoints = ShouldForceSharedCornerTopPointsExperimental(
                    useExperimentalMode,
                    group,
                    tolerance,
                    preferSurfaceNormalOffsets);
                var seam = new SeamFace(
                    height,
                    group.Edges,
                    group.Plane,
                    group.Normal,
                    false,
                    tolerance,
                    angleTolerance,
                    preferSurfaceNormalOffsets,
                    allowSimpleCornerDirect,
                    useSharedCornerTopPoints);

                // An empty face list counts as failure.
                if (seam.Faces.Count == 0)
                    return false;

                // These branches only write diagnostics; every choice was fixed before SeamFace
                // was built.
                if (useExperimentalMode && group.Edges.Count == 2)
                {
                    ZidongZhebianDiagnostics.Log(
                        "TryCreateSeamFaces",
                        $"experimental_simple_corner_direct=disabled; edges={group.Edges[0].EdgeIndex},{group.Edges[1].EdgeIndex}");
                }
                else if (useSharedCornerTopPoints)
                {
                    ZidongZhebianDiagnostics.Log(
                        "TryCreateSeamFaces",
                        $"experimental_shared_corner_top_points=enabled; edgeCount={group.Edges.Count}");
                }
                else if (useExperimentalMode && group.Edges.Count >= 3)
                {
                    ZidongZhebianDiagnostics.Log(
                        "TryCreateSeamFaces",
                        $"experimental_shared_corner_top_points=skipped; edgeCount={group.Edges.Count}; preferSurfaceNormalOffsets={preferSurfaceNormalOffsets}");
                }

                faces = seam.Faces;
                return true;
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine($"生成折边失败：{ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Forces shared corner top points only in experimental mode, for exactly three straight
        /// edges, when surface-normal offsets are not preferred and the middle edge is not much
        /// longer than the ends.
        /// </summary>
        private static bool ShouldForceSharedCornerTopPointsExperimental(
            bool useExperimentalMode,
            EdgeGroupData group,
            double tolerance,
            bool preferSurfaceNormalOffsets)
        {
            if (!useExperimentalMode || group == null || group.Edges == null)
                return false;
            if (preferSurfaceNormalOffsets || group.Edges.Count != 3)
                return false;

            foreach (var edge in group.Edges)
            {
                if (!IsEdgeLinear(edge, tolerance))
                    return false;
            }

            if (ShouldSkipSharedCornerTopPointsForLongMiddleEdge(group.Edges, tolerance, out var middleDiagnostics))
            {
                ZidongZhebianDiagnostics.Log(
                    "TryCreateSeamFaces",
                    $"experimental_shared_corner_top_points=disabled; reason=long_middle_edge; {middleDiagnostics}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// For a three-edge chain, takes the edge connected at both ends as the middle and the two
        /// connected at one end as the ends, and returns true when the middle is more than 1.5
        /// times the longer end. Example: ends 40 and 60 with a middle of 100 give 100 &gt; 90, so
        /// true; a middle of 85 gives false. Any other shape, such as a closed triangle, gives
        /// false.
        /// </summary>
        private static bool ShouldSkipSharedCornerTopPointsForLongMiddleEdge(
            IReadOnlyList<BrepEdge> edges,
            double tolerance,
            out string diagnostic)
        {
            diagnostic = string.Empty;
            if (edges == null || edges.Count != 3)
                return false;

            var connectedEndpointCounts = new Dictionary<int, int>();
            foreach (var edge in edges)
            {
                if (edge == null)
                    return false;

                var count = 0;
                if (HasNeighborAtEndpoint(edges, edge, true, tolerance))
                    count++;
                if (HasNeighborAtEndpoint(edges, edge, false, tolerance))
                    count++;

                connectedEndpointCounts[edge.EdgeIndex] = count;
            }

            var chain = edges.Where(edge => edge != null && connectedEndpointCounts.TryGetValue(edge.EdgeIndex, out var count) && count == 2).ToList();
            var ends = edges.Where(edge => edge != null && connectedEndpointCounts.TryGetValue(edge.EdgeIndex, out var count) && count == 1).ToList();
            if (chain.Count != 1 || ends.Count != 2)
                return false;

            var middleEdge = chain[0];
            var middleLength = middleEdge.GetLength();
            var endALength = ends[0].GetLength();
            var endBLength = ends[1].GetLength();
            var longerEndLength = Math.Max(endALength, endBLength);
            // Zero-length ends leave no meaningful ratio, so that case gives false.
            if (longerEndLength <= RhinoMath.ZeroTolerance)
                return false;

            var hasLongMiddleEdge = middleLength > longerEndLength * 1.5;
            diagnostic = string.Format(
                CultureInfo.InvariantCulture,
                "middleEdge={0}; middleLen={1:F3}; endEdges={2},{3}; endLens={4:F3},{5:F3}; ratioThreshold={6:F3}",
                middleEdge.EdgeIndex,
                middleLength,
                ends[0].EdgeIndex,
                ends[1].EdgeIndex,
                endALength,
                endBLength,
                1.5);
            return hasLongMiddleEdge;
        }

        /// <summary>
        /// True when another edge in the list has an endpoint within tolerance of the chosen end of
        /// sourceEdge; edges are told apart by EdgeIndex.
        /// </summary>
        private static bool HasNeighborAtEndpoint(IReadOnlyList<BrepEdge> edges, BrepEdge sourceEdge, bool isStart, double tolerance)
        {
            if (edges == null || sourceEdge == null)
                return false;

            var point = isStart ? sourceEdge.PointAtStart : sourceEdge.PointAtEnd;
            foreach (var other in edges)
            {
                if (other == null || other.EdgeIndex == sourceEdge.EdgeIndex)
                    continue;

                if (point.DistanceTo(other.PointAtStart) <= tolerance || point.DistanceTo(other.PointAtEnd) <= tolerance)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Prefers surface-normal offsets only when the group has a curved edge and it either
        /// touches a non-planar face or spans more than one face with disagreeing planes. A group
        /// of straight edges always gives false.
        /// </summary>
        private static bool ShouldPreferSurfaceNormalOffsets(EdgeGroupData group, double tolerance)
        {
            if (group == null || group.Edges == null || group.Edges.Count <= 1)
                return false;

            var containsCurvedEdge = false;
            foreach (var edge in group.Edges)
            {
                if (!IsEdgeLinear(edge, tolerance))
                {
                    containsCurvedEdge = true;
                    break;
                }
            }

            if (!containsCurvedEdge)
                return false;

            var adjacentFaceCount = 0;
            Plane? firstPlane = null;
            var inconsistentPlane = false;
            var containsNonPlanarFace = false;
            var seenFaceIndices = new HashSet<int>();
            foreach (var edge in group.Edges)
            {
                if (edge?.Brep == null)
                    return false;

                var adjacentFaces = edge.AdjacentFaces();
                if (adjacentFaces == null || adjacentFaces.Length == 0)
                    return false;

                // Uses each edge's first adjacent face, the only one for a naked edge.
                var faceIndex = adjacentFaces[0];
                if (seenFaceIndices.Add(faceIndex))
                    adjacentFaceCount++;

                if (faceIndex < 0 || faceIndex >= edge.Brep.Faces.Count)
                    return false;

                var face = edge.Brep.Faces[faceIndex];
                if (face == null)
                    return false;

                if (!face.TryGetPlane(out var plane))
                {
                    containsNonPlanarFace = true;
                    continue;
                }

                if (!firstPlane.HasValue)
                {
                    firstPlane = plane;
                    continue;
                }

                if (!ArePlanesCompatible(firstPlane.Value, plane, tolerance))
                    inconsistentPlane = true;
            }

            // One non-planar face is enough, whatever the other faces are.
            if (containsNonPlanarFace)
                return true;

            return adjacentFaceCount > 1 && inconsistentPlane;
        }

        /// <summary>
        /// Straight-line test at the given tolerance, with RhinoMath.ZeroTolerance as the floor; an
        /// edge with no curve counts as linear.
        /// </summary>
        private static bool IsEdgeLinear(BrepEdge edge, double tolerance)
        {
            var curve = edge?.EdgeCurve ?? edge?.DuplicateCurve();
            if (curve == null)
                return true;

            var linearTolerance = tolerance > RhinoMath.ZeroTolerance ? tolerance : RhinoMath.ZeroTolerance;
            return curve.IsLinear(linearTolerance);
        }

        /// <summary>
        /// Joins a copy of the source, copies of the group folds and the clipped single-edge
        /// strips. Each strip is clipped against the whole join set so far, earlier strips
        /// included. On success every joined piece is added with the source attributes and the
        /// source object is deleted. If a piece is invalid or cannot be added, the pieces already
        /// added are removed and the source stays. A failed copy gives false before the document is
        /// touched.
        /// </summary>
        private static bool TryJoinWithOriginal(RhinoDoc doc, Brep source, Guid objectId, List<Brep> folds, double tolerance, IReadOnlyList<BrepEdge> singleEdges, double foldHeight, ObjectAttributes attributes, bool useExperimentalMode, IReadOnlyDictionary<string, Point3d> experimentalEndpointTargets)
        {
            var joinSet = new List<Brep>(folds.Count + 1);
            var original = source?.DuplicateBrep();
            if (original == null || !original.IsValid)
            {
                RhinoApp.WriteLine("无法复制原始 Brep，折边将与主体分开添加。");
                return false;
            }

            joinSet.Add(original);

            foreach (var fold in folds)
            {
                var duplicate = fold?.DuplicateBrep();
                if (duplicate == null || !duplicate.IsValid)
                {
                    RhinoApp.WriteLine("某个折边面复制失败，折边将与主体分开添加。");
                    return false;
                }

                joinSet.Add(duplicate);
            }

            // Strips are built here, in order, so each one is clipped against everything added
            // before it.
            if (singleEdges != null && singleEdges.Count > 0)
            {
                foreach (var edge in singleEdges)
                {
                    var single = BuildSingleEdgeFold(edge, foldHeight, tolerance, useExperimentalMode, experimentalEndpointTargets);
                    if (single != null)
                    {
                        var anchor = 0.5 * (edge.PointAtStart + edge.PointAtEnd);
                        // Same anchor rule as the fallback path: the chord midpoint in
                        // experimental mode, the largest piece otherwise.
                        var clipped = ClipSingleFace(single, joinSet, tolerance, useExperimentalMode ? anchor : (Point3d?)null, edge.EdgeIndex);
                        if (clipped != null && clipped.IsValid)
                            joinSet.Add(clipped);
                    }
                }
            }

            // JoinBreps may return several Breps when not everything connects; each becomes its
            // own object.
            var joined = Brep.JoinBreps(joinSet, tolerance);
            ZidongZhebianDiagnostics.Log("TryJoinWithOriginal", $"inputBreps={joinSet.Count}; joinResultCount={(joined == null ? 0 : joined.Length)}; singleEdges={(singleEdges == null ? 0 : singleEdges.Count)}");
            if (joined == null || joined.Length == 0)
                return false;

            var addedIds = new List<Guid>(joined.Length);

            foreach (var brep in joined)
            {
                if (brep == null || !brep.IsValid)
                {
                    RemoveAdded(doc, addedIds);
                    RhinoApp.WriteLine("合并后的 Brep 无效，折边将与主体分开添加。");
                    return false;
                }

                var id = doc.Objects.AddBrep(brep, attributes);
                if (id == Guid.Empty)
                {
                    RemoveAdded(doc, addedIds);
                    RhinoApp.WriteLine("添加合并结果到文档失败，保留原始 Brep。");
                    return false;
                }

                addedIds.Add(id);
            }

            // The source is deleted last, only after every joined piece was added.
            if (objectId != Guid.Empty)
                doc.Objects.Delete(objectId, true);

            doc.Views.Redraw();
            return true;
        }

        /// <summary>
        /// Deletes the given objects to undo a partial add.
        /// </summary>
        private static void RemoveAdded(RhinoDoc doc, List<Guid> ids)
        {
            foreach (var id in ids)
            {
                if (id != Guid.Empty)
                    doc.Objects.Delete(id, true);
            }
        }

        /// <summary>
        /// Builds the strip for one isolated edge, offset along the negated face normal at the
        /// point nearest the chord midpoint, scaled by height. The default strip joins the edge to
        /// its translated copy. Experimental mode tries fitted top edges in order, returning the
        /// first whose area stays near the default: group targets for straight edges, local offsets
        /// for curved edges on non-planar faces, corners resolved against neighbours on planar
        /// faces, then group targets again.
        /// </summary>
        private static Brep BuildSingleEdgeFold(
            BrepEdge edge,
            double height,
            double tolerance,
            bool useExperimentalMode,
            IReadOnlyDictionary<string, Point3d> experimentalEndpointTargets)
        {
            if (edge == null)
                return null;

            // A naked edge has one adjacent face, and the first entry is used.
            var faceIndex = edge.AdjacentFaces().FirstOrDefault();
            var face = edge.Brep?.Faces.ElementAtOrDefault(faceIndex);
            if (face == null)
                return null;

            var pt1 = edge.PointAtStart;
            var pt2 = edge.PointAtEnd;
            var midpoint = 0.5 * (pt1 + pt2);
            if (!face.ClosestPoint(midpoint, out var u, out var v))
                return null;

            var normal = -face.NormalAt(u, v);
            if (!normal.Unitize())
                return null;

            var offset = normal * height;
            var bottom = edge.DuplicateCurve();
            if (bottom == null)
                return null;

            var defaultBrep = BuildSingleEdgeFoldDefault(edge, bottom, offset, pt1, pt2, tolerance);
            // Default mode, or a default strip that failed, ends here.
            if (!useExperimentalMode || defaultBrep == null || !defaultBrep.IsValid)
                return defaultBrep;

            var linearEdge = IsEdgeLinear(edge, tolerance);
            // Straight edges with both ends matched to group corner targets try those first, so
            // the strip meets the neighbouring group folds.
            if (linearEdge && TryGetExperimentalSingleEdgeEndpointTargets(edge, tolerance, experimentalEndpointTargets, out var targetStartTop, out var targetEndTop))
            {
                ZidongZhebianDiagnostics.Log(
                    "BuildSingleEdgeFold",
                    $"edge={edge.EdgeIndex}; mode=group_targets_linear_priority; startTop={FormatPoint(targetStartTop)}; endTop={FormatPoint(targetEndTop)}");

                // The top-curve forms are tried in turn: an in-plane offset, a translated copy,
                // then a straight line between the targets; each is kept only if the area check
                // passes.
                var targetedCurve = BuildSingleEdgeTopCurveFromPlanarOffset(edge, height, targetStartTop, targetEndTop, tolerance);
                if (targetedCurve != null)
                {
                    var targetedBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, targetStartTop, targetEndTop, targetedCurve);
                    if (targetedBrep != null)
                        return targetedBrep;
                }

                var translatedTargetCurve = BuildSingleEdgeTopCurveFromTranslatedCurve(edge, offset, targetStartTop, targetEndTop);
                if (translatedTargetCurve != null)
                {
                    var translatedTargetBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, targetStartTop, targetEndTop, translatedTargetCurve);
                    if (translatedTargetBrep != null)
                        return translatedTargetBrep;
                }

                var linearTargetedBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, targetStartTop, targetEndTop);
                if (linearTargetedBrep != null)
                    return linearTargetedBrep;
            }

            // The corner resolution below needs the face plane, so non-planar faces take a
            // separate branch that only tries anything for curved edges.
            if (!face.TryGetPlane(out var sourcePlane))
            {
                ZidongZhebianDiagnostics.Log("BuildSingleEdgeFold", $"edge={edge.EdgeIndex}; skip_resolved_endpoints=source_face_not_planar");
                if (!linearEdge && TryBuildSingleEdgeLocalOffsetTopPoints(edge, height, normal, out var curvedStartTop, out var curvedEndTop))
                {
                    ZidongZhebianDiagnostics.Log(
                        "BuildSingleEdgeFold",
                        $"edge={edge.EdgeIndex}; mode=local_offset_endpoints; startTop={FormatPoint(curvedStartTop)}; endTop={FormatPoint(curvedEndTop)}");

                    var curvedCurve = BuildSingleEdgeTopCurveFromPlanarOffset(edge, height, curvedStartTop, curvedEndTop, tolerance);
                    if (curvedCurve != null)
                    {
                        ZidongZhebianDiagnostics.Log(
                            "BuildSingleEdgeFold",
                            $"edge={edge.EdgeIndex}; mode=planar_offset_endpoints; startTop={FormatPoint(curvedStartTop)}; endTop={FormatPoint(curvedEndTop)}");

                        var curvedBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, curvedStartTop, curvedEndTop, curvedCurve);
                        if (curvedBrep != null)
                            return curvedBrep;
                    }

                    var translatedCurve = BuildSingleEdgeTopCurveFromTranslatedCurve(edge, offset, curvedStartTop, curvedEndTop);
                    if (translatedCurve != null)
                    {
                        ZidongZhebianDiagnostics.Log(
                            "BuildSingleEdgeFold",
                            $"edge={edge.EdgeIndex}; mode=translated_endpoints; startTop={FormatPoint(curvedStartTop)}; endTop={FormatPoint(curvedEndTop)}");

                        var translatedBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, curvedStartTop, curvedEndTop, translatedCurve);
                        if (translatedBrep != null)
                            return translatedBrep;
                    }

                    // Last curved attempt: a curve interpolated through per-sample normal offsets,
                    // bounded by the same end points.
                    var curvedSurfaceCurve = BuildSingleEdgeTopCurveFromLocalOffsets(edge, height, normal);
                    var curvedSurfaceBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, curvedStartTop, curvedEndTop, curvedSurfaceCurve);
                    if (curvedSurfaceBrep != null)
                        return curvedSurfaceBrep;
                }

                return defaultBrep;
            }

            // On a planar face, SeamFace resolves each end's top point against the connected naked
            // edge.
            if (TryBuildSingleEdgeResolvedTopPoints(edge, height, tolerance, sourcePlane, out var startTop, out var endTop))
            {
                ZidongZhebianDiagnostics.Log(
                    "BuildSingleEdgeFold",
                    $"edge={edge.EdgeIndex}; mode=resolved_endpoints; startTop={FormatPoint(startTop)}; endTop={FormatPoint(endTop)}; edgeLinear={IsEdgeLinear(edge, tolerance)}");
                var resolved = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, startTop, endTop);
                if (resolved != null)
                    return resolved;
            }
            else
            {
                ZidongZhebianDiagnostics.Log("BuildSingleEdgeFold", $"edge={edge.EdgeIndex}; skip_resolved_endpoints=unable_to_resolve_connected_endpoints");
            }

            // Reached when the earlier branches produced nothing; group corner targets are tried
            // again with the same three top-curve forms.
            if (TryGetExperimentalSingleEdgeEndpointTargets(edge, tolerance, experimentalEndpointTargets, out var sharedTargetStartTop, out var sharedTargetEndTop))
            {
                ZidongZhebianDiagnostics.Log(
                    "BuildSingleEdgeFold",
                    $"edge={edge.EdgeIndex}; mode=group_targets; startTop={FormatPoint(sharedTargetStartTop)}; endTop={FormatPoint(sharedTargetEndTop)}");

                var targetedCurve = BuildSingleEdgeTopCurveFromPlanarOffset(edge, height, sharedTargetStartTop, sharedTargetEndTop, tolerance);
                if (targetedCurve != null)
                {
                    ZidongZhebianDiagnostics.Log(
                        "BuildSingleEdgeFold",
                        $"edge={edge.EdgeIndex}; mode=planar_offset_group_targets; startTop={FormatPoint(sharedTargetStartTop)}; endTop={FormatPoint(sharedTargetEndTop)}");
                    var targetedBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, sharedTargetStartTop, sharedTargetEndTop, targetedCurve);
                    if (targetedBrep != null)
                        return targetedBrep;
                }

                var translatedTargetCurve = BuildSingleEdgeTopCurveFromTranslatedCurve(edge, offset, sharedTargetStartTop, sharedTargetEndTop);
                if (translatedTargetCurve != null)
                {
                    ZidongZhebianDiagnostics.Log(
                        "BuildSingleEdgeFold",
                        $"edge={edge.EdgeIndex}; mode=translated_group_targets; startTop={FormatPoint(sharedTargetStartTop)}; endTop={FormatPoint(sharedTargetEndTop)}");
                    var translatedTargetBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, sharedTargetStartTop, sharedTargetEndTop, translatedTargetCurve);
                    if (translatedTargetBrep != null)
                        return translatedTargetBrep;
                }

                var targetedLinearBrep = TryBuildSingleEdgeFromResolvedEndpoints(edge, bottom, offset, pt1, pt2, tolerance, defaultBrep, sharedTargetStartTop, sharedTargetEndTop);
                if (targetedLinearBrep != null)
                    return targetedLinearBrep;
            }

            return defaultBrep;
        }

        /// <summary>
        /// Top points at both ends of the edge domain, each offset along the local negated face
        /// normal and turned to agree with referenceNormal. False if either end has no offset
        /// point.
        /// </summary>
        private static bool TryBuildSingleEdgeLocalOffsetTopPoints(
            BrepEdge edge,
            double height,
            Vector3d referenceNormal,
            out Point3d startTop,
            out Point3d endTop)
        {
            startTop = Point3d.Unset;
            endTop = Point3d.Unset;
            if (edge == null)
                return false;

            var t0 = edge.Domain.T0;
            var t1 = edge.Domain.T1;
            var startPoint = TryComputeSingleEdgeLocalOffsetPoint(edge, t0, height, referenceNormal);
            var endPoint = TryComputeSingleEdgeLocalOffsetPoint(edge, t1, height, referenceNormal);
            if (!startPoint.HasValue || !endPoint.HasValue)
                return false;

            startTop = startPoint.Value;
            endTop = endPoint.Value;
            return startTop.IsValid && endTop.IsValid;
        }

        /// <summary>
        /// Builds a strip from the bottom curve up to a top curve ending at startTop and endTop,
        /// kept only if its area is close to the default strip's. The loop runs bottom, pt2 to
        /// endTop, the top reversed, then startTop to pt1. A planar face is tried first, then a
        /// straight loft, then an edge surface. Window: 0.95 to 1.05 for straight edges, 0.90 to
        /// 1.15 for curved; with a default area of 200, 206 passes and 212 fails.
        /// </summary>
        private static Brep TryBuildSingleEdgeFromResolvedEndpoints(
            BrepEdge edge,
            Curve bottomCurve,
            Vector3d offset,
            Point3d pt1,
            Point3d pt2,
            double tolerance,
            Brep defaultBrep,
            Point3d startTop,
            Point3d endTop,
            Curve preferredTopResolvedForward = null)
        {
            var startLine = new LineCurve(startTop, pt1);
            var endLine = new LineCurve(pt2, endTop);
            // Without a supplied curve, BuildResolvedSingleEdgeTopCurve makes the top; a null top
            // becomes a straight line from endTop to startTop in the loop.
            var topResolvedForward = preferredTopResolvedForward ?? BuildResolvedSingleEdgeTopCurve(edge, offset, startTop, endTop, tolerance);
            var topResolved = topResolvedForward?.DuplicateCurve();
            // The reversed copy makes the loop run head to tail, while the forward curve is kept
            // for lofting.
            topResolved?.Reverse();

            Brep resolved = null;
            var joined = Curve.JoinCurves(new Curve[]
            {
                bottomCurve.DuplicateCurve(),
                endLine,
                topResolved ?? new LineCurve(endTop, startTop),
                startLine
            }, tolerance, true);

            // Only a single closed loop can become a planar face.
            if (joined != null && joined.Length == 1 && joined[0].IsClosed)
            {
                resolved = Brep.CreatePlanarBreps(joined, tolerance)?.FirstOrDefault(brep => brep != null && brep.IsValid);
            }

            if (resolved == null || !resolved.IsValid)
            {
                // The loft needs the forward top curve; a null top curve makes this step return
                // nothing.
                var loftResolved = TryBuildSingleEdgeLoftSurface(bottomCurve, topResolvedForward);
                if (loftResolved != null && loftResolved.IsValid)
                    resolved = loftResolved;
            }

            resolved ??= Brep.CreateEdgeSurface(new Curve[]
            {
                bottomCurve,
                endLine,
                topResolved ?? new LineCurve(endTop, startTop),
                startLine
            });

            if (resolved == null || !resolved.IsValid)
                return null;

            var defaultArea = SafeArea(defaultBrep);
            var resolvedArea = SafeArea(resolved);
            // A zero default area forces ratio 0 and rejection, so a degenerate default never
            // approves a candidate.
            var areaRatio = defaultArea > RhinoMath.ZeroTolerance ? resolvedArea / defaultArea : 0.0;
            var minAreaRatio = IsEdgeLinear(edge, tolerance) ? 0.95 : 0.90;
            var maxAreaRatio = IsEdgeLinear(edge, tolerance) ? 1.05 : 1.15;
            var useResolved = defaultArea > RhinoMath.ZeroTolerance && areaRatio >= minAreaRatio && areaRatio <= maxAreaRatio;
            ZidongZhebianDiagnostics.Log(
                "BuildSingleEdgeFold",
                $"edge={edge.EdgeIndex}; resolvedArea={resolvedArea:F6}; defaultArea={defaultArea:F6}; areaRatio={areaRatio:F6}; minRatio={minAreaRatio:F3}; maxRatio={maxAreaRatio:F3}; useResolved={useResolved}");
            if (!useResolved)
                return null;

            return resolved;
        }

        /// <summary>
        /// Straight open loft between the two curves with no end points; an exception or invalid
        /// result gives null. Both curves must run the same direction.
        /// </summary>
        private static Brep TryBuildSingleEdgeLoftSurface(Curve bottomCurve, Curve topCurveForward)
        {
            if (bottomCurve == null || !bottomCurve.IsValid || topCurveForward == null || !topCurveForward.IsValid)
                return null;

            try
            {
                var breps = Brep.CreateFromLoft(
                    new[] { bottomCurve, topCurveForward },
                    Point3d.Unset,
                    Point3d.Unset,
                    LoftType.Straight,
                    false);

                return breps?.FirstOrDefault(brep => brep != null && brep.IsValid);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Interpolates a degree-3 curve through normal offsets sampled along the edge by arc
        /// length; failed samples are skipped, and fewer than two points give null.
        /// </summary>
        private static Curve BuildSingleEdgeTopCurveFromLocalOffsets(
            BrepEdge edge,
            double height,
            Vector3d referenceNormal)
        {
            if (edge == null)
                return null;

            var samples = CalculateSingleEdgeTopCurveSamples(edge.DuplicateCurve());
            var offsetPoints = new List<Point3d>(samples);

            for (var i = 0; i < samples; i++)
            {
                var normalized = samples <= 1 ? 0.0 : i / (double)(samples - 1);
                if (!edge.NormalizedLengthParameter(normalized, out var t))
                    t = edge.Domain.ParameterAt(normalized);

                var offsetPoint = TryComputeSingleEdgeLocalOffsetPoint(edge, t, height, referenceNormal);
                if (offsetPoint.HasValue && offsetPoint.Value.IsValid)
                    offsetPoints.Add(offsetPoint.Value);
            }

            if (offsetPoints.Count < 2)
                return null;

            try
            {
                var interpolated = Curve.CreateInterpolatedCurve(offsetPoints, 3);
                return interpolated != null && interpolated.IsValid ? interpolated : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Offsets the edge within its own plane by +height and -height and keeps the offset whose
        /// ends, possibly after reversal, lie closest in sum to startTop and endTop, then moves its
        /// ends onto those points. Example: an offset ending 1 and 2 units from the targets scores
        /// 3 and beats one scoring 5. Null when the edge has no plane or no offset exists.
        /// </summary>
        private static Curve BuildSingleEdgeTopCurveFromPlanarOffset(
            BrepEdge edge,
            double height,
            Point3d startTop,
            Point3d endTop,
            double tolerance)
        {
            if (edge == null || !startTop.IsValid || !endTop.IsValid)
                return null;

            var sideCurve = edge.DuplicateCurve();
            if (sideCurve == null || !sideCurve.IsValid)
                return null;

            if (!sideCurve.TryGetPlane(out var sidePlane, tolerance))
                return null;

            Curve best = null;
            var bestDistance = double.MaxValue;
            var bestReversed = false;

            foreach (var signedDistance in new[] { height, -height })
            {
                Curve[] offsets = null;
                try
                {
                    offsets = sideCurve.Offset(sidePlane, signedDistance, tolerance, CurveOffsetCornerStyle.Sharp);
                }
                catch
                {
                }

                if (offsets == null || offsets.Length == 0)
                    continue;

                foreach (var offset in offsets)
                {
                    if (offset == null || !offset.IsValid)
                        continue;

                    var forwardDistance = offset.PointAtStart.DistanceTo(startTop)
                        + offset.PointAtEnd.DistanceTo(endTop);
                    var reversedDistance = offset.PointAtStart.DistanceTo(endTop)
                        + offset.PointAtEnd.DistanceTo(startTop);
                    // Reversal is chosen when the swapped pairing is closer, so the result runs
                    // start to end like the edge.
                    var reversed = reversedDistance < forwardDistance;
                    var distance = Math.Min(forwardDistance, reversedDistance);
                    if (distance >= bestDistance)
                        continue;

                    bestDistance = distance;
                    best = offset;
                    bestReversed = reversed;
                }
            }

            if (best == null)
                return null;

            var result = best.DuplicateCurve();
            if (result == null || !result.IsValid)
                return null;

            if (bestReversed)
                result.Reverse();

            try
            {
                result.SetStartPoint(startTop);
                result.SetEndPoint(endTop);
            }
            catch
            {
                // Keep the offsetted curve if exact endpoint reassignment fails;
                // the caller validates whether the resulting Brep is plausible.
            }

            return result.IsValid ? result : null;
        }

        /// <summary>
        /// Top curve from the edge translated by offset with its ends moved onto the targets; a
        /// straight edge, tested at zero tolerance, becomes a line between the targets instead.
        /// Null if moving the ends throws or leaves an invalid curve.
        /// </summary>
        private static Curve BuildSingleEdgeTopCurveFromTranslatedCurve(
            BrepEdge edge,
            Vector3d offset,
            Point3d startTop,
            Point3d endTop)
        {
            if (edge == null || !startTop.IsValid || !endTop.IsValid)
                return null;

            var curve = edge.DuplicateCurve();
            if (curve == null || !curve.IsValid)
                return null;

            if (!curve.Transform(Transform.Translation(offset)))
                return null;

            if (IsEdgeLinear(edge, RhinoMath.ZeroTolerance))
                return new LineCurve(startTop, endTop);

            try
            {
                curve.SetStartPoint(startTop);
                curve.SetEndPoint(endTop);
                return curve.IsValid ? curve : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// True only when both ends of the edge find a connected naked edge whose endpoint key has
        /// a stored group target.
        /// </summary>
        private static bool TryGetExperimentalSingleEdgeEndpointTargets(
            BrepEdge edge,
            double tolerance,
            IReadOnlyDictionary<string, Point3d> experimentalEndpointTargets,
            out Point3d startTop,
            out Point3d endTop)
        {
            startTop = Point3d.Unset;
            endTop = Point3d.Unset;

            if (edge == null || experimentalEndpointTargets == null || experimentalEndpointTargets.Count == 0)
                return false;

            var foundStart = TryGetExperimentalEndpointTargetFromNeighbor(edge, true, tolerance, experimentalEndpointTargets, out startTop);
            var foundEnd = TryGetExperimentalEndpointTargetFromNeighbor(edge, false, tolerance, experimentalEndpointTargets, out endTop);
            return foundStart && foundEnd;
        }

        /// <summary>
        /// Finds the connected naked edge at one end, asks SeamFace for the key of that neighbour's
        /// touching endpoint and looks it up in the target map; each attempt is logged with its
        /// outcome.
        /// </summary>
        private static bool TryGetExperimentalEndpointTargetFromNeighbor(
            BrepEdge edge,
            bool isStart,
            double tolerance,
            IReadOnlyDictionary<string, Point3d> experimentalEndpointTargets,
            out Point3d topPoint)
        {
            topPoint = Point3d.Unset;
            if (edge == null || experimentalEndpointTargets == null || experimentalEndpointTargets.Count == 0)
                return false;

            if (!TryFindConnectedNakedEdge(edge, isStart, tolerance, out var neighbor, out var neighborAtStart))
            {
                ZidongZhebianDiagnostics.Log("SingleEdgeTargets", $"edge={edge.EdgeIndex}; endpoint={(isStart ? "start" : "end")}; neighbor_lookup=failed");
                return false;
            }

            var neighborKey = SeamFace.GetExperimentalEndpointKey(neighbor, neighborAtStart, tolerance);
            var found = !string.IsNullOrWhiteSpace(neighborKey) &&
                        experimentalEndpointTargets.TryGetValue(neighborKey, out topPoint) &&
                        topPoint.IsValid;

            ZidongZhebianDiagnostics.Log("SingleEdgeTargets", $"edge={edge.EdgeIndex}; endpoint={(isStart ? "start" : "end")}; neighbor={neighbor.EdgeIndex}; neighborKey={neighborKey}; found={found}");
            return found;
        }

        /// <summary>
        /// Top curve for resolved corners: a line for straight edges. Otherwise, in order, an
        /// endpoint-offset blend; a degree-3 interpolation through startTop, local normal offsets
        /// at interior samples and endTop; and finally the translated edge with its ends moved.
        /// Null if all of these fail.
        /// </summary>
        private static Curve BuildResolvedSingleEdgeTopCurve(
            BrepEdge edge,
            Vector3d offset,
            Point3d startTop,
            Point3d endTop,
            double tolerance)
        {
            if (edge == null || !startTop.IsValid || !endTop.IsValid)
                return null;

            var baseCurve = edge.DuplicateCurve();
            if (baseCurve == null)
                return null;

            if (!baseCurve.Transform(Transform.Translation(offset)))
                return null;

            if (IsEdgeLinear(edge, tolerance))
                return new LineCurve(startTop, endTop);

            var curvedTop = BuildSingleEdgeTopCurveFromEndpointOffsets(edge, startTop, endTop);
            if (curvedTop != null && curvedTop.IsValid)
                return curvedTop;

            var samples = CalculateSingleEdgeTopCurveSamples(baseCurve);
            var interpolatedPoints = new List<Point3d>(samples);
            interpolatedPoints.Add(startTop);
            // The offset's length gives the height and its direction orients the local normals, so
            // interior points stay on the same side as the ends.
            var heightMagnitude = offset.Length;
            var referenceNormal = new Vector3d(offset);
            if (!referenceNormal.Unitize())
                referenceNormal = Vector3d.Unset;

            // Interior samples only; the first and last points are the given targets.
            for (var i = 1; i < samples - 1; i++)
            {
                var normalized = i / (double)(samples - 1);
                if (!baseCurve.NormalizedLengthParameter(normalized, out var t))
                    t = baseCurve.Domain.ParameterAt(normalized);

                var offsetPoint = TryComputeSingleEdgeLocalOffsetPoint(edge, t, heightMagnitude, referenceNormal);
                if (offsetPoint.HasValue && offsetPoint.Value.IsValid)
                    interpolatedPoints.Add(offsetPoint.Value);
            }

            interpolatedPoints.Add(endTop);

            if (interpolatedPoints.Count < 2)
                return null;

            try
            {
                var interpolated = Curve.CreateInterpolatedCurve(interpolatedPoints, 3);
                if (interpolated != null && interpolated.IsValid)
                    return interpolated;
            }
            catch
            {
                // fall through to endpoint reassignment
            }

            try
            {
                var startSet = baseCurve.SetStartPoint(startTop);
                var endSet = baseCurve.SetEndPoint(endTop);
                if (startSet && endSet && baseCurve.IsValid)
                    return baseCurve;
            }
            catch
            {
                // fallback if precise reassignment is not supported
            }

            return null;
        }

        /// <summary>
        /// Follows the edge but shifts each sample by a linear blend of the start and end
        /// displacement vectors, so the top meets both targets exactly. At normalized position 0.25
        /// the shift is 0.75 of the start vector plus 0.25 of the end vector. Null when either
        /// displacement has zero length.
        /// </summary>
        private static Curve BuildSingleEdgeTopCurveFromEndpointOffsets(
            BrepEdge edge,
            Point3d startTop,
            Point3d endTop)
        {
            if (edge == null || !startTop.IsValid || !endTop.IsValid)
                return null;

            var sourceStart = edge.PointAtStart;
            var sourceEnd = edge.PointAtEnd;
            if (!sourceStart.IsValid || !sourceEnd.IsValid)
                return null;

            var startOffset = startTop - sourceStart;
            var endOffset = endTop - sourceEnd;
            if (!startOffset.IsValid || !endOffset.IsValid)
                return null;
            if (startOffset.Length <= RhinoMath.ZeroTolerance || endOffset.Length <= RhinoMath.ZeroTolerance)
                return null;

            var samples = CalculateSingleEdgeTopCurveSamples(edge.DuplicateCurve());
            var interpolatedPoints = new List<Point3d>(samples);
            interpolatedPoints.Add(startTop);
            for (var i = 1; i < samples - 1; i++)
            {
                var normalized = i / (double)(samples - 1);
                if (!edge.NormalizedLengthParameter(normalized, out var t))
                    t = edge.Domain.ParameterAt(normalized);

                var basePoint = edge.PointAt(t);
                if (!basePoint.IsValid)
                    continue;

                var localOffset = startOffset * (1.0 - normalized) + endOffset * normalized;
                var offsetPoint = basePoint + localOffset;
                if (offsetPoint.IsValid)
                    interpolatedPoints.Add(offsetPoint);
            }
            interpolatedPoints.Add(endTop);

            if (interpolatedPoints.Count < 2)
                return null;

            try
            {
                var interpolated = Curve.CreateInterpolatedCurve(interpolatedPoints, 3);
                return interpolated != null && interpolated.IsValid
                    ? interpolated
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Point at the edge parameter, offset by height along the negated face normal at the
        /// nearest face point and flipped if it points against referenceNormal. Null for a height
        /// at or below zero tolerance, a missing face or a failed projection.
        /// </summary>
        private static Point3d? TryComputeSingleEdgeLocalOffsetPoint(
            BrepEdge edge,
            double parameter,
            double height,
            Vector3d referenceNormal)
        {
            if (edge?.Brep == null || height <= RhinoMath.ZeroTolerance)
                return null;

            var faceIndex = edge.AdjacentFaces().FirstOrDefault();
            var face = edge.Brep.Faces.ElementAtOrDefault(faceIndex);
            if (face == null)
                return null;

            var pointOnEdge = edge.PointAt(parameter);
            if (!pointOnEdge.IsValid)
                return null;

            if (!face.ClosestPoint(pointOnEdge, out var u, out var v))
                return null;

            var normal = -face.NormalAt(u, v);
            // A negative dot product means the local normal points away from the reference side;
            // an unset reference skips the check.
            if (referenceNormal.IsValid && referenceNormal.Length > RhinoMath.ZeroTolerance && Vector3d.Multiply(normal, referenceNormal) < 0.0)
                normal = -normal;
            if (!normal.Unitize())
                return null;

            return pointOnEdge + normal * height;
        }

        /// <summary>
        /// One sample per 200 units of length plus two, clamped to 8 through 32. A 1000-unit curve
        /// gives 7, raised to 8; 5000 gives 27; 10000 gives 52, cut to 32. A null or zero-length
        /// curve gives 8.
        /// </summary>
        private static int CalculateSingleEdgeTopCurveSamples(Curve curve)
        {
            if (curve == null)
                return 8;

            var length = curve.GetLength();
            if (!RhinoMath.IsValidDouble(length) || length <= RhinoMath.ZeroTolerance)
                return 8;

            var approx = (int)Math.Ceiling(length / 200d) + 2;
            return Math.Max(8, Math.Min(32, approx));
        }

        /// <summary>
        /// Default strip: the edge translated by offset and lofted straight to the edge. If the
        /// loft fails, the four curves bottom, pt2 up, top reversed and down to pt1 must join into
        /// one closed loop before an edge surface is built from them.
        /// </summary>
        private static Brep BuildSingleEdgeFoldDefault(
            BrepEdge edge,
            Curve bottomCurve,
            Vector3d offset,
            Point3d pt1,
            Point3d pt2,
            double tolerance)
        {
            if (edge == null || bottomCurve == null)
                return null;

            var topCurve = edge.DuplicateCurve();
            if (topCurve == null)
                return null;

            var translation = Transform.Translation(offset);
            if (!topCurve.Transform(translation))
                return null;

            var loftBrep = TryBuildSingleEdgeLoftSurface(bottomCurve, topCurve);
            if (loftBrep != null && loftBrep.IsValid)
                return loftBrep;

            // Reversal makes the top run from end back to start so the four curves chain into one
            // loop.
            topCurve.Reverse();

            var startSide = new Line(pt1 + offset, pt1).ToNurbsCurve();
            var endSide = new Line(pt2, pt2 + offset).ToNurbsCurve();
            var joined = Curve.JoinCurves(new Curve[] { bottomCurve, endSide, topCurve, startSide }, tolerance, true);
            if (joined == null || joined.Length != 1 || !joined[0].IsClosed)
                return null;

            return Brep.CreateEdgeSurface(new Curve[] { bottomCurve, endSide, topCurve, startSide });
        }

        /// <summary>
        /// Resolves both corner top points against connected naked edges in the face plane; both
        /// must succeed.
        /// </summary>
        private static bool TryBuildSingleEdgeResolvedTopPoints(
            BrepEdge edge,
            double height,
            double tolerance,
            Plane sourcePlane,
            out Point3d startTop,
            out Point3d endTop)
        {
            startTop = Point3d.Unset;
            endTop = Point3d.Unset;
            if (edge?.Brep == null || !sourcePlane.IsValid)
                return false;

            var foundStart = TryResolveSingleEdgeEndpointTopPoint(edge, true, height, tolerance, sourcePlane, out startTop);
            var foundEnd = TryResolveSingleEdgeEndpointTopPoint(edge, false, height, tolerance, sourcePlane, out endTop);
            return foundStart && foundEnd;
        }

        /// <summary>
        /// For one end, finds the connected naked edge and lets
        /// SeamFace.TryResolveCornerTopPointForPair compute the corner point for that pair in the
        /// source plane.
        /// </summary>
        private static bool TryResolveSingleEdgeEndpointTopPoint(
            BrepEdge edge,
            bool isStart,
            double height,
            double tolerance,
            Plane sourcePlane,
            out Point3d topPoint)
        {
            topPoint = Point3d.Unset;
            if (edge?.Brep == null)
                return false;

            if (!TryFindConnectedNakedEdge(edge, isStart, tolerance, out var neighbor, out var neighborAtStart))
                return false;

            if (!SeamFace.TryResolveCornerTopPointForPair(edge, isStart, neighbor, neighborAtStart, height, sourcePlane, tolerance, out topPoint))
                return false;

            ZidongZhebianDiagnostics.Log("BuildSingleEdgeFold", $"edge={edge.EdgeIndex}; endpoint={(isStart ? "start" : "end")}; neighbor={neighbor.EdgeIndex}; top={FormatPoint(topPoint)}");
            return true;
        }

        /// <summary>
        /// Scans all Brep edges in index order for another naked edge touching the given end within
        /// tolerance. The first non-parallel one wins at once; if only parallel ones touch, the
        /// first of them is used. neighborAtStart tells which end of the neighbour touches, the
        /// start when both do.
        /// </summary>
        private static bool TryFindConnectedNakedEdge(BrepEdge sourceEdge, bool sourceAtStart, double tolerance, out BrepEdge neighbor, out bool neighborAtStart)
        {
            neighbor = null;
            neighborAtStart = false;
            if (sourceEdge?.Brep == null)
                return false;

            var point = sourceAtStart ? sourceEdge.PointAtStart : sourceEdge.PointAtEnd;
            BrepEdge fallbackNeighbor = null;
            var fallbackAtStart = false;
            foreach (var candidate in sourceEdge.Brep.Edges)
            {
                if (candidate == null || candidate.EdgeIndex == sourceEdge.EdgeIndex)
                    continue;

                if (candidate.Valence != EdgeAdjacency.Naked)
                    continue;

                var distanceStart = point.DistanceTo(candidate.PointAtStart);
                var distanceEnd = point.DistanceTo(candidate.PointAtEnd);
                var touchesEndpoint = distanceStart <= tolerance || distanceEnd <= tolerance;
                if (!touchesEndpoint)
                    continue;

                // A non-parallel neighbour forms a real corner, so it takes priority over a
                // collinear continuation.
                if (!AreEdgesParallel(sourceEdge, candidate, ParallelAngleThresholdRadians))
                {
                    neighbor = candidate;
                    neighborAtStart = distanceStart <= tolerance;
                    return true;
                }

                if (fallbackNeighbor == null)
                {
                    fallbackNeighbor = candidate;
                    fallbackAtStart = distanceStart <= tolerance;
                }
            }

            if (fallbackNeighbor != null)
            {
                neighbor = fallbackNeighbor;
                neighborAtStart = fallbackAtStart;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Invariant-culture x,y,z with three decimals for logs, or the text invalid.
        /// </summary>
        private static string FormatPoint(Point3d point)
        {
            if (!point.IsValid)
                return "invalid";
            return string.Format(CultureInfo.InvariantCulture, "{0:F3},{1:F3},{2:F3}", point.X, point.Y, point.Z);
        }

        /// <summary>
        /// Splits the strip by each existing Brep in turn, replacing every piece with its split
        /// results, then chooses one piece. Pieces that a Brep does not cut pass through unchanged.
        /// Null only for a null strip.
        /// </summary>
        private static Brep ClipSingleFace(Brep singleFace, IEnumerable<Brep> existingBreps, double tolerance, Point3d? anchorPoint, int edgeIndex)
        {
            if (singleFace == null)
                return null;

            var clippedPieces = new List<Brep> { singleFace };
            foreach (var existing in existingBreps)
            {
                var nextPieces = new List<Brep>();
                foreach (var piece in clippedPieces)
                {
                    var splitPieces = piece.Split(new[] { existing }, tolerance);
                    if (splitPieces != null && splitPieces.Length > 0)
                        nextPieces.AddRange(splitPieces);
                    else
                        nextPieces.Add(piece);
                }

                clippedPieces = nextPieces;
            }

            if (clippedPieces.Count == 0)
                return null;

            var best = SelectSingleFacePiece(clippedPieces, tolerance, anchorPoint);
            ZidongZhebianDiagnostics.Log("ClipSingleFace", $"edge={edgeIndex}; pieces={clippedPieces.Count}; anchorMode={(anchorPoint.HasValue ? "midpoint" : "largest")}; selectedArea={SafeArea(best):F6}");
            return best;
        }

        /// <summary>
        /// With an anchor, the largest piece whose boundary passes near it; if no piece touches, or
        /// there is no anchor, the largest piece overall.
        /// </summary>
        private static Brep SelectSingleFacePiece(IReadOnlyList<Brep> pieces, double tolerance, Point3d? anchorPoint)
        {
            if (pieces == null || pieces.Count == 0)
                return null;

            if (anchorPoint.HasValue)
            {
                var touchingPieces = pieces.Where(piece => PieceTouchesPoint(piece, anchorPoint.Value, tolerance));
                var preferred = touchingPieces
                    .OrderByDescending(SafeArea)
                    .FirstOrDefault();
                if (preferred != null)
                    return preferred;
            }

            return pieces.OrderByDescending(SafeArea).FirstOrDefault();
        }

        /// <summary>
        /// True when any edge curve of the piece comes within max(5 times tolerance, 0.5) of the
        /// point: 0.5 at tolerance 0.01, 1.0 at tolerance 0.2.
        /// </summary>
        private static bool PieceTouchesPoint(Brep piece, Point3d point, double tolerance)
        {
            if (piece == null || !point.IsValid)
                return false;

            var curves = piece.DuplicateEdgeCurves();
            if (curves == null)
                return false;

            foreach (var curve in curves)
            {
                if (curve == null)
                    continue;

                if (curve.ClosestPoint(point, out var t))
                {
                    var closest = curve.PointAt(t);
                    if (closest.DistanceTo(point) <= Math.Max(tolerance * 5.0, 0.5))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Area with NaN mapped to 0 so sorting and ratios stay numeric; null gives 0.
        /// </summary>
        private static double SafeArea(Brep brep)
        {
            if (brep == null)
                return 0d;

            var area = brep.GetArea();
            return double.IsNaN(area) ? 0d : area;
        }

        /// <summary>
        /// One fold group: its boundary edges, the plane they lie in, and that plane's unit normal,
        /// or world Z when the normal was degenerate.
        /// </summary>
        private sealed class EdgeGroupData
        {
            public EdgeGroupData(List<BrepEdge> edges, Plane plane, Vector3d normal)
            {
                Edges = edges;
                Plane = plane;
                Normal = normal;
            }

            public List<BrepEdge> Edges { get; }

            public Plane Plane { get; }

            public Vector3d Normal { get; }
        }

        /// <summary>
        /// A naked-edge candidate. Index must equal its position in the candidate list, since the
        /// grouping code indexes the list by it. Vertex indices are -1 when the edge lacks a
        /// vertex, which keeps that end out of the adjacency.
        /// </summary>
        private sealed class EdgeData
        {
            public EdgeData(int index, BrepEdge edge, int faceIndex)
            {
                Index = index;
                Edge = edge ?? throw new ArgumentNullException(nameof(edge));
                FaceIndex = faceIndex;
                StartVertexIndex = edge.StartVertex?.VertexIndex ?? -1;
                EndVertexIndex = edge.EndVertex?.VertexIndex ?? -1;
            }

            public int Index { get; }

            public BrepEdge Edge { get; }

            public int FaceIndex { get; }

            public int StartVertexIndex { get; }

            public int EndVertexIndex { get; }
        }
    }
}
