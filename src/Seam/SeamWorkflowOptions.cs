/*
 * Immutable settings for a seam workflow: seam length, direction mode, fold height and annotation
 * values.
 */
namespace ModelingCommands.Seam;

internal sealed record SeamWorkflowOptions(
    double SeamLength,
    SeamDirectionMode DirectionMode,
    double FoldHeight,
    bool CreateAnnotations,
    double UpperStartLength,
    double LowerStartLength,
    double HoleInterval,
    double HoleHeight,
    double TextHeight);
