/*
 * Checks reading quest progress from push-notification logs, and applying that progress to a
 * profile on an SPT server run from a JSON file that lists profiles and quests with their
 * prerequisites, traders, crafts and kappa flag.
 */
using Xunit;

namespace FriendLauncher.Tests;

public class ProgressImporterTests
{
    private const string A = "5936d90786f7742b1420ba5b", B = "5967530a86f77462ba22226b", C = "5c51aac186f77432ea65c552";

    /// <summary>
    /// Builds one log line whose templateId joins the quest id and its state.
    /// </summary>
    private static string Message(string quest, string state) => $"{{\"templateId\":\"{quest} {state}MessageText\",\"type\":10}}\n";

    [Fact]
    public void ReadKeepsTheFurthestStateOfEachQuestAcrossFiles()
    {
        var dir = Stubs.TempDir();
        var first = Path.Combine(dir, "log_2025.01.02", "push-notifications_000.log");
        var second = Path.Combine(dir, "log_2025.03.04", "push-notifications_001.log");
        Directory.CreateDirectory(Path.GetDirectoryName(first)!);
        Directory.CreateDirectory(Path.GetDirectoryName(second)!);
        File.WriteAllText(first, Message(A, "started") + Message(A, "success") + Message(B, "started") + Message(C, "started"));
        File.WriteAllText(second, Message(A, "started") + Message(B, "fail") + Message(C, "success"));
        File.SetLastWriteTime(first, new DateTime(2025, 1, 2, 20, 0, 0));
        File.SetLastWriteTime(second, new DateTime(2025, 3, 4, 21, 0, 0));

        // A ends in success in the first file and is only started again in the second, B ends in
        // fail, and C succeeds, so A and C are read; From and To are the oldest and newest write
        // times.
        var progress = ProgressImporter.Read(dir);

        Assert.Equal([A, C], progress.Quests.OrderBy(q => q));
        Assert.Equal(new DateTime(2025, 1, 2, 20, 0, 0), progress.From);
        Assert.Equal(new DateTime(2025, 3, 4, 21, 0, 0), progress.To);
        Directory.Delete(dir, true);
    }

    [Fact]
    public async Task ApplyMarksTheQuestsAndThoseBeforeThemOnTheChosenProfile()
    {
        var dir = Stubs.TempDir();
        var data = Path.Combine(dir, "spt.json");
        File.WriteAllText(data, $$"""
            {"profiles": [{"id": "p1", "nickname": "Renard", "level": 12, "done": []}],
             "quests": {"{{A}}": {"after": [], "traders": ["Skier"], "crafts": 1},
                        "{{B}}": {"after": ["{{A}}"], "traders": [], "crafts": 2},
                        "{{C}}": {"after": [], "traders": [], "crafts": 0, "kappa": true} } }
            """);
        int port = Stubs.FreePort();
        using var server = Stubs.Serve("spt_server.py", port, data);
        try
        {
            var profile = Assert.Single(await ProgressImporter.GetMyProfilesAsync($"127.0.0.1:{port}"));
            Assert.Equal(new SptProfileRef("p1", "Renard", 12), profile);

            // B brings in A, which it comes after, so two quests complete, Skier unlocks and
            // crafts total 1 + 2 = 3; the unknown id is ignored, and the level stays 12 because 8
            // is lower.
            var plan = await ProgressImporter.ApplyAsync($"127.0.0.1:{port}", "p1", [B, "0123456789abcdef01234567"], 8);
            Assert.Equal("""{"questsCompleted":2,"tradersUnlocked":1,"craftsUnlocked":3,"kappa":false,"level":12}""", plan.ToJsonString());
            // A is already done, so only C counts, with no trader or craft but with kappa set, and
            // the level rises to 30.
            plan = await ProgressImporter.ApplyAsync($"127.0.0.1:{port}", "p1", [A, C], 30);
            Assert.Equal("""{"questsCompleted":1,"tradersUnlocked":0,"craftsUnlocked":0,"kappa":true,"level":30}""", plan.ToJsonString());

            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => ProgressImporter.ApplyAsync($"127.0.0.1:{port}", "p2", [A], 1));
            Assert.Contains("Profil introuvable", error.Message);
        }
        finally
        {
            server.Kill();
            server.WaitForExit(5_000);
            Directory.Delete(dir, true);
        }
    }
}
