/*
 * Gates command access on a login session that is saved as JSON in the application-data folder.
 * EnsureCommandAccess passes immediately when the saved session is valid. Otherwise it shows the
 * login dialog, converts the result to a StoredSession and saves it. It returns false when no
 * valid session results. A session holds either GuideSession tokens or an ApiKeyOnly entry whose
 * key is read from LorlariaRemoteSettings.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Rhino;
using Rhino.UI;

namespace ModelingCommands;

// 保存插件登录会话（Guide 会话令牌，或已通过校验的 LORLARIA API Key），命令运行前据此放行。
internal static class PluginAuthManager
{
    private static string SessionFilePath =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "ModelingCommands",
            "PluginAuthSession.json");

    public static void Initialize()
    {
        RhinoApp.WriteLine(IsValid(LoadSession())
            ? "[ModelingCommands] 已找到登录会话。"
            : "[ModelingCommands] 未登录：运行命令时将打开登录窗口。");
    }

    public static bool EnsureCommandAccess(string commandName)
    {
        if (IsValid(LoadSession()))
            return true;

        // A canceled or unrecognized login result maps to null, which fails IsValid, so nothing is
        // saved.
        var session = FromLoginResult(ShowLoginDialog());
        if (!IsValid(session))
            return false;

        // SaveSession only logs write errors, so access is still granted for this run even if the
        // session cannot be stored.
        SaveSession(session);
        return true;
    }

    public static void NotifyCommandSuccess(string commandName)
    {
        // 会话不按命令计次或续期：命令成功无需记录。
    }

    private static PluginLoginResult ShowLoginDialog()
    {
        // The assembly version is passed as text, and it is empty when the version is unavailable.
        var version = typeof(PluginAuthManager).Assembly.GetName().Version?.ToString() ?? string.Empty;
        var dialog = new PluginLoginDialog(new PluginAuthClient(), Environment.MachineName, version);
        var owner = RhinoEtoApp.MainWindow;
        // The dialog is shown modal over Rhino's main window when that window exists.
        return owner != null ? dialog.ShowModal(owner) : dialog.ShowModal();
    }

    private static StoredSession FromLoginResult(PluginLoginResult result)
    {
        if (result?.AccessKind == PluginAccessKind.GuideSession)
        {
            return new StoredSession
            {
                access_kind = PluginAccessKind.GuideSession,
                access_token = result.AccessToken,
                refresh_token = result.RefreshToken,
                token_type = result.TokenType,
                expires_in = result.ExpiresInSeconds,
                saved_at_utc = DateTime.UtcNow,
                user = result.User
            };
        }

        if (result?.AccessKind == PluginAccessKind.ApiKeyOnly)
        {
            // 对话框已在校验通过后写入 API Key。
            return new StoredSession
            {
                access_kind = PluginAccessKind.ApiKeyOnly,
                api_key = LorlariaRemoteSettings.GetApiKey(),
                saved_at_utc = DateTime.UtcNow
            };
        }

        return null;
    }

    // Guide 会话须有令牌且未过期（expires_in 为 0 表示服务端未给出有效期）；API Key 会话须有已校验的 Key。
    private static bool IsValid(StoredSession session)
    {
        if (session?.access_kind == PluginAccessKind.GuideSession)
        {
            // Expiry is counted from saved_at_utc. For example, expires_in = 3600 saved at time T
            // stays valid until T plus one hour.
            return !string.IsNullOrWhiteSpace(session.access_token) &&
                   (session.expires_in <= 0 || session.saved_at_utc.AddSeconds(session.expires_in) > DateTime.UtcNow);
        }

        return session?.access_kind == PluginAccessKind.ApiKeyOnly && !string.IsNullOrWhiteSpace(session.api_key);
    }

    private static StoredSession LoadSession()
    {
        try
        {
            // A missing, unreadable or unparsable file gives null, which IsValid rejects, so the
            // login dialog opens again.
            return File.Exists(SessionFilePath)
                ? JsonConvert.DeserializeObject<StoredSession>(File.ReadAllText(SessionFilePath))
                : null;
        }
        catch
        {
            return null;
        }
    }

    private static void SaveSession(StoredSession session)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SessionFilePath)!);
            File.WriteAllText(SessionFilePath, JsonConvert.SerializeObject(session, Formatting.Indented));
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"保存登录会话失败: {ex.Message}");
        }
    }

    private sealed class StoredSession
    {
        /// <summary>
        /// The property names are the JSON keys on disk. If one is renamed, existing session files
        /// load that value as its default.
        /// </summary>
        public PluginAccessKind access_kind { get; set; }
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public string token_type { get; set; }
        public int expires_in { get; set; }
        public DateTime saved_at_utc { get; set; }
        public string api_key { get; set; }
        public PluginAuthUserInfo user { get; set; }
    }
}
