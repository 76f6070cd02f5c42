using System.Reflection;
using Rhino;
using Rhino.Commands;

namespace ModelingCommands.Tests;

internal static class TestEnv
{
    /// <summary>Points the plug-in's ApplicationData folder (XDG_CONFIG_HOME on Linux) at a new empty folder.</summary>
    public static string NewAppData()
    {
        var dir = Path.Combine(Path.GetTempPath(), "mc-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        return Path.Combine(dir, "ModelingCommands");
    }

    /// <summary>Runs a command's RunCommandImpl (behind the licence gate), or the named entry, with the typed answers on Console.In;
    /// returns its result and what it (and then <paramref name="after"/>) printed.</summary>
    public static (Result result, string output) Run(Command command, RhinoDoc doc, string input, string method = "RunCommandImpl", Action? after = null)
    {
        var output = new StringWriter();
        Console.SetIn(new StringReader(input));
        Console.SetOut(output);
        var run = command.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!;
        var result = (Result)run.Invoke(command, new object[] { doc, RunMode.Interactive })!;
        after?.Invoke();
        return (result, output.ToString());
    }
}
