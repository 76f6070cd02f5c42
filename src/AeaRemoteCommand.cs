/*
 * Defines a Rhino command whose name comes from a fixed settings record. Running it hands the
 * active document and that record to a shared runner and returns the runner's result. The record's
 * values are set once, at construction.
 */
using Rhino;
using Rhino.Commands;

namespace ModelingCommands
{
    internal sealed class LorlariaRemoteFlavor
    {
        /// <summary>
        /// Only this class can create instances, and the code here creates just the one static Aea
        /// value.
        /// </summary>
        private LorlariaRemoteFlavor(string commandDisplayName, string commandName, string modelId, bool includeMinArcLength)
        {
            CommandDisplayName = commandDisplayName;
            CommandName = commandName;
            ModelId = modelId;
            IncludeMinArcLength = includeMinArcLength;
        }

        internal string CommandDisplayName { get; }
        internal string CommandName { get; }
        internal string ModelId { get; }
        internal bool IncludeMinArcLength { get; }

        internal static readonly LorlariaRemoteFlavor Aea = new LorlariaRemoteFlavor("AEA", "AEA_Remote", "LORLARIA-1-thinking", true);
    }

    public sealed class AeaRemoteCommand : Command
    {
        /// <summary>
        /// Rhino registers the command under this name, so changing CommandName changes what users
        /// type.
        /// </summary>
        public override string EnglishName => LorlariaRemoteFlavor.Aea.CommandName;

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The mode argument is not forwarded, so the runner gets the same input in every run
            // mode.
            return LorlariaRemoteCommandRunner.Run(doc, LorlariaRemoteFlavor.Aea);
        }
    }
}
