/*
 * Tests the login gate that stands in front of commands derived from ExpiringCommandBase. Each
 * instance points XDG_CONFIG_HOME at a fresh temp directory, so the session file is looked for and
 * would be written under it. Dispose restores the old variable and the Console streams and deletes
 * the directory. Commands run with no session or with an expired one must cancel without running
 * their body. The onboarding registry must complete a session only for its own id and only once.
 */
using System.Reflection;
using Application = Eto.Forms.Application;
using ModelingCommands;
using Rhino;
using Rhino.Commands;
using Xunit;

public sealed class LoginGateTests : IDisposable
{
    /// <summary>
    /// May be null; restoring null in Dispose removes the variable again.
    /// </summary>
    private readonly string? _oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
    private readonly string _configHome = Path.Combine(Path.GetTempPath(), "mc-login-" + Guid.NewGuid().ToString("N"));
    private readonly TextReader _oldIn = Console.In;
    private readonly TextWriter _oldOut = Console.Out;

    public LoginGateTests()
    {
        Directory.CreateDirectory(_configHome);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
    }

    public void Dispose()
    {
        Console.SetIn(_oldIn);
        Console.SetOut(_oldOut);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _oldConfigHome);
        Directory.Delete(_configHome, true);
    }

    /// <summary>
    /// Runs against RhinoDoc.ActiveDoc and passes "RunCommand" as the method name, unlike the other
    /// test classes, which leave that argument out.
    /// </summary>
    private static (Result result, string output) Run(Command command, string input) =>
        ModelingCommands.Tests.TestEnv.Run(command, RhinoDoc.ActiveDoc, input, "RunCommand");

    private string SessionPath => Path.Combine(_configHome, "ModelingCommands", "PluginAuthSession.json");

    /// <summary>
    /// Writes a session with a round-trip ("o") timestamp and a lifetime in seconds; the doubled
    /// braces are literal braces in the interpolated string.
    /// </summary>
    private void WriteGuideSession(DateTime savedAtUtc, int expiresIn)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SessionPath)!);
        File.WriteAllText(SessionPath,
            $"{{\"access_kind\":1,\"access_token\":\"token\",\"token_type\":\"Bearer\",\"expires_in\":{expiresIn},\"saved_at_utc\":\"{savedAtUtc:o}\"}}");
    }

    /// <summary>
    /// Ran records whether RunCommandImpl was reached, so a test can tell that the gate stopped the
    /// command before its body.
    /// </summary>
    private sealed class GateProbeCommand : ExpiringCommandBase
    {
        public bool Ran;
        public override string EnglishName => "LoginGateProbe";

        protected override Result RunCommandImpl(RhinoDoc doc, RunMode mode)
        {
            Ran = true;
            return Result.Success;
        }
    }

    [Fact]
    public void GatedCommandWithoutSessionIsCancelledWhenLoginDialogIsClosed()
    {
        var (result, output) = Run(new BianhaoCommand(), "Esc\n");

        Assert.Equal(Result.Cancel, result);
        Assert.Contains("画图匠插件访问", output);
        Assert.Contains("登录未完成，命令已取消。", output);
        // Closing the login dialog with Esc must not leave a session file behind.
        Assert.False(File.Exists(SessionPath));
    }

    [Fact]
    public void ExpiredStoredSessionIsRefused()
    {
        var probe = new GateProbeCommand();
        // Saved two hours ago with a 3600 s lifetime, so the session expired an hour before the
        // run.
        WriteGuideSession(DateTime.UtcNow.AddHours(-2), 3600);
        var (expired, expiredOutput) = Run(probe, "Esc\n");
        Assert.Equal(Result.Cancel, expired);
        Assert.Contains("登录未完成，命令已取消。", expiredOutput);
        Assert.False(probe.Ran);
    }

    [Fact]
    public async Task OnboardingCallbackCompletesOnlyItsOwnSessionOnce()
    {
        // An empty Console.In means anything reading the console during the flow meets end of
        // input at once.
        Console.SetIn(new StringReader(string.Empty));
        var sessionId = PluginEmbeddedOnboardingRegistry.CreateSessionId();
        var flow = PluginEmbeddedOnboardingFlow.RunAsync(new PluginEmbeddedOnboardingRequest
        {
            SessionId = sessionId,
            StartUrl = "http://[::1]:5155/onboarding",
            Title = "设置密码并完成资料"
        });

        // An unknown id is rejected, the first completion of the real id is accepted, and a second
        // one is rejected, so the flow keeps the first token.
        Assert.False(PluginEmbeddedOnboardingRegistry.TryComplete("unknown", "new-token", "refresh", "Bearer", 3600));
        Assert.True(PluginEmbeddedOnboardingRegistry.TryComplete(sessionId, "new-token", "refresh", "Bearer", 3600));
        Assert.False(PluginEmbeddedOnboardingRegistry.TryComplete(sessionId, "other", "refresh", "Bearer", 3600));
        // WaitAsync throws TimeoutException if the flow has not finished within 5 s.
        var result = await flow.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(result.Success);
        Assert.Equal("new-token", result.AccessToken);
        Assert.Equal(3600, result.ExpiresInSeconds);
        Application.Instance.RunIteration();
    }
}
