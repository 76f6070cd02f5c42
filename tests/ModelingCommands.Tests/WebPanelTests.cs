/*
 * Exercises the local HTTP command server end to end through a real HttpClient. Each test gets its
 * own CommandWebServer on port 5197 and a client bound to its base URL, and both are disposed
 * afterwards. Requests whose handlers touch the Rhino document are awaited through Pump, which
 * keeps running the UI queue until the request finishes. Settings and history tests first point
 * the app-data folder at a fresh temp folder, so files written by other tests don't leak in.
 * Results are checked through status codes, returned JSON, written files and state read back from
 * CommandInputBridge and AeaExpandHistoryStore.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ModelingCommands;
using ModelingCommands.Web;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace ModelingCommands.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test starts and disposes its own server.
/// </summary>
public class WebPanelTests : IDisposable
{
    // 另用一个端口，避免与正在运行的宿主（5155）冲突。
    private readonly CommandWebServer _server = new(5197);
    private readonly HttpClient _http = new();

    public WebPanelTests()
    {
        _server.Start();
        // Relative paths such as "" and "api/textdot" in the tests resolve against this address.
        _http.BaseAddress = new Uri(_server.BaseUrl);
    }

    public void Dispose()
    {
        _http.Dispose();
        _server.Dispose();
    }

    // 等待请求时运行 UI 队列（宿主主线程的角色）。
    private static async Task<T> Pump<T>(Task<T> task)
    {
        // Handlers that queue work for the main thread only finish once RhinoApp.Wait runs that
        // queue here, so awaiting the task directly would not see them complete.
        while (!task.IsCompleted)
        {
            RhinoApp.Wait();
            await Task.Delay(5);
        }

        // The task has already completed here, so this returns its value or rethrows its
        // exception.
        return await task;
    }

    [Fact]
    public async Task RootServesTheCommandPage()
    {
        var html = await _http.GetStringAsync("");
        Assert.Equal(CommandWebPage.Html, html);
        Assert.Contains("api/run/bianhao", html);
    }

    [Fact]
    public async Task BianhaoFormSetsPrefixAndRunsCommandBehindTheGate()
    {
        _ = new BianhaoCommand();
        var output = new StringWriter();
        var previousOut = Console.Out;
        Console.SetOut(output);
        // Empty input means any prompt the command reads gets no answers.
        Console.SetIn(new StringReader(string.Empty));
        try
        {
            var response = await _http.PostAsJsonAsync("api/run/bianhao", new { prefix = " P7 " });
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // Runs the command the POST queued, after the response has already come back.
            RhinoApp.Wait();
        }
        finally
        {
            Console.SetOut(previousOut);
        }

        // No sign-in has happened, so the gate cancels the command and prints this message.
        Assert.Contains("登录未完成，命令已取消。", output.ToString());
        Assert.True(CommandInputBridge.TryConsumeBianhaoPrefix(out var prefix));
        // The posted " P7 " is stored trimmed, and consuming it clears it.
        Assert.Equal("P7", prefix);
    }

    [Fact]
    public async Task DoubleClickSettingFormWritesItsIniFile()
    {
        var dir = TestEnv.NewAppData();
        var response = await _http.PostAsJsonAsync("api/settings/textdot-doubleclick", new { enabled = true });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The ini file lands in the fresh folder returned by NewAppData.
        Assert.Contains("DoubleClickEditEnabled=true", File.ReadAllText(Path.Combine(dir, "TextDotEditorSettings.ini")));
        Assert.True(CommandInputBridge.GetTextDotDoubleClickEditEnabled());
    }

    [Fact]
    public async Task EditorEndpointsReadAndWriteTheTextDotInTheActiveDocument()
    {
        var doc = RhinoDoc.OpenNew();
        var id = doc.Objects.AddTextDot(new TextDot("A-1", new Point3d(1, 2, 0)), doc.CreateDefaultAttributes());

        var read = JsonNode.Parse(await Pump(_http.GetStringAsync("api/textdot?id=" + id)))!;
        Assert.Equal("A-1", (string)read["text"]!);

        var response = await Pump(_http.PostAsJsonAsync("api/textdot", new { id = id.ToString(), text = "B-2", secondaryText = "备注" }));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // Reading through RhinoDoc.ActiveDoc shows the endpoint edited the active document created
        // by OpenNew.
        var dot = (TextDot)RhinoDoc.ActiveDoc.Objects.FindId(id).Geometry;
        Assert.Equal("B-2", dot.Text);
        Assert.Equal("备注", dot.SecondaryText);
    }

    [Fact]
    public async Task ReadingAnIdThatIsNoTextDotIsABadRequest()
    {
        RhinoDoc.OpenNew();
        // A random Guid matches no object in the new document.
        var response = await Pump(_http.GetAsync("api/textdot?id=" + Guid.NewGuid()));
        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
    }

    [Fact]
    public async Task AeaHistoryTableReadsTheRecordsNamesAndDeletesOneRecord()
    {
        TestEnv.NewAppData();
        AeaExpandHistoryStore.Append(new AeaExpandHistoryRecord { Id = "a1", FileName = "tray.3dm", ModelNumber = "A_1", Status = "已完成", CostText = "$0.33", AreaText = "0.17 m²", BendKnifeCount = 4, GrooveCount = 2, GrooveLengthMeters = 1.2, WeldLengthMeters = 0.12 });
        AeaExpandHistoryStore.Append(new AeaExpandHistoryRecord { Id = "a2", ModelNumber = "A_2" });
        // The page is fetched so its script can be checked for reading every field as r.<key>.
        var html = await _http.GetStringAsync("");

        var record = JsonNode.Parse(await _http.GetStringAsync("api/aea/history"))!.AsArray().Single(r => (string)r!["id"]! == "a1")!;
        // JSON keys are snake_case, and each one must be present in record a1, which has all
        // fields filled.
        foreach (var key in new[] { "id", "file_name", "model_number", "order_time_utc", "status", "cost_text", "area_text", "bend_knife_count", "groove_count", "groove_length_meters", "weld_length_meters" })
        {
            Assert.Contains("r." + key, html);
            Assert.NotNull(record[key]);
        }

        Assert.True((bool)JsonNode.Parse(await (await _http.PostAsJsonAsync("api/aea/history/delete", new { id = "a1" })).Content.ReadAsStringAsync())!["ok"]!);
        Assert.Equal("a2", Assert.Single(AeaExpandHistoryStore.LoadRecent()).Id);
        // The page has no account form, and the server answers its path with 404.
        Assert.DoesNotContain("api/aea/account", html);
        Assert.Equal(HttpStatusCode.NotFound, (await _http.PostAsJsonAsync("api/aea/account", new { apiKey = "k" })).StatusCode);
    }

    [Fact]
    public async Task AeaHistoryThatCannotBeReadIsNeitherOverwrittenByADeleteNorByANewRecord()
    {
        var dir = TestEnv.NewAppData();
        Directory.CreateDirectory(dir);
        // A truncated JSON array makes the history file unreadable.
        File.WriteAllText(AeaExpandHistoryStore.FilePath, "[{\"Id\":\"a1\"");

        var deleted = JsonNode.Parse(await (await _http.PostAsJsonAsync("api/aea/history/delete", new { id = "a1" })).Content.ReadAsStringAsync())!;
        AeaExpandHistoryStore.Append(new AeaExpandHistoryRecord { Id = "a2" });

        Assert.False((bool)deleted["ok"]!);
        // Both the failed delete and the Append leave the file's text exactly as written.
        Assert.Equal("[{\"Id\":\"a1\"", File.ReadAllText(AeaExpandHistoryStore.FilePath));
    }

    [Fact]
    public async Task RequestsFromAnotherSitesPageAreRefusedButTheSignInCallbackIsNot()
    {
        // Clears any prefix left by an earlier test, so the check after the refused POST means
        // something.
        CommandInputBridge.TryConsumeBianhaoPrefix(out _);
        async Task<HttpStatusCode> Post(string path, string origin)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(new { prefix = "X" }) };
            request.Headers.Add("Origin", origin);
            return (await _http.SendAsync(request)).StatusCode;
        }

        Assert.Equal(HttpStatusCode.Forbidden, await Post("api/run/bianhao", "http://evil.example"));
        Assert.False(CommandInputBridge.TryConsumeBianhaoPrefix(out _));
        // The sign-in callback is accepted from a foreign Origin.
        Assert.Equal(HttpStatusCode.OK, await Post("api/plugin-auth/callback?session=none", "https://auth.example"));
        // The server's own base URL, without its trailing slash, is accepted as Origin.
        Assert.Equal(HttpStatusCode.OK, await Post("api/textdot/diagnostics/clear", _server.BaseUrl.TrimEnd('/')));
    }

    [Fact]
    public async Task SecondStartKeepsServing()
    {
        // Calling Start on an already running server leaves it serving.
        _server.Start();
        Assert.Equal(HttpStatusCode.OK, (await _http.GetAsync("")).StatusCode);
    }

    [Fact]
    public async Task UnknownPathIsNotFound()
    {
        Assert.Equal(HttpStatusCode.NotFound, (await _http.GetAsync("api/nothing-here")).StatusCode);
    }
}
