/*
 * Finds plugin DLLs built against a different major.minor version of the spt assemblies than the
 * installed spt-prepatch.dll, and moves them into a timestamped folder. Analyze reads the
 * installed version with SptVersion, then checks each DLL under plugins with SptReferenceVersion.
 * It groups the mismatched DLLs by their top-level entry under plugins. MoveAside then takes those
 * groups and moves either the whole entry or only its listed DLLs.
 */
namespace FriendLauncher;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;

public static class IncompatibleMods
{
  /// <summary>
  /// Moved mods go into a timestamped subfolder of this folder, next to plugins.
  /// </summary>
  public const string SetAsideFolder = "plugins_incompatibles";

  /// <summary>
  /// A DLL that references none of these names gets null from SptReferenceVersion, and Analyze
  /// skips it.
  /// </summary>
  private static readonly HashSet<string> SptAssemblies = new(StringComparer.OrdinalIgnoreCase)
  {
    "spt-common", "spt-core", "spt-custom", "spt-debugging", "spt-reflection", "spt-singleplayer"
  };

  public static Version? SptVersion(string installDir)
  {
    var spt = Path.Combine(installDir, "BepInEx", "patchers", "spt-prepatch.dll");
    try
    {
      // Reads the version from the assembly metadata without loading the assembly. A missing or
      // unreadable file gives null, and Analyze then returns an empty list.
      return File.Exists(spt) ? AssemblyName.GetAssemblyName(spt).Version : null;
    }
    catch (Exception ex) when (ex is BadImageFormatException or IOException or UnauthorizedAccessException)
    {
      return null;
    }
  }

  public static Version? SptReferenceVersion(string dllPath)
  {
    try
    {
      // Sharing ReadWrite and Delete lets the read go ahead even when another process has the file
      // open.
      using var stream = new FileStream(dllPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
      using var pe = new PEReader(stream);
      // A native DLL without .NET metadata has no references to inspect.
      if (!pe.HasMetadata) return null;
      var meta = pe.GetMetadataReader();
      Version? highest = null;
      foreach (var handle in meta.AssemblyReferences)
      {
        var reference = meta.GetAssemblyReference(handle);
        if (!SptAssemblies.Contains(meta.GetString(reference.Name))) continue;
        // Keeps the highest matching reference, compared component by component: references 3.9.0
        // and 3.10.1 give 3.10.1.
        if (highest == null || reference.Version > highest) highest = reference.Version;
      }
      return highest;
    }
    catch (Exception ex) when (ex is BadImageFormatException or IOException or UnauthorizedAccessException or InvalidOperationException)
    {
      return null;
    }
  }

  public static List<SetAsideItem> Analyze(string installDir)
  {
    var spt = SptVersion(installDir);
    var plugins = Path.Combine(installDir, "BepInEx", "plugins");
    if (spt == null || !Directory.Exists(plugins)) return new List<SetAsideItem>();

    // The single trailing separator makes the prefix test match only files inside "spt", not a
    // sibling such as "spt-extra".
    var sptFolder = Path.GetFullPath(Path.Combine(plugins, "spt")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
    var fitting = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var stale = new List<IncompatibleMod>();
    var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true };
    foreach (var dll in Directory.EnumerateFiles(plugins, "*.dll", options))
    {
      var full = Path.GetFullPath(dll);
      if (full.StartsWith(sptFolder, StringComparison.OrdinalIgnoreCase)) continue;
      var version = SptReferenceVersion(full);
      if (version == null) continue;
      var relative = Path.GetRelativePath(plugins, full);
      // Only major and minor count: with installed 3.10.0, a reference to 3.10.4 fits and 3.9.2 is
      // stale. The fitting set records each top-level entry that holds at least one matching DLL.
      if (version.Major == spt.Major && version.Minor == spt.Minor) fitting.Add(EntryOf(relative));
      else stale.Add(new IncompatibleMod(relative, version));
    }

    // Whole is false when the same entry also holds a fitting DLL, so only its stale DLLs move and
    // the rest of the entry stays in place.
    return stale.GroupBy(m => EntryOf(m.Path), StringComparer.OrdinalIgnoreCase)
      .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase)
      .Select(g => new SetAsideItem(g.Key, !fitting.Contains(g.Key), g.OrderBy(m => m.Path, StringComparer.OrdinalIgnoreCase).ToList()))
      .ToList();
  }

  public static SetAsideResult MoveAside(string installDir, IReadOnlyList<SetAsideItem> items, DateTime now)
  {
    var plugins = Path.Combine(installDir, "BepInEx", "plugins");
    var folder = Path.Combine(installDir, "BepInEx", SetAsideFolder, now.ToString("yyyyMMdd-HHmmss"));
    var destination = folder;
    // A second run in the same second gets "-2", then "-3" and so on.
    for (var n = 2; Directory.Exists(destination); n++) destination = $"{folder}-{n}";
    Directory.CreateDirectory(destination);

    var movedItems = new List<string>();
    var failures = new List<(string Entry, string Reason)>();
    foreach (var item in items)
    {
      try
      {
        if (item.Whole)
        {
          MoveEntry(Path.Combine(plugins, item.Entry), Path.Combine(destination, item.Entry));
        }
        else
        {
          foreach (var mod in item.Mods)
            MoveEntry(Path.Combine(plugins, mod.Path), Path.Combine(destination, mod.Path));
        }
        // The entry counts as moved only if every move succeeded. When a later file fails, the
        // earlier files stay moved, but the entry is listed only among the failures.
        movedItems.Add(item.Entry);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        failures.Add((item.Entry, ex.Message));
      }
    }

    // An empty destination is deleted, but the returned result still carries its path.
    if (!Directory.EnumerateFileSystemEntries(destination).Any()) Directory.Delete(destination);
    else File.WriteAllText(Path.Combine(destination, "LISEZMOI.txt"),
      "Ces mods ont été mis de côté par le launcher : ils sont faits pour une autre version de SPT et empêchaient le jeu de démarrer." + Environment.NewLine +
      "Pour en remettre un, replace son dossier (ou son fichier) dans BepInEx\\plugins ; il ne marchera que s'il existe en version SPT 4.1." + Environment.NewLine);

    return new SetAsideResult(destination, movedItems, failures);
  }

  private static string EntryOf(string relativePath)
  {
    // Returns the first segment of the relative path, so a DLL nested in "ModA" gives "ModA", and
    // a loose DLL gives its own file name.
    return relativePath.Split(Path.DirectorySeparatorChar)[0];
  }

  private static void MoveEntry(string source, string target)
  {
    // Creates the parent folders of the target, which nested mod paths need under the new
    // destination.
    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
    if (Directory.Exists(source)) Directory.Move(source, target);
    else File.Move(source, target);
  }
}
