/*
 * Plain data holders for the login service's JSON payloads, plus PluginLoginResult, which the
 * login flow hands to PluginAuthManager.
 */
namespace ModelingCommands;

// 登录服务 /auth/guide/* 与 LORLARIA API Key 账号接口的 JSON 数据（成员名与服务端字段一致）。
internal sealed class PluginSendSMSResponse
{
    public string verification_id { get; set; }
    public int cooldown_seconds { get; set; }
}

internal sealed class PluginAuthLoginResponse
{
    public string access_token { get; set; }
    public string refresh_token { get; set; }
    public string token_type { get; set; }
    public int expires_in { get; set; }
}

internal sealed class PluginAuthUserInfo
{
    public string phone { get; set; }
    public string status { get; set; }
    public bool has_password { get; set; }
}

internal sealed class PluginGuideAccountResponse
{
    public PluginAuthUserInfo user { get; set; }
}

internal sealed class PluginApiErrorResponse
{
    public string detail { get; set; }
    public string error { get; set; }
    public string message { get; set; }
    public string code { get; set; }
}

// GetApiKeyAccount 目前没有调用方读取其字段。
internal sealed class PluginApiKeyAccountResponse
{
}

internal sealed class PluginLoginResult
{
    /// <summary>
    /// PluginAuthManager saves a session only for GuideSession or ApiKeyOnly. The token fields are
    /// used only for GuideSession.
    /// </summary>
    public PluginAccessKind AccessKind { get; init; }
    public string AccessToken { get; init; }
    public string RefreshToken { get; init; }
    public string TokenType { get; init; }
    /// <summary>
    /// This value is copied to StoredSession.expires_in, where 0 or less counts as never expiring.
    /// </summary>
    public int ExpiresInSeconds { get; init; }
    public PluginAuthUserInfo User { get; init; }
}
