/*
 * Creates the fixed set of named annotation styles in a document and picks one of them by drawing
 * size.
 */
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace ModelingCommands.Styles
{
    /// <summary>
    /// 加工图使用的 LORLARIA 标注样式：名称中的数字即文字高度（LORLARIA-5 … LORLARIA-100）。
    /// </summary>
    internal static class DimStyleManager
    {
        private static readonly int[] TextHeights = { 5, 10, 20, 50, 100 };

        /// <summary>查找或创建全部 LORLARIA 样式，返回默认样式 LORLARIA-50。</summary>
        public static DimensionStyle? EnsureLorlariaDimStyles(RhinoDoc doc)
        {
            foreach (var height in TextHeights)
            {
                var name = StyleName(height);
                if (doc.DimStyles.FindName(name) == null)
                {
                    // Arrow length equals the text height, and both gaps are a quarter of it;
                    // height 20 gives arrow 20 and gaps 5. A style that already has the name is
                    // left unchanged.
                    doc.DimStyles.Add(new DimensionStyle { Name = name, TextHeight = height, ArrowLength = height, TextGap = height * 0.25, ExtensionLineOffset = height * 0.25 }, false);
                }
            }

            return doc.DimStyles.FindName(StyleName(50));
        }

        /// <summary>按图面尺寸选样式：文字高度取不超过尺寸 1/40 的最大一档。</summary>
        public static DimensionStyle? GetSuitableStyle(RhinoDoc doc, double size)
        {
            // For example, size 900 allows text heights up to 22.5, so 20 is chosen. Any size
            // below 200 falls back to 5.
            var height = TextHeights.LastOrDefault(h => h * 40.0 <= size, TextHeights[0]);
            // The result is null if EnsureLorlariaDimStyles has not yet created that style in this
            // document.
            return doc.DimStyles.FindName(StyleName(height));
        }

        private static string StyleName(int height) => "LORLARIA-" + height.ToString(CultureInfo.InvariantCulture);
    }
}
