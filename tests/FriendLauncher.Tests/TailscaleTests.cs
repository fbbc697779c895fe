using Xunit;
using static FriendLauncher.TailscaleState;

namespace FriendLauncher.Tests;

public class TailscaleTests
{
    [Fact]
    public async Task StatusFollowsTheTunnelAndLoginLogsIn()
    {
        using var env = new Env();
        env.Set("ProgramFiles", Stubs.TempDir());
        env.Set("TAILSCALE_STUB_STATE", Path.Combine(Stubs.TempDir(), "state.json"));
        var browser = Path.Combine(Stubs.TempDir(), "browser.log");
        env.Set("BROWSER_STUB_LOG", browser);
        Task<TailscaleStatus> Status() => Tailscale.GetStatusAsync("100.64.0.9");

        Assert.Equal(new(NotInstalled, null), await Status());
        env.Set("ProgramFiles", Path.Combine(Stubs.Root, "stubs"));
        Assert.Equal(new(NotRunning, null), await Status());
        Stubs.Run("Tailscale/tailscale-ipn.exe");
        Assert.Equal(new(NeedsLogin, null), await Status());

        var log = new Log();
        await Tailscale.LoginAsync(log, CancellationToken.None);
        for (int i = 0; i < 100 && !(File.Exists(browser) && File.ReadAllText(browser).EndsWith("\n")); i++)
            await Task.Delay(100); // the browser is started, not waited for
        Assert.StartsWith("https://", File.ReadAllText(browser)); // the login address opened in the browser
        var (state, login) = await Status();
        Assert.Equal(ServerNotShared, state);
        Assert.Contains("@", login);
        Stubs.Run("Tailscale/tailscale.exe", "share", "100.64.0.9");
        Assert.Equal(new(Ready, login), await Status());
        Stubs.Run("Tailscale/tailscale.exe", "down");
        Assert.Equal(new(Disconnected, login), await Status());
    }
}
