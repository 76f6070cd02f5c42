/*
 * Sets where the seam band lies relative to the cut: one side or centered on it.
 */
namespace ModelingCommands.Seam;

internal enum SeamDirectionMode
{
    Left = 0,
    Right = 1,
    Centered = 2,
}
