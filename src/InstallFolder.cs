namespace FriendLauncher;

/// <summary>How a folder chosen in the folder picker becomes the install folder.</summary>
public static class InstallFolder
{
    /// <summary>
    /// A drive root gets an SPT subfolder (chosen C:\ -> C:\SPT); any other folder is
    /// used as chosen, without a trailing separator (chosen D:\Games\ -> D:\Games).
    /// </summary>
    public static string Normalize(string chosen)
    {
        // A relative choice resolves against the current directory.
        string full = Path.GetFullPath(chosen.Trim());
        // Roots are caught first because trimming C:\ would leave C:, which means that drive's
        // current directory, not its root.
        return Path.GetPathRoot(full) == full ? Path.Combine(full, "SPT") : full.TrimEnd(Path.DirectorySeparatorChar);
    }

    /// <summary>
    /// True when the folder exists and contains at least one file or subfolder.
    /// </summary>
    public static bool HoldsOtherFiles(string folder) =>
        Directory.Exists(folder) && Directory.EnumerateFileSystemEntries(folder).Any();
}
