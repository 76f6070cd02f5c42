/*
 * Runs the seam command: it gathers a straight cut line and brep-like target objects from the
 * current selection, falls back to drawing a line and picking targets interactively, then obtains
 * seam parameters and hands everything to SeamWorkflow. Geometry is resolved before parameters, so
 * cancelling the line drawing or the pick ends the command before any parameters are read.
 * Parameters come from CommandInputBridge when it supplies them; otherwise a command-line option
 * prompt collects them. The line id is also passed to the workflow as the selector source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ModelingCommands.Seam;
using ModelingCommands.Web;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace ModelingCommands
{
    public class SeamCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Each construction overwrites Instance, so it refers to the most recently constructed
        /// command.
        /// </summary>
        public SeamCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the SeamCommand command.</summary>
        public static SeamCommand Instance
        {
            get;
            private set;
        }

        public override string EnglishName => "JiaofengZhebian";

        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            var preselectedLineId = Guid.Empty;
            var selectorSource = Guid.Empty;
            var preselectedBrepIds = new List<Guid>();

            // Lights and grips are left out of the selection.
            var selectedObjects = doc.Objects.GetSelectedObjects(false, false);
            if (selectedObjects != null)
            {
                foreach (var obj in selectedObjects)
                {
                    if (obj == null)
                        continue;
                    // Only the first linear curve becomes the cut line; any later curve fails
                    // IsConvertibleBrepGeometry and is ignored.
                    if (preselectedLineId == Guid.Empty &&
                        obj.ObjectType == ObjectType.Curve &&
                        obj.Geometry is Curve curve &&
                        curve.IsLinear(doc.ModelAbsoluteTolerance))
                    {
                        preselectedLineId = obj.Id;
                        selectorSource = obj.Id;
                        continue;
                    }

                    // Breps with at least one face, extrusions and surfaces are collected by id;
                    // the chosen line never reaches this check because of the continue above.
                    if (IsConvertibleBrepGeometry(obj.Geometry))
                        preselectedBrepIds.Add(obj.Id);
                }

                if (preselectedLineId != Guid.Empty)
                    RhinoApp.WriteLine("使用已选择的直线");
            }

            // May replace both the line id and the brep list through the ref parameters; false
            // means the view is not parallel, the user cancelled, or no usable brep remains.
            if (!TryResolveGeometry(doc, ref preselectedBrepIds, ref preselectedLineId, ref selectorSource))
                return Result.Cancel;

            // 如果 Web 已预设参数，直接消费
            if (CommandInputBridge.TryConsumeSeamOptions(out var webOptions))
            {
                RhinoApp.WriteLine("使用 Web 预设胶缝参数。");
                var workflow = new SeamWorkflow(doc);
                // Supplied options take the place of the prompt entirely, while the geometry
                // resolved above is still used.
                return workflow.Run(webOptions, preselectedLineId, Guid.Empty, preselectedBrepIds, selectorSource);
            }

            // Each OptionDouble holds a default, a lower bound and an upper bound; seam width must
            // be at least 1, and the others may be 0.
            var seamWidth = new OptionDouble(60.0, 1.0, double.MaxValue);
            var foldHeight = new OptionDouble(20.0, 0.0, double.MaxValue);
            var upperStart = new OptionDouble(150.0, 0.0, double.MaxValue);
            var lowerStart = new OptionDouble(50.0, 0.0, double.MaxValue);
            var interval = new OptionDouble(70.0, 0.0, double.MaxValue);
            var holeHeight = new OptionDouble(5.0, 0.0, double.MaxValue);
            var textHeight = new OptionDouble(30.0, 0.0, double.MaxValue);
            var directionModeValues = new[] { "Left", "Right", "Centered" };
            // Index 2 selects Centered as the default direction.
            var currentDirectionMode = 2;
            var showAnnotation = new OptionToggle(false, "Off", "On");

            var optionGetter = new GetOption();
            optionGetter.SetCommandPrompt("设置胶缝参数（回车使用当前设置）");
            optionGetter.AcceptNothing(true);
            optionGetter.AddOptionDouble("SeamWidth", ref seamWidth);
            optionGetter.AddOptionDouble("FoldHeight", ref foldHeight);
            optionGetter.AddOptionDouble("UpperStart", ref upperStart);
            optionGetter.AddOptionDouble("LowerStart", ref lowerStart);
            optionGetter.AddOptionDouble("Interval", ref interval);
            optionGetter.AddOptionDouble("HoleHeight", ref holeHeight);
            optionGetter.AddOptionDouble("TextHeight", ref textHeight);
            var directionModeIndex = optionGetter.AddOptionList("DirectionMode", directionModeValues, currentDirectionMode);
            optionGetter.AddOptionToggle("Annotation", ref showAnnotation);

            // Number and toggle options update through their ref bindings when chosen, but the
            // list choice must be copied into currentDirectionMode here. Enter or a clicked point
            // ends the prompt with the current values, and any other result prompts again.
            while (true)
            {
                var result = optionGetter.Get();
                if (result == Rhino.Input.GetResult.Option)
                {
                    var option = optionGetter.Option();
                    if (option != null && option.Index == directionModeIndex)
                        currentDirectionMode = option.CurrentListOptionIndex;
                    continue;
                }

                if (result == Rhino.Input.GetResult.Cancel)
                    return Result.Cancel;
                if (result == Rhino.Input.GetResult.Nothing || result == Rhino.Input.GetResult.Point)
                    break;
            }

            // The index is clamped to the list range and cast, so list position 0, 1 or 2 maps to
            // the SeamDirectionMode value with that number.
            var directionMode = (SeamDirectionMode)Math.Max(0, Math.Min(directionModeValues.Length - 1, currentDirectionMode));
            // Argument order differs from prompt order: the direction mode is second and the
            // annotation flag fourth.
            var options = new SeamWorkflowOptions(
                seamWidth.CurrentValue,
                directionMode,
                foldHeight.CurrentValue,
                showAnnotation.CurrentValue,
                upperStart.CurrentValue,
                lowerStart.CurrentValue,
                interval.CurrentValue,
                holeHeight.CurrentValue,
                textHeight.CurrentValue);

            var seamWorkflow = new SeamWorkflow(doc);
            return seamWorkflow.Run(options, preselectedLineId, Guid.Empty, preselectedBrepIds, selectorSource);
        }

        /// <summary>
        /// On success the line id is set, selectorSource equals it, and the brep list is non-empty,
        /// deduplicated and free of the line id.
        /// </summary>
        private static bool TryResolveGeometry(RhinoDoc doc, ref List<Guid> preselectedBrepIds, ref Guid preselectedLineId, ref Guid selectorSource)
        {
            // Both drawing and picking need a parallel-projection view, so a perspective view
            // stops the command before any input.
            if (!IsPlanarViewport(doc))
            {
                RhinoApp.WriteLine("请在二维视图中运行 JiaofengZhebian。");
                return false;
            }

            if (preselectedLineId != Guid.Empty)
            {
                selectorSource = preselectedLineId;
            }
            else
            {
                if (!ViewportUtilities.TryDrawCutLineOn2dView(
                        doc,
                        out preselectedLineId,
                        out _))
                {
                    return false;
                }

                selectorSource = preselectedLineId;
            }

            // Removes empty ids, duplicates and the line id from the preselected targets.
            preselectedBrepIds = FilterBrepIds(preselectedBrepIds, new[] { preselectedLineId });

            if (preselectedBrepIds.Count == 0)
            {
                // The user is asked to pick only when no preselected target remains, and the line
                // is excluded from the picked ids.
                if (!TryPickBreps(doc, new[] { preselectedLineId }, out var pickedBrepIds))
                    return false;

                preselectedBrepIds = pickedBrepIds;
            }

            if (preselectedBrepIds.Count == 0)
            {
                RhinoApp.WriteLine("没有可用的 Brep。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the ids of the picked objects, not converted breps; conversion only checks that
        /// each object yields at least one face. An empty pick returns false without a message.
        /// </summary>
        private static bool TryPickBreps(RhinoDoc doc, IEnumerable<Guid> excludeIds, out List<Guid> brepIds)
        {
            brepIds = new List<Guid>();
            var excludeSet = new HashSet<Guid>((excludeIds ?? Array.Empty<Guid>()).Where(id => id != Guid.Empty));

            var selectedIds = SeamGeometry.PickBreps("请选择一个或多个 Brep 作为被切割对象（回车结束）").ToList();
            if (selectedIds.Count == 0)
                return false;

            foreach (var id in selectedIds)
            {
                if (excludeSet.Contains(id))
                    continue;

                var obj = doc.Objects.FindId(id);
                if (obj == null)
                    continue;

                Brep candidate;
                switch (obj.Geometry)
                {
                    case Brep brep when brep.Faces != null && brep.Faces.Count >= 1:
                        candidate = brep;
                        break;
                    // Extrusion derives from Surface in RhinoCommon, so this case must come before
                    // the Surface case for an extrusion to use its own conversion.
                    case Extrusion extrusion:
                        candidate = extrusion.ToBrep();
                        break;
                    case Surface surface:
                        candidate = surface.ToBrep();
                        break;
                    // A brep with no faces also lands here and is reported as invalid rather than
                    // as empty.
                    default:
                        candidate = null;
                        break;
                }

                if (candidate == null)
                {
                    RhinoApp.WriteLine("跳过无效 Brep：{0}", obj.Name ?? id.ToString());
                    continue;
                }

                if (candidate.Faces == null || candidate.Faces.Count == 0)
                {
                    RhinoApp.WriteLine("跳过空 Brep：{0}", obj.Name ?? id.ToString());
                    continue;
                }

                // An id picked more than once is added only once.
                if (!brepIds.Contains(id))
                    brepIds.Add(id);
            }

            if (brepIds.Count == 0)
            {
                RhinoApp.WriteLine("未选择有效的 Brep。");
                return false;
            }

            return true;
        }

        private static bool IsPlanarViewport(RhinoDoc doc)
        {
            var view = doc?.Views?.ActiveView;
            // A missing document, view or viewport yields false.
            return view?.ActiveViewport?.IsParallelProjection == true;
        }

        private static List<Guid> FilterBrepIds(IEnumerable<Guid> source, IEnumerable<Guid> excludes)
        {
            var result = new List<Guid>();
            var excludeSet = new HashSet<Guid>((excludes ?? Array.Empty<Guid>()).Where(id => id != Guid.Empty));
            foreach (var id in source ?? Array.Empty<Guid>())
            {
                if (id == Guid.Empty || excludeSet.Contains(id) || result.Contains(id))
                    continue;
                result.Add(id);
            }

            return result;
        }

        /// <summary>
        /// Accepts the same geometry types that TryPickBreps converts, without converting them.
        /// </summary>
        private static bool IsConvertibleBrepGeometry(GeometryBase geometry)
        {
            if (geometry is Brep brep)
                return brep.Faces != null && brep.Faces.Count >= 1;

            return geometry is Extrusion || geometry is Surface;
        }
    }
}
