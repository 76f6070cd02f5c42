/*
 * Holds the immutable option records that the command web UI feeds in, along with the loader for
 * that UI's HTML page. Each option class normalizes its strings once in the constructor, so
 * consumers never see null or surrounding whitespace. Clone methods rebuild an instance through
 * the same constructor. The HTML page is found by probing a fixed list of locations and is cached
 * after the first read. The numbering options clamp their start number and suffix letter into
 * valid ranges as they are stored.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Runtime;
using Rhino.UI;

namespace ModelingCommands.Web
{
    /// <summary>
    /// Beizhu 备注文字选项（Web UI）
    /// </summary>
    internal sealed class BeizhuOptions
    {
        /// <summary>
        /// Every string goes through Normalize, so every string property is either empty or trimmed
        /// and never null. The boolean flags are stored exactly as given.
        /// </summary>
        public BeizhuOptions(
            string thickness,
            bool thicknessEnabled,
            string color,
            bool colorEnabled,
            bool colorFromLayer,
            string layout,
            bool layoutEnabled,
            string height,
            bool heightEnabled,
            string others,
            bool othersEnabled)
        {
            Thickness = Normalize(thickness);
            ThicknessEnabled = thicknessEnabled;
            Color = Normalize(color);
            ColorEnabled = colorEnabled;
            ColorFromLayer = colorFromLayer;
            Layout = Normalize(layout);
            LayoutEnabled = layoutEnabled;
            Height = Normalize(height);
            HeightEnabled = heightEnabled;
            Others = Normalize(others);
            OthersEnabled = othersEnabled;
        }

        public string Thickness { get; }
        public bool ThicknessEnabled { get; }
        public string Color { get; }
        public bool ColorEnabled { get; }
        public bool ColorFromLayer { get; }
        public string Layout { get; }
        public bool LayoutEnabled { get; }
        public string Height { get; }
        public bool HeightEnabled { get; }
        public string Others { get; }
        public bool OthersEnabled { get; }

        /// <summary>
        /// ColorFromLayer plays no part here; only the five Enabled flags count.
        /// </summary>
        public bool HasAnySelection => ThicknessEnabled || ColorEnabled || LayoutEnabled || HeightEnabled || OthersEnabled;

        /// <summary>
        /// Yields one field per enabled flag, always in the order thickness, color, layout, height,
        /// others, and yields nothing when every flag is off. The user keys are "thickness",
        /// "color", "layout", "height" and "else", the last one belonging to the others field.
        /// </summary>
        public IEnumerable<BeizhuField> GetActiveFields(string colorOverride = null)
        {
            if (ThicknessEnabled)
            {
                yield return new BeizhuField("材料厚度", "thickness", Thickness);
            }

            if (ColorEnabled)
            {
                // A non-blank override is trimmed and replaces the stored color, so " Red "
                // becomes "Red". A null or blank override falls back to Color.
                string colorValue = string.IsNullOrWhiteSpace(colorOverride)
                    ? Color
                    : colorOverride?.Trim() ?? Color;
                yield return new BeizhuField("铝板颜色", "color", colorValue);
            }

            if (LayoutEnabled)
            {
                yield return new BeizhuField("角码布局", "layout", Layout);
            }

            if (HeightEnabled)
            {
                yield return new BeizhuField("角码高度", "height", Height);
            }

            if (OthersEnabled)
            {
                yield return new BeizhuField("其他备注", "else", Others);
            }
        }

        /// <summary>
        /// Normalize leaves already-normalized strings unchanged, so the clone holds exactly the
        /// same values as the original.
        /// </summary>
        public BeizhuOptions Clone()
        {
            return new BeizhuOptions(Thickness, ThicknessEnabled, Color, ColorEnabled, ColorFromLayer, Layout, LayoutEnabled, Height, HeightEnabled, Others, OthersEnabled);
        }

        /// <summary>
        /// The defaults enable all five fields and also set ColorFromLayer to true.
        /// </summary>
        public static BeizhuOptions CreateDefault()
        {
            return new BeizhuOptions("2.0", true, "白色", true, true, "A类", true, "7mm", true, "无", true);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }

    /// <summary>
    /// Null arguments become empty strings, so readers of DisplayName, UserKey and Value never need
    /// a null check.
    /// </summary>
    internal readonly struct BeizhuField
    {
        public BeizhuField(string displayName, string userKey, string value)
        {
            DisplayName = displayName ?? string.Empty;
            UserKey = userKey ?? string.Empty;
            Value = value ?? string.Empty;
        }

        public string DisplayName { get; }
        public string UserKey { get; }
        public string Value { get; }
    }

    /// <summary>
    /// Every string argument is normalized the same way as in BeizhuOptions. ColorFromLayer is the
    /// only non-string value and is stored unchanged.
    /// </summary>
    internal sealed class JiaGongTuNoteOptions
    {
        public JiaGongTuNoteOptions(
            string company,
            string projectName,
            string thickness,
            string color,
            bool colorFromLayer,
            string brightColor,
            string punchingPlate,
            string specialRib,
            string extraFrame,
            string laserCutting,
            string designer,
            string layoutDistance,
            string approver,
            string drawingDate,
            string unit,
            string remark,
            string techRequirement,
            string specialNote,
            string layoutStart1,
            string layoutStart2,
            string layoutStart3,
            string cornerHoleCount,
            string cornerHoleSpacing,
            string cornerHoleDiameter,
            string cornerHoleEdgeDistance,
            string detailFoldHeight,
            string detailCodeHeight)
        {
            Company = Normalize(company);
            ProjectName = Normalize(projectName);
            Thickness = Normalize(thickness);
            Color = Normalize(color);
            ColorFromLayer = colorFromLayer;
            BrightColor = Normalize(brightColor);
            PunchingPlate = Normalize(punchingPlate);
            SpecialRib = Normalize(specialRib);
            ExtraFrame = Normalize(extraFrame);
            LaserCutting = Normalize(laserCutting);
            Designer = Normalize(designer);
            LayoutDistance = Normalize(layoutDistance);
            Approver = Normalize(approver);
            DrawingDate = Normalize(drawingDate);
            Unit = Normalize(unit);
            Remark = Normalize(remark);
            TechRequirement = Normalize(techRequirement);
            SpecialNote = Normalize(specialNote);
            LayoutStart1 = Normalize(layoutStart1);
            LayoutStart2 = Normalize(layoutStart2);
            LayoutStart3 = Normalize(layoutStart3);
            CornerHoleCount = Normalize(cornerHoleCount);
            CornerHoleSpacing = Normalize(cornerHoleSpacing);
            CornerHoleDiameter = Normalize(cornerHoleDiameter);
            CornerHoleEdgeDistance = Normalize(cornerHoleEdgeDistance);
            DetailFoldHeight = Normalize(detailFoldHeight);
            DetailCodeHeight = Normalize(detailCodeHeight);
        }

        public string Company { get; }
        public string ProjectName { get; }
        public string Thickness { get; }
        public string Color { get; }
        public bool ColorFromLayer { get; }
        public string BrightColor { get; }
        public string PunchingPlate { get; }
        public string SpecialRib { get; }
        public string ExtraFrame { get; }
        public string LaserCutting { get; }
        public string Designer { get; }
        public string LayoutDistance { get; }
        public string Approver { get; }
        public string DrawingDate { get; }
        public string Unit { get; }
        public string Remark { get; }
        public string TechRequirement { get; }
        public string SpecialNote { get; }
        public string LayoutStart1 { get; }
        public string LayoutStart2 { get; }
        public string LayoutStart3 { get; }
        public string CornerHoleCount { get; }
        public string CornerHoleSpacing { get; }
        public string CornerHoleDiameter { get; }
        public string CornerHoleEdgeDistance { get; }
        public string DetailFoldHeight { get; }
        public string DetailCodeHeight { get; }

        /// <summary>
        /// The arguments are positional and all are strings except ColorFromLayer. Reordering the
        /// constructor's parameters without updating this call would still compile but would
        /// silently swap values.
        /// </summary>
        public JiaGongTuNoteOptions Clone()
        {
            return new JiaGongTuNoteOptions(
                Company, ProjectName,
                Thickness, Color, ColorFromLayer, BrightColor,
                PunchingPlate, SpecialRib, ExtraFrame, LaserCutting,
                Designer, LayoutDistance, Approver, DrawingDate, Unit, Remark, TechRequirement, SpecialNote,
                LayoutStart1, LayoutStart2, LayoutStart3,
                CornerHoleCount, CornerHoleSpacing, CornerHoleDiameter, CornerHoleEdgeDistance,
                DetailFoldHeight, DetailCodeHeight);
        }

        private static string Normalize(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }
    }

    internal static class CommandWebPage
    {
        /// <summary>
        /// The first access runs LoadHtml exactly once. Its result, including the fallback page, is
        /// kept for the life of the process, so later edits to index.html are not picked up.
        /// </summary>
        internal static string Html => CachedHtml.Value;

        /// <summary>
        /// The first candidate that exists and reads successfully is returned. A read exception is
        /// swallowed and the next candidate is tried. If every candidate fails, a small inline
        /// error page is returned instead of throwing.
        /// </summary>
        private static string LoadHtml()
        {
            foreach (var candidate in ProbePaths())
            {
                if (!string.IsNullOrWhiteSpace(candidate) && System.IO.File.Exists(candidate))
                {
                    try
                    {
                        return System.IO.File.ReadAllText(candidate, Encoding.UTF8);
                    }
                    catch
                    {
                        // 继续尝试其他路径
                    }
                }
            }

            return "<!DOCTYPE html><html><body><p>Web UI 未找到：请检查 Web/index.html 是否复制到插件目录。</p></body></html>";
        }

        /// <summary>
        /// Candidates are yielded in priority order: a Web folder beside the assembly, index.html
        /// directly beside it, a Web folder in the assembly's parent directory, a Web folder under
        /// the app domain base directory, and finally a Web folder under the current directory.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<string> ProbePaths()
        {
            string assemblyDir = System.IO.Path.GetDirectoryName(typeof(CommandWebPage).Assembly.Location);
            if (!string.IsNullOrEmpty(assemblyDir))
            {
                yield return System.IO.Path.Combine(assemblyDir, "Web", "index.html");
                yield return System.IO.Path.Combine(assemblyDir, "index.html");
                string parent = System.IO.Directory.GetParent(assemblyDir)?.FullName;
                if (!string.IsNullOrEmpty(parent))
                {
                    yield return System.IO.Path.Combine(parent, "Web", "index.html");
                }
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(baseDir))
            {
                yield return System.IO.Path.Combine(baseDir, "Web", "index.html");
            }

            yield return System.IO.Path.Combine(Environment.CurrentDirectory ?? string.Empty, "Web", "index.html");
        }

        /// <summary>
        /// Lazy&lt;string&gt; in its default thread-safe mode, so concurrent first accesses to Html
        /// still trigger only one load.
        /// </summary>
        private static readonly System.Lazy<string> CachedHtml = new System.Lazy<string>(LoadHtml);
    }


    internal sealed class BianhaoClickOptions
    {
        public BianhaoClickOptions(
            string prefix,
            string prefixToNumberSeparator,
            int startNumber,
            string numberToSuffixSeparator,
            char startSuffix,
            BianhaoClickIncrementMode mode)
        {
            // Only the prefix is trimmed. The separators are kept verbatim, so spaces in them are
            // significant, and only a null separator becomes empty. A start number of 0 or -5 is
            // stored as 1.
            Prefix = string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix.Trim();
            PrefixToNumberSeparator = prefixToNumberSeparator ?? string.Empty;
            StartNumber = startNumber <= 0 ? 1 : startNumber;
            NumberToSuffixSeparator = numberToSuffixSeparator ?? string.Empty;
            StartSuffix = NormalizeSuffix(startSuffix);
            Mode = mode;
        }

        public string Prefix { get; }
        public string PrefixToNumberSeparator { get; }
        public int StartNumber { get; }
        public string NumberToSuffixSeparator { get; }
        public char StartSuffix { get; }
        public BianhaoClickIncrementMode Mode { get; }

        /// <summary>
        /// Upper-cases the letter and falls back to 'A' for anything outside A–Z. For example, 'b'
        /// becomes 'B' and '3' becomes 'A'.
        /// </summary>
        private static char NormalizeSuffix(char value)
        {
            char up = char.ToUpperInvariant(value);
            return (up < 'A' || up > 'Z') ? 'A' : up;
        }
    }
}
