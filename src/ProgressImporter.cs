using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace FriendLauncher;

/// <summary>Résultat de l'analyse des journaux du jeu officiel : les quêtes que le joueur a terminées.</summary>
public sealed record LiveProgress(List<string> Quests, DateTime? From, DateTime? To, string Folder);

/// <summary>Un profil SPT existant sur le serveur (après connexion avec le mod d'auth).</summary>
public sealed record SptProfileRef(string Id, string Nickname, int Level);

/// <summary>
/// Le Tarkov officiel et SPT ne partagent ni le format de profil ni les identifiants internes.
/// Le seul point commun est l'id de la quête.
///
/// Or le jeu ouvre un journal des notifications par session, tout en bas du dossier Logs :
/// il garde les messages poussés par le serveur lors des sessions récentes, sous cette forme :
///   {"templateId":"&lt;24 hex&gt; successMessageText", ...}
///   {"templateId":"&lt;24 hex&gt; startedMessageText", ...}
/// </summary>
public static class ProgressImporter
{
    private static readonly HttpClient Http = new(new HttpClientHandler
    {
        // Le serveur tourne en HTTPS avec un certificat auto-signé.
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true
    })
    { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// Only lowercase hex ids match, and only whitespace may sit between the templateId key and its
    /// value.
    /// </summary>
    private static readonly Regex QuestMessage = new("\"templateId\":\\s*\"([0-9a-f]{24}) (successMessageText|startedMessageText|failMessageText)\"");

    /// <summary>Dossiers du jeu officiel pouvant contenir des journaux de notifications.</summary>
    public static List<string> FindLogFolders()
    {
        List<string> install = [];
        using var key = Registry.LocalMachine.OpenSubKey(
            @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\EscapeFromTarkov");
        if (key?.GetValue("InstallLocation") is string loc)
        {
            install.Add(loc);
            // The parent folder is a candidate too. TrimEnd makes "C:\Games\EFT\" give "C:\Games"
            // rather than "C:\Games\EFT".
            install.Add(Path.GetDirectoryName(loc.TrimEnd('\\')) ?? loc);
        }
        var live = SptSetup.LiveGameDir();
        if (live != null) install.Add(live);

        // Each root gives two candidates. Duplicates are compared case-insensitively, as Windows
        // paths are.
        return install
            .SelectMany(r => new[] { Path.Combine(r, "Logs"), Path.Combine(r, "EscapeFromTarkov_Data", "Logs") })
            .Select(Path.GetFullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(d => Directory.Exists(d) && Directory.EnumerateFiles(d, "*push-notifications*.log", SearchOption.AllDirectories).Any())
            .ToList();
    }

    /// <summary>
    /// Lit tous les journaux de notifications et garde, par quête, l'état le plus avancé observé
    /// (started &lt; fail &lt; success) : les quêtes repassables y ont plusieurs états successifs.
    /// </summary>
    public static LiveProgress Read(string folder)
    {
        Dictionary<string, int> rank = new() { ["startedMessageText"] = 1, ["failMessageText"] = 2, ["successMessageText"] = 3 };
        Dictionary<string, string> best = new();
        DateTime? from = null;
        DateTime? to = null;

        foreach (var file in Directory.EnumerateFiles(folder, "*push-notifications*.log", SearchOption.AllDirectories).OrderBy(f => f))
        {
            var time = File.GetLastWriteTime(file);
            // The range spans file write times, not the times of the notifications themselves.
            from = from is null || time < from ? time : from;
            to = to is null || time > to ? time : to;
            foreach (Match m in QuestMessage.Matches(File.ReadAllText(file)))
            {
                string quest = m.Groups[1].Value, state = m.Groups[2].Value;
                // An equal or higher rank overwrites, so the best state wins whatever the file
                // order. Started then success ends as success, and success then a later started
                // stays success.
                if (!best.TryGetValue(quest, out var cur) || rank[state] >= rank[cur]) best[quest] = state;
            }
        }
        // Failed and merely started quests are dropped. With no log files the list is empty and
        // both dates stay null.
        return new LiveProgress(best.Where(s => s.Value == "successMessageText").Select(s => s.Key).ToList(), from, to, folder);
    }

    /// <summary>Les profils rattachés à ce compte d'ami SPT (connexion préalable avec le mod d'auth).</summary>
    public static async Task<List<SptProfileRef>> GetMyProfilesAsync(string serverAddress)
    {
        var json = await Http.GetStringAsync($"https://{serverAddress}/progress-import/profiles");
        // A missing id, nickname or level throws instead of producing a partial profile.
        return JsonNode.Parse(json)!.AsArray()
            .Select(p => new SptProfileRef(p!["id"]!.GetValue<string>(), p["nickname"]!.GetValue<string>(), p["level"]!.GetValue<int>()))
            .ToList();
    }

    /// <summary>Envoie au serveur SPT les quêtes lues dans les journaux, pour le profil et le niveau choisis.</summary>
    public static async Task<JsonNode> ApplyAsync(string serverAddress, string profileId, List<string> quests, int level)
    {
        JsonObject body = new() { ["profileId"] = profileId, ["quests"] = new JsonArray(quests.Select(q => (JsonNode)q).ToArray()), ["level"] = level };
        using var response = await Http.PostAsync($"https://{serverAddress}/progress-import/apply", new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"));
        // The body is parsed before the status check so the server's error text can be shown. A
        // non-JSON error body makes Parse throw first.
        var result = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(result["error"]?.GetValue<string>() ?? $"erreur {(int)response.StatusCode}");
        return result;
    }
}
