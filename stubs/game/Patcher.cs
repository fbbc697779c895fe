// Stands in for SPT's downgrade patcher (Patcher.exe), run in the game folder with `autoclose`.
// Its zip ships the patch files beside it in SptPatches/<client build they apply to>/; it copies
// them over the game folder, and fails (exit 1) when none is for the client's current build.
using System;
using System.Diagnostics;
using System.IO;

static class Patcher
{
    static int Main(string[] args)
    {
        var client = Path.GetFullPath("EscapeFromTarkov.exe");
        if (!File.Exists(client)) { Console.Error.WriteLine("EscapeFromTarkov.exe not found"); return 1; }
        var version = FileVersionInfo.GetVersionInfo(client).ProductVersion ?? "";
        var build = version.Substring(version.LastIndexOf('.') + 1);
        var patches = Path.GetFullPath(Path.Combine("SptPatches", build));
        if (!Directory.Exists(patches)) { Console.Error.WriteLine("No patch for client build " + build); return 1; }
        foreach (var file in Directory.GetFiles(patches, "*", SearchOption.AllDirectories))
        {
            var target = Path.GetFullPath(file.Substring(patches.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target, true);
            Console.WriteLine("patched " + file.Substring(patches.Length + 1));
        }
        return 0;
    }
}
