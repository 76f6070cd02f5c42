/*
 * Lists the value kinds a parameter can take, each with a fixed numeric code.
 */
namespace ModelingCommands;

internal enum AeaParameterValueKind
{
    String = 0,
    Double = 1,
    Integer = 2,
    Boolean = 3,
    Choice = 4,
}
