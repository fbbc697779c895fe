/*
 * Walks the Tailscale status through its states by pointing ProgramFiles at a folder with or
 * without the Tailscale executables, with their state and the browser log kept in temporary files.
 * Also checks that the main form offers the Tailscale install even when the saved pack address is
 * malformed.
 */
using System.Windows.Forms;
using Xunit;
using static FriendLauncher.TailscaleState;

namespace FriendLauncher.Tests;

public class TailscaleTests
{
    [Fact]
    public async Task StatusFollowsTheTunnelAndLoginLogsIn()
    {
        using var env = new Env();
        env.Set("ProgramFiles", Stubs.TempDir());
        env.Set("TAILSCALE_STUB_STATE", Path.Combine(Stubs.TempDir(), "state.json"));
        var browser = Path.Combine(Stubs.TempDir(), "browser.log");
        env.Set("BROWSER_STUB_LOG", browser);
        Task<TailscaleStatus> Status() => Tailscale.GetStatusAsync("100.64.0.9");

        // An empty ProgramFiles gives NotInstalled; the real folder gives NotRunning until
        // tailscale-ipn.exe has run, then NeedsLogin.
        Assert.Equal(new(NotInstalled, null), await Status());
        env.Set("ProgramFiles", Path.Combine(Stubs.Root, "stubs"));
        Assert.Equal(new(NotRunning, null), await Status());
        Stubs.Run("Tailscale/tailscale-ipn.exe");
        Assert.Equal(new(NeedsLogin, null), await Status());

        var log = new Log();
        await Tailscale.LoginAsync(log, CancellationToken.None);
        // Waits up to 100 × 100 ms for a complete line in the browser log.
        for (int i = 0; i < 100 && !(File.Exists(browser) && File.ReadAllText(browser).EndsWith("\n")); i++)
            await Task.Delay(100); // the browser is started, not waited for
        Assert.StartsWith("https://", File.ReadAllText(browser)); // the login address opened in the browser
        var (state, login) = await Status();
        Assert.Equal(ServerNotShared, state);
        Assert.Contains("@", login);
        // Sharing the server address passed to GetStatusAsync turns ServerNotShared into Ready;
        // taking the tunnel down gives Disconnected and keeps the login.
        Stubs.Run("Tailscale/tailscale.exe", "share", "100.64.0.9");
        Assert.Equal(new(Ready, login), await Status());
        Stubs.Run("Tailscale/tailscale.exe", "down");
        Assert.Equal(new(Disconnected, login), await Status());
    }

    [Fact]
    public void AMalformedSavedPackAddressStillShowsTheFixAtStart()
    {
        using var env = new Env();
        env.Set("ProgramFiles", Stubs.TempDir()); // Tailscale missing: the fix is its install
        new Settings { PackUrl = "pas une adresse", InstallDir = Stubs.TempDir() }.Save();
        MainForm? form = null;
        // The form runs on its own STA thread with a context that posts to it, so its async work
        // resumes on that thread.
        var ui = new Thread(() =>
        {
            form = new MainForm();
            SynchronizationContext.SetSynchronizationContext(new FormContext(form));
            Application.Run(form);
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Invoke needs a window handle, so the check is skipped until the form's handle exists.
        bool Shows(string text) => form is { IsHandleCreated: true } &&
            (bool)form.Invoke(new Func<bool>(() => form.Controls.Cast<Control>().Any(c => c.Text == text)));
        try
        {
            for (int i = 0; i < 100 && !Shows("INSTALLER TAILSCALE"); i++)
                Thread.Sleep(100);
            Assert.True(Shows("INSTALLER TAILSCALE"));
        }
        finally
        {
            // Closing through Invoke ends Application.Run, the thread is joined, and the saved
            // settings file is removed.
            form?.Invoke(new Action(form.Close));
            ui.Join(10_000);
            File.Delete(Path.Combine(AppContext.BaseDirectory, "Launcher-SPT.json"));
        }
    }
}

/// <summary>Mono's WinForms context posts to the first thread that made a control: this one posts to the form's own.</summary>
internal sealed class FormContext(Control form) : SynchronizationContext
{
    public override void Post(SendOrPostCallback d, object? state) => form.BeginInvoke(d, state);
}
