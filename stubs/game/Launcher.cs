// Stands in for SPT's launcher (SPT/SPT.Launcher.exe): records that it was started by
// appending a line to SPT.Launcher.started beside it, then exits.
using System;
using System.IO;
using System.Reflection;

static class Launcher
{
    static void Main(string[] args)
    {
        var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        File.AppendAllText(Path.Combine(dir, "SPT.Launcher.started"), DateTime.Now.ToString("s") + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
