/*
 * Runs the AEA_Remote command end to end against a separate HTTP server process. Each test starts
 * the server DLL with dotnet and the port argument 0, reads its base URL from the first line of
 * its standard output, and points the plug-in at it through
 * MODELING_COMMANDS_EXPAND_REMOTE_BASE_URL. Tests place numbered trays in a new document and
 * switch server behaviour with POSTs to its /_test endpoints. They type the answers on Console.In
 * and pump the UI queue until the batch summary is printed. Assertions read that summary, the
 * history records and the Breps left in the document. Dispose restores console and environment and
 * kills the server.
 */
using System.Diagnostics;
using System.Reflection;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace ModelingCommands.Tests;

// AEA_Remote against stubs/LorlariaServer, started as a process on a free port of [::1].
public sealed class AeaRemoteTests : IDisposable
{
    private readonly Process _server;
    private readonly string _baseUrl;
    /// <summary>
    /// Read when the instance is created, before the constructor overwrites the variable, so
    /// Dispose can put back the earlier value, null included.
    /// </summary>
    private readonly string? _oldBaseUrl = Environment.GetEnvironmentVariable("MODELING_COMMANDS_EXPAND_REMOTE_BASE_URL");
    private readonly TextReader _oldIn = Console.In;
    private readonly TextWriter _oldOut = Console.Out;
    /// <summary>
    /// RunAeaRemote polls this for the summary line; the constructor installs it behind
    /// TextWriter.Synchronized, so the command's writes and the test's ToString calls go through
    /// one lock.
    /// </summary>
    private readonly StringWriter _output = new();

    public AeaRemoteTests()
    {
        // Standard output is redirected only to read the one line with the URL the server reports
        // for the port it picked.
        _server = Process.Start(new ProcessStartInfo("dotnet") { ArgumentList = { ServerDll(), "0" }, RedirectStandardOutput = true })!;
        _baseUrl = _server.StandardOutput.ReadLine()!.Trim();
        // Stops the test at once if the reported address is not an IPv6 loopback URL.
        Assert.StartsWith("http://[::1]:", _baseUrl);
        Environment.SetEnvironmentVariable("MODELING_COMMANDS_EXPAND_REMOTE_BASE_URL", _baseUrl);
        // A new app-data folder per test, so settings saved by one test, such as the defaults in
        // the unpaid case, are not seen by the next.
        TestEnv.NewAppData();
        Console.SetOut(TextWriter.Synchronized(_output));
    }

    public void Dispose()
    {
        Console.SetIn(_oldIn);
        Console.SetOut(_oldOut);
        Environment.SetEnvironmentVariable("MODELING_COMMANDS_EXPAND_REMOTE_BASE_URL", _oldBaseUrl);
        // Kill(true) ends the whole process tree started by dotnet; WaitForExit returns only once
        // it is gone, before the next test starts its own server.
        _server.Kill(true);
        _server.WaitForExit();
    }

    /// <summary>
    /// Walks up from the test output folder until it finds ModelingCommands.sln, then builds the
    /// server DLL path under that root for the same build configuration.
    /// </summary>
    private static string ServerDll()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ModelingCommands.sln"))) dir = dir.Parent!;
        // With a base directory such as .../bin/Debug/net10.0/, trimming the trailing separator
        // and taking Parent gives the folder named Debug.
        var config = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name;
        return Path.Combine(dir.FullName, "stubs", "LorlariaServer", "bin", config, "net10.0", "LorlariaServer.dll");
    }

    /// <summary>
    /// Blocks on Result until the response arrives; EnsureSuccessStatusCode throws on a non-success
    /// status, which fails the test.
    /// </summary>
    private void Post(string path) => new HttpClient().PostAsync(_baseUrl + path, null).Result.EnsureSuccessStatusCode();

    // A 400 x 300 tray with 30 mm walls: a base plate and four walls joined into one Brep, numbered as bianhao does.
    private static void AddTray(RhinoDoc doc, double x0, string number)
    {
        // Closes a point list into a polyline by appending the first point again.
        Curve Loop(params Point3d[] p) => new PolylineCurve(p.Append(p[0]));
        // Corners of the 400 x 300 base, counter-clockwise in XY starting at (x0, 0).
        var b = new[] { new Point3d(x0, 0, 0), new Point3d(x0 + 400, 0, 0), new Point3d(x0 + 400, 300, 0), new Point3d(x0, 300, 0) };
        var up = new Vector3d(0, 0, 30);
        var plates = Brep.CreatePlanarBreps(Loop(b), 0.001).ToList();
        // Wall i runs from corner i to corner i + 1 and up 30 in Z; % 4 makes the last wall end
        // back at corner 0.
        for (var i = 0; i < 4; i++)
            plates.AddRange(Brep.CreatePlanarBreps(Loop(b[i], b[(i + 1) % 4], b[(i + 1) % 4] + up, b[i] + up), 0.001));
        var attributes = new ObjectAttributes { Name = number };
        attributes.SetUserString("num", number);
        // Single() requires the base and four walls to join into exactly one Brep.
        doc.Objects.AddBrep(Brep.JoinBreps(plates, 0.001).Single(), attributes);
    }

    // Types the answers of AEA_Remote (API key, the parts, the parameters) and pumps the UI queue until the batch summary.
    private (Result result, string output, IReadOnlyList<AeaExpandHistoryRecord> history) RunAeaRemote(RhinoDoc doc, string answers)
    {
        // test-key always answers the API key prompt; the caller's answers follow in order: part
        // numbers, then parameter lines.
        Console.SetIn(new StringReader("test-key\n" + answers));
        var command = new AeaRemoteCommand();
        // RunCommand is not public on Command, so it is called by reflection.
        var run = typeof(Rhino.Commands.Command).GetMethod("RunCommand", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var result = (Result)run.Invoke(command, new object[] { doc, RunMode.Interactive })!;
        var watch = Stopwatch.StartNew();
        // The batch goes on after the command returns; this pumps the Eto queue every 20 ms until
        // the summary, which contains 。原始, appears, stopping after 60 seconds or at once if the
        // command did not succeed.
        while (result == Result.Success && !_output.ToString().Contains("。原始") && watch.Elapsed < TimeSpan.FromSeconds(60))
        {
            Application.Instance.RunIteration();
            Thread.Sleep(20);
        }
        // One more iteration after the summary, so anything queued with it runs before history is
        // read.
        Application.Instance.RunIteration();
        // Sorted by BatchWorkpieceId, so index 0 is the A_1 workpiece in these tests.
        return (result, _output.ToString(), AeaExpandHistoryStore.LoadRecent().OrderBy(x => x.BatchWorkpieceId).ToList());
    }

    /// <summary>
    /// No billing switch is posted here: the batch stops as billing-limited, both workpieces are
    /// cancelled and only the two trays stay in the document.
    /// </summary>
    [Fact]
    public void UnpaidAccountStopsTheBatchAndCancelsEveryWorkpiece()
    {
        // These saved values must appear in the parameter line the command prints.
        AeaRemoteSettingsStore.SaveSimpleCommandDefaults(3, 25, 30);
        var doc = RhinoDoc.OpenNew();
        AddTray(doc, 0, "A_1");
        AddTray(doc, 1000, "A_2");

        var (result, output, history) = RunAeaRemote(doc, "1 2\n\n\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("Thickness=3  FoldHeightMin=25  FoldHeightMax=30", output);
        Assert.Contains("AEA_Remote: 批次因计费受限而停止。原始 2 件，上传 2 件。完成 0，失败 0，取消 2。", output);
        Assert.Equal(new[] { "A_1", "A_2" }, history.Select(x => x.ModelNumber));
        Assert.All(history, x => Assert.Equal("已取消", x.Status));
        Assert.Contains("余额不足", history[0].Message);
        Assert.Equal(2, doc.Objects.GetObjectList(ObjectType.Brep).Count());
    }

    /// <summary>
    /// With billing set to paid, both trays come back as imported Breps laid out along X, and each
    /// history record is charged and carries the blank statistics.
    /// </summary>
    [Fact]
    public void PaidBatchImportsResultsAlongXAndRecordsBillingAndStats()
    {
        Post("/_test/billing/paid");
        var doc = RhinoDoc.OpenNew();
        AddTray(doc, 0, "A_1");
        AddTray(doc, 1000, "A_2");

        var (result, output, history) = RunAeaRemote(doc, "1 2\n\nThickness=1.5\n\n");

        Assert.Equal(Result.Success, result);
        Assert.Contains("完成 2，失败 0，取消 0。", output);
        // The two trays are the first Breps; whatever follows was imported.
        var imported = doc.Objects.GetObjectList(ObjectType.Brep).Skip(2).Select(o => o.Geometry.GetBoundingBox(true)).ToList();
        Assert.Equal(2, imported.Count);
        // The trays end at X = 1400, so the first import starts 50 further on, and the second
        // keeps the same 50 gap after the first.
        Assert.Equal(1450, imported[0].Min.X, 6);
        Assert.Equal(imported[0].Max.X + 50, imported[1].Min.X, 6);
        Assert.All(history, x => Assert.Equal(("已完成", "charged"), (x.Status, x.BillingStatus)));
        // 0.1656 square metres is the blank 0.46 x 0.36; the cost is exactly twice the area.
        Assert.Equal((0.1656, 0.3312), (history[0].AreaSquareMeters, history[0].CostUsd));
        // 0.46 and 0.36 are the tray's 0.4 and 0.3 plus two 0.03 walls each; the weld length 0.12
        // is four 0.03 wall heights, one per corner, with four bends.
        Assert.Equal((0.46, 0.36, 0.12, 4.0), (history[0].BlankLengthMeters, history[0].BlankWidthMeters, history[0].WeldLengthMeters, history[0].BendKnifeCount));
        // Thickness=1.5 typed at the parameter prompt replaces the saved thickness and ends up on
        // the first Brep's thickness user string.
        Assert.Equal("1.5", doc.Objects.GetObjectList(ObjectType.Brep).First().Attributes.GetUserString("thickness"));
    }

    [Fact]
    public void ChunkFailingItsChecksumFailsThatWorkpieceAndTheBatchGoesOn()
    {
        Post("/_test/billing/paid");
        // The next chunk sent is corrupted; the assertions expect it to belong to A_1, which fails
        // while A_2 completes.
        Post("/_test/corrupt-next-chunk");
        var doc = RhinoDoc.OpenNew();
        AddTray(doc, 0, "A_1");
        AddTray(doc, 1000, "A_2");

        var (_, output, history) = RunAeaRemote(doc, "1 2\n\n\n");

        Assert.Contains("完成 1，失败 1，取消 0。", output);
        Assert.Equal(("失败", "已完成"), (history[0].Status, history[1].Status));
        Assert.Contains("CRC32 校验失败", history[0].Message);
    }

    /// <summary>
    /// Thickness=40 makes the remote job fail: the record says so and the document still holds only
    /// the original tray.
    /// </summary>
    [Fact]
    public void FailedRemoteJobIsRecordedAndNothingIsImported()
    {
        Post("/_test/billing/paid");
        var doc = RhinoDoc.OpenNew();
        AddTray(doc, 0, "A_1");

        var (_, output, history) = RunAeaRemote(doc, "1\n\nThickness=40\n\n");

        Assert.Contains("完成 0，失败 1，取消 0。", output);
        Assert.Equal("失败", Assert.Single(history).Status);
        Assert.Contains("无法折弯", history[0].Message);
        Assert.Single(doc.Objects.GetObjectList(ObjectType.Brep));
    }
}
