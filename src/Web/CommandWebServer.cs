/*
 * Hosts a local HTTP server for the command web page and its JSON API. Start launches a background
 * accept loop. Each request runs in its own thread-pool task, which checks the Origin header and
 * parses an optional JSON body. It then routes the method and path through Dispatch and writes the
 * result as HTML or JSON. Command routes store options in CommandInputBridge and queue the Rhino
 * command, returning at once. Routes that read or edit document objects block in OnUiThread until
 * the UI thread answers.
 */
using System.Net;
using System.Text;
using ModelingCommands.Seam;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;

namespace ModelingCommands.Web;

/// <summary>
/// 本机 Web UI 服务：提供 Web/index.html、textdot-editor.html 以及前端调用的 JSON 接口。
/// </summary>
internal sealed class CommandWebServer : IDisposable
{
    private readonly int _port;
    /// <summary>
    /// The listener is null before Start and after Dispose. Start creates a new one when the field
    /// is null or its listener has stopped.
    /// </summary>
    private HttpListener? _listener;

    public CommandWebServer(int port)
    {
        _port = port;
    }

    public string BaseUrl => $"http://localhost:{_port}/";

    public void Start()
    {
        // Calling Start while the server is already listening does nothing.
        if (_listener is not null && _listener.IsListening)
        {
            return;
        }

        var listener = new HttpListener();
        // The prefix is localhost on the given port, so only requests addressed to that host name
        // are received.
        listener.Prefixes.Add(BaseUrl);
        listener.Start();
        _listener = listener;
        // The loop receives this listener instance rather than the field, so clearing the field
        // does not affect it. Closing the listener is what ends the loop.
        _ = Task.Run(() => AcceptLoop(listener));
    }

    public void Dispose()
    {
        try
        {
            // Errors from Close are ignored. Closing makes GetContextAsync fail, which ends
            // AcceptLoop.
            _listener?.Close();
        }
        catch
        {
        }

        _listener = null;
    }

    private static async Task AcceptLoop(HttpListener listener)
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                // Any failure to get a context, including a closed listener, ends the loop for
                // good.
                context = await listener.GetContextAsync().ConfigureAwait(false);
            }
            catch
            {
                return;
            }

            // Handlers are not awaited, so several requests can be served at the same time.
            _ = Task.Run(() => Handle(context));
        }
    }

    private static void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        // The path has its leading slash removed, so /api/textdot becomes api/textdot. The root
        // becomes empty, which matches the "GET " route.
        var path = request.Url?.AbsolutePath.TrimStart('/') ?? string.Empty;
        // 只接受本服务页面（同源）发来的请求；回调地址由其一次性 session 保护，可由登录网页跨站调用。
        var origin = request.Headers["Origin"];
        if (origin is not null && path != "api/plugin-auth/callback" &&
            !string.Equals(origin, request.Url?.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            Write(context, 403, "application/json", JsonConvert.SerializeObject(new { error = "拒绝跨站请求: " + origin }));
            return;
        }

        try
        {
            var body = new JObject();
            // An empty or whitespace-only body stays an empty JObject, so routes read missing keys
            // as null.
            if (request.HasEntityBody)
            {
                using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
                var text = reader.ReadToEnd();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    // Malformed JSON throws a JsonException subtype, which the catch below answers
                    // with 400.
                    body = JObject.Parse(text);
                }
            }

            // The route key is the HTTP method, a space and the path, such as "POST
            // api/run/beizhu". The query string is not part of it.
            var result = Dispatch(request.HttpMethod + " " + path, request, body);
            if (result is null)
            {
                Write(context, 404, "application/json", JsonConvert.SerializeObject(new { error = "未找到: " + path }));
            }
            else if (result is string html)
            {
                Write(context, 200, "text/html", html);
            }
            else
            {
                Write(context, 200, "application/json", JsonConvert.SerializeObject(result));
            }
        }
        catch (Exception ex)
        {
            // Argument, JSON and format errors are answered as 400; any other exception, such as
            // the OnUiThread timeout or a missing file, becomes 500.
            var status = ex is ArgumentException or JsonException or FormatException ? 400 : 500;
            Write(context, status, "application/json", JsonConvert.SerializeObject(new { error = ex.Message }));
        }
    }

    /// <summary>返回 null 表示 404；string 为 HTML；其余对象序列化为 JSON。</summary>
    private static object? Dispatch(string route, HttpListenerRequest request, JObject b)
    {
        switch (route)
        {
            // An empty path after trimming means the site root.
            case "GET ":
                return CommandWebPage.Html;
            case "GET textdot-editor.html":
                // The editor page is read from a Web folder next to the plugin assembly on every
                // request. If the file is missing, the exception is answered with 500.
                return File.ReadAllText(Path.Combine(Path.GetDirectoryName(typeof(CommandWebServer).Assembly.Location) ?? string.Empty, "Web", "textdot-editor.html"), Encoding.UTF8);

            case "POST api/run/bianhao":
                // Each run route first stores its options in CommandInputBridge and then starts
                // the command through RunCommand.
                CommandInputBridge.SetBianhaoPrefix((string?)b["prefix"]);
                return RunCommand("bianhao");
            case "POST api/run/bianhao_click":
                // Only the first character of startSuffix is used, defaulting to 'A'. startNumber
                // defaults to 1, and an unparsable mode falls back to Number.
                var suffix = (string?)b["startSuffix"];
                CommandInputBridge.SetBianhaoClickOptions(new BianhaoClickOptions(
                    (string?)b["prefix"],
                    (string?)b["prefixToNumberSeparator"],
                    (int?)b["startNumber"] ?? 1,
                    (string?)b["numberToSuffixSeparator"],
                    string.IsNullOrEmpty(suffix) ? 'A' : suffix[0],
                    Enum.TryParse<BianhaoClickIncrementMode>((string?)b["mode"], true, out var incrementMode) ? incrementMode : BianhaoClickIncrementMode.Number));
                return RunCommand("bianhao_click");
            case "POST api/run/beizhu":
                CommandInputBridge.SetBeizhuOptions(new BeizhuOptions(
                    (string?)b["thickness"], (bool?)b["thicknessEnabled"] ?? false,
                    (string?)b["color"], (bool?)b["colorEnabled"] ?? false, (bool?)b["colorFromLayer"] ?? false,
                    (string?)b["layout"], (bool?)b["layoutEnabled"] ?? false,
                    (string?)b["height"], (bool?)b["heightEnabled"] ?? false,
                    (string?)b["others"], (bool?)b["othersEnabled"] ?? false));
                return RunCommand("beizhu");
            case "POST api/run/JiaGongTu":
                CommandInputBridge.SetJiaGongTuDistance((string?)b["distance"]);
                CommandInputBridge.SetJiaGongTuDimStyle((string?)b["dimStyle"]);
                CommandInputBridge.SetJiaGongTuInPlace((bool?)b["inPlace"] ?? true);
                CommandInputBridge.SetJiaGongTuApplyCommonNotes((bool?)b["applyCommonNotes"] ?? true);
                CommandInputBridge.SetJiaGongTuThicknessLines((bool?)b["thicknessLines"] ?? false);
                CommandInputBridge.SetJiaGongTuForceFlattenZ0((bool?)b["forceFlattenZ0"] ?? false);
                CommandInputBridge.SetJiaGongTuSkipEmpty((bool?)b["skipEmpty"] ?? false);
                CommandInputBridge.SetJiaGongTuNotes(new JiaGongTuNoteOptions(
                    (string?)b["company"], (string?)b["projectName"], (string?)b["thickness"], (string?)b["color"],
                    (bool?)b["colorFromLayer"] ?? false, (string?)b["brightColor"], (string?)b["punchingPlate"],
                    (string?)b["specialRib"], (string?)b["extraFrame"], (string?)b["laserCutting"], (string?)b["designer"],
                    (string?)b["layoutDistance"], (string?)b["approver"], (string?)b["drawingDate"], (string?)b["unit"],
                    (string?)b["remark"], (string?)b["techRequirement"], (string?)b["specialNote"],
                    (string?)b["layoutStart1"], (string?)b["layoutStart2"], (string?)b["layoutStart3"],
                    (string?)b["cornerHoleCount"], (string?)b["cornerHoleSpacing"], (string?)b["cornerHoleDiameter"],
                    (string?)b["cornerHoleEdgeDistance"], (string?)b["detailFoldHeight"], (string?)b["detailCodeHeight"]));
                return RunCommand("JiaGongTu");
            case "POST api/run/JiaofengZhebian":
                // Each missing seam field gets a default, for example seamLength 60 and foldHeight
                // 20. directionMode is matched case-insensitively and falls back to Centered.
                CommandInputBridge.SetSeamOptions(new SeamWorkflowOptions(
                    (double?)b["seamLength"] ?? 60.0,
                    Enum.TryParse<SeamDirectionMode>((string?)b["directionMode"], true, out var directionMode) ? directionMode : SeamDirectionMode.Centered,
                    (double?)b["foldHeight"] ?? 20.0,
                    (bool?)b["createAnnotations"] ?? false,
                    (double?)b["upperStartLength"] ?? 150.0,
                    (double?)b["lowerStartLength"] ?? 50.0,
                    (double?)b["holeInterval"] ?? 70.0,
                    (double?)b["holeHeight"] ?? 5.0,
                    (double?)b["textHeight"] ?? 30.0));
                return RunCommand("JiaofengZhebian");
            case "POST api/run/JiandanZhebian":
                // height is required here; if it is missing the ArgumentException produces a 400
                // and the command is not started.
                CommandInputBridge.SetJiandanHeight((double?)b["height"] ?? throw new ArgumentException("缺少 height"));
                return RunCommand("JiandanZhebian");
            case "POST api/run/ZidongZhebian":
                // Unlike JiandanZhebian, height is optional here, and without it the stored height
                // is left as it is.
                if ((double?)b["height"] is double zidongHeight)
                {
                    CommandInputBridge.SetJiandanHeight(zidongHeight);
                }
                CommandInputBridge.SetZidongAutoDetect((bool?)b["autoDetect"] ?? false);
                CommandInputBridge.SetZidongLeastLength((double?)b["leastLength"] ?? 30.0);
                return RunCommand("ZidongZhebian");

            case "GET api/settings/axon":
                var axon = CommandInputBridge.GetJiaGongTuAxonSettings();
                return new { azimuthDeg = axon.AzimuthDeg, pitchDeg = axon.PitchDeg, scaleFactor = axon.ScaleFactor };
            case "POST api/settings/axon":
                CommandInputBridge.SetJiaGongTuAxonSettings((double?)b["azimuthDeg"], (double?)b["pitchDeg"], (double?)b["scaleFactor"]);
                // Each settings POST answers by dispatching the matching GET, so the reply shows
                // the stored values after the update.
                return Dispatch("GET api/settings/axon", request, b);
            case "GET api/settings/bianhao-click":
                var separators = CommandInputBridge.GetBianhaoClickSettings();
                return new { prefixToNumberSeparator = separators.PrefixToNumberSeparator, numberToSuffixSeparator = separators.NumberToSuffixSeparator };
            case "POST api/settings/bianhao-click":
                CommandInputBridge.SetBianhaoClickSeparators((string?)b["prefixToNumberSeparator"], (string?)b["numberToSuffixSeparator"]);
                return Dispatch("GET api/settings/bianhao-click", request, b);
            case "GET api/settings/textdot-doubleclick":
                return new { enabled = CommandInputBridge.GetTextDotDoubleClickEditEnabled() };
            case "POST api/settings/textdot-doubleclick":
                var enabled = (bool?)b["enabled"] ?? false;
                CommandInputBridge.SetTextDotDoubleClickEditEnabled(enabled);
                // The flag is stored at once, but the manager is updated later on the UI thread,
                // so the reply does not wait for that.
                RhinoApp.InvokeOnUiThread((Action)(() => TextDotDoubleClickManager.ApplySetting(enabled)));
                return new { enabled };

            case "GET api/textdot":
                var readId = ParseId(request.QueryString["id"]);
                // The lookup runs on the UI thread through OnUiThread. An unknown id or an object
                // that is not a TextDot throws ArgumentException, which is answered with 400.
                return OnUiThread(() => RhinoDoc.ActiveDoc?.Objects.FindId(readId)?.Geometry is TextDot dot
                    ? new { id = readId, text = dot.Text, secondaryText = dot.SecondaryText }
                    : throw new ArgumentException("未找到 TextDot: " + readId));
            case "POST api/textdot":
                // This route reads the id from the JSON body, while the GET route reads it from
                // the query string.
                var writeId = ParseId((string?)b["id"]);
                return OnUiThread(() =>
                {
                    var doc = RhinoDoc.ActiveDoc;
                    if (doc?.Objects.FindId(writeId)?.Geometry is not TextDot dot)
                    {
                        throw new ArgumentException("未找到 TextDot: " + writeId);
                    }

                    // A duplicate is edited and swapped in with Replace. A missing text field
                    // becomes an empty string, which clears it on the dot.
                    var edited = (TextDot)dot.Duplicate();
                    edited.Text = (string?)b["text"] ?? string.Empty;
                    edited.SecondaryText = (string?)b["secondaryText"] ?? string.Empty;
                    // Replace's result is logged and returned as ok instead of being thrown, so a
                    // failed replace still answers 200.
                    var ok = doc.Objects.Replace(writeId, edited);
                    TextDotEditorDiagnostics.Log("WebServer", $"保存 TextDot {writeId:D}: {(ok ? "成功" : "失败")}");
                    doc.Views.Redraw();
                    return new { ok };
                });
            case "GET api/textdot/diagnostics":
                return new { log = TextDotEditorDiagnostics.Dump() };
            case "POST api/textdot/diagnostics/clear":
                TextDotEditorDiagnostics.Clear();
                return new { ok = true };
            case "POST api/textdot/close":
                TextDotEditorCommand.CloseActiveWindow();
                return new { ok = true };

            case "GET api/plugin-auth/callback":
            case "POST api/plugin-auth/callback":
                // Each value comes from the query string first and from the JSON body otherwise,
                // so either a GET or a POST can complete a session.
                string? Value(string key) => request.QueryString[key] ?? (string?)b[key];
                // A missing or non-numeric expires_in becomes 0. ok is false for unknown, reused
                // or token-less sessions.
                return new
                {
                    ok = PluginEmbeddedOnboardingRegistry.TryComplete(
                        Value("session"), Value("access_token"), Value("refresh_token"), Value("token_type"),
                        int.TryParse(Value("expires_in"), out var expiresIn) ? expiresIn : 0)
                };

            case "GET api/update/status":
                return PluginUpdateService.GetUpdateStatus();
            case "POST api/update/download":
                return PluginUpdateService.DownloadLatestPackage();
            case "GET api/aea/history":
                return AeaExpandHistoryStore.LoadRecent();
            case "POST api/aea/history/delete":
                return new { ok = AeaExpandHistoryStore.DeleteById((string?)b["id"]) };
            case "GET api/aea/defaults":
                return DefaultsJson(AeaRemoteSettingsStore.LoadSimpleCommandDefaults());
            case "POST api/aea/defaults":
                // Missing values are passed as NaN, and the reply is built from the defaults that
                // the save call returns.
                return DefaultsJson(AeaRemoteSettingsStore.SaveSimpleCommandDefaults(
                    (double?)b["thickness"] ?? double.NaN, (double?)b["foldHeightMin"] ?? double.NaN, (double?)b["foldHeightMax"] ?? double.NaN));
        }

        // Any other route falls through to 404, including a known path used with the wrong method.
        return null;
    }

    private static object RunCommand(string englishName)
    {
        // In a Rhino script, the leading ! cancels any running command and the _ prefix selects
        // the English command name. The script is queued, so the reply only confirms that the
        // command was started.
        RhinoApp.InvokeOnUiThread((Action)(() => RhinoApp.RunScript("! _" + englishName, false)));
        return new { started = englishName };
    }

    private static T OnUiThread<T>(Func<T> work)
    {
        var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        RhinoApp.InvokeOnUiThread((Action)(() =>
        {
            try
            {
                done.SetResult(work());
            }
            catch (Exception ex)
            {
                done.SetException(ex);
            }
        }));
        // The request thread blocks for up to 30 seconds. On timeout the queued work can still run
        // later, but the client already gets a 500 with the timeout message.
        if (Task.WaitAny(new Task[] { done.Task }, TimeSpan.FromSeconds(30)) < 0)
        {
            throw new TimeoutException("Rhino 主线程无响应。");
        }

        // GetResult rethrows the work's own exception rather than an AggregateException, so Handle
        // maps its real type to a status code.
        return done.Task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// A missing or malformed id throws ArgumentException, which is answered with 400.
    /// </summary>
    private static Guid ParseId(string? text) =>
        Guid.TryParse(text, out var id) ? id : throw new ArgumentException("无效的 id: " + text);

    private static object DefaultsJson(AeaSimpleCommandDefaults d) =>
        new { thickness = d.Thickness, foldHeightMin = d.FoldHeightMin, foldHeightMax = d.FoldHeightMax, filePath = d.FilePath };

    private static void Write(HttpListenerContext context, int status, string contentType, string text)
    {
        try
        {
            // The UTF-8 bytes are counted before sending so Content-Length is exact; each Chinese
            // character takes three bytes.
            var bytes = Encoding.UTF8.GetBytes(text);
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType + "; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            // Closing the response completes the send. Any failure in this block, such as a
            // dropped connection, is ignored.
            context.Response.Close();
        }
        catch
        {
        }
    }
}
