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
}
