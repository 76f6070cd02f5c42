/*
 * Collects the workpieces for a remote run and persists their parameters. GetWorkpieces prompts
 * for brep or surface objects and keeps a copy of each valid brep. It also resolves display labels
 * and reads a raw number from user strings, building LorlariaSelectedWorkpiece entries in
 * selection order. ApplyParameters writes the parameters back onto the source objects' attributes.
 * ResolveStoredDouble reads one of those keys later, falling back to the brep and then to the
 * saved command defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input.Custom;

namespace ModelingCommands
{
    internal static class LorlariaRemoteSelection
    {
        /// <summary>
        /// This user-string key holds the workpiece number. The object attributes are checked
        /// before the brep's own user strings.
        /// </summary>
        private const string NumberUserKey = "num";

        internal static Result GetWorkpieces(RhinoDoc doc, out List<LorlariaSelectedWorkpiece> workpieces)
        {
            workpieces = new List<LorlariaSelectedWorkpiece>();
            var rhinoObjects = new List<RhinoObject>();
            var breps = new List<Brep>();

            using (var go = new GetObject())
            {
                go.SetCommandPrompt("选择需要远端处理的编号工件");
                go.GeometryFilter = ObjectType.Brep | ObjectType.Surface | ObjectType.PolysrfFilter;
                // Objects selected before the command starts are accepted. Because
                // DeselectAllBeforePostSelect is false, that selection is kept while the user
                // picks more.
                go.EnablePreSelect(true, true);
                go.DeselectAllBeforePostSelect = false;
                go.SubObjectSelect = false;

                // At least one object is required, with no upper limit. A cancel or any other
                // non-success result is returned to the caller, with workpieces left empty.
                go.GetMultiple(1, 0);
                if (go.CommandResult() != Result.Success)
                    return go.CommandResult();

                foreach (var objRef in go.Objects())
                {
                    var rhinoObject = objRef.Object();
                    // Surfaces are converted to breps so both object kinds follow the same path.
                    // Objects that cannot be read, or whose brep is invalid, are dropped without a
                    // message.
                    var brep = objRef.Brep() ?? objRef.Surface()?.ToBrep();
                    if (rhinoObject == null || brep == null || !brep.IsValid)
                        continue;

                    rhinoObjects.Add(rhinoObject);
                    // A duplicate is stored rather than the brep obtained from the object
                    // reference.
                    breps.Add(brep.DuplicateBrep());
                }
            }

            // rhinoObjects and breps are filled in lockstep, so index i refers to the same object
            // in both lists and in labels.
            var labels = LorlariaRemoteWorkpieceLabelResolver.ResolveLabels(doc, rhinoObjects, breps);
            for (var index = 0; index < breps.Count; index++)
            {
                var rawNumber = rhinoObjects[index].Attributes?.GetUserString(NumberUserKey);
                if (string.IsNullOrWhiteSpace(rawNumber))
                    rawNumber = breps[index].GetUserString(NumberUserKey);

                // If the resolver returned fewer labels than breps, the label is an empty string.
                // The recorded index is the position among the valid objects, not among everything
                // that was picked.
                workpieces.Add(new LorlariaSelectedWorkpiece(
                    rhinoObjects[index].Id,
                    breps[index],
                    index < labels.Count ? labels[index] : string.Empty,
                    rawNumber,
                    index));
            }

            // The method returns Success even when nothing usable was picked, so callers have to
            // check workpieces.Count.
            if (workpieces.Count == 0)
                RhinoApp.WriteLine("未选择到有效的工件。");

            return Result.Success;
        }

        // 参数记在工件对象的用户字符串上（与备注命令的 thickness 等键一致），下次运行时作为默认值。
        internal static void ApplyParameters(RhinoDoc doc, IReadOnlyList<LorlariaSelectedWorkpiece> workpieces, LorlariaRemoteParameters parameters)
        {
            if (doc == null || workpieces == null || parameters == null)
                return;

            foreach (var workpiece in workpieces)
            {
                var rhinoObject = workpiece == null ? null : doc.Objects.FindId(workpiece.SourceObjectId);
                if (rhinoObject == null)
                    continue;

                // Attributes are changed on a duplicate and then committed through
                // ModifyAttributes. The trailing true is its quiet flag.
                var attributes = rhinoObject.Attributes.Duplicate();
                attributes.SetUserString("thickness", Format(parameters.Thickness));
                attributes.SetUserString("fold_height_min", Format(parameters.FoldHeightMin));
                attributes.SetUserString("fold_height_max", Format(parameters.FoldHeightMax));
                attributes.SetUserString("min_arc_sagitta", Format(parameters.MinArcSagitta));
                // min_arc_length is written only when it is enabled. Otherwise any value already
                // on the object is kept, because the attributes were duplicated from it.
                if (parameters.IncludeMinArcLength)
                    attributes.SetUserString("min_arc_length", Format(parameters.MinArcLength));

                doc.Objects.ModifyAttributes(workpiece.SourceObjectId, attributes, true);
            }
        }

        internal static double ResolveStoredDouble(RhinoDoc doc, LorlariaSelectedWorkpiece workpiece, string key, double fallback)
        {
            if (workpiece == null || string.IsNullOrWhiteSpace(key))
                return fallback;

            // Lookup order is the source object's attributes, then the brep's user strings, then
            // the saved defaults. The first non-blank text wins.
            var text = doc?.Objects.FindId(workpiece.SourceObjectId)?.Attributes?.GetUserString(key);
            if (string.IsNullOrWhiteSpace(text))
                text = workpiece.Brep.GetUserString(key);
            // 工件上没有时，取 AEASetting 保存的命令默认值（command_defaults）。
            if (string.IsNullOrWhiteSpace(text))
                text = (string?)AeaRemoteSettingsStore.GetValue(AeaRemoteSettingsStore.LoadSnapshot(), "command_defaults." + key);

            // 备注写入的值可能带单位（如 "2.0mm"），取开头的数字。
            var match = Regex.Match(text ?? string.Empty, @"^\s*(\d+(\.\d*)?|\.\d+)");
            // Only a leading unsigned decimal is taken. For example, "2.0mm" gives 2.0, ".5" gives
            // 0.5, and "1e3" gives 1. A sign or leading text makes it return fallback, as does a
            // missing value at every level.
            return match.Success && double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
                ? value
                : fallback;
        }

        private static string Format(double value)
        {
            // Formats with at most six decimals, trailing zeros dropped, and the invariant
            // culture. For example, 2.5 becomes "2.5" and 1/3 becomes "0.333333", which
            // ResolveStoredDouble can parse back.
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
