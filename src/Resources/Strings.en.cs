/*
 * Declares the empty internal Strings resource class, imported elsewhere as SR.
 */
using System.Collections.Concurrent;
using System.Resources;
namespace ModelingCommands.Resources {
    internal class Strings {
        
    }
}
