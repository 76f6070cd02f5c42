/*
 * Runs the RhinoHost program as a child dotnet process on a model file, pipes command lines into
 * its standard input, and checks its exit code, its combined output and the files it writes. Each
 * test instance gets its own temp directory. The constructor creates it and Dispose deletes it
 * recursively. It serves as the working directory and, through XDG_CONFIG_HOME, as the config
 * root, so settings the host saves stay inside it. HostDll finds the built host and Host runs it.
 * Summary renders a document as text so that an opened original and its saved copy can be
 * compared.
 */
using System.Diagnostics;
using System.Text;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Geometry;
using Xunit;

namespace ModelingCommands.Tests;

// The start: the host program stubs/RhinoHost as a process on a stand-in .3dm, fed lines on standard input.
public sealed class HostTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mc-host-" + Guid.NewGuid().ToString("N"));

    public HostTests() => Directory.CreateDirectory(Path.Combine(_dir, "config"));

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>The RhinoHost.dll built in stubs/RhinoHost/bin (same configuration; the test project builds it first).</summary>
    private static string HostDll()
    {
        // Trimming the trailing separator makes output.Name the output folder itself and
        // output.Parent its parent; both names are reused below, as in .../Debug/net8.0.
        var output = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // Walks up from the output folder through every ancestor and probes
        // stubs/RhinoHost/bin/<parent name>/<name>/RhinoHost.dll at each level; the first file
        // found wins, and reaching the root without a match throws.
        for (var dir = output; dir != null; dir = dir.Parent)
        {
            var built = Path.Combine(dir.FullName, "stubs", "RhinoHost", "bin", output.Parent!.Name, output.Name, "RhinoHost.dll");
            if (File.Exists(built)) return built;
        }
        throw new FileNotFoundException("RhinoHost.dll is not built (dotnet build stubs/RhinoHost)");
    }

    /// <summary>Runs the host on the model with the given input lines; kills it after 90 s.</summary>
    private (int exitCode, string output) Host(string model, params string[] lines)
    {
        // Uses the dotnet executable named in DOTNET_HOST_PATH when that variable is set,
        // otherwise "dotnet" from PATH.
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            WorkingDirectory = _dir,
        };
        start.ArgumentList.Add(HostDll());
        start.ArgumentList.Add(model);
        // Redirects the host's config root into the test directory; the settings assertion later
        // reads config/ModelingCommands/aea-parameters.json under it.
        start.Environment["XDG_CONFIG_HOME"] = Path.Combine(_dir, "config");
        using var process = Process.Start(start)!;
        // Both streams are read asynchronously before any input is written, so a full stdout or
        // stderr pipe cannot stall the child while the test is still writing or waiting.
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        foreach (var line in lines) process.StandardInput.WriteLine(line);
        // Closing stdin marks the end of the script; without it a host still waiting for a line
        // would only stop at the timeout.
        process.StandardInput.Close();
        if (!process.WaitForExit(90_000))
        {
            // Kill(true) ends the whole process tree, which also lets the pending stdout read
            // complete so its text can go into the failure message.
            process.Kill(true);
            Assert.Fail("the host did not end within 90 s:\n" + stdout.Result);
        }
        // Stdout and stderr are joined, so assertions find messages from either stream, but the
        // relative order between the two streams is lost.
        return (process.ExitCode, stdout.Result + stderr.Result);
    }

    /// <summary>
    /// One line per layer in index order (full path and ARGB colour in hex), then one per object
    /// sorted by Id (id, geometry type, bounding-box max, name, layer path, and the num and mat
    /// user strings joined by a comma, with a missing one left empty); sorting by Id keeps the text
    /// independent of object order.
    /// </summary>
    private static string Summary(RhinoDoc doc) => string.Join("\n",
        Enumerable.Range(0, doc.Layers.Count).Select(i => doc.Layers.FindIndex(i)).Select(l => $"layer {l.FullPath} {l.Color.ToArgb():X}")
        .Concat(doc.Objects.OrderBy(o => o.Id).Select(o => $"{o.Id} {o.Geometry.GetType().Name} {o.Geometry.GetBoundingBox(true).Max} '{o.Attributes.Name}' "
            + $"{doc.Layers.FindIndex(o.Attributes.LayerIndex).FullPath} {string.Join(",", new[] { "num", "mat" }.Select(o.Attributes.GetUserString))}")));

    [Fact]
    public void HostLoadsThePluginRunsTypedCommandsAndSavesTheModel()
    {
        var model = Path.Combine(_dir, "model.3dm");
        // Two layers, with 折边 a child of 钢板 through parentId, and two single-face Breps carrying
        // user strings; P2's loop reaches x=260, y=40, which shows up as the box max checked
        // below.
        File.WriteAllText(model, """
            {"units":"mm",
             "layers":[{"index":0,"id":"11111111-1111-1111-1111-111111111111","name":"钢板","color":"#0000FF"},
                       {"index":1,"id":"22222222-2222-2222-2222-222222222222","name":"折边","parentId":"11111111-1111-1111-1111-111111111111","color":"#FF0000"}],
             "objects":[
              {"id":"aaaaaaaa-0000-0000-0000-000000000001","attributes":{"name":"P1","layerIndex":0,"userStrings":{"num":"1"}},
               "geometry":{"type":"Brep","faces":[{"loops":[[[0,0,0],[100,0,0],[100,50,0],[0,50,0]]]}]}},
              {"id":"aaaaaaaa-0000-0000-0000-000000000002","attributes":{"name":"P2","layerIndex":1,"userStrings":{"num":"2","mat":"钢"}},
               "geometry":{"type":"Brep","faces":[{"loops":[[[200,0,0],[260,0,0],[260,40,0],[200,40,0]]]}]}}]}
            """);
        var saved = Path.Combine(_dir, "saved.3dm");

        // Lines are fed in order: the AEASetting command with its answers, then bianhao, whose
        // login prompt is closed by Esc, then a save and exit.
        var (exitCode, output) = Host(model, "! _AEASetting", "13=4.5", "42", "bianhao", "Esc", "_SaveAs " + saved, "_Exit");

        Assert.Equal(0, exitCode);
        Assert.Contains("[ModelingCommands] Loaded v", output);
        Assert.Contains("插件加载: Success", output);
        Assert.Contains($"文档: {model}，2 个对象，2 个图层", output);
        Assert.Contains("=== AEA Setting ===", output);
        Assert.Contains("AEASetting: Success", output);
        // The 4.5 entered in the script is expected to land in command_defaults.thickness of the
        // JSON settings file under the redirected config root.
        Assert.Equal(4.5, (double)JObject.Parse(File.ReadAllText(Path.Combine(_dir, "config", "ModelingCommands", "aea-parameters.json"))).SelectToken("command_defaults.thickness")!);
        Assert.Contains("=== 画图匠插件访问 ===", output);
        Assert.Contains("登录未完成，命令已取消。\nbianhao: Cancel", output);
        Assert.Contains("已保存: " + saved, output);

        var original = Summary(RhinoDoc.OpenFile(model));
        Assert.Contains("aaaaaaaa-0000-0000-0000-000000000002 Brep 260,40,0 'P2' 钢板::折边 2,钢", original);
        // Equal summaries mean the save kept every layer, colour, id, type, extent, name and the
        // num and mat strings.
        Assert.Equal(original, Summary(RhinoDoc.OpenFile(saved)));
    }

    [Fact]
    public void HostEndsWithAnErrorOnAFileThatIsNoStandInModel()
    {
        var model = Path.Combine(_dir, "broken.3dm");
        // Content that is not JSON makes the host report the path and exit with code 1.
        File.WriteAllText(model, "not json");

        var (exitCode, output) = Host(model, "_Exit");

        Assert.Equal(1, exitCode);
        Assert.Contains("无法打开模型: " + model, output);
    }
}
