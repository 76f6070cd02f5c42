/*
 * Drives three UI jobs with answers typed on Console.In: the AEASetting dialog, the TextDot editor
 * command, and the double-click mouse callback that hands a dot to the editor. Each test gets a
 * new app-data folder and a plug-in whose private _webServer is replaced by one on a free loopback
 * port. The constructor also clears the pending editor target and the diagnostics log. Editor
 * windows are found in WindowConsole.OpenForms and checked through the URL of their WebView. The
 * diagnostics dump shows which path a run took. Dispose closes the editor window, waits, and shuts
 * the plug-in down.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Eto.Forms;
using ModelingCommands.Web;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using Xunit;
using Command = Rhino.Commands.Command;

namespace ModelingCommands.Tests;

// AEASetting through its RunCommand (not gated); TextDotEditor behind the gate through RunCommandImpl; the TextDot double-click. Answers on Console.In.
public sealed class DialogJobsTests : IDisposable
{
    private readonly TextReader _oldIn = Console.In;
    private readonly TextWriter _oldOut = Console.Out;
    private readonly ModelingCommandsPlugin _plugin = new();
    private readonly TextDotEditorCommand _editor = new();
    /// <summary>
    /// Built on a port that was free a moment earlier; the constructor installs it into _plugin.
    /// </summary>
    private readonly CommandWebServer _server = new(FreePort());
    private readonly string _settingsPath;

    public DialogJobsTests()
    {
        var appData = TestEnv.NewAppData();
        _settingsPath = Path.Combine(appData, "aea-parameters.json");
        // The editor's web server on a free port instead of 5155, so a running host cannot be in the way.
        typeof(ModelingCommandsPlugin).GetField("_webServer", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_plugin, _server);
        // Resets static state an earlier test may have left: the open editor window, a pending
        // editor target and the diagnostics log.
        TextDotEditorCommand.CloseActiveWindow();
        RhinoApp.Wait();
        CommandInputBridge.TryConsumePendingTextDotEditorTarget(out _);
        TextDotEditorDiagnostics.Clear();
    }

    public void Dispose()
    {
        TextDotEditorCommand.CloseActiveWindow();
        RhinoApp.Wait();
        // Shutdown comes after the window is closed; the plug-in now holds _server.
        _plugin.Shutdown();
        Console.SetIn(_oldIn);
        Console.SetOut(_oldOut);
    }

    /// <summary>
    /// Binding port 0 lets the OS pick a free loopback port; the listener is stopped at once so the
    /// web server can bind that port.
    /// </summary>
    private static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static (Result result, string output) Run(Command command, string method, RhinoDoc doc, string input) =>
        TestEnv.Run(command, doc, input, method, () => { RhinoApp.Wait(); RhinoApp.Wait(); });

    private (Result result, string output) Aea(string input) => Run(new AeaSettingCommand(), "RunCommand", RhinoDoc.ActiveDoc, input);

    /// <summary>
    /// Parses the file again on every call, so it sees what the dialog last wrote.
    /// </summary>
    private JToken Setting(string path) => JObject.Parse(File.ReadAllText(_settingsPath)).SelectToken(path)!;

    // Page 基础命令: 13 = 料厚, 41 恢复默认, 42 保存, 43 取消; page 几何与制造: 13 = 近线性弦高阈值.
    [Fact]
    public void AeaSettingSavesTheEditedRowsOfEveryPage()
    {
        // 6 selects the page: 6=1 moves to 几何与制造 and sets its row 13 to 2.5, 6=0 returns to 基础命令
        // and sets thickness to 3.5, then 42 saves both pages in one write.
        var (result, output) = Aea("6=1\n13=2.5\n6=0\n13=3.5\n42\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("ListBox: *0 基础命令 (7) | 1 几何与制造 (25) | 2 运行参数 (40)", output);
        Assert.Contains("13. TextBox: 2", output);
        Assert.Equal(3.5, (double)Setting("command_defaults.thickness"));
        Assert.Equal(2.5, (double)Setting("geometry_tolerances.near_linear_sagitta_mm"));
        Assert.Contains("AEASetting: 已保存", output);
    }

    [Fact]
    public void AeaSettingReadsADecimalCommaOnACommaDecimalSystem()
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // de-DE uses a comma as decimal separator, so 2,5 must be read through the current
        // culture; finally restores the culture even if the run throws.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
        try
        {
            Aea("13=2,5\n42\n");
        }
        finally
        {
            System.Globalization.CultureInfo.CurrentCulture = culture;
        }

        Assert.Equal(2.5, (double)Setting("command_defaults.thickness"));
    }

    [Fact]
    public void AeaSettingResetWritesTheDefaults()
    {
        AeaRemoteSettingsStore.SaveSimpleCommandDefaults(3.0, 15.0, 40.0);

        // 41 asks for confirmation and Yes writes the default JSON; DeepEquals compares structure,
        // not text layout.
        var (result, _) = Aea("41\nYes\n");

        Assert.Equal(Result.Success, result);
        Assert.True(JToken.DeepEquals(JObject.Parse(AeaRemoteSettingsStore.GetDefaultJsonText()), JObject.Parse(File.ReadAllText(_settingsPath))));
    }

    [Fact]
    public void AeaSettingCancelAndADeclinedResetLeaveTheFile()
    {
        AeaRemoteSettingsStore.SaveSimpleCommandDefaults(3.0, 15.0, 40.0);
        var before = File.ReadAllText(_settingsPath);

        // The edit 13=9 is never written: the reset is declined with No, 43 cancels, and the
        // command returns Cancel.
        var (result, output) = Aea("13=9\n41\nNo\n43\n");

        Assert.Equal(Result.Cancel, result);
        Assert.Contains("恢复默认后将覆盖当前设置文件", output);
        Assert.Contains("AEASetting: 未保存修改。", output);
        Assert.Equal(before, File.ReadAllText(_settingsPath));
    }

    [Fact]
    public void AeaSettingRefusesANumberThatDoesNotParseAndWritesNothing()
    {
        // The path comes from LoadSnapshot, and ReadAllText needs the file to exist in the new
        // folder.
        var before = File.ReadAllText(AeaRemoteSettingsStore.LoadSnapshot().FilePath);

        // abc does not parse, so 42 reports the error instead of saving; the remaining answers
        // close the dialog with Cancel.
        var (result, output) = Aea("13=abc\n42\n\nEsc\n");

        Assert.Equal(Result.Cancel, result);
        Assert.Contains("[AEASetting] (Error) 料厚 不是有效数字。", output);
        Assert.Equal(before, File.ReadAllText(_settingsPath));
    }

    /// <summary>
    /// Two dots 50 apart on the X axis and a line above them, which gives one id that is not a
    /// TextDot.
    /// </summary>
    private static (RhinoDoc doc, Guid a, Guid b, Guid line) TwoDotsAndALine()
    {
        var doc = RhinoDoc.OpenNew();
        var a = doc.Objects.AddTextDot(new TextDot("A-1", new Point3d(0, 0, 0)), doc.CreateDefaultAttributes());
        var b = doc.Objects.AddTextDot(new TextDot("B-2", new Point3d(50, 0, 0)), doc.CreateDefaultAttributes());
        var line = doc.Objects.AddLine(new Point3d(0, 10, 0), new Point3d(50, 10, 0));
        return (doc, a, b, line);
    }

    /// <summary>
    /// Leaves only the given object selected; an id not in the document leaves nothing selected.
    /// </summary>
    private static void SelectOnly(RhinoDoc doc, Guid id)
    {
        doc.Objects.UnselectAll();
        doc.Objects.FindId(id)?.Select(true);
    }

    private (Result result, string output) Editor(RhinoDoc doc, string input = "") => Run(_editor, "RunCommandImpl", doc, input);

    /// <summary>
    /// Copies the matching windows under the lock on OpenForms, so the array stays valid after the
    /// lock is released.
    /// </summary>
    private static Window[] EditorWindows()
    {
        lock (WindowConsole.OpenForms) return WindowConsole.OpenForms.Where(w => w.IsOpen && w.Title == "TextDot 编辑器").ToArray();
    }

    /// <summary>
    /// The expected page: the server's base URL plus textdot-editor.html, with the id in D format
    /// (hyphenated, no braces).
    /// </summary>
    private Uri EditorUrl(Guid id) => new(_server.BaseUrl + "textdot-editor.html?id=" + id.ToString("D"));

    /// <summary>
    /// Single() also asserts that the window holds exactly one WebView.
    /// </summary>
    private static Uri? ShownUrl(Window window) => WindowConsole.Controls(window).OfType<WebView>().Single().Url;

    /// <summary>
    /// One selected dot: the window opens on that dot's page and the log shows the selection was
    /// used.
    /// </summary>
    [Fact]
    public void TextDotEditorOpensItsWebWindowOnTheSelectedDot()
    {
        var (doc, a, _, _) = TwoDotsAndALine();
        SelectOnly(doc, a);

        var (result, output) = Editor(doc);

        Assert.Equal(Result.Success, result);
        Assert.Contains("已打开 TextDot 编辑器：" + a, output);
        Assert.Equal(EditorUrl(a), ShownUrl(Assert.Single(EditorWindows())));
        Assert.Contains("使用当前选中目标: " + a.ToString("D"), TextDotEditorDiagnostics.Dump());
    }

    /// <summary>
    /// A pending id pointing at a line is dropped: the selected dot is shown, and nothing is left
    /// pending afterwards.
    /// </summary>
    [Fact]
    public void TextDotEditorIgnoresAPendingIdThatIsNoTextDot()
    {
        var (doc, a, _, line) = TwoDotsAndALine();
        SelectOnly(doc, a);
        CommandInputBridge.SetPendingTextDotEditorTarget(line);

        Editor(doc);

        Assert.Equal(EditorUrl(a), ShownUrl(Assert.Single(EditorWindows())));
        Assert.False(CommandInputBridge.TryConsumePendingTextDotEditorTarget(out _));
    }

    /// <summary>
    /// With only a line selected, the command prompts and takes the typed id of dot b; the line's
    /// id must not appear before the open message.
    /// </summary>
    [Fact]
    public void TextDotEditorAsksForADotWhenNoneIsSelected()
    {
        var (doc, _, b, line) = TwoDotsAndALine();
        SelectOnly(doc, line);

        var (result, output) = Editor(doc, b + "\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("选择要编辑的 TextDot", output);
        Assert.DoesNotContain(line.ToString(), output.Split("已打开")[0]);
        Assert.Equal(EditorUrl(b), ShownUrl(Assert.Single(EditorWindows())));
    }

    /// <summary>
    /// Nothing selected and Esc at the prompt: Cancel, and no window opens.
    /// </summary>
    [Fact]
    public void TextDotEditorCancelledPickOpensNothing()
    {
        var (doc, _, _, _) = TwoDotsAndALine();

        var (result, _) = Editor(doc, "Esc\n");

        Assert.Equal(Result.Cancel, result);
        Assert.Empty(EditorWindows());
    }

    /// <summary>
    /// A second run while the window is open reuses it and navigates it to b; once it is closed,
    /// the next run creates a different window.
    /// </summary>
    [Fact]
    public void TextDotEditorSecondRunNavigatesTheOpenWindowAndAfterClosingOpensANewOne()
    {
        var (doc, a, b, _) = TwoDotsAndALine();
        SelectOnly(doc, a);
        Editor(doc);
        var first = Assert.Single(EditorWindows());

        SelectOnly(doc, b);
        Editor(doc);
        Assert.Same(first, Assert.Single(EditorWindows()));
        Assert.Equal(EditorUrl(b), ShownUrl(first));
        Assert.Contains("复用已有窗口实例", TextDotEditorDiagnostics.Dump());

        TextDotEditorCommand.CloseActiveWindow();
        RhinoApp.Wait();
        Assert.Empty(EditorWindows());
        Editor(doc);
        Assert.NotSame(first, Assert.Single(EditorWindows()));
    }

    /// <summary>
    /// The listener keeps the port taken, so the replacement server cannot bind it; the run fails
    /// without a window, and finally frees the port.
    /// </summary>
    [Fact]
    public void TextDotEditorFailsWhenTheWebServiceCannotStart()
    {
        var (doc, a, _, _) = TwoDotsAndALine();
        SelectOnly(doc, a);
        var taken = new TcpListener(IPAddress.Loopback, 0);
        taken.Start();
        try
        {
            typeof(ModelingCommandsPlugin).GetField("_webServer", BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(_plugin, new CommandWebServer(((IPEndPoint)taken.LocalEndpoint).Port));

            var (result, output) = Editor(doc);

            Assert.Equal(Result.Failure, result);
            Assert.Contains("无法启动 Web UI", output);
            Assert.Contains("无法启动编辑界面：Web 服务不可用。", output);
            Assert.Empty(EditorWindows());
        }
        finally
        {
            taken.Stop();
        }
    }

    /// <summary>
    /// Sets the option, then disposes and re-initializes the manager so its mouse callback follows
    /// the new value; with false none is left enabled.
    /// </summary>
    private static void DoubleClickSetting(bool on)
    {
        CommandInputBridge.SetTextDotDoubleClickEditEnabled(on);
        TextDotDoubleClickManager.Dispose();
        TextDotDoubleClickManager.EnsureInitialized();
    }

    /// <summary>
    /// Fires each enabled mouse callback with the given console input and returns what was written
    /// meanwhile; Console.Out stays on this writer until Dispose restores it.
    /// </summary>
    private static string DoubleClick(string input = "")
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        MouseCallback.FireDoubleClick();
        RhinoApp.Wait();
        return output.ToString();
    }

    /// <summary>
    /// A double-click with dot a selected triggers the editor script for a, and Esc at the login
    /// prompt cancels that run. a stays pending, so a later editor run with b selected still opens
    /// a and logs that it used the pending target.
    /// </summary>
    [Fact]
    public void DoubleClickOnTheSelectedDotRunsTheEditorScriptForIt()
    {
        var (doc, a, b, _) = TwoDotsAndALine();
        DoubleClickSetting(true);
        SelectOnly(doc, a);

        var output = DoubleClick("Esc\n");

        Assert.Contains("登录未完成，命令已取消。", output);
        Assert.Contains("触发编辑器命令，目标: " + a.ToString("D"), TextDotEditorDiagnostics.Dump());

        SelectOnly(doc, b);
        Editor(doc);
        Assert.Equal(EditorUrl(a), ShownUrl(Assert.Single(EditorWindows())));
        Assert.Contains("使用待处理目标: " + a.ToString("D"), TextDotEditorDiagnostics.Dump());
    }

    /// <summary>
    /// Each ignored double-click logs its reason: no selection, a selected line, then a click on a
    /// dot logged as debounced. Only the dot case logs the attempt to intercept Rhino's default
    /// double-click, and no target becomes pending. With the option off, no callback fires and
    /// nothing is logged.
    /// </summary>
    [Fact]
    public void DoubleClickIsIgnoredWithItsReasonInTheLog()
    {
        var (doc, a, _, line) = TwoDotsAndALine();
        DoubleClickSetting(true);
        doc.Objects.UnselectAll();
        DoubleClick();
        Assert.Contains("已忽略：当前选择对象数不为1", TextDotEditorDiagnostics.Dump());

        DoubleClickSetting(true);
        SelectOnly(doc, line);
        DoubleClick();
        Assert.Contains("已忽略：所选对象不是 TextDot", TextDotEditorDiagnostics.Dump());
        Assert.DoesNotContain("拦截", TextDotEditorDiagnostics.Dump());

        // This click follows the previous one without a re-initialization and is logged as
        // debounced.
        SelectOnly(doc, a);
        DoubleClick();
        Assert.Contains("已忽略：防抖触发", TextDotEditorDiagnostics.Dump());
        Assert.Contains("已尝试拦截 Rhino 默认双击行为", TextDotEditorDiagnostics.Dump());
        Assert.False(CommandInputBridge.TryConsumePendingTextDotEditorTarget(out _));

        DoubleClickSetting(false);
        TextDotEditorDiagnostics.Clear();
        Assert.Equal(0, MouseCallback.FireDoubleClick());
        Assert.Equal(string.Empty, TextDotEditorDiagnostics.Dump());
    }
}
