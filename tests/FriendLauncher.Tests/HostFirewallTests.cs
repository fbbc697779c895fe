/*
 * Checks that firewall rules are set up only once the game folder holds EscapeFromTarkov.exe, that
 * the first such call logs readiness, and that a repeat call, with the rules already in the state
 * file, logs nothing.
 */
using Xunit;

namespace FriendLauncher.Tests;

public class HostFirewallTests
{
    [Fact]
    public async Task RulesAreAddedOnceAndOnlyForAnInstalledGame()
    {
        var game = Stubs.TempDir();
        using var env = new Env();
        env.Set("FIREWALL_STUB_STATE", Path.Combine(Stubs.TempDir(), "rules.json"));
        var log = new Log();

        await HostFirewall.EnsureAsync(game, log);
        Assert.Empty(log);

        File.WriteAllText(Path.Combine(game, "EscapeFromTarkov.exe"), "");
        await HostFirewall.EnsureAsync(game, log);
        Assert.Contains("Pare-feu pret", log.Last());
        int asked = log.Count;
        await HostFirewall.EnsureAsync(game, log);
        Assert.Equal(asked, log.Count);
    }
}
