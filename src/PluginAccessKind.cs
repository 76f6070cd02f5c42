/*
 * Three access outcomes, with Cancelled as the zero default value.
 */
namespace ModelingCommands;

internal enum PluginAccessKind
{
    Cancelled = 0,
    GuideSession = 1,
    ApiKeyOnly = 2,
}
