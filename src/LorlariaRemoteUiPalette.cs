/*
 * Opaque colors shared by the remote-run UI: a light window background, a dark primary text color
 * and a grey secondary text color.
 */
using Eto.Drawing;

namespace ModelingCommands
{
    internal static class LorlariaRemoteUiPalette
    {
        internal static Color WindowBackground => Color.FromArgb(246, 247, 249, 255);

        internal static Color TextPrimary => Color.FromArgb(33, 37, 41, 255);

        internal static Color TextSecondary => Color.FromArgb(108, 117, 125, 255);
    }
}
