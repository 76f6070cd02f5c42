/*
 * Checks the settings store behind aea-parameters.json in a new app-data folder: defaults created
 * on first load and saved under command_defaults, invalid saves refused without touching the file,
 * a malformed file reported, and dotted paths that create missing parents.
 */
using Newtonsoft.Json.Linq;
using Xunit;

namespace ModelingCommands.Tests;

public class AeaSettingsStoreTests
{
    [Fact]
    public void SimpleCommandDefaults_AreCreatedSavedAndReloadedFromTheSettingsFile()
    {
        var folder = TestEnv.NewAppData();

        // On an empty folder the load writes the file, with thickness 2 and fold heights 20 to 30.
        var defaults = AeaRemoteSettingsStore.LoadSimpleCommandDefaults();
        Assert.Equal(Path.Combine(folder, "aea-parameters.json"), defaults.FilePath);
        Assert.Equal((2.0, 20.0, 30.0), (defaults.Thickness, defaults.FoldHeightMin, defaults.FoldHeightMax));

        var saved = AeaRemoteSettingsStore.SaveSimpleCommandDefaults(3.0, 15.0, 40.0);
        Assert.Equal((3.0, 15.0, 40.0), (saved.Thickness, saved.FoldHeightMin, saved.FoldHeightMax));

        var root = JObject.Parse(File.ReadAllText(defaults.FilePath));
        Assert.Equal(3.0, (double)root.SelectToken("command_defaults.thickness")!);
        // Other keys, such as active_profile, survive a save of the command defaults.
        Assert.Equal("perf", (string?)root["active_profile"]);
    }

    [Fact]
    public void SaveSimpleCommandDefaults_RefusesMinAboveMaxAndLeavesTheFile()
    {
        TestEnv.NewAppData();
        var path = AeaRemoteSettingsStore.LoadSimpleCommandDefaults().FilePath;
        var before = File.ReadAllText(path);

        // Min 50 above max 30 throws ArgumentException and thickness 0 throws
        // ArgumentOutOfRangeException; the file text stays byte for byte as before.
        Assert.Throws<ArgumentException>(() => AeaRemoteSettingsStore.SaveSimpleCommandDefaults(2.0, 50.0, 30.0));
        Assert.Throws<ArgumentOutOfRangeException>(() => AeaRemoteSettingsStore.SaveSimpleCommandDefaults(0.0, 10.0, 30.0));
        Assert.Equal(before, File.ReadAllText(path));
    }

    [Fact]
    public void LoadSnapshot_ReportsAFileThatIsNotJson()
    {
        var folder = TestEnv.NewAppData();
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "aea-parameters.json"), "{ not json");

        var ex = Assert.Throws<InvalidOperationException>(() => AeaRemoteSettingsStore.LoadSnapshot());
        Assert.Contains("不是合法 JSON", ex.Message);
    }

    [Fact]
    public void SetValue_CreatesMissingParentsOfADottedPath()
    {
        var root = new JObject();
        // profiles and perf do not exist yet and are created on the way; the int comes back as a
        // JSON integer, read as long.
        AeaRemoteSettingsStore.SetValue(root, "profiles.perf.beam_width", 3);
        Assert.Equal(3L, (long)AeaRemoteSettingsStore.GetValue(root, "profiles.perf.beam_width")!);
    }
}
