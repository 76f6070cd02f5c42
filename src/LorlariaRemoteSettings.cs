/*
 * Keeps the remote-service API key as trimmed text in a file under the user's application-data
 * folder. If no key is stored, EnsureApiKey asks for one at the command line and saves it.
 */
using System;
using System.IO;
using Rhino.Input;
using Rhino.Input.Custom;

namespace ModelingCommands
{
    internal static class LorlariaRemoteSettings
    {
        private static string ApiKeyFilePath =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "ModelingCommands",
                "lorlaria-api-key.txt");

        internal static string GetApiKey()
        {
            try
            {
                // A missing file and a read error both give an empty string, which EnsureApiKey
                // treats as no key.
                return File.Exists(ApiKeyFilePath) ? File.ReadAllText(ApiKeyFilePath).Trim() : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static void SetApiKey(string apiKey)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ApiKeyFilePath)!);
            File.WriteAllText(ApiKeyFilePath, (apiKey ?? string.Empty).Trim());
        }

        internal static string EnsureApiKey(LorlariaRemoteFlavor flavor)
        {
            var apiKey = GetApiKey();
            if (!string.IsNullOrWhiteSpace(apiKey))
                return apiKey;

            using var get = new GetString();
            get.SetCommandPrompt($"输入 {flavor?.CommandDisplayName} 使用的 LORLARIA API Key");
            // If the prompt is canceled or only whitespace is entered, the method returns null and
            // writes nothing. A non-blank key is saved for later runs.
            if (get.Get() != GetResult.String)
                return null;

            apiKey = (get.StringResult() ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(apiKey))
                return null;

            SetApiKey(apiKey);
            return apiKey;
        }
    }
}
