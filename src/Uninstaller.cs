namespace FriendLauncher;

/// <summary>
/// Removes an install, and nothing else. This is the one place in the launcher that
/// deletes files on the user's disk, so it refuses anything that does not look like an install
/// and never follows directory links out of the folder.
/// </summary>
public static class Uninstaller
{
    /// <summary>
    /// Any top-level folder not named here blocks uninstall. Names compare case-insensitively, as
    /// Windows paths do.
    /// </summary>
    private static readonly HashSet<string> KnownFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        "BepInEx", "BattlEye", "EscapeFromTarkov_Data", "FikaInstallerTemp", "Logs",
        "MonoBleedingEdge", "NLog", "OptiScaler", "SPT", "SPT_Runtime", "_launcher",
    };

    /// <summary>Top-level folders that are not part of a known install.</summary>
    public static List<string> UnknownFolders(string installDir)
    {
        return Directory.EnumerateDirectories(installDir)
                        .Select(Path.GetFileName)
                        .Where(name => !KnownFolders.Contains(name))
                        .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                        .ToList();
    }

    /// <summary>Why <paramref name="installDir"/> must not be deleted. Null when it can be.</summary>
    public static string? Refusal(string? installDir, string? launcherPath, IEnumerable<string> runningProcesses)
    {
        if (string.IsNullOrWhiteSpace(installDir) || !Directory.Exists(installDir))
        {
            return "Il n'y a rien à désinstaller : le dossier d'installation n'existe pas.";
        }

        var full = Path.GetFullPath(installDir);
        // GetPathRoot equals the full path only for a root such as C:\.
        if (Path.GetPathRoot(full) == full)
        {
            return "Le dossier d'installation est la racine d'un disque : désinstallation refusée par sécurité.";
        }

        var running = runningProcesses.ToList();
        if (running.Count > 0)
        {
            return "Ferme d'abord : " + string.Join(", ", running);
        }

        // An install has the game and its loader.
        bool isInstall  = File.Exists(Path.Combine(full, "EscapeFromTarkov.exe"))
                       && Directory.Exists(Path.Combine(full, "BepInEx"));
        if (!isInstall)
        {
            return "Le dossier " + full + " ne ressemble pas à une installation SPT : "
                 + "désinstallation refusée par sécurité.";
        }

        // The trailing separator stops a sibling like D:\SPT2 from matching D:\SPT. TrimEnd avoids
        // doubling a separator the path already ends with.
        if (launcherPath is not null && Path.GetFullPath(launcherPath).StartsWith(
                full.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return "Ce launcher est lui-même dans le dossier à supprimer. Déplace-le ailleurs (par "
                 + "exemple sur le Bureau), relance-le, puis recommence.";
        }

        // Only directories are checked, so loose files at the top level do not refuse the
        // uninstall.
        var unknown = UnknownFolders(full);
        if (unknown.Count > 0)
        {
            return "Ce dossier contient autre chose que l'installation SPT :" + Environment.NewLine
                 + string.Join(Environment.NewLine, unknown.Select(u => "• " + u)) + Environment.NewLine + Environment.NewLine
                 + "Par sécurité rien n'est supprimé. Déplace ces dossiers ailleurs, ou supprime "
                 + "à la main ce qui ne sert plus.";
        }

        return null;
    }

    /// <summary>Total size of the files under <paramref name="folder"/>, links not followed.</summary>
    public static long Size(string folder)
    {
        // Skipping reparse points leaves linked folders and their targets out of the total.
        // Unreadable folders are silently left out as well.
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true,
            AttributesToSkip      = FileAttributes.ReparsePoint,
        };
        long total = 0;
        foreach (var file in new DirectoryInfo(folder).EnumerateFiles("*", options))
        {
            total += file.Length;
        }
        return total;
    }

    /// <summary>
    /// Deletes the contents of <paramref name="folder"/> and returns what could not be removed.
    /// Emptying first and then removing the now empty folder lets a directory link be deleted
    /// without following it.
    /// </summary>
    public static List<string> Delete(string folder)
    {
        var failed = new List<string>();
        DeleteContents(folder, failed);
        try
        {
            // Non-recursive, so if anything inside failed to go, this throws and the folder itself
            // is reported too.
            Directory.Delete(folder, recursive: false);
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            failed.Add(folder);
        }
        return failed;
    }

    private static void DeleteContents(string folder, List<string> failed)
    {
        List<string> entries;
        // Listed up front so that deleting entries does not disturb the enumeration.
        try { entries = Directory.EnumerateFileSystemEntries(folder).ToList(); }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { failed.Add(folder); return; }

        foreach (var entry in entries)
        {
            // Each failure is recorded and the loop goes on, so one locked file does not stop the
            // rest.
            try
            {
                var attributes = File.GetAttributes(entry);
                if (attributes.HasFlag(FileAttributes.Directory))
                {
                    // A directory link is removed as an entry and its target is left untouched. A
                    // real directory is emptied first.
                    if (!attributes.HasFlag(FileAttributes.ReparsePoint)) DeleteContents(entry, failed);
                    Directory.Delete(entry, recursive: false);
                }
                else
                {
                    // File.Delete fails on read-only files, so the flag is cleared first.
                    if (attributes.HasFlag(FileAttributes.ReadOnly)) File.SetAttributes(entry, FileAttributes.Normal);
                    File.Delete(entry);
                }
            }
            catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { failed.Add(entry); }
        }
    }
}
