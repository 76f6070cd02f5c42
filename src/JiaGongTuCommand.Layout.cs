/*
 * Lays out groups of part Breps for a processing drawing and keeps number dots and note metadata
 * on the source objects. ExecuteLayout handles one group per iteration. It copies the group's
 * representative Brep, moves its original center to the origin and turns it with OrientBrepDown.
 * It then clears earlier corner detail objects, builds new ones and hands everything to
 * GenerateViews at a target center: either a running X position or a point offset from the
 * original. After each group, text dots are placed or updated through UpsertSourceNumberDot, and
 * in in-place mode the number, quantity and flags are written back to every source object. The
 * other helpers cover note options stored as user strings, the distance prompt, dimension style
 * lookup, sorting by a parsed identifier, and Brep merging and shrinking.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using ModelingCommands.Styles;
using ModelingCommands.Web;

namespace ModelingCommands
{
    public sealed partial class JiaGongTuCommand : ExpiringCommandBase
    {
        /// <summary>
        /// Writes web note options into an attributes object as user strings. The global fields are
        /// written whenever they are non-blank, while thickness, color and the five yes/no flags
        /// are written only when applyCommonNotes is true. If doc, options or attributes is null,
        /// nothing changes.
        /// </summary>
        private static void ApplyNoteOptionsToAttributes(
            RhinoDoc doc,
            Web.JiaGongTuNoteOptions options,
            Rhino.DocObjects.ObjectAttributes attributes,
            bool applyCommonNotes)
        {
            // A blank value is skipped rather than written, so an empty option leaves any earlier
            // user string under that key in place; stored values are trimmed.
            void SetIfNotEmpty(string key, string value)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    attributes.SetUserString(key, value.Trim());
                }
            }

            // Only the exact text "是" after trimming counts as yes, and anything else becomes "否".
            // A blank value takes the default. For example, " 是 " gives "是", "yes" gives "否", and
            // "" with defaultYes true gives "是".
            string NormalizeYesNo(string value, bool defaultYes)
            {
                var text = string.IsNullOrWhiteSpace(value) ? (defaultYes ? "是" : "否") : value.Trim();
                return text == "是" ? "是" : "否";
            }

            if (doc == null || options == null || attributes == null)
            {
                return;
            }

            // Each flag is normalized once, here, so that the 是/否 keys and the T/F keys below are
            // built from the same value. Laser cutting is the only flag that defaults to yes.
            var bright = NormalizeYesNo(options.BrightColor, defaultYes: false);
            var punching = NormalizeYesNo(options.PunchingPlate, defaultYes: false);
            var specialRib = NormalizeYesNo(options.SpecialRib, defaultYes: false);
            var extraFrame = NormalizeYesNo(options.ExtraFrame, defaultYes: false);
            var laserCutting = NormalizeYesNo(options.LaserCutting, defaultYes: true);

            // 公共信息（全局）
            SetIfNotEmpty("company", options.Company);
            SetIfNotEmpty("project_name", options.ProjectName);
            SetIfNotEmpty("designer", options.Designer);
            SetIfNotEmpty("approver", options.Approver);
            SetIfNotEmpty("drawing_date", options.DrawingDate);
            SetIfNotEmpty("unit", options.Unit);
            // The Remark option is stored under the key "else".
            SetIfNotEmpty("else", options.Remark);
            SetIfNotEmpty("tech_requirement", options.TechRequirement);
            SetIfNotEmpty("special_note", options.SpecialNote);

            // 布局 A1/A2/A3
            SetIfNotEmpty("layout_start1", options.LayoutStart1);
            SetIfNotEmpty("layout_start2", options.LayoutStart2);
            SetIfNotEmpty("layout_start3", options.LayoutStart3);

            // 小孔（全局）
            SetIfNotEmpty(CornerHoleCountUserKey, options.CornerHoleCount);
            SetIfNotEmpty(CornerHoleSpacingUserKey, options.CornerHoleSpacing);
            SetIfNotEmpty(CornerHoleDiameterUserKey, options.CornerHoleDiameter);
            SetIfNotEmpty(CornerHoleEdgeDistanceUserKey, options.CornerHoleEdgeDistance);

            // 细节标注（全局）
            SetIfNotEmpty("detail_fold_height", options.DetailFoldHeight);
            SetIfNotEmpty("detail_code_height", options.DetailCodeHeight);

            // 零件信息（按 Brep）：需要时才写入/刷新
            if (applyCommonNotes)
            {
                // Thickness counts as per-part data, so it is written only when common notes are
                // applied.
                SetIfNotEmpty(ThicknessUserKey, options.Thickness);

                var color = options.Color;
                // With ColorFromLayer set, the leaf name of the object's layer replaces the color
                // option, but only if the lookup succeeds; otherwise the option's own color text
                // is used.
                if (options.ColorFromLayer && TryGetLeafLayerName(doc, attributes.LayerIndex, out var layerName))
                {
                    color = layerName;
                }
                SetIfNotEmpty("color", color);

                // Unlike the text fields, the flags are always written, so each call overwrites
                // them with a normalized 是 or 否.
                attributes.SetUserString("bright_color", bright);
                attributes.SetUserString("punching_plate", punching);
                attributes.SetUserString("special_rib", specialRib);
                attributes.SetUserString("extra_frame", extraFrame);
                attributes.SetUserString("laser_cutting", laserCutting);

                // 兼容原写回字段
                attributes.SetUserString("FancyColor", bright == "是" ? "T" : "F");
                // Each T/F key is derived from the matching normalized flag, so after this block
                // both key sets agree.
                attributes.SetUserString("HoleBoard", punching == "是" ? "T" : "F");
                attributes.SetUserString("SpecialReinforce", specialRib == "是" ? "T" : "F");
                attributes.SetUserString("SubFrame", extraFrame == "是" ? "T" : "F");
                attributes.SetUserString("LaserCut", laserCutting == "是" ? "T" : "F");
            }
        }

        /// <summary>
        /// Returns the spacing between laid-out models and sets result to Cancel only when the user
        /// cancels the prompt. A preset from CommandInputBridge that parses is returned at once as
        /// parsed, with no prompt and no clamping. A preset that does not parse is reported, and
        /// the interactive prompt follows.
        /// </summary>
        private static double PromptForDistance(out Rhino.Commands.Result result)
        {
            if (CommandInputBridge.TryConsumeJiaGongTuDistance(out var presetDistanceInput))
            {
                if (TryParseDistance(presetDistanceInput, out var presetDistance))
                {
                    RhinoApp.WriteLine("使用 Web 预填距离：{0}", presetDistance);
                    result = Rhino.Commands.Result.Success;
                    return presetDistance;
                }

                RhinoApp.WriteLine("Web 预填距离无效：{0}", presetDistanceInput);
            }

            using var getNumber = new GetNumber();
            getNumber.SetCommandPrompt("请输入模型之间的距离");
            getNumber.SetDefaultNumber(DefaultDistance);
            // The second argument asks GetNumber for a value strictly greater than zero.
            getNumber.SetLowerLimit(0.0, true);

            // Only Cancel aborts. Any other result, such as pressing Enter to accept the default,
            // reads Number() below.
            if (getNumber.Get() == GetResult.Cancel)
            {
                result = Rhino.Commands.Result.Cancel;
                return 0.0;
            }

            result = Rhino.Commands.Result.Success;
            // Clamping to zero keeps a negative number from moving later models backward.
            return Math.Max(0.0, getNumber.Number());
        }

        private static bool TryParseDistance(string input, out double value)
        {
            // Parsing uses the invariant culture, so "12.5" parses on any system while "12,5"
            // fails because NumberStyles.Float does not allow group separators.
            return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns the smallest side length whose square holds count cells. For count 10, size
        /// grows 1→2→3→4 because 9 &lt; 10 and 16 ≥ 10, giving 4. A count of zero or less returns
        /// 1.
        /// </summary>
        private static int ComputeGridSize(int count)
        {
            var size = 1;
            while (size * size < count)
            {
                size++;
            }

            return Math.Max(1, size);
        }

        /// <summary>
        /// Picks the dimension style in this order: an explicitly named style, matched without
        /// regard to case; then the style DimStyleManager suits to maxPartDimension; then the
        /// current style; then the first style; and last a new, unattached DimensionStyle. The
        /// Lorlaria styles are ensured first so the automatic match can find them. A null doc
        /// throws.
        /// </summary>
        private static DimensionStyle ResolveDimensionStyle(RhinoDoc doc, string? overrideName, double maxPartDimension)
        {
            if (doc == null)
            {
                throw new ArgumentNullException(nameof(doc));
            }

            DimStyleManager.EnsureLorlariaDimStyles(doc);

            DimensionStyle? resolved = null;
            if (!string.IsNullOrWhiteSpace(overrideName))
            {
                resolved = FindDimStyleIgnoreCase(doc, overrideName ?? string.Empty);
                if (resolved == null)
                {
                    // An override name that matches nothing is reported and then ignored, and the
                    // automatic match decides.
                    RhinoApp.WriteLine("未找到标注样式 {0}，使用自动匹配。", overrideName);
                }
            }

            resolved ??= DimStyleManager.GetSuitableStyle(doc, maxPartDimension);
            if (resolved != null)
            {
                // A resolved style whose Id is Guid.Empty is swapped for the document's first
                // style when the table is not empty.
                if (resolved.Id == Guid.Empty && doc.DimStyles.Count > 0)
                {
                    resolved = doc.DimStyles[0];
                }

                return resolved;
            }

            if (doc.DimStyles.Current != null)
            {
                return doc.DimStyles.Current;
            }

            return doc.DimStyles.Count > 0 ? doc.DimStyles[0] : new DimensionStyle();
        }

        /// <summary>
        /// Tries FindName first, then scans the table with an ordinal case-insensitive comparison;
        /// the first match in table order wins. A null doc or a blank name returns null.
        /// </summary>
        private static DimensionStyle? FindDimStyleIgnoreCase(RhinoDoc doc, string name)
        {
            if (doc == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var direct = doc.DimStyles.FindName(name);
            if (direct != null)
            {
                return direct;
            }

            for (var i = 0; i < doc.DimStyles.Count; i++)
            {
                var style = doc.DimStyles[i];
                if (style != null && string.Equals(style.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return style;
                }
            }

            return null;
        }

        /// <summary>
        /// Puts items with a nonzero Identifier first, in ascending order, with ties ordered by
        /// Number ordinally. Items with Identifier 0 follow in their input order. For example,
        /// identifiers 3, 0, 1 come out as 1, 3, 0. The input is enumerated twice, so it must be
        /// re-enumerable.
        /// </summary>
        private static List<BrepItem> SortItems(IEnumerable<BrepItem> items)
        {
            var list = new List<BrepItem>();
            list.AddRange(
                items
                    .Where(i => i.Identifier != 0)
                    .OrderBy(i => i.Identifier)
                    .ThenBy(i => i.Number, StringComparer.Ordinal));

            // An Identifier of 0 is what ParseIdentifier returns when it finds no number, so those
            // items go last.
            list.AddRange(items.Where(i => i.Identifier == 0));
            return list;
        }

        /// <summary>
        /// Extracts the integer part identifier from a number string, returning 0 when none is
        /// found. It first tries the segment between the last two dashes, then the text after the
        /// last underscore, then the whole string. For example, "A-12-3" gives 12 and "P_7" gives
        /// 7. "A-B-3" gives 0, because "B" does not parse and the whole string does not parse
        /// either.
        /// </summary>
        private static int ParseIdentifier(string number)
        {
            if (string.IsNullOrWhiteSpace(number))
            {
                return 0;
            }

            var trimmed = number.Trim();
            var lastDash = trimmed.LastIndexOf('-');
            // lastDash must be greater than zero, so a leading dash, as in "-5", skips this
            // branch; the whole string then parses as -5.
            if (lastDash > 0)
            {
                var previousDash = trimmed.LastIndexOf('-', lastDash - 1);
                // Two adjacent dashes, as in "A--3", make an empty middle segment, so the code
                // falls through to the underscore rule.
                if (previousDash >= 0 && previousDash < lastDash - 1)
                {
                    var middleSegment = trimmed.Substring(previousDash + 1, lastDash - previousDash - 1).Trim();
                    if (int.TryParse(middleSegment, NumberStyles.Integer, CultureInfo.InvariantCulture, out var middleIdentifier))
                    {
                        return middleIdentifier;
                    }
                }
            }

            var lastSeparator = trimmed.LastIndexOf('_');
            // A trailing underscore, as in "P_", leaves nothing after it, so the whole trimmed
            // string is tried instead.
            var candidate = lastSeparator >= 0 && lastSeparator < trimmed.Length - 1
                ? trimmed.Substring(lastSeparator + 1)
                : trimmed;

            return int.TryParse(candidate, NumberStyles.Integer, CultureInfo.InvariantCulture, out var identifier)
                ? identifier
                : 0;
        }

        /// <summary>
        /// Lays out each group in order. It orients a copy of the representative Brep, regenerates
        /// its corner details and views, and then updates number dots and, in in-place mode, the
        /// source metadata. When not in place, the groups are placed one after another along X from
        /// the origin, and each step is the previous layout's width plus distance.
        /// </summary>
        private static void ExecuteLayout(
            RhinoDoc doc,
            IReadOnlyList<BrepGroup> groups,
            int perRow,
            double distance,
            double tolerance,
            string? dimStyleOverrideName,
            DimensionStyle noteDimStyle,
            bool inPlace,
            bool enableThicknessLines,
            bool applyCommonNotes,
            bool forceFlattenZ0)
        {
            var currentX = 0.0;
            var currentY = 0.0;

            for (var index = 0; index < groups.Count; index++)
            {
                var group = groups[index];
                var representative = group.Representative;
                // A group with no representative Brep is skipped entirely and does not advance the
                // X position.
                if (representative.Brep is null)
                {
                    continue;
                }

                Rhino.Geometry.Point3d targetCenter;
                if (inPlace)
                {
                    // In place, the views go distance above the original center in Y, and Z is
                    // flattened to 0 so the drawing sits on the XY plane.
                    targetCenter = new Point3d(
                        representative.OriginalCenter.X,
                        representative.OriginalCenter.Y + distance,
                        0.0);
                }
                else
                {
                    targetCenter = new Point3d(currentX, currentY, 0.0);
                }

                // The copy is what gets moved and turned, so the representative's own Brep is
                // never transformed.
                var brepForLayout = representative.Brep!.DuplicateBrep();
                if (brepForLayout is null)
                {
                    continue;
                }

                // Moving the original center to the origin gives OrientBrepDown its rotation
                // center. GenerateViews then receives the oriented Brep and the target center
                // separately.
                brepForLayout.Translate(Point3d.Origin - representative.OriginalCenter);
                var orientedBrep = OrientBrepDown(brepForLayout, Point3d.Origin, tolerance) ?? brepForLayout;
                // Edits made through this copy do not reach the representative's stored
                // attributes. When the representative has no attributes, the document defaults are
                // used instead.
                var attributes = representative.Attributes?.Duplicate() ?? doc.CreateDefaultAttributes();
                var labelText = $"编号：{group.Number}  数量：{group.Count}";

                // Earlier generated corner objects for this source are deleted before new ones are
                // built, so rerunning the command replaces the details instead of stacking them.
                // The count is logged only when something was removed.
                var deletedExistingDetails = DeleteGeneratedCornerObjectsForSource(doc, representative.SourceId);
                if (deletedExistingDetails > 0)
                {
                    WriteCornerFitDiagnostic(string.Format(
                        CultureInfo.InvariantCulture,
                        "[CornerFitCleanup] sourceId={0} deleted={1}",
                        representative.SourceId == Guid.Empty ? "<empty>" : representative.SourceId.ToString("D"),
                        deletedExistingDetails));
                }

                // cornerInstances may be null, so each of its collections reaches GenerateViews
                // through a null-conditional access and arrives as null in that case.
                var cornerInstances = BuildCornerInstances(doc, orientedBrep, representative.SourceId, attributes, tolerance, doc.ModelAngleToleranceRadians);
                var views = GenerateViews(
                    doc,
                    orientedBrep,
                    targetCenter,
                    distance,
                    tolerance,
                    attributes,
                    representative.SourceId,
                    labelText,
                    dimStyleOverrideName,
                    noteDimStyle,
                    inPlace,
                    inPlace ? representative.OriginalCenter.X : null,
                    enableThicknessLines,
                    applyCommonNotes,
                    forceFlattenZ0,
                    cornerInstances?.Breps,
                    cornerInstances?.Curves,
                    cornerInstances?.HighlightBreps,
                    cornerInstances?.Groups);

                // Example: a layout 300 wide with distance 50 moves the next start 350 to the
                // right. If views is null or its bounds are invalid, the cursor moves by distance
                // alone.
                if (!inPlace && views?.LayoutBounds is BoundingBox bounds && bounds.IsValid)
                {
                    var width = bounds.Max.X - bounds.Min.X;
                    currentX += width + distance;
                }
                else if (!inPlace)
                {
                    currentX += distance;
                }

                // The "<未编号>" placeholder becomes null, so it is never written back as a real
                // number. The dot below still shows the placeholder.
                var normalizedNumber = string.Equals(group.Number, "<未编号>", StringComparison.Ordinal)
                    ? null
                    : group.Number;

                // In place, every source gets a dot, and an existing dot keeps its position while
                // its secondary text is merged. Otherwise one dot is placed on the primary
                // reference object that the views report, and any older dot there is replaced.
                if (group.SourceIds is { Count: > 0 })
                {
                    var dotNumber = string.IsNullOrWhiteSpace(normalizedNumber) ? "<未编号>" : normalizedNumber!;
                    var noteRows = ResolveNoteEntryRowsWithPart(attributes, dotNumber, group.Count, applyCommonNotes);
                    var secondaryText = BuildModelDotSecondaryText(
                        noteRows,
                        group.Count);
                    if (inPlace)
                    {
                        foreach (var sourceId in group.SourceIds)
                        {
                            _ = UpsertSourceNumberDot(doc, sourceId, dotNumber, secondaryText, tolerance, preferExistingDot: true, placeBelowObject: false);
                        }
                    }
                    else if (views != null && views.PrimaryReferenceId != Guid.Empty)
                    {
                        _ = UpsertSourceNumberDot(doc, views.PrimaryReferenceId, dotNumber, secondaryText, tolerance, preferExistingDot: false, placeBelowObject: false);
                    }
                }

                // The flags are resolved once from the attribute copy and then applied to every
                // source in the group, so all members share the representative's settings.
                if (inPlace && group.SourceIds is { Count: > 0 })
                {
                    var fancyColorTf = ResolveTrueFalseFlag(attributes, "bright_color", "FancyColor", defaultYes: false);
                    var holeBoardTf = ResolveTrueFalseFlag(attributes, "punching_plate", "HoleBoard", defaultYes: false);
                    var specialReinforceTf = ResolveTrueFalseFlag(attributes, "special_rib", "SpecialReinforce", defaultYes: false);
                    var subFrameTf = ResolveTrueFalseFlag(attributes, "extra_frame", "SubFrame", defaultYes: false);
                    var laserCutTf = ResolveTrueFalseFlag(attributes, "laser_cutting", "LaserCut", defaultYes: true);
                    foreach (var sourceId in group.SourceIds)
                    {
                        WriteBackMetadata(
                            doc,
                            sourceId,
                            normalizedNumber,
                            group.Count,
                            fancyColorTf,
                            holeBoardTf,
                            specialReinforceTf,
                            subFrameTf,
                            laserCutTf);
                    }
                }
            }
        }

        /// <summary>
        /// Writes the number, quantity and the five flags, in both T/F and 是/否 form, onto an object
        /// in two places. First, for a Brep object, the keys go on a copied Brep that replaces the
        /// geometry. Then the same keys go on the object's attributes, whatever the geometry type.
        /// A null doc or an empty id does nothing.
        /// </summary>
        private static void WriteBackMetadata(
            RhinoDoc doc,
            Guid objectId,
            string? number,
            int quantity,
            string fancyColorTf,
            string holeBoardTf,
            string specialReinforceTf,
            string subFrameTf,
            string laserCutTf)
        {
            // Accepts "t" or "f" in either case; null or any other text falls back to the default.
            string NormalizeTf(string? v, bool defaultYes)
            {
                if (string.Equals(v, "T", StringComparison.OrdinalIgnoreCase)) return "T";
                if (string.Equals(v, "F", StringComparison.OrdinalIgnoreCase)) return "F";
                return defaultYes ? "T" : "F";
            }
            string YesNo(string tf) => tf == "T" ? "是" : "否";

            if (doc == null)
            {
                return;
            }

            if (objectId == Guid.Empty)
            {
                return;
            }

            if (quantity < 0)
            {
                // A negative quantity is stored as "0".
                quantity = 0;
            }

            var quantityText = quantity.ToString(CultureInfo.InvariantCulture);

            fancyColorTf = NormalizeTf(fancyColorTf, false);
            holeBoardTf = NormalizeTf(holeBoardTf, false);
            specialReinforceTf = NormalizeTf(specialReinforceTf, false);
            subFrameTf = NormalizeTf(subFrameTf, false);
            laserCutTf = NormalizeTf(laserCutTf, defaultYes: true);

            // Geometry user strings travel with the Brep itself, so the Brep is copied, tagged and
            // swapped in through Replace. An invalid copy skips this step, and only the attributes
            // are written.
            var currentObj = doc.Objects.FindId(objectId);
            if (currentObj?.Geometry is Brep currentBrep)
            {
                var geometry = currentBrep.DuplicateBrep();
                if (geometry != null && geometry.IsValid)
                {
                    // A blank number leaves whatever number is already stored, while the quantity
                    // and flags are always overwritten.
                    if (!string.IsNullOrWhiteSpace(number))
                    {
                        geometry.SetUserString(NumberUserKey, number!);
                    }

                    geometry.SetUserString(QuantityUserKey, quantityText);

                    geometry.SetUserString("FancyColor", fancyColorTf);
                    geometry.SetUserString("HoleBoard", holeBoardTf);
                    geometry.SetUserString("SpecialReinforce", specialReinforceTf);
                    geometry.SetUserString("SubFrame", subFrameTf);
                    geometry.SetUserString("LaserCut", laserCutTf);

                    geometry.SetUserString("bright_color", YesNo(fancyColorTf));
                    geometry.SetUserString("punching_plate", YesNo(holeBoardTf));
                    geometry.SetUserString("special_rib", YesNo(specialReinforceTf));
                    geometry.SetUserString("extra_frame", YesNo(subFrameTf));
                    geometry.SetUserString("laser_cutting", YesNo(laserCutTf));
                    doc.Objects.Replace(objectId, geometry);
                }
            }

            // The object is looked up again after Replace so that its current attributes are the
            // ones duplicated and modified.
            var updatedObj = doc.Objects.FindId(objectId);
            if (updatedObj == null)
            {
                return;
            }

            var attributes = updatedObj.Attributes.Duplicate();
            if (!string.IsNullOrWhiteSpace(number))
            {
                attributes.SetUserString(NumberUserKey, number!);
            }

            attributes.SetUserString(QuantityUserKey, quantityText);
            attributes.SetUserString("FancyColor", fancyColorTf);
            attributes.SetUserString("HoleBoard", holeBoardTf);
            attributes.SetUserString("SpecialReinforce", specialReinforceTf);
            attributes.SetUserString("SubFrame", subFrameTf);
            attributes.SetUserString("LaserCut", laserCutTf);
            attributes.SetUserString("bright_color", YesNo(fancyColorTf));
            attributes.SetUserString("punching_plate", YesNo(holeBoardTf));
            attributes.SetUserString("special_rib", YesNo(specialReinforceTf));
            attributes.SetUserString("extra_frame", YesNo(subFrameTf));
            attributes.SetUserString("laser_cutting", YesNo(laserCutTf));
            doc.Objects.ModifyAttributes(objectId, attributes, quiet: true);
        }

        /// <summary>
        /// Builds the dot's secondary text as one "key:value" line per note entry, joined by the
        /// platform newline. When there are no rows or no usable entries, it returns just "数量:n". A
        /// quantity of zero or less counts as 1, so quantity 0 with no rows gives "数量:1". Otherwise
        /// the quantity appears only if the note rows contain it.
        /// </summary>
        private static string BuildModelDotSecondaryText(
            IReadOnlyList<IReadOnlyList<(string Key, string Value)>>? noteRows,
            int quantity)
        {
            if (quantity <= 0)
            {
                quantity = 1;
            }

            var lines = new List<string>();
            if (noteRows == null || noteRows.Count == 0)
            {
                return $"数量:{quantity.ToString(CultureInfo.InvariantCulture)}";
            }

            foreach (var row in noteRows)
            {
                if (row == null || row.Count == 0)
                {
                    continue;
                }

                foreach (var entry in row)
                {
                    // Keys and values are trimmed, and an entry with either part blank is dropped
                    // rather than shown as "key:" or ":value".
                    var key = (entry.Key ?? string.Empty).Trim();
                    var value = (entry.Value ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
                    {
                        continue;
                    }

                    lines.Add($"{key}:{value}");
                }
            }

            if (lines.Count == 0)
            {
                lines.Add($"数量:{quantity.ToString(CultureInfo.InvariantCulture)}");
            }

            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Makes sure the source object carries a text dot showing number and returns whether a dot
        /// now exists. With preferExistingDot, a dot already recorded under DotUserKey is updated
        /// where it stands. Otherwise that dot is deleted and a new red dot is added on the
        /// source's layer at a resolved anchor, and its id is stored back on the source. It returns
        /// false for an empty id, a blank number, a missing source, no anchor, or a failed add.
        /// </summary>
        private static bool UpsertSourceNumberDot(
            RhinoDoc doc,
            Guid sourceId,
            string number,
            string? secondaryText,
            double tolerance,
            bool preferExistingDot = true,
            bool placeBelowObject = false)
        {
            if (doc == null || sourceId == Guid.Empty || string.IsNullOrWhiteSpace(number))
            {
                return false;
            }

            var sourceObj = doc.Objects.FindId(sourceId);
            if (sourceObj == null)
            {
                return false;
            }

            if (preferExistingDot && TryUpdateExistingNumberDotSecondary(doc, sourceObj, number, secondaryText))
            {
                return true;
            }

            var attributes = sourceObj.Attributes.Duplicate();
            // The dot recorded on the source is removed before a new one is created, so each
            // source keeps a single linked dot.
            if (Guid.TryParse(attributes.GetUserString(DotUserKey), out var old))
            {
                doc.Objects.Delete(old, quiet: true);
            }

            if (!TryResolveDotAnchor(sourceObj, tolerance, placeBelowObject, out var anchor))
            {
                return false;
            }

            var dot = new TextDot(number.Trim(), anchor)
            {
                SecondaryText = secondaryText ?? string.Empty
            };

            var dotAttributes = new Rhino.DocObjects.ObjectAttributes
            {
                LayerIndex = attributes.LayerIndex,
                ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject,
                ObjectColor = System.Drawing.Color.Red
            };

            var dotId = doc.Objects.AddTextDot(dot, dotAttributes);
            if (dotId == Guid.Empty)
            {
                return false;
            }

            // The source is fetched again after the dot is added, and its current attributes are
            // duplicated before the new dot id is stored.
            sourceObj = doc.Objects.FindId(sourceId);
            if (sourceObj == null)
            {
                return false;
            }

            var updated = sourceObj.Attributes.Duplicate();
            updated.SetUserString(DotUserKey, dotId.ToString());
            doc.Objects.ModifyAttributes(sourceId, updated, quiet: true);
            return true;
        }

        /// <summary>
        /// Updates a dot already linked to the source. It keeps the dot's point, replaces its text
        /// with the trimmed number and merges the secondary text. It returns false when no id is
        /// recorded, when the id is empty, or when the id does not resolve to a TextDot, so the
        /// caller then creates a fresh dot.
        /// </summary>
        private static bool TryUpdateExistingNumberDotSecondary(
            RhinoDoc doc,
            Rhino.DocObjects.RhinoObject sourceObj,
            string number,
            string? secondaryText)
        {
            if (doc == null || sourceObj == null)
            {
                return false;
            }

            var sourceAttributes = sourceObj.Attributes;
            if (!Guid.TryParse(sourceAttributes.GetUserString(DotUserKey), out var dotId) || dotId == Guid.Empty)
            {
                return false;
            }

            if (doc.Objects.FindId(dotId)?.Geometry is not TextDot existingDot)
            {
                return false;
            }

            var mergedSecondaryText = MergeSecondaryText(existingDot.SecondaryText, secondaryText);
            var updated = new TextDot(number.Trim(), existingDot.Point)
            {
                SecondaryText = mergedSecondaryText
            };
            return doc.Objects.Replace(dotId, updated);
        }

        /// <summary>
        /// Combines two multi-line texts, existing lines first. It normalizes CRLF and CR to LF,
        /// trims each line, drops blank lines and keeps only the first copy of each line, compared
        /// ordinally. Example: "A:1\nB:2" and "B:2\nC:3" give A:1, B:2, C:3. Lines are compared
        /// whole, so "数量:2" and "数量:3" are both kept.
        /// </summary>
        private static string MergeSecondaryText(string? existing, string? incoming)
        {
            var lines = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            void Append(string? text)
            {
                if (string.IsNullOrWhiteSpace(text))
                {
                    return;
                }

                var parts = text
                    .Replace("\r\n", "\n", StringComparison.Ordinal)
                    .Replace('\r', '\n')
                    .Split('\n');

                foreach (var raw in parts)
                {
                    var line = (raw ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    if (seen.Add(line))
                    {
                        lines.Add(line);
                    }
                }
            }

            Append(existing);
            Append(incoming);
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Chooses a dot position in this order. If placeBelowObject is set, it uses the bounding
        /// box center moved below the box's bottom edge. Next, for a Brep, it uses a point just off
        /// its largest face. Last, it uses the bounding box center. It returns false only when no
        /// step yields a valid point.
        /// </summary>
        private static bool TryResolveDotAnchor(
            Rhino.DocObjects.RhinoObject sourceObj,
            double tolerance,
            bool placeBelowObject,
            out Point3d anchor)
        {
            anchor = Point3d.Unset;
            if (sourceObj == null || sourceObj.Geometry == null)
            {
                return false;
            }

            if (placeBelowObject)
            {
                var bounds = sourceObj.Geometry.GetBoundingBox(accurate: true);
                if (bounds.IsValid)
                {
                    // The drop below the box is the larger of five tolerances and
                    // NonInPlaceDotBelowOffset. For example, with tolerance 0.01 the constant wins
                    // unless it is under 0.05.
                    var offset = Math.Max(tolerance * 5.0, NonInPlaceDotBelowOffset);
                    anchor = new Point3d(
                        bounds.Center.X,
                        bounds.Min.Y - offset,
                        bounds.Center.Z);
                    if (anchor.IsValid)
                    {
                        return true;
                    }
                }
            }

            if (sourceObj.Geometry is Brep sourceBrep && TryGetBrepLargestFaceAnchor(sourceBrep, tolerance, out anchor))
            {
                return true;
            }

            var fallbackBounds = sourceObj.Geometry.GetBoundingBox(accurate: true);
            if (!fallbackBounds.IsValid)
            {
                return false;
            }

            anchor = fallbackBounds.Center;
            return anchor.IsValid;
        }

        /// <summary>
        /// Finds the face with the largest absolute area; on a tie the earlier face keeps the lead
        /// because the test is strict. It takes that face's area centroid and projects it to face
        /// parameters, evaluates the surface there and offsets the point along the normal by the
        /// larger of tolerance and DistanceTolerance, so the dot sits just off the face. Faces
        /// whose area cannot be computed are skipped.
        /// </summary>
        private static bool TryGetBrepLargestFaceAnchor(Brep brep, double tolerance, out Point3d anchor)
        {
            anchor = Point3d.Unset;
            if (brep == null || !brep.IsValid || brep.Faces.Count == 0)
            {
                return false;
            }

            BrepFace? largestFace = null;
            var largestArea = double.MinValue;

            for (var faceIndex = 0; faceIndex < brep.Faces.Count; faceIndex++)
            {
                var face = brep.Faces[faceIndex];
                var areaProperties = AreaMassProperties.Compute(face);
                if (areaProperties == null)
                {
                    continue;
                }

                var area = Math.Abs(areaProperties.Area);
                if (area > largestArea)
                {
                    largestArea = area;
                    largestFace = face;
                }
            }

            if (largestFace is null)
            {
                return false;
            }

            var centroidProperties = AreaMassProperties.Compute(largestFace);
            if (centroidProperties == null)
            {
                return false;
            }

            var seed = centroidProperties.Centroid;
            // A centroid is not always on the surface, for example on a curved face, so it is
            // projected to (u, v). If the projection fails, the domain midpoint is used.
            if (!largestFace.ClosestPoint(seed, out var u, out var v))
            {
                u = largestFace.Domain(0).ParameterAt(0.5);
                v = largestFace.Domain(1).ParameterAt(0.5);
            }

            var surfacePoint = largestFace.PointAt(u, v);
            if (!surfacePoint.IsValid)
            {
                // If evaluating the surface gives an invalid point, the raw centroid is used, and
                // the method fails only if that is invalid too.
                surfacePoint = seed;
            }

            if (!surfacePoint.IsValid)
            {
                return false;
            }

            var normal = largestFace.NormalAt(u, v);
            // A normal that cannot be unitized becomes +Z, so the offset still has a direction.
            if (!normal.Unitize())
            {
                normal = Vector3d.ZAxis;
            }

            var offset = Math.Max(tolerance, DistanceTolerance);
            anchor = surfacePoint + normal * offset;
            return anchor.IsValid;
        }

        /// <summary>
        /// Returns a cleaned copy of brep, or null for null input or a failed copy. The copy is
        /// compacted, then coplanar faces are merged repeatedly, up to MaxMergeIterations passes.
        /// distTol is floored at DistanceTolerance, and angleTolDeg is given in degrees. If merging
        /// leaves an invalid or faceless Brep, a fresh copy of the input is returned instead, and
        /// shrinking is skipped.
        /// </summary>
        internal static Brep? FormatBrep(
            Brep? brep,
            double angleTolDeg,
            double distTol,
            bool shrink)
        {
            if (brep is null)
            {
                return null;
            }

            var tolerance = distTol > DistanceTolerance ? distTol : DistanceTolerance;
            var angleTol = Rhino.RhinoMath.ToRadians(angleTolDeg);

            var working = brep.DuplicateBrep();
            if (working is null)
            {
                return null;
            }

            working.Compact();

            for (var i = 0; i < MaxMergeIterations; i++)
            {
                // MergeCoplanarFaces returns false when it merges nothing, which ends the loop
                // early. Compacting after each successful pass drops the leftover unused elements
                // before the next pass.
                if (!working.MergeCoplanarFaces(tolerance, angleTol))
                {
                    break;
                }

                working.Compact();
            }

            if (!working.IsValid || working.Faces.Count == 0)
            {
                return brep.DuplicateBrep();
            }

            if (shrink)
            {
                ShrinkBrepSurfaces(working);
            }

            return working;
        }

        /// <summary>
        /// Shrinks each face's underlying surface to the face's trimming edges, working in place.
        /// Faces with no surface are skipped, and an exception on one face is swallowed so the
        /// others are still processed. Compact runs at the end to clean up the Brep's tables.
        /// </summary>
        private static void ShrinkBrepSurfaces(Brep brep)
        {
            if (brep == null)
            {
                return;
            }

            for (int i = 0; i < brep.Faces.Count; i++)
            {
                var face = brep.Faces[i];
                try
                {
                    if (face?.UnderlyingSurface() == null)
                    {
                        continue;
                    }

                    face.ShrinkSurfaceToEdge();
                }
                catch
                {
                    // 忽略无法收缩的曲面；保留原始曲面
                }
            }

            brep.Compact();
        }

        /// <summary>
        /// Returns a turned copy of brep in which the plane normal of the face found by
        /// FindLinearFace points to +Z about center, with edges then aligned by
        /// AlignFaceEdgesToXAxis. When there is no such face, no edges, no plane or a zero normal,
        /// the copy is returned unturned.
        /// </summary>
        private static Brep? OrientBrepDown(Brep brep, Point3d center, double tolerance)
        {
            if (brep is null)
            {
                return null;
            }

            var oriented = brep.DuplicateBrep();
            if (oriented is null)
            {
                return null;
            }

            var (linearFace, linearEdges) = FindLinearFace(oriented, tolerance);
            if (linearFace is null || linearEdges.Count == 0)
            {
                return oriented;
            }

            if (!TryGetPlane(linearFace, out var plane))
            {
                return oriented;
            }

            var normal = plane.Normal;
            if (!normal.Unitize())
            {
                return oriented;
            }

            var upward = Vector3d.ZAxis;

            var dot = Vector3d.Multiply(normal, upward);
            // A dot product above 0.9999 means the normal is within about 0.8 degrees of +Z, so no
            // rotation is needed and only the edge alignment runs.
            if (dot > 0.9999)
            {
                return AlignFaceEdgesToXAxis(oriented, center, tolerance) ?? oriented;
            }

            Transform transform;
            // When the normal points almost straight down, the cross product with +Z vanishes, so
            // the Brep is turned 180 degrees about the longest edge direction through center,
            // falling back to the X axis.
            if (dot < -0.9999)
            {
                var longest = FindLongestEdgeDirection(linearEdges);
                if (!longest.Unitize())
                {
                    longest = Vector3d.XAxis;
                }

                transform = Transform.Rotation(Math.PI, longest, center);
            }
            else
            {
                // In the general case the axis is normal × Z, and VectorAngle measured about that
                // axis gives the angle that carries the normal onto +Z. If the axis degenerates,
                // the longest edge direction is tried, and after that the vector-to-vector
                // rotation.
                var axis = Vector3d.CrossProduct(normal, upward);
                if (!axis.Unitize())
                {
                    axis = FindLongestEdgeDirection(linearEdges);
                }

                if (!axis.Unitize())
                {
                    transform = Transform.Rotation(normal, upward, center);
                }
                else
                {
                    var angle = Vector3d.VectorAngle(normal, upward, axis);
                    transform = Transform.Rotation(angle, axis, center);
                }
            }

            oriented.Transform(transform);
            return AlignFaceEdgesToXAxis(oriented, center, tolerance) ?? oriented;
        }

        /// <summary>
        /// Returns the face's exact plane when it is planar within the default tolerance. Otherwise
        /// it returns the tangent frame at the middle of the face's parameter domain, which is only
        /// an approximate plane for curved faces.
        /// </summary>
        private static bool TryGetPlane(BrepFace face, out Plane plane)
        {
            if (face.TryGetPlane(out plane))
            {
                return true;
            }

            var u = face.Domain(0).ParameterAt(0.5);
            var v = face.Domain(1).ParameterAt(0.5);
            return face.FrameAt(u, v, out plane);
        }
    }
}
