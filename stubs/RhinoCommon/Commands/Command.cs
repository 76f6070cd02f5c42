// Stand-in for Rhino's API (Rhino.Commands): commands register themselves by EnglishName and run through the registry.
using Rhino;

namespace Rhino.Commands
{
    public enum Result { Success = 0, Cancel = 1, Nothing = 2, Failure = 3 }

    public enum RunMode { Interactive = 0, Scripted = 1 }

    public abstract class Command
    {
        static readonly Dictionary<string, Command> registry = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);

        protected Command()
        {
            lock (registry) registry[EnglishName] = this;
        }

        public abstract string EnglishName { get; }

        protected abstract Result RunCommand(RhinoDoc doc, RunMode mode);

        /// <summary>The registered command of that name (Rhino's "!", "_" and "-" prefixes are ignored), or null.</summary>
        internal static Command Find(string name)
        {
            name = (name ?? string.Empty).Trim().TrimStart('!', ' ', '_', '-');
            lock (registry) return registry.TryGetValue(name, out var c) ? c : null;
        }

        internal Result Run(RhinoDoc doc, RunMode mode) => RunCommand(doc, mode);
    }
}
