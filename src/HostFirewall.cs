/*
 * Checks Windows Firewall and, when needed, rebuilds it so the installed game executable and UDP
 * port 25565 accept inbound traffic only from the Tailscale ranges. EnsureAsync first runs an
 * unelevated PowerShell check that prints "ok" only when at least two enabled allow rules carry
 * the rule name, no enabled inbound block rule targets the executable, and no named rule admits
 * any remote address. If the check fails, an elevated script deletes those block rules and the
 * named rules, then recreates both allow rules. RunPowerShellAsync runs both scripts but captures
 * output only when not elevated.
 */
using System.Diagnostics;
using System.Text;

namespace FriendLauncher;

// Lets the other players reach the Fika host's traffic (the game and UDP 25565), only from
// Tailscale addresses. Needs UAC to add the rules.
public static class HostFirewall
{
    private const string RuleName = "SPT Fika - heberger un raid";
    private const int FikaPort = 25565;
    private const string TailscaleRanges = "100.64.0.0/10,fd7a:115c:a1e0::/48";

    public static async Task EnsureAsync(string installDir, IProgress<string> log)
    {
        // No game installed yet: adding a rule for a file that doesn't exist would trigger the
        // elevation prompt for nothing.
        string exePath = Path.Combine(installDir, "EscapeFromTarkov.exe");
        if (!File.Exists(exePath))
            return;

        // Doubling single quotes escapes the path for the single-quoted PowerShell literals it is
        // pasted into, so C:\Jeux\O'Neil becomes C:\Jeux\O''Neil.
        string exe = exePath.Replace("'", "''");

        // With $$ raw strings, single braces stay literal for the PowerShell script blocks and
        // only double braces interpolate C# values.
        string check = $$"""
            $ProgressPreference = 'SilentlyContinue'
            $exe = '{{exe}}'
            $allowed = @(Get-NetFirewallRule -DisplayName '{{RuleName}}' -ErrorAction SilentlyContinue | Where-Object { $_.Enabled -eq 'True' -and $_.Action -eq 'Allow' }).Count
            $blocked = @(Get-NetFirewallApplicationFilter -Program $exe -ErrorAction SilentlyContinue | Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Enabled -eq 'True' -and $_.Action -eq 'Block' -and $_.Direction -eq 'Inbound' }).Count
            $open = @(Get-NetFirewallRule -DisplayName '{{RuleName}}' -ErrorAction SilentlyContinue | Where-Object { $_.Enabled -eq 'True' -and $_.Action -eq 'Allow' } | Get-NetFirewallAddressFilter | Where-Object { $_.RemoteAddress -contains 'Any' }).Count
            if ($allowed -ge 2 -and $blocked -eq 0 -and $open -eq 0) { 'ok' } else { 'a corriger' }
            """;

        // Trim drops the carriage return that ends each Windows output line, so "ok\r" still
        // matches.
        if ((await RunPowerShellAsync(check, elevated: false)).Output.Split('\n').Any(line => line.Trim() == "ok"))
            return;

        // Deleting the named rules before recreating them stops rules with the same name from
        // piling up on each repair.
        string script = $$"""
            $ProgressPreference = 'SilentlyContinue'
            $exe = '{{exe}}'
            Get-NetFirewallApplicationFilter -Program $exe -ErrorAction SilentlyContinue | Get-NetFirewallRule -ErrorAction SilentlyContinue | Where-Object { $_.Action -eq 'Block' -and $_.Direction -eq 'Inbound' } | Remove-NetFirewallRule
            Remove-NetFirewallRule -DisplayName '{{RuleName}}' -ErrorAction SilentlyContinue
            $tailscale = @('{{TailscaleRanges}}'.Split(','))
            New-NetFirewallRule -DisplayName '{{RuleName}}' -Direction Inbound -Action Allow -Program $exe -Profile Any -RemoteAddress $tailscale | Out-Null
            New-NetFirewallRule -DisplayName '{{RuleName}}' -Direction Inbound -Action Allow -Protocol UDP -LocalPort {{FikaPort}} -Profile Any -RemoteAddress $tailscale | Out-Null
            """;

        log.Report("Autorisation du jeu dans le pare-feu, pour pouvoir heberger un raid (Windows va demander l'accord)...");
        // Declining the UAC prompt makes Process.Start throw Win32Exception. Nothing is recorded,
        // so the next call checks and prompts again.
        try
        {
            (int exitCode, _) = await RunPowerShellAsync(script, elevated: true);
            log.Report(exitCode == 0
                ? "Pare-feu pret : tes amis pourront rejoindre tes raids."
                : "Le pare-feu n'a pas pu etre regle : tes amis ne pourront peut-etre pas rejoindre tes raids.");
        }
        catch (System.ComponentModel.Win32Exception)
        {
            log.Report("Pare-feu non regle (autorisation refusee) : tes amis ne pourront pas rejoindre tes raids. Ce sera redemande au prochain lancement.");
        }
    }

    private static async Task<(int ExitCode, string Output)> RunPowerShellAsync(string script, bool elevated)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so the
        // multi-line script needs no command-line quoting.
        string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
        var startInfo = new ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {encoded}")
        {
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };

        if (elevated)
        {
            // The runas verb works only through the shell, and shell execution cannot redirect
            // output, so the elevated run returns an empty string.
            startInfo.UseShellExecute = true;
            startInfo.Verb = "runas";
        }
        else
        {
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
        }

        using var process = Process.Start(startInfo)!;
        // Reading output to the end before waiting for exit keeps a full pipe from stalling the
        // child process.
        string output = elevated ? "" : await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        return (process.ExitCode, output);
    }
}
