using System.ComponentModel;
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace FriendLauncher;

/// <summary>Reads the tunnel's state from Tailscale's own command line, and runs the fixes behind the blue button.</summary>
public static class Tailscale
{
    private const string InstallerUrl = "https://pkgs.tailscale.com/stable/tailscale-setup-latest.exe";
    private static readonly HttpClient Http = new();

    private static string Folder => Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? "", "Tailscale");
    private static string Cli => Path.Combine(Folder, "tailscale.exe");

    public static async Task<TailscaleStatus> GetStatusAsync(string serverIp)
    {
        if (!File.Exists(Cli))
            return new(TailscaleState.NotInstalled, null);

        JsonNode? status;
        try
        {
            var (exitCode, output) = await RunAsync("status --json");
            status = exitCode == 0 ? JsonNode.Parse(output) : null;
        }
        catch (Exception ex) when (ex is Win32Exception or JsonException)
        {
            status = null;
        }

        var userId = status?["Self"]?["UserID"]?.ToString();
        var loginName = userId == null ? null : status?["User"]?[userId]?["LoginName"]?.GetValue<string>();
        var shared = status?["Peer"] is JsonObject peers && peers.Any(peer =>
            peer.Value?["TailscaleIPs"] is JsonArray ips && ips.Any(ip => ip?.GetValue<string>() == serverIp));

        var state = status?["BackendState"]?.GetValue<string>() switch
        {
            "NeedsLogin" or "NeedsMachineAuth" => TailscaleState.NeedsLogin,
            "Stopped" => TailscaleState.Disconnected,
            "Running" => shared ? TailscaleState.Ready : TailscaleState.ServerNotShared,
            _ => TailscaleState.NotRunning,
        };
        return new(state, loginName);
    }

    /// <summary>Downloads Tailscale's official installer and runs it silently, elevated.</summary>
    public static async Task InstallAsync(IProgress<string> log, CancellationToken ct)
    {
        log.Report("Téléchargement de Tailscale…");
        var setup = Path.Combine(Path.GetTempPath(), "tailscale-setup.exe");
        using (var response = await Http.GetAsync(InstallerUrl, ct))
        {
            response.EnsureSuccessStatusCode();
            File.WriteAllBytes(setup, await response.Content.ReadAsByteArrayAsync());
        }

        log.Report("Installation de Tailscale (Windows va demander l'autorisation)…");
        int exitCode;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(setup, "/quiet /norestart") { UseShellExecute = true, Verb = "runas" })!;
            await process.WaitForExitAsync(ct);
            exitCode = process.ExitCode;
        }
        catch (Win32Exception)
        {
            throw new InvalidOperationException("Installation de Tailscale annulée (autorisation refusée).");
        }
        if (exitCode != 0)
            throw new InvalidOperationException($"L'installation de Tailscale a échoué (code {exitCode}).");
        log.Report("Tailscale est installé.");
    }

    /// <summary>Waits, at most a minute, until the freshly installed service answers.</summary>
    public static async Task WaitForServiceAsync(CancellationToken ct)
    {
        for (int i = 0; i < 30; i++)
        {
            if ((await GetStatusAsync("")).State > TailscaleState.NotRunning)
                return;
            await Task.Delay(2000, ct);
        }
        throw new TimeoutException("Le service Tailscale ne répond pas après l'installation.");
    }

    /// <summary>Runs `tailscale login`, opens the address it prints in the browser, and returns once logged in.</summary>
    public static async Task LoginAsync(IProgress<string> log, CancellationToken ct)
    {
        using var process = Process.Start(new ProcessStartInfo(Cli, "login")
        {
            UseShellExecute = false, RedirectStandardError = true, CreateNoWindow = true,
        })!;
        using (ct.Register(() => { if (!process.HasExited) process.Kill(); }))
        {
            // Tailscale prints "To authenticate, visit:" then the address, on its error output.
            while (await process.StandardError.ReadLineAsync() is { } line)
            {
                var url = line.Trim();
                if (!url.StartsWith("https://"))
                    continue;
                log.Report("Connexion à Tailscale dans ton navigateur : " + url);
                Process.Start("explorer.exe", url)?.Dispose();
            }
            await process.WaitForExitAsync();
        }
        ct.ThrowIfCancellationRequested();
        if (process.ExitCode != 0)
            throw new InvalidOperationException("La connexion à Tailscale n'a pas abouti.");
        log.Report("Connecté à Tailscale.");
    }

    public static void StartTrayApp() => Process.Start(Path.Combine(Folder, "tailscale-ipn.exe"))?.Dispose();

    public static async Task ConnectAsync()
    {
        if ((await RunAsync("up")).ExitCode != 0)
            throw new InvalidOperationException("Tailscale n'a pas pu se reconnecter.");
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(Cli, arguments)
        {
            UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true,
        })!;
        string output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }
}
