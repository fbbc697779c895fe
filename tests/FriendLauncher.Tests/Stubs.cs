using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

// The tests change the environment, ProgramFiles and Mono's registry: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FriendLauncher.Tests;

/// <summary>Reaches the stand-ins of stubs/ from the tests.</summary>
internal static class Stubs
{
    /// <summary>
    /// Found once, by walking up from the test output.
    /// </summary>
    public static readonly string Root = FindRoot();

    // The launcher finds PowerShell and Explorer on PATH, as stubs/start runs it.
    static Stubs() =>
        Environment.SetEnvironmentVariable("PATH", Path("bin") + System.IO.Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));

    public static string Path(string relative) => System.IO.Path.Combine(Root, "stubs", relative);

    public static string TempDir()
    {
        var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "fl-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Runs a stand-in script to its end and returns what it printed; fails on a non-zero exit.</summary>
    public static string Run(string relative, params string[] args)
    {
        using var process = Process.Start(Info(relative, args))!;
        // Stdout is read to its end before waiting. A full pipe would otherwise block the script,
        // and the wait would run out.
        string output = process.StandardOutput.ReadToEnd();
        // A run longer than 120 s fails like a non-zero exit.
        if (!process.WaitForExit(120_000) || process.ExitCode != 0)
            throw new InvalidOperationException($"{relative} failed: {output}{process.StandardError.ReadToEnd()}");
        return output;
    }

    /// <summary>Starts a stand-in server and waits until its port answers.</summary>
    public static Process Serve(string relative, int port, params string[] args)
    {
        // The port always goes last, after the caller's arguments.
        var info = Info(relative, [.. args, port.ToString()]);
        info.RedirectStandardOutput = info.RedirectStandardError = false; // servers log each request
        var process = Process.Start(info)!;
        // Up to 100 tries 100 ms apart, so about 10 s before giving up.
        for (int i = 0; i < 100; i++)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return process;
            }
            catch (SocketException)
            {
                Thread.Sleep(100);
            }
        }
        // Killed so a server that never answered does not outlive the test.
        process.Kill();
        throw new InvalidOperationException(relative + " did not start");
    }

    /// <summary>
    /// Each argument is wrapped in double quotes so a path with spaces stays one argument.
    /// </summary>
    private static ProcessStartInfo Info(string relative, string[] args) =>
        new(Path(relative), string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };

    private static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        // BaseDirectory ends with a separator. Without TrimEnd, GetDirectoryName would return the
        // same folder and the loop would never climb.
        while (!Directory.Exists(System.IO.Path.Combine(dir, "stubs")))
            dir = System.IO.Path.GetDirectoryName(dir.TrimEnd(System.IO.Path.DirectorySeparatorChar))
                  ?? throw new DirectoryNotFoundException("stubs/ not found above the tests");
        return dir;
    }
}

/// <summary>
/// Report adds straight to the list, so messages are in order as soon as the call returns.
/// </summary>
internal sealed class Log : List<string>, IProgress<string>
{
    public void Report(string value) => Add(value);
}

/// <summary>Sets environment variables and puts the previous values back when disposed.</summary>
internal sealed class Env : IDisposable
{
    private readonly Dictionary<string, string?> _saved = [];

    public void Set(string name, string? value)
    {
        // Only the first previous value is kept, so several Sets of one name still restore the
        // original.
        if (!_saved.ContainsKey(name))
            _saved[name] = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        foreach (var saved in _saved)
            Environment.SetEnvironmentVariable(saved.Key, saved.Value);
    }
}
