using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace FriendLauncher;

/// <summary>
/// Installs SPT from the official game, keeps the pack's mods in sync with the server's
/// manifest, and updates the launcher itself. Every step is told on the log.
/// </summary>
public sealed class Installer(string installDir, string packUrl, IProgress<string> log, IProgress<(long Done, long Total)> progress, bool lowSpec)
{
    /// <summary>
    /// One client for the process lifetime, reused by every download and manifest fetch.
    /// </summary>
    private static readonly HttpClient Http = new();
    /// <summary>
    /// The five-second timeout keeps a ping to a stopped server short.
    /// </summary>
    private static readonly HttpClient PingHttp = new(new HttpClientHandler
    {
        // The SPT server answers in HTTPS with a self-signed certificate.
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true
    }) { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>
    /// Process names without ".exe", as Process.GetProcessesByName expects.
    /// </summary>
    private static readonly string[] GameProcesses = { "EscapeFromTarkov", "SPT.Launcher", "SPT.Server" };

    private string LauncherDir => Path.Combine(installDir, "_launcher");
    private string InstalledFile => Path.Combine(LauncherDir, "installed.json");

    public string SptLauncherPath => Path.Combine(installDir, "SPT", "SPT.Launcher.exe");
    public bool IsSptInstalled => HoldsInstall(installDir);
    /// <summary>
    /// Fika counts as installed when Fika.Core.dll is anywhere under BepInEx\plugins.
    /// </summary>
    public bool IsFikaInstalled =>
        Directory.Exists(Path.Combine(installDir, "BepInEx", "plugins")) &&
        Directory.EnumerateFiles(Path.Combine(installDir, "BepInEx", "plugins"), "Fika.Core.dll", SearchOption.AllDirectories).Any();

    public (int Updated, int Repaired) LastSummary { get; private set; }

    /// <summary>
    /// Both the SPT launcher and the game exe must be present; either one alone is not an install.
    /// </summary>
    private static bool HoldsInstall(string dir) =>
        File.Exists(Path.Combine(dir, "SPT", "SPT.Launcher.exe")) && File.Exists(Path.Combine(dir, "EscapeFromTarkov.exe"));

    /// <summary>The first SPT folder at the root of a fixed drive that holds an install.</summary>
    public static string? FindExistingInstall() =>
        DriveInfo.GetDrives()
                 .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
                 .Select(drive => Path.Combine(drive.RootDirectory.FullName, "SPT"))
                 .FirstOrDefault(HoldsInstall);

    public static bool IsLiveTarkovInstalled() => SptSetup.LiveGameDir() != null;

    public static string[] RunningGameProcesses() =>
        GameProcesses.Where(name => Process.GetProcessesByName(name).Length > 0).ToArray();

    /// <summary>Round trip to the SPT server in milliseconds, or null when it does not answer.</summary>
    public static async Task<long?> PingAsync(string serverAddress, CancellationToken ct)
    {
        // Started before the request, so the time includes connection and TLS setup. Any failure,
        // cancellation included, gives null.
        var watch = Stopwatch.StartNew();
        try
        {
            using var response = await PingHttp.GetAsync($"https://{serverAddress}/launcher/ping", ct);
            return response.IsSuccessStatusCode ? watch.ElapsedMilliseconds : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public async Task<Manifest> FetchManifestAsync(CancellationToken ct)
    {
        // packUrl is expected to end with "/": it is concatenated here, not resolved.
        using var response = await Http.GetAsync(packUrl + "manifest.json", ct);
        response.EnsureSuccessStatusCode();
        return JsonSerializer.Deserialize<Manifest>(await response.Content.ReadAsStringAsync())!;
    }

    public (int UpToDate, int Total) GetModStatus(Manifest manifest)
    {
        var installed = ReadInstalled();
        var files = Applicable(manifest).ToList();
        // A mod is up to date only when its recorded hash matches the manifest and every listed
        // file has its expected size.
        return (files.Count(file => installed.TryGetValue(file.Name, out var sha) && sha == file.Sha256 && Intact(file)), files.Count);
    }

    /// <summary>Runs off the UI thread: the copy, the extractions and the hashes take minutes.</summary>
    public Task InstallOrUpdateAsync(CancellationToken ct) => Task.Run(async () =>
    {
        log.Report("Lecture de la liste des mods du serveur…");
        var manifest = await FetchManifestAsync(ct);
        // Downloads are written into LauncherDir, so it must exist first.
        Directory.CreateDirectory(LauncherDir);
        if (!IsSptInstalled)
            await InstallSptAsync(manifest.SptRelease, ct);

        var installed = ReadInstalled();
        int updated = 0, repaired = 0;
        foreach (var file in Applicable(manifest))
        {
            // A new hash means an update; a matching hash with a missing or resized file means a
            // repair.
            bool stale = !installed.TryGetValue(file.Name, out var sha) || sha != file.Sha256;
            if (!stale && Intact(file))
                continue;
            log.Report((stale ? "Mise à jour de " : "Réparation de ") + file.Name + "…");
            // A leftover zip from an interrupted run has the same name, so DownloadAsync resumes
            // it.
            var zip = Path.Combine(LauncherDir, Path.GetFileName(file.Name));
            await DownloadAsync(file.Name, zip, file.Sha256, md5: false, ct);
            Extract(zip);
            File.Delete(zip);
            installed[file.Name] = file.Sha256;
            File.WriteAllText(InstalledFile, JsonSerializer.Serialize(installed)); // kept if a later one fails
            if (stale) updated++; else repaired++;
        }

        // Excluded mods are removed only in low-spec mode; Applicable already skipped them above.
        var lite = lowSpec ? manifest.Files.Where(file => manifest.LiteExclude?.Contains(file.Name) == true) : [];
        foreach (var file in lite.Where(file => installed.ContainsKey(file.Name)))
            Remove(file, installed, "  " + file.Name + " retiré (mode PC modeste)");
        // Removal applies whether or not the mod was recorded: files found on disk are deleted all
        // the same.
        foreach (var file in manifest.RemovedMods ?? [])
            Remove(file, installed, "  " + file.Name + " retiré : il n'est plus dans le pack");

        // Written again because the removals changed the record.
        File.WriteAllText(InstalledFile, JsonSerializer.Serialize(installed));
        LastSummary = (updated, repaired);
        log.Report($"  Mods : {updated} mis à jour, {repaired} réparé(s)");

        await HostFirewall.EnsureAsync(installDir, log);
    }, ct);

    /// <summary>
    /// Replaces the running launcher with the pack's one when they differ, and starts it.
    /// The old exe is set aside: it cannot be deleted while it runs, so the next start removes it.
    /// </summary>
    public async Task<bool> SelfUpdateAsync(Manifest manifest, CancellationToken ct)
    {
        var exe = Assembly.GetEntryAssembly()!.Location;
        var old = exe + ".old";
        // This is the exe left from the previous update. It may still be locked while that process
        // exits.
        try { File.Delete(old); }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { } // still closing: next start

        var file = manifest.Files.FirstOrDefault(f => f.Kind == "launcher");
        // No launcher entry, or a running exe with the same hash, means there is nothing to do.
        if (file == null || Hash(exe, md5: false).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
            return false;

        log.Report("Mise à jour du launcher…");
        // Downloaded next to the exe first, so the swap below happens only once a verified copy is
        // complete.
        await DownloadAsync(file.Name, exe + ".new", file.Sha256, md5: false, ct);
        // A running exe can be renamed but not overwritten, so it is moved aside before the new
        // one takes its name.
        File.Move(exe, old);
        File.Move(exe + ".new", exe);
        // The new instance starts here; the caller closes this one.
        Process.Start(exe);
        return true;
    }

    /// <summary>
    /// SelfUpdateAsync handles the launcher entry, and low-spec exclusions never count as
    /// applicable.
    /// </summary>
    private IEnumerable<PackFile> Applicable(Manifest manifest) =>
        manifest.Files.Where(file => file.Kind != "launcher" && !(lowSpec && manifest.LiteExclude?.Contains(file.Name) == true));

    /// <summary>
    /// Checks existence and size only, with no hashing, so it stays fast. A file without Contents
    /// always counts as intact.
    /// </summary>
    private bool Intact(PackFile file) =>
        (file.Contents ?? []).All(entry =>
        {
            var info = new FileInfo(Path.Combine(installDir, entry.Path));
            return info.Exists && info.Length == entry.Size;
        });

    /// <summary>
    /// No record yet means nothing is installed, so every applicable mod is stale.
    /// </summary>
    private Dictionary<string, string> ReadInstalled() =>
        File.Exists(InstalledFile)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(InstalledFile))!
            : new Dictionary<string, string>();

    private void Remove(PackFile file, Dictionary<string, string> installed, string message)
    {
        // Only files are deleted; their folders stay. The message is logged only when something
        // was recorded or found on disk.
        var present = (file.Contents ?? []).Select(entry => Path.Combine(installDir, entry.Path)).Where(File.Exists).ToList();
        present.ForEach(File.Delete);
        if (installed.Remove(file.Name) || present.Count > 0)
            log.Report(message);
    }

    /// <summary>
    /// SPT runs on a copy of the official game at the client build it was made for:
    /// copy, downgrade when needed, then the SPT release on top.
    /// </summary>
    private async Task InstallSptAsync(SptRelease release, CancellationToken ct)
    {
        var live = SptSetup.LiveGameDir()
            ?? throw new InvalidOperationException("Escape from Tarkov officiel introuvable : installe-le d'abord avec le launcher BSG (il faut posséder le jeu).");
        log.Report("Copie du jeu officiel dans " + installDir + "…");
        log.Report("  depuis " + live + " (les fichiers déjà copiés sont gardés)");
        await CopyGameAsync(live, ct);

        // The build is the last dot-separated number of the exe's ProductVersion: "1.2.3.4.5678"
        // gives 5678.
        int build = ClientBuild();
        if (build != release.ClientVersion)
        {
            // Without an index URL there is no downgrade path, and the error below is raised.
            var index = release.PatchIndexUrl == null
                ? null
                : JsonSerializer.Deserialize<Dictionary<string, string>>(await Http.GetStringAsync(Resolve(release.PatchIndexUrl)));
            // Index keys are the current build as text; values are the patcher address.
            if (index == null || !index.TryGetValue(build.ToString(), out var patcherUrl))
                throw new InvalidOperationException($"Ton Tarkov officiel est en version {build}, SPT a besoin de la version {release.ClientVersion}, et le serveur n'a pas de patch pour passer de l'une à l'autre. Préviens Bastien.");

            log.Report($"Rétrogradation du jeu de la version {build} à la version {release.ClientVersion}…");
            var zip = Path.Combine(LauncherDir, "patcher.zip");
            await DownloadAsync(patcherUrl, zip, null, md5: false, ct);
            var extracted = Extract(zip);
            File.Delete(zip);
            // The patcher runs from the install folder with "autoclose" and is awaited. Cancelling
            // stops the wait, not the patcher.
            using (var patcher = Process.Start(new ProcessStartInfo(Path.Combine(installDir, "Patcher.exe"), "autoclose")
                   { WorkingDirectory = installDir, UseShellExecute = false })!)
                await patcher.WaitForExitAsync(ct);
            // The trailing separator is removed so the length comparison below stops at the
            // install folder itself.
            var root = Path.GetFullPath(installDir).TrimEnd(Path.DirectorySeparatorChar);
            // Once the patcher has run, its files are removed along with any folders they left
            // empty, up to but never including the install folder.
            foreach (var file in extracted)
            {
                File.Delete(file);
                for (var dir = Path.GetDirectoryName(file)!; dir.Length > root.Length && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir)!)
                    Directory.Delete(dir);
            }

            // Read again: only the exe's version proves the downgrade worked.
            build = ClientBuild();
            if (build != release.ClientVersion)
                throw new InvalidOperationException($"La rétrogradation a échoué : le jeu est en version {build} au lieu de {release.ClientVersion}. Relance l'installation.");
        }

        log.Report("Téléchargement de SPT…");
        var spt = Path.Combine(LauncherDir, "spt.zip");
        // The SPT release is checked against a Base64 MD5; the pack's own files use hex SHA-256.
        await DownloadAsync(release.Url, spt, release.Md5Base64, md5: true, ct);
        log.Report("Installation de SPT…");
        Extract(spt);
        File.Delete(spt);
    }

    /// <summary>A client's build is the last number of its ProductVersion.</summary>
    private int ClientBuild() =>
        int.Parse(FileVersionInfo.GetVersionInfo(Path.Combine(installDir, "EscapeFromTarkov.exe")).ProductVersion!.Split('.').Last());

    /// <summary>A file already there with the same size is kept, so an interrupted copy goes on.</summary>
    private async Task CopyGameAsync(string from, CancellationToken ct)
    {
        // Every file is listed first so the progress total is known before copying starts.
        var files = new DirectoryInfo(from).GetFiles("*", SearchOption.AllDirectories);
        long total = files.Sum(file => file.Length), done = 0;
        foreach (var file in files)
        {
            var target = new FileInfo(Path.Combine(installDir, Path.GetRelativePath(from, file.FullName)));
            // A file of the same size is taken as already copied; its content is not compared.
            if (target.Exists && target.Length == file.Length)
            {
                // Skipped files still advance the progress.
                progress.Report((done += file.Length, total));
                continue;
            }
            Directory.CreateDirectory(target.DirectoryName!);
            using var input = file.OpenRead();
            using var output = target.Create();
            done = await PumpAsync(input, output, done, total, ct);
        }
    }

    /// <summary>
    /// Downloads into <paramref name="path"/>, going on from a partial file with a Range request,
    /// and deletes it when its hash is not the expected one.
    /// </summary>
    private async Task DownloadAsync(string address, string path, string? expected, bool md5, CancellationToken ct)
    {
        // A partial file from an earlier attempt is resumed with a Range request starting at its
        // length.
        long have = File.Exists(path) ? new FileInfo(path).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, Resolve(address));
        if (have > 0)
            request.Headers.Range = new RangeHeaderValue(have, null);
        using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            // A 416 means the range starts at or past the end. The file is taken as complete and
            // goes straight to the hash check.
            if (response.StatusCode != HttpStatusCode.RequestedRangeNotSatisfiable) // else: already complete
            {
                response.EnsureSuccessStatusCode();
                // A 200 means the server ignored the range, so the file is rewritten from zero.
                if (response.StatusCode != HttpStatusCode.PartialContent)
                    have = 0;
                else
                    log.Report($"  reprise du téléchargement à {have / 1e6:0} Mo");
                using var input = await response.Content.ReadAsStreamAsync();
                using var output = new FileStream(path, have > 0 ? FileMode.Append : FileMode.Create);
                // The total is the resume offset plus what is left; without Content-Length it
                // equals the offset.
                await PumpAsync(input, output, have, have + (response.Content.Headers.ContentLength ?? 0), ct);
            }
        }

        // Base64 is case-sensitive and hex is not, hence the two comparisons.
        if (expected != null && !Hash(path, md5).Equals(expected, md5 ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase))
        {
            // Deleted so the next attempt starts over instead of resuming a bad file.
            File.Delete(path);
            throw new InvalidOperationException($"{Path.GetFileName(address)} est arrivé abîmé (empreinte incorrecte) : il a été supprimé. Relance pour le télécharger à nouveau.");
        }
    }

    private async Task<long> PumpAsync(Stream input, Stream output, long done, long total, CancellationToken ct)
    {
        var buffer = new byte[1 << 16];
        int read;
        while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
        {
            await output.WriteAsync(buffer, 0, read, ct);
            done += read;
            // Reports when done crosses a MiB boundary or reaches the total: 1,000,000 + 65,536 =
            // 1,065,536 crosses 1,048,576.
            if (done >> 20 != (done - read) >> 20 || done == total) // about once a megabyte
                progress.Report((done, total));
        }
        return done;
    }

    /// <summary>Unzips into the install folder, over what is there, and returns the files written.</summary>
    private List<string> Extract(string zip)
    {
        using var archive = ZipFile.OpenRead(zip);
        var written = new List<string>();
        foreach (var entry in archive.Entries.Where(file => file.Name.Length > 0)) // folders have no name
        {
            var target = Path.Combine(installDir, entry.FullName);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Existing files are overwritten, so a newer mod zip replaces older files of the same
            // name.
            entry.ExtractToFile(target, overwrite: true);
            // The list lets the caller delete exactly what was written.
            written.Add(target);
        }
        return written;
    }

    /// <summary>
    /// Relative addresses resolve under the pack URL; absolute ones are used as they are.
    /// </summary>
    private Uri Resolve(string address) => new(new Uri(packUrl), address);

    private static string Hash(string path, bool md5)
    {
        using var stream = File.OpenRead(path);
        using HashAlgorithm algorithm = md5 ? MD5.Create() : SHA256.Create();
        var hash = algorithm.ComputeHash(stream);
        // MD5 comes out as Base64 and SHA-256 as uppercase hex without dashes, the two formats
        // DownloadAsync compares.
        return md5 ? Convert.ToBase64String(hash) : BitConverter.ToString(hash).Replace("-", "");
    }
}
