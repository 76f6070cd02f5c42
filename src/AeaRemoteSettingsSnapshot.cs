/*
 * Holds a settings file's path, its raw JSON text and the parsed Newtonsoft JObject, replacing
 * null inputs with an empty string or an empty JObject.
 */
namespace ModelingCommands
{
    internal sealed class AeaRemoteSettingsSnapshot
    {
        internal AeaRemoteSettingsSnapshot(string filePath, string rawJson, Newtonsoft.Json.Linq.JObject root)
        {
            FilePath = filePath ?? string.Empty;
            RawJson = rawJson ?? string.Empty;
            Root = root ?? new Newtonsoft.Json.Linq.JObject();
        }

        internal string FilePath { get; }
        internal string RawJson { get; }
        internal Newtonsoft.Json.Linq.JObject Root { get; }
    }
}
