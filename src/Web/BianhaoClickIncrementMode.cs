/*
 * Two increment modes, Number and Suffix, with Number as the zero default.
 */
namespace ModelingCommands.Web;

internal enum BianhaoClickIncrementMode
{
    Number = 0,
    Suffix = 1,
}
