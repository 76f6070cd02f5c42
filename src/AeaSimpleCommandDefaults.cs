/*
 * Immutable holder for a default thickness, minimum and maximum fold height and their file path; a
 * null path becomes an empty string, and the doubles are stored as given.
 */
namespace ModelingCommands
{
    internal sealed class AeaSimpleCommandDefaults
    {
        internal AeaSimpleCommandDefaults(double thickness, double foldHeightMin, double foldHeightMax, string filePath)
        {
            Thickness = thickness;
            FoldHeightMin = foldHeightMin;
            FoldHeightMax = foldHeightMax;
            FilePath = filePath ?? string.Empty;
        }

        internal double Thickness { get; }
        internal double FoldHeightMin { get; }
        internal double FoldHeightMax { get; }
        internal string FilePath { get; }
    }
}
