/*
 * Shows a password-setup page in an embedded browser window and waits for the web server's
 * callback to deliver tokens. CreateSessionId registers a pending completion under a fresh id.
 * Either the callback calls TryComplete with that id, or closing the window calls Cancel. Both
 * remove the entry first, so it resolves at most once. RunAsync opens the window on the UI thread,
 * awaits the completion, and closes the window if it is still open.
 */
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace ModelingCommands;

internal sealed class PluginEmbeddedOnboardingRequest
{
    public string SessionId { get; init; }
    public string StartUrl { get; init; }
    public string Title { get; init; }
}

internal sealed class PluginEmbeddedOnboardingResult
{
    public bool Success { get; init; }
    public string Message { get; init; }
    public string AccessToken { get; init; }
    public string RefreshToken { get; init; }
    public string TokenType { get; init; }
    public int ExpiresInSeconds { get; init; }
}

// 内嵌网页设密码流程的会话表：Web 服务的 api/plugin-auth/callback?session= 用新令牌完成对应会话。
internal static class PluginEmbeddedOnboardingRegistry
{
    private static readonly ConcurrentDictionary<string, TaskCompletionSource<PluginEmbeddedOnboardingResult>> Sessions = new();

    public static string CreateSessionId()
    {
        var sessionId = Guid.NewGuid().ToString("N");
        // Continuations run asynchronously, so the web-server thread that completes a session does
        // not run RunAsync's remaining code inline.
        Sessions[sessionId] = new TaskCompletionSource<PluginEmbeddedOnboardingResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        return sessionId;
    }

    public static bool TryComplete(string sessionId, string accessToken, string refreshToken, string tokenType, int expiresInSeconds)
    {
        // TryRemove makes each id single-use. A repeated callback, or one after Cancel, returns
        // false. A blank token type defaults to Bearer, and a null refresh token becomes empty.
        if (string.IsNullOrWhiteSpace(sessionId) || string.IsNullOrWhiteSpace(accessToken) ||
            !Sessions.TryRemove(sessionId, out var completion))
            return false;

        return completion.TrySetResult(new PluginEmbeddedOnboardingResult
        {
            Success = true,
            Message = string.Empty,
            AccessToken = accessToken,
            RefreshToken = refreshToken ?? string.Empty,
            TokenType = string.IsNullOrWhiteSpace(tokenType) ? "Bearer" : tokenType,
            ExpiresInSeconds = expiresInSeconds
        });
    }

    internal static Task<PluginEmbeddedOnboardingResult> GetCompletion(string sessionId)
    {
        // Returns null for unknown or already finished ids, and RunAsync reports that as an
        // invalid session.
        return sessionId != null && Sessions.TryGetValue(sessionId, out var completion) ? completion.Task : null;
    }

    internal static void Cancel(string sessionId, string message)
    {
        if (sessionId != null && Sessions.TryRemove(sessionId, out var completion))
            completion.TrySetResult(new PluginEmbeddedOnboardingResult { Success = false, Message = message });
    }
}

internal static class PluginEmbeddedOnboardingFlow
{
    public static async Task<PluginEmbeddedOnboardingResult> RunAsync(PluginEmbeddedOnboardingRequest request)
    {
        var completion = PluginEmbeddedOnboardingRegistry.GetCompletion(request?.SessionId);
        // A null request gives a null session id and so a null completion, so request.StartUrl is
        // read only when request is not null.
        if (completion == null || !Uri.TryCreate(request.StartUrl, UriKind.Absolute, out var startUri))
            return new PluginEmbeddedOnboardingResult { Success = false, Message = "设密码流程会话无效。" };

        Form form = null;
        bool closed = false;
        // AsyncInvoke returns before the form exists, so form can still be null when the
        // completion arrives.
        Application.Instance.AsyncInvoke(() =>
        {
            form = new Form
            {
                Title = request.Title ?? string.Empty,
                Resizable = true,
                ClientSize = new Size(960, 720),
                Content = new WebView { Url = startUri }
            };
            // Closing the window by hand cancels the session, which completes the awaited task
            // with Success = false.
            form.Closed += (_, _) =>
            {
                closed = true;
                PluginEmbeddedOnboardingRegistry.Cancel(request.SessionId, "设密码窗口已关闭，流程未完成。");
            };
            form.Show();
        });

        // After ConfigureAwait(false) the method continues off the UI thread, so closing the form
        // is posted back with AsyncInvoke.
        var result = await completion.ConfigureAwait(false);
        Application.Instance.AsyncInvoke(() =>
        {
            // closed prevents a second Close on a form the user has already closed.
            if (form != null && !closed)
                form.Close();
        });
        return result;
    }
}
