// Stand-in for Rhino's API (Rhino.UI.Controls): the plug-in only names this namespace in a using directive; no member of it is called.
namespace Rhino.UI.Controls
{
    internal static class NamespaceMarker
    {
    }
}
