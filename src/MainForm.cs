/*
 * Runs one fixed-size window that installs, updates and starts a modded game setup taken from a
 * pack server, and offers a few maintenance tools. Once the window is shown, StartupAsync reads
 * the pack manifest. If that fails, RecoverConnectionAsync polls and turns the second big button
 * into a Tailscale fix step until the server answers, then runs the startup path again. On success
 * it may self-update and close, and otherwise it syncs mods through RunInstallAsync. Each
 * operation builds a fresh Installer from the current folder, pack URL and low-spec flag, and gets
 * reports back through Progress callbacks that drive the status line, the bar and the log. The
 * fields _busy, _fixing and _fixAction decide which button actions may run at any moment.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace FriendLauncher;

/// <summary>
/// Single-window 1-click launcher. Everything is visible without clicking anything
/// (status, progress, speed) and the raw log stays available under "Détails".
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Window heights: the collapsed form ends exactly where the details panel begins, and showing
    /// details adds 240 pixels, room for the 220-pixel panel plus a margin.
    /// </summary>
    private const int CollapsedHeight = 640;
    private const int ExpandedHeight = 880;

    /// <summary>
    /// Loaded once in the constructor; SaveSettings copies the install folder and the normalized
    /// pack URL into it before writing it back.
    /// </summary>
    private readonly Settings _settings;

    private readonly StatusPill _serverPill;
    private readonly StatusCard _sptCard, _modsCard, _serverCard;
    private readonly FlatButton _play, _update;
    private readonly Label _status;
    private readonly Label _transfer;
    private readonly SlimProgress _progress;
    private readonly Label _folder;
    private readonly FlatButton _changeFolder;
    private readonly FlatButton _toggleDetails;
    private readonly FlatButton _importProgress;
    private readonly FlatButton _lowSpec;
    private readonly FlatButton _hostShare;
    private readonly FlatButton _cleanMods;
    private readonly FlatButton _uninstall;
    private readonly Panel _details;
    private readonly TextBox _packUrl;
    private readonly TextBox _log;
    private readonly Image? _backgroundImage;
    /// <summary>
    /// Background composed at the current client size and reused; it is rebuilt whenever the size
    /// changes, which happens each time the details panel is toggled.
    /// </summary>
    private Bitmap? _backgroundCache;

    /// <summary>
    /// Install folder every Installer is created with; startup detection, the change-folder button
    /// and the first-install picker can replace it.
    /// </summary>
    private string _installDir;
    /// <summary>
    /// Cancels only the current install or update run; RunInstallAsync replaces it on each run and
    /// FormClosing cancels it.
    /// </summary>
    private CancellationTokenSource? _cts;
    private readonly CancellationTokenSource _lifetime = new(); // cancelled when the window closes
    private Func<Task>? _fixAction;  // action for the blue button when connecting
    private Manifest? _manifest;     // manifest of the server we are connected to
    /// <summary>
    /// True while a fix action from the blue button runs, so the retry loop neither relabels the
    /// button nor swaps its action underneath it.
    /// </summary>
    private bool _fixing;
    /// <summary>
    /// True during installs, the uninstall size scan and deletion; it blocks low-spec toggling,
    /// uninstalling and connection-problem updates, and SetBusy disables most controls with it.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Last bytes-done count and its TickCount64 time in milliseconds for the speed estimate; a
    /// Tick of zero means no sample has been taken yet.
    /// </summary>
    private (long Bytes, long Tick) _speedSample;
    /// <summary>
    /// Reset to zero by SetBusy, so the transfer label omits the speed until a first full interval
    /// has been measured.
    /// </summary>
    private double _speed;           // bytes/s, smoothed

    public MainForm()
    {
        // Settings come first because the install folder and the pack URL box start from their
        // values.
        _settings = Settings.Load();
        _installDir = _settings.InstallDir;

        Text = "Tarkov SPT — MivoRix";
        Icon = Theme.CreateIcon();
        BackColor = Theme.Background;
        ForeColor = Theme.Text;
        Font = Theme.Body(9.5f);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(820, CollapsedHeight);
        DoubleBuffered = true;
        // Null when the embedded resource is absent, and OnPaintBackground then falls back to
        // default painting.
        _backgroundImage = LoadBackground();

        _serverPill = new StatusPill { Size = new Size(210, 30) };
        _sptCard = new StatusCard();
        _modsCard = new StatusCard();
        _serverCard = new StatusCard();

        _play = new FlatButton { Text = "JOUER", Primary = true };
        _update = new FlatButton { Text = "METTRE À JOUR" };
        _status = new Label { AutoSize = false, ForeColor = Theme.Text, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
        _transfer = new Label { AutoSize = false, ForeColor = Theme.Muted, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleRight };
        _progress = new SlimProgress();

        _folder = new Label { AutoSize = false, ForeColor = Theme.Muted, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        _changeFolder = new FlatButton { Text = "Modifier le dossier" };

        _toggleDetails = new FlatButton { Text = "Détails ▾" };
        _importProgress = new FlatButton { Text = "Importer ma progression officielle" };
        _lowSpec = new FlatButton();
        _hostShare = new FlatButton { Text = "Héberger un raid : partager mon PC" };
        _cleanMods = new FlatButton { Text = "Nettoyer les mods incompatibles" };
        _uninstall = new FlatButton { Text = "Désinstaller SPT", Danger = true };
        _details = new Panel { Visible = false, BackColor = Theme.Background };
        _packUrl = new TextBox { BorderStyle = BorderStyle.FixedSingle, BackColor = Theme.Surface, ForeColor = Theme.Text, Text = _settings.PackUrl };
        _log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BorderStyle = BorderStyle.None, BackColor = Theme.Surface, ForeColor = Theme.Muted };

        // Must run after every control above exists, since it positions all of them and adds them
        // to the form.
        BuildLayout();

        _play.Click += (_, _) => Play();
        // The same button runs either the pending connection fix or the install/update, depending
        // on whether a fix action is set.
        _update.Click += async (_, _) => await (_fixAction != null ? RunFixAsync() : RunInstallAsync());
        _changeFolder.Click += (_, _) => BrowseInstallDir();
        _toggleDetails.Click += (_, _) => ToggleDetails();
        _importProgress.Click += async (_, _) => await ImportProgressAsync();
        _lowSpec.Click += async (_, _) => await ToggleLowSpecAsync();
        _hostShare.Click += (_, _) => ShowHostSharing();
        _cleanMods.Click += (_, _) => HandleIncompatibleMods(false);
        _uninstall.Click += async (_, _) => await UninstallAsync();
        HandleCreated += (_, _) => Theme.UseDarkTitleBar(Handle);
        // Closing cancels both the running install and the retry loop, then saves the folder and
        // the URL.
        FormClosing += (_, _) => { _cts?.Cancel(); _lifetime.Cancel(); SaveSettings(); };
        // Startup work waits for Shown so status text and message boxes appear over a visible
        // window.
        Shown += async (_, _) => await StartupAsync();
    }

    private void BuildLayout()
    {
        // Width between the 28-pixel side margins: 820 - 56 = 764 with the constructor's client
        // size.
        var usable = ClientSize.Width - 56;

        var brand = new Label
        {
            Text = "ESCAPE FROM TARKOV  ·  SPT 4.1  ·  FIKA",
            Font = Theme.Display(9f),
            ForeColor = Theme.Accent,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(28, 26),
        };
        var title = new Label
        {
            Text = "MivoRix",
            Font = Theme.Display(26f, FontStyle.Bold),
            ForeColor = Theme.Text,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(25, 46),
        };
        var tagline = new Label
        {
            Text = "Installation, mises à jour et lancement en un clic.",
            Font = Theme.Body(9.5f),
            ForeColor = Theme.Muted,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(28, 96),
        };

        // Right-aligned against the margin: 820 - 28 - 210 = 582.
        _serverPill.Location = new Point(ClientSize.Width - 28 - _serverPill.Width, 32);
        _serverPill.Set("Connexion au serveur…", Theme.Muted);

        // Three cards with two 14-pixel gaps: (764 - 28) / 3 = 245 by integer division, so the
        // cards start at x 28, 287 and 546.
        var cardWidth = (usable - 28) / 3;
        _sptCard.Bounds = new Rectangle(28, 136, cardWidth, 92);
        _modsCard.Bounds = new Rectangle(28 + cardWidth + 14, 136, cardWidth, 92);
        _serverCard.Bounds = new Rectangle(28 + 2 * (cardWidth + 14), 136, cardWidth, 92);
        _sptCard.Set("SPT", "…", "", Theme.Muted);
        _modsCard.Set("Mods", "…", "", Theme.Muted);
        _serverCard.Set("Serveur", "…", "", Theme.Muted);

        _status.Font = Theme.Body(10f, FontStyle.Bold);
        _status.Bounds = new Rectangle(28, 250, usable - 260, 24);
        _transfer.Font = Theme.Body(9f);
        _transfer.Bounds = new Rectangle(ClientSize.Width - 28 - 260, 250, 260, 24);
        _progress.Bounds = new Rectangle(28, 280, usable, 8);

        _play.Font = Theme.Display(16f, FontStyle.Bold);
        _play.Bounds = new Rectangle(28, 314, usable - 214, 64);
        _update.Font = Theme.Display(11f, FontStyle.Bold);
        _update.Bounds = new Rectangle(ClientSize.Width - 28 - 200, 314, 200, 64);

        var toolsLabel = new Label
        {
            Text = "OUTILS",
            Font = Theme.Display(8.5f),
            ForeColor = Theme.Muted,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(28, 402),
        };
        // Two rows of three tiles 10 pixels apart: (764 - 20) / 3 = 248 each. index % 3 picks the
        // column and index / 3 the row, so index 4 (_uninstall) lands at x 286, y 476.
        var tileWidth = (usable - 20) / 3;
        FlatButton[] tiles = { _lowSpec, _hostShare, _importProgress, _cleanMods, _uninstall, _toggleDetails };
        for (var index = 0; index < tiles.Length; index++)
        {
            tiles[index].Font = Theme.Body(9.5f);
            tiles[index].Bounds = new Rectangle(28 + (index % 3) * (tileWidth + 10), 426 + (index / 3) * 50, tileWidth, 40);
        }

        var separator = new Panel { BackColor = Theme.Border, Bounds = new Rectangle(28, 534, usable, 1) };
        var folderLabel = new Label
        {
            Text = "DOSSIER",
            Font = Theme.Display(8.5f),
            ForeColor = Theme.Muted,
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(28, 556),
        };
        _folder.Font = Theme.Body(9.5f);
        _folder.Bounds = new Rectangle(98, 552, usable - 70 - 180, 24);
        _changeFolder.Font = Theme.Body(9.5f);
        _changeFolder.Bounds = new Rectangle(ClientSize.Width - 28 - 170, 546, 170, 34);
        var hint = new Label
        {
            Text = "Le launcher se met à jour tout seul et récupère les nouveaux mods à chaque démarrage.",
            Font = Theme.Body(8.5f),
            ForeColor = Color.FromArgb(95, 93, 88),
            AutoSize = true,
            BackColor = Color.Transparent,
            Location = new Point(28, 600),
        };
        // The low-spec tile gets no text in the constructor, so it is filled here from the saved
        // setting.
        UpdateLowSpecLabel();

        // Placed at the collapsed height, just under the visible area, so it only shows once
        // ShowDetails enlarges the form.
        _details.Bounds = new Rectangle(28, CollapsedHeight, usable, 220);
        var packLabel = new Label
        {
            Text = "ADRESSE DU PACK",
            Font = Theme.Display(8.5f),
            ForeColor = Theme.Muted,
            AutoSize = true,
            Location = new Point(0, 6),
        };
        _packUrl.Font = Theme.Body(9.5f);
        _packUrl.Bounds = new Rectangle(140, 2, usable - 140, 26);
        // The log frame fills the panel below the pack URL row, and its padding keeps the
        // borderless log text off the edges.
        var logFrame = new Panel { BackColor = Theme.Surface, Bounds = new Rectangle(0, 40, usable, _details.Height - 40), Padding = new Padding(10) };
        _log.Font = new Font("Consolas", 9f);
        _log.Dock = DockStyle.Fill;
        logFrame.Controls.Add(_log);
        _details.Controls.AddRange(new Control[] { packLabel, _packUrl, logFrame });

        Controls.AddRange(new Control[]
        {
            brand, title, tagline, _serverPill,
            _sptCard, _modsCard, _serverCard,
            _status, _transfer, _progress,
            _play, _update,
            toolsLabel, _lowSpec, _hostShare, _importProgress, _cleanMods, _uninstall, _toggleDetails,
            separator, folderLabel, _folder, _changeFolder, hint,
            _details,
        });
        // Filled only after the controls are added, from the folder read out of settings.
        UpdateFolderLabel();
    }

    private static Image? LoadBackground()
    {
        // The stream stays open: GDI+ reads from it for the whole lifetime of the image.
        var resource = typeof(MainForm).Assembly.GetManifestResourceStream("background.png");
        // A missing resource gives null instead of an image, and the window then uses plain
        // background painting.
        return resource == null ? null : Image.FromStream(resource);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        if (_backgroundImage == null)
        {
            base.OnPaintBackground(e);
            return;
        }
        // Composing the picture is costly, so the bitmap is reused until the client size changes;
        // the old one is disposed before it is replaced.
        if (_backgroundCache == null || _backgroundCache.Size != ClientSize)
        {
            _backgroundCache?.Dispose();
            _backgroundCache = RenderBackground(ClientSize);
        }
        e.Graphics.DrawImageUnscaled(_backgroundCache, 0, 0);
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        // Invalidating the children too makes the transparent labels repaint over the newly sized
        // background.
        Invalidate(true);
    }

    private Bitmap RenderBackground(Size size)
    {
        // Clamped to 1 so that a zero-sized client area still gives a valid bitmap.
        var bitmap = new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));
        using var g = Graphics.FromImage(bitmap);
        g.Clear(Theme.Background);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        // Only the collapsed area receives the picture; the strip below 640 that the details panel
        // reveals stays the plain background color.
        var top = new Rectangle(0, 0, size.Width, CollapsedHeight);
        // The larger of the two ratios makes the picture cover the whole area and crop the
        // overflow. A 1920×1080 image on 820×640 gives scale = max(0.427, 0.593) = 0.593, so it is
        // about 1138×640 and drawn from x ≈ -159, which keeps it centered.
        var scale = Math.Max((float)top.Width / _backgroundImage!.Width,
                             (float)top.Height / _backgroundImage.Height);
        var scaled = new SizeF(_backgroundImage.Width * scale, _backgroundImage.Height * scale);
        g.DrawImage(_backgroundImage,
                    (top.Width - scaled.Width) / 2f,
                    (top.Height - scaled.Height) / 2f,
                    scaled.Width,
                    scaled.Height);
        // Uniform light darkening over the whole picture.
        using (var tint = new SolidBrush(Color.FromArgb(70, Theme.Background)))
            g.FillRectangle(tint, top);
        // Horizontal fade: fairly opaque on the left, where the text sits, and clear on the right.
        using (var fade = new LinearGradientBrush(top,
            Color.FromArgb(185, Theme.Background), Color.FromArgb(0, Theme.Background),
            LinearGradientMode.Horizontal))
            g.FillRectangle(fade, top);
        // Vertical veil from transparent at y 390 to the solid background at the bottom, behind
        // the tools and folder rows.
        var bottom = new Rectangle(0, 390, size.Width, 251);
        using (var veil = new LinearGradientBrush(bottom,
            Color.FromArgb(0, Theme.Background), Theme.Background,
            LinearGradientMode.Vertical))
            g.FillRectangle(veil, bottom);
        return bitmap;
    }

    private Installer CreateInstaller()
    {
        // Progress<T> captures the UI synchronization context when it is created, so OnLog and
        // OnProgress run on the UI thread even when the Installer reports from a worker thread.
        var logReporter = new Progress<string>(OnLog);
        var progressReporter = new Progress<(long Done, long Total)>(OnProgress);
        // The Installer takes its settings at construction, which is why callers build a new one
        // whenever the folder, URL or low-spec flag may have changed.
        return new Installer(_installDir, NormalizeUrl(_packUrl.Text), logReporter, progressReporter, _settings.LowSpec);
    }

    private async Task StartupAsync()
    {
        // An existing manual install is reused in place instead of being duplicated.
        if (!CreateInstaller().IsSptInstalled)
        {
            // The search runs off the UI thread; a non-null result becomes the install folder and
            // is saved at once.
            var existing = await Task.Run(Installer.FindExistingInstall);
            if (existing != null)
            {
                _installDir = existing;
                SaveSettings();
                UpdateFolderLabel();
                AppendLog("Installation SPT existante détectée : " + existing);
            }
        }

        // Rebuilt because the block above may have just changed the install folder.
        var installer = CreateInstaller();
        SetStatus("Connexion au serveur…");

        Manifest manifest;
        try
        {
            // No cancellation token here; a hanging fetch only ends through the Installer's own
            // failure.
            manifest = await installer.FetchManifestAsync(CancellationToken.None);
        }
        catch (Exception)
        {
            // Any fetch failure leads to the same path: the pill shows the error and the cards
            // show the local install state without mods.
            _serverPill.Set("Serveur injoignable", Theme.Danger);
            RefreshCards(null);
            // The recovery loop calls StartupAsync again once the server answers, so the rest of
            // this pass is skipped.
            await RecoverConnectionAsync();
            return;
        }

        // Launcher updates first: if there is one, everything restarts from the new launcher.
        _manifest = manifest;
        // The manifest is kept for later tools (import, low-spec list, card refreshes) before the
        // server ping and the card update.
        await RefreshServerAsync(manifest);
        RefreshCards(manifest);

        try
        {
            // A true result closes this window, and FormClosing then cancels pending work and
            // saves settings; a self-update failure is only logged and startup continues with this
            // launcher.
            if (await installer.SelfUpdateAsync(manifest, CancellationToken.None))
            {
                Close();
                return;
            }
        }
        catch (Exception ex)
        {
            AppendLog("Mise à jour du launcher impossible : " + ex.Message);
        }

        // 1-click: if SPT is installed and correct, start mod synchro right away.
        if (installer.IsSptInstalled && Installer.RunningGameProcesses().Length == 0)
        {
            await RunInstallAsync();
        }
        else if (!installer.IsSptInstalled)
        {
            SetStatus("Prêt à installer — clique sur INSTALLER");
        }
        else
        {
            SetStatus("Jeu en cours d'exécution");
        }
    }

    /// <summary>
    /// Keeps the blue button showing a fix (Tailscale install, login, connect…) as long as
    /// the server is not reachable, and retries on its own. Leaves as soon as it is.
    /// </summary>
    private async Task RecoverConnectionAsync()
    {
        // The host of the pack URL goes to the Tailscale status check; a URL that does not parse
        // gives an empty string.
        var serverIp = Uri.TryCreate(NormalizeUrl(_packUrl.Text), UriKind.Absolute, out var pack) ? pack.Host : "";
        // Last state shown, so the UI is rebuilt only on a change. While an install or a fix runs
        // it is not updated, so the current state is shown once they end.
        TailscaleState? shown = null;
        while (!_lifetime.IsCancellationRequested)
        {
            // A reachable server ends the loop.
            if (await CanReachPackAsync())
                break;

            var status = await Tailscale.GetStatusAsync(serverIp);
            if (status.State != shown && !_busy && !_fixing)
            {
                ShowConnectionProblem(status);
                shown = status.State;
            }
            // Pause between attempts; with the 8-second reach timeout, one cycle takes about 13
            // seconds at most, plus the status check.
            try { await Task.Delay(5000, _lifetime.Token); }
            catch (OperationCanceledException) { return; } // the launcher is closing
        }
        // The while condition also ends the loop when the window closes, and then nothing else
        // runs.
        if (_lifetime.IsCancellationRequested)
            return;

        // Clearing the fix action makes the blue button run the install or update again.
        _fixAction = null;
        AppendLog("Serveur joignable.");
        // Startup runs again from the top, including the existing-install check and a new manifest
        // fetch.
        await StartupAsync();
    }

    /// <summary>Whether the server answers. A short timeout keeps the retry loop reactive.</summary>
    private async Task<bool> CanReachPackAsync()
    {
        // Linked so that either closing the window or the 8-second deadline cancels the fetch.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        timeout.CancelAfter(TimeSpan.FromSeconds(8));
        try
        {
            // A fresh Installer uses whatever URL is currently typed in the details box.
            await CreateInstaller().FetchManifestAsync(timeout.Token);
            return true;
        }
        catch (Exception)
        {
            // Every failure, timeouts included, counts as unreachable.
            return false;
        }
    }

    /// <summary>Shows what to do when the server cannot be reached, driven by Tailscale's real state.</summary>
    private void ShowConnectionProblem(TailscaleStatus status)
    {
        // Fix actions log through the same handler as installs, so their unindented lines also
        // update the status label.
        var log = new Progress<string>(OnLog);
        // Each state maps to card text, a button label and the action the blue button will run.
        // The discard arm covers Ready and any other state, where the action does nothing and the
        // next loop pass simply retries.
        var (cardValue, cardDetail, buttonLabel, action) = status.State switch
        {
            TailscaleState.NotInstalled => (
                "Tailscale manquant", "Il relie ton PC au serveur", "INSTALLER TAILSCALE",
                new Func<Task>(async () =>
                {
                    // Install, wait for the service, then start the login, in that order; closing
                    // the window cancels whichever step is running.
                    await Tailscale.InstallAsync(log, _lifetime.Token);
                    await Tailscale.WaitForServiceAsync(_lifetime.Token);
                    await Tailscale.LoginAsync(log, _lifetime.Token);
                })),
            TailscaleState.NotRunning => (
                "Tailscale arrêté", "Le service Tailscale ne répond pas", "DÉMARRER TAILSCALE",
                new Func<Task>(() => { Tailscale.StartTrayApp(); return Task.CompletedTask; })),
            TailscaleState.NeedsLogin => (
                "Pas connecté", "Connecte-toi à Tailscale", "CONNEXION TAILSCALE",
                new Func<Task>(() => Tailscale.LoginAsync(log, _lifetime.Token))),
            TailscaleState.Disconnected => (
                "Tailscale coupé", "Réactive la connexion Tailscale", "CONNECTER TAILSCALE",
                new Func<Task>(Tailscale.ConnectAsync)),
            TailscaleState.ServerNotShared => (
                "Pas encore partagé", $"Envoie {status.LoginName ?? "ton adresse Tailscale"} à Bastien", "COPIER MON ADRESSE",
                new Func<Task>(() => CopyLoginName(status.LoginName))),
            _ => (
                "Serveur arrêté", "Tailscale OK, le serveur ne répond pas", "RÉESSAYER",
                new Func<Task>(() => Task.CompletedTask)),
        };

        // Only Ready, where the network works but the server stays silent, gets the warning color;
        // every other state gets the danger color.
        _serverCard.Set("Serveur", cardValue, cardDetail,
            status.State == TailscaleState.Ready ? Theme.Warning : Theme.Danger);
        _fixAction = action;
        _update.Text = buttonLabel;
        // Enabled here because a previous RunFixAsync may have left it disabled only until its own
        // finally block runs.
        _update.Enabled = true;

        switch (status.State)
        {
            case TailscaleState.NotInstalled:
                SetStatus("Tailscale n'est pas installé — clique sur INSTALLER TAILSCALE");
                AppendLog("Tailscale n'est pas installé. Le launcher peut l'installer : Windows demandera une autorisation, puis ton navigateur s'ouvrira pour te connecter.");
                break;
            case TailscaleState.NotRunning:
                SetStatus("Tailscale ne tourne pas — clique sur DÉMARRER TAILSCALE");
                break;
            case TailscaleState.NeedsLogin:
                SetStatus("Connecte-toi à Tailscale — clique sur CONNEXION TAILSCALE");
                AppendLog("Ton navigateur va s'ouvrir sur la page de connexion Tailscale (compte Google, Microsoft, Apple ou GitHub).");
                break;
            case TailscaleState.Disconnected:
                SetStatus("Tailscale est déconnecté — clique sur CONNECTER TAILSCALE");
                break;
            case TailscaleState.ServerNotShared:
                SetStatus("En attente du partage du serveur par Bastien");
                AppendLog($"Tailscale est connecté avec le compte {status.LoginName}.");
                AppendLog("Envoie cette adresse à Bastien pour qu'il te partage le serveur « spt-vps », puis accepte le partage (lien reçu par e-mail).");
                AppendLog("Le launcher continue tout seul dès que le serveur est partagé.");
                break;
            default:
                SetStatus("Le serveur ne répond pas — Bastien le redémarre peut-être, nouvel essai automatique");
                break;
        }
        // Opens the log panel so the guidance lines written above are visible.
        ShowDetails(true);
    }

    /// <summary>
    /// Behind the blue button while connecting: every action reports its own failures.
    /// Cancellation also comes from closing the window, so it only ends the action.
    /// </summary>
    private async Task RunFixAsync()
    {
        // Captured before awaiting because the retry loop may replace _fixAction while the action
        // runs.
        var action = _fixAction;
        _fixing = true;
        _update.Enabled = false; // clicking twice must not start two installs
        try
        {
            // Only reached through the click handler when _fixAction is non-null.
            await action!();
        }
        catch (OperationCanceledException)
        {
            // The action was cancelled: the retry loop takes over.
        }
        catch (Exception ex)
        {
            SetStatus("Erreur — voir les détails");
            AppendLog("ERREUR : " + ex.Message);
            ShowDetails(true);
        }
        finally
        {
            // Clearing the flag lets the retry loop show the next state on its following pass.
            _fixing = false;
            _update.Enabled = true;
        }
    }

    /// <summary>Puts the caller's Tailscale address in the clipboard so it can be sent to the server's admin.</summary>
    private Task CopyLoginName(string? loginName)
    {
        // A null or empty login name does nothing, so the button simply has no effect in that
        // case.
        if (!string.IsNullOrEmpty(loginName))
        {
            Clipboard.SetText(loginName);
            SetStatus($"{loginName} copié — colle-le dans un message à Bastien");
        }
        return Task.CompletedTask;
    }

    private async Task RefreshServerAsync(Manifest manifest)
    {
        // A null latency means the pack answered but the game server address did not.
        var latency = await Installer.PingAsync(manifest.ServerAddress, CancellationToken.None);
        if (latency is { } ms)
        {
            _serverPill.Set($"En ligne · {ms} ms", Theme.Success);
            _serverCard.Set("Serveur", "En ligne", $"{manifest.ServerName} · {manifest.ServerAddress}", Theme.Success);
        }
        else
        {
            _serverPill.Set("Serveur SPT arrêté", Theme.Warning);
            _serverCard.Set("Serveur", "Hors ligne", "Le pack répond, mais pas le serveur SPT", Theme.Warning);
        }
    }

    private void RefreshCards(Manifest? manifest)
    {
        // Reads the install state from the current folder, so it reflects a folder change or an
        // uninstall at once.
        var installer = CreateInstaller();
        if (installer.IsSptInstalled)
        {
            _sptCard.Set("SPT", "Installé", "Version 4.1 · Fika " + (installer.IsFikaInstalled ? "OK" : "manquant"),
                installer.IsFikaInstalled ? Theme.Success : Theme.Warning);
        }
        else
        {
            _sptCard.Set("SPT", "Non installé", "Tout s'installe automatiquement", Theme.Muted);
        }

        // Without a manifest, the mods card keeps its previous text.
        if (manifest != null)
        {
            // 40 of 42 up to date gives missing = 2 and "2 à installer" in the warning color; 42
            // of 42 gives "42 à jour" in the success color.
            var (upToDate, total) = installer.GetModStatus(manifest);
            var missing = total - upToDate;
            _modsCard.Set("Mods",
                missing == 0 ? $"{total} à jour" : $"{missing} à installer",
                "Pack du " + manifest.PackVersion + (_settings.LowSpec ? " · PC modeste" : ""),
                missing == 0 ? Theme.Success : Theme.Warning);
        }

        // Overwrites any fix label that ShowConnectionProblem left on the button.
        _update.Text = installer.IsSptInstalled ? "METTRE À JOUR" : "INSTALLER";
        // Play needs an idle form and the launcher file on disk.
        _play.Enabled = !_busy && File.Exists(installer.SptLauncherPath);
    }

    private async Task RunInstallAsync()
    {
        // Checks in order: the base game must be installed, no game process may run, and a first
        // install needs a chosen folder.
        if (!Installer.IsLiveTarkovInstalled())
        {
            ShowMessage("Escape from Tarkov n'est pas installé via le launcher BSG.\nInstalle-le d'abord (il faut posséder le jeu).");
            return;
        }
        var running = Installer.RunningGameProcesses();
        if (running.Length > 0)
        {
            ShowMessage("Ferme d'abord : " + string.Join(", ", running));
            return;
        }

        // First install: the user chooses where SPT goes.
        if (!CreateInstaller().IsSptInstalled && !AskInstallDir())
        {
            SetStatus("Installation annulée — clique sur INSTALLER pour choisir un dossier");
            return;
        }

        // Saved first so the folder and URL used for this run are kept even when the run is
        // cancelled or fails.
        SaveSettings();
        SetBusy(true);
        // A new token source for each run; closing the window cancels it through FormClosing.
        _cts = new CancellationTokenSource();
        Manifest? manifest = null;
        try
        {
            var installer = CreateInstaller();
            await installer.InstallOrUpdateAsync(_cts.Token);
            // Fetched again after the install so the finally block can recompute the mods card
            // against the current pack.
            manifest = await installer.FetchManifestAsync(_cts.Token);
            // Counts from this run: 3 updated and 1 repaired give "3 mod(s) mis à jour, 1
            // réparé(s)", and 0 and 0 give the all-up-to-date message.
            var (updated, repaired) = installer.LastSummary;
            SetStatus(updated + repaired == 0
                ? "Prêt à jouer — tout est à jour, fichiers vérifiés"
                : $"Prêt à jouer — {updated} mod(s) mis à jour, {repaired} réparé(s)");
        }
        catch (OperationCanceledException)
        {
            SetStatus("Annulé");
        }
        catch (HttpRequestException ex)
        {
            // Network failures are kept apart from other errors only to show a retry hint instead
            // of the generic one.
            SetStatus("Erreur réseau — relance, le téléchargement reprendra");
            AppendLog("ERREUR réseau : " + ex.Message);
            ShowDetails(true);
        }
        catch (Exception ex)
        {
            SetStatus("Erreur — voir les détails");
            AppendLog("ERREUR : " + ex.Message);
            ShowDetails(true);
        }
        finally
        {
            // Runs on every outcome to re-enable controls, clear the transfer text and refresh the
            // cards; manifest is still null when the run failed before fetching it, so the mods
            // card stays as it was.
            SetBusy(false);
            _transfer.Text = "";
            RefreshCards(manifest);
        }
    }

    private async Task ToggleLowSpecAsync()
    {
        // Ignored while busy; the new flag only takes effect through a new Installer.
        if (_busy)
            return;
        var enable = !_settings.LowSpec;
        // Lists the manifest's excluded mods as bullet lines when there are any, and otherwise a
        // placeholder text.
        var list = _manifest?.LiteExclude is { Count: > 0 } names
            ? string.Join(Environment.NewLine, names.Select(name => "• " + name))
            : "(liste fournie par le serveur)";
        var question = enable
            ? $"Le mode PC modeste retire de ce PC les mods qui ne servent qu'à l'image et au son, pour gagner des FPS :{Environment.NewLine}{Environment.NewLine}{list}{Environment.NewLine}{Environment.NewLine}Le reste du jeu ne change pas et tu joues toujours avec les autres. Activer ?"
            : "Désactiver le mode PC modeste ? Les mods visuels et sonores seront réinstallés.";
        if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            return;

        // Saved before the resync because CreateInstaller reads the flag from _settings.
        _settings.LowSpec = enable;
        SaveSettings();
        UpdateLowSpecLabel();
        // With nothing installed, the setting simply applies to the future install.
        if (CreateInstaller().IsSptInstalled)
            await RunInstallAsync(); // re-synchronise right away without asking twice
    }

    /// <summary>
    /// Hosting a raid means other PCs connect to YOU: they appear in the host's Fika
    /// peer list. That requires our Tailscale machine to be SHARED with them.
    /// </summary>
    private void ShowHostSharing()
    {
        // Only explains the steps and can open the Tailscale admin page; the sharing itself is
        // done by the user on that page.
        var question = $"Pour que tes amis puissent rejoindre les raids que TU héberges, ton PC doit être partagé avec chacun d'eux dans Tailscale. C'est à faire une seule fois :{Environment.NewLine}{Environment.NewLine}1. Sur la page qui va s'ouvrir, connecte-toi à ton compte Tailscale.{Environment.NewLine}2. Sur la ligne de ton PC (« {Environment.MachineName.ToLowerInvariant()} »), clique sur « … » puis « Share… ».{Environment.NewLine}3. Copie le lien d'invitation et envoie-le à UN ami. Recommence pour chaque ami : un lien par personne.{Environment.NewLine}4. Chaque ami ouvre son lien et accepte.{Environment.NewLine}{Environment.NewLine}Le launcher autorise aussi le jeu dans ton pare-feu Windows (Windows te le demande une fois).{Environment.NewLine}{Environment.NewLine}Ouvrir la page Tailscale maintenant ?";

        // The address is handed to explorer.exe, which opens it in the default browser.
        if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            Process.Start("explorer.exe", "https://login.tailscale.com/admin/machines");
    }

    private void UpdateLowSpecLabel()
    {
        _lowSpec.Text = _settings.LowSpec ? "Mode PC modeste : activé" : "Mode PC modeste : désactivé";
    }

    /// <summary>
    /// Quest and level progress of an already-played Tarkov carried over to a profile
    /// on the server. Completed quests are read from the official game's Logs folder;
    /// the user then picks the profile and the level.
    /// </summary>
    private async Task ImportProgressAsync()
    {
        // Profiles are read and written at the manifest's server address, so nothing runs without
        // a manifest.
        if (_manifest == null)
        {
            ShowMessage("Le serveur n'est pas joignable pour le moment.");
            return;
        }
        // The import is refused while the game process is listed as running.
        if (Installer.RunningGameProcesses().Contains("EscapeFromTarkov"))
        {
            ShowMessage("Ferme d'abord le jeu SPT, sinon il ne verra pas les quêtes importées.");
            return;
        }

        // The first detected logs folder is used; the picker appears only when none is found, and
        // cancelling it ends the import.
        var folder = ProgressImporter.FindLogFolders().FirstOrDefault();
        if (folder == null)
        {
            using var picker = new FolderBrowserDialog
            {
                Description = "Dossier \"Logs\" de ton Tarkov officiel introuvable automatiquement. Choisis-le (dans le dossier d'installation du jeu officiel).",
                UseDescriptionForTitle = true,
            };
            if (picker.ShowDialog(this) != DialogResult.OK)
                return;
            folder = picker.SelectedPath;
        }

        LiveProgress progress;
        List<SptProfileRef> profiles;
        try
        {
            // Reading the logs and fetching the profiles share one try, so either failure gives a
            // single message.
            progress = ProgressImporter.Read(folder);
            profiles = await ProgressImporter.GetMyProfilesAsync(_manifest.ServerAddress);
        }
        catch (Exception ex)
        {
            ShowMessage("Impossible de préparer l'import : " + ex.Message);
            return;
        }
        // An empty quest list is reported before the profile check.
        if (progress.Quests.Count == 0)
        {
            ShowMessage($"Aucune quête terminée trouvée dans {folder}.\nLe jeu officiel efface ses anciens journaux : seules les quêtes terminées récemment y figurent.");
            return;
        }
        if (profiles.Count == 0)
        {
            ShowMessage("Aucun profil SPT n'est lié à cet ordinateur. Lance le jeu une fois et crée ton profil, puis recommence.");
            return;
        }

        // The dialog supplies the chosen profile and level; cancelling or leaving no profile
        // selected ends the import with no change.
        using var dialog = new ProgressImportDialog(progress, profiles);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedProfile == null)
            return;
        var profile = dialog.SelectedProfile;

        try
        {
            // The returned plan is a JSON object; its whole text goes to the log and its fields
            // fill the summary.
            var plan = await ProgressImporter.ApplyAsync(_manifest.ServerAddress, profile.Id, progress.Quests, dialog.Level);
            AppendLog("Import de la progression officielle : " + plan.ToJsonString());
            // The Kappa line is added only when that field is true; a false or missing value
            // leaves it out.
            ShowMessage(
                $"Progression importée sur {profile.Nickname} :\n" +
                $"• {plan["questsCompleted"]} quête(s) validée(s)\n" +
                $"• {plan["tradersUnlocked"]} marchand(s) et {plan["craftsUnlocked"]} fabrication(s) débloqué(s)\n" +
                ((bool?)plan["kappa"] == true ? "• conteneur Kappa\n" : "") +
                $"• niveau {plan["level"]}");
        }
        catch (Exception ex)
        {
            ShowMessage("L'import a échoué : " + ex.Message);
        }
    }

    private void Play()
    {
        var installer = CreateInstaller();
        // Without the launcher file there is nothing to start.
        if (!File.Exists(installer.SptLauncherPath))
        {
            ShowMessage("SPT n'est pas encore installé.");
            return;
        }
        // Mods are checked first; false means the user declined to set them aside or moving them
        // failed.
        if (!HandleIncompatibleMods(launching: true))
            return; // the user rather sets incompatible mods aside first

        // Started through the shell with the launcher's own folder as working directory, so
        // relative paths resolve there.
        Process.Start(new ProcessStartInfo(installer.SptLauncherPath)
        {
            WorkingDirectory = Path.GetDirectoryName(installer.SptLauncherPath)!,
            UseShellExecute = true,
        });
        // The window is minimized, not closed, so it stays available after the game starts.
        WindowState = FormWindowState.Minimized;
    }

    /// <summary>
    /// Deletes the whole SPT folder so a future forced reinstall starts from zero.
    /// Only ever targets the configurable SPT folder.
    /// </summary>
    private async Task UninstallAsync()
    {
        if (_busy)
            return; // the folder must not change under a running install

        // Checked before the dialog, so the size awaited afterwards cannot be stale.
        var reason = Uninstaller.Refusal(_installDir, Environment.ProcessPath, Installer.RunningGameProcesses());
        // A non-null result is the message explaining why the uninstall is refused, and it is
        // shown as is.
        if (reason != null)
        {
            ShowMessage(reason);
            return;
        }

        // Busy during the size scan so no other action can start meanwhile.
        SetBusy(true);
        SetStatus("Calcul de la taille de l'installation…");
        long size;
        try
        {
            // The folder is walked off the UI thread; a read failure ends the uninstall before any
            // deletion.
            size = await Task.Run(() => Uninstaller.Size(_installDir));
        }
        catch (Exception ex)
        {
            SetBusy(false);
            SetStatus("Désinstallation impossible");
            ShowMessage($"Impossible de lire le dossier d'installation : {ex.Message}");
            return;
        }

        // Busy is lifted while the confirmation dialog is open, so the form is idle if the user
        // cancels.
        SetBusy(false);
        SetStatus("Prêt");
        // Size in gigabytes with one decimal: 123,456,789,012 bytes show as "123.5 Go".
        var impact = $"Désinstaller SPT supprime TOUT le dossier :{Environment.NewLine}{Environment.NewLine}{_installDir}{Environment.NewLine}{Environment.NewLine}Environ {size / 1e9:0.0} Go de jeu, de mods et de réglages locaux. Tes profils sont sur le serveur : ils ne sont pas touchés. Il faudra tout réinstaller pour rejouer. Ça ne peut pas être annulé.";
        // Only an OK result from the confirmation dialog goes on; any other result leaves the
        // folder untouched.
        using (var dialog = new TypedConfirmDialog("Désinstaller SPT", impact, "SUPPRIMER", "DÉSINSTALLER"))
        {
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;
        }

        SetBusy(true);
        SetStatus("Désinstallation en cours…");
        AppendLog($"Désinstallation de {_installDir}…");
        List<string> notRemoved;
        try
        {
            // Every bit of I/O happens off the UI thread so the window does not freeze.
            notRemoved = await Task.Run(() => Uninstaller.Delete(_installDir));
        }
        catch (Exception ex)
        {
            SetBusy(false);
            SetStatus("Erreur — voir les détails");
            AppendLog("ERREUR : désinstallation interrompue : " + ex.Message);
            ShowMessage($"La désinstallation s'est interrompue : {ex.Message}");
            // Cards are refreshed even after an interruption, since part of the folder may already
            // be gone.
            RefreshCards(_manifest);
            return;
        }

        SetBusy(false);
        // Cards show the new state whether or not everything was removed.
        RefreshCards(_manifest);
        if (notRemoved.Count == 0)
        {
            SetStatus("SPT désinstallé");
            AppendLog("Désinstallation terminée.");
            ShowMessage("SPT est désinstallé. Clique sur INSTALLER pour le réinstaller quand tu veux.");
        }
        else
        {
            SetStatus("Désinstallation incomplète — voir les détails");
            // At most 30 paths are logged, but the message reports the full count.
            foreach (var path in notRemoved.Take(30))
                AppendLog("Impossible de supprimer : " + path);
            ShowDetails(true);
            ShowMessage($"{notRemoved.Count} élément(s) n'ont pas pu être supprimés (fichier utilisé par un autre programme ?). Ferme ce qui les utilise puis recommence : le reste a été supprimé.");
        }
    }

    /// <summary>
    /// Mods built for another SPT version make the game close at startup. Offers to move
    /// them aside, before launching or on demand; nothing is deleted.
    /// </summary>
    /// <returns>True when the game can be started right away.</returns>
    private bool HandleIncompatibleMods(bool launching)
    {
        // Results: true when nothing blocks launching; false when, before a launch, the user
        // declines, or whenever moving fails.
        List<SetAsideItem> incompatible;
        try
        {
            // A failed analysis is logged and the caller goes on; only the manual check also shows
            // a message.
            incompatible = IncompatibleMods.Analyze(_installDir);
        }
        catch (Exception ex)
        {
            AppendLog("Contrôle des mods incompatibles impossible : " + ex.Message);
            if (!launching)
                ShowMessage("Impossible de contrôler les mods : " + ex.Message);
            return true; // never block the player on a diagnostic that itself failed
        }

        if (incompatible.Count == 0)
        {
            if (!launching)
                ShowMessage("Aucun mod incompatible : tous tes mods sont faits pour ta version de SPT.");
            return true;
        }

        // Installed version as three components, with a fixed fallback when it cannot be read.
        var version = IncompatibleMods.SptVersion(_installDir)?.ToString(3) ?? "4.1";
        // At most 12 entries are listed: 15 incompatible entries give 12 lines plus "… et 3
        // autre(s)".
        var names = incompatible.Take(12).Select(item =>
        {
            // Distinct target versions of the entry's mods, so two mods built for the same version
            // show it only once.
            var target = string.Join(" / ", item.Mods.Select(mod => mod.BuiltFor.ToString(3)).Distinct());
            // A whole entry is named by itself; otherwise it is named by the paths of its affected
            // mods.
            var label = item.Whole ? item.Entry : string.Join(", ", item.Mods.Select(mod => mod.Path));
            return $"• {label} (fait pour SPT {target})";
        }).ToList();
        if (incompatible.Count > names.Count)
            names.Add($"• … et {incompatible.Count - names.Count} autre(s)");

        var question =
            $"SPT {version} ferme le jeu au démarrage quand un mod est fait pour une autre version de SPT. Ces mods sont concernés :{Environment.NewLine}{Environment.NewLine}{string.Join(Environment.NewLine, names)}{Environment.NewLine}{Environment.NewLine}Les mettre de côté ? Rien n'est supprimé : ils vont dans BepInEx\\plugins_incompatibles." +
            (launching ? $"{Environment.NewLine}Sans ça, le jeu va se fermer dès le lancement." : "");
        if (MessageBox.Show(this, question, Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return !launching; // caller declined: Play stops, the manual cleanup just wins nothing

        SetAsideResult result;
        try
        {
            // The current local time is passed along with the list to the move.
            result = IncompatibleMods.MoveAside(_installDir, incompatible, DateTime.Now);
        }
        catch (Exception ex)
        {
            AppendLog("ERREUR : mods incompatibles non déplacés : " + ex.Message);
            ShowMessage($"Impossible de mettre ces mods de côté : {ex.Message}");
            return false;
        }
        foreach (var path in result.Moved)
            AppendLog("Mod incompatible mis de côté : " + path);
        foreach (var (path, reason) in result.Failed)
            AppendLog($"Impossible de mettre de côté {path} : {reason}");
        // Any failure returns false so Play does not start with a mod still in place, even when
        // others were moved.
        if (result.Failed.Count > 0)
        {
            ShowMessage(
                $"Ces mods n'ont pas pu être déplacés :{Environment.NewLine}{string.Join(Environment.NewLine, result.Failed.Select(f => "• " + f.Entry))}{Environment.NewLine}{Environment.NewLine}Ferme le jeu s'il tourne, puis recommence.");
            return false;
        }
        // Before a launch, success is silent and the game starts right away.
        if (!launching)
            ShowMessage($"{result.Moved.Count} élément(s) mis de côté dans :{Environment.NewLine}{result.Folder}{Environment.NewLine}{Environment.NewLine}Rien n'est supprimé. Tu peux lancer le jeu.");
        return true;
    }

    /// <summary>
    /// Lines indented by two spaces are detail and only go to the log. Other non-blank lines also
    /// become the status, cut to 70 characters: an 85-character line shows its first 70 plus "…".
    /// </summary>
    private void OnLog(string line)
    {
        AppendLog(line);
        var trimmed = line.Trim();
        if (!line.StartsWith("  ") && trimmed.Length > 0)
        {
            SetStatus(trimmed.Length > 70 ? trimmed[..70] + "…" : trimmed);
        }
    }

    private void OnProgress((long Done, long Total) p)
    {
        // Real values replace the indeterminate animation; a zero Total gives an empty bar instead
        // of a division by zero.
        _progress.Indeterminate = false;
        _progress.Value = p.Total > 0 ? (float)p.Done / p.Total : 0;
        // A new sample is taken at most once per second, or at once when Done drops below the last
        // sample, which means a new counting cycle has begun.
        var now = Environment.TickCount64;
        // Smoothed speed, refreshed once per second.
        if (p.Done < _speedSample.Bytes || now - _speedSample.Tick > 1000)
        {
            // No speed comes from the first sample or from a drop in Done; those only reset the
            // reference point.
            if (_speedSample.Tick > 0 && p.Done >= _speedSample.Bytes)
            {
                // Bytes per second over the interval: 50,000,000 bytes in 1,250 ms give 40,000,000
                // B/s.
                var instant = (p.Done - _speedSample.Bytes) / ((now - _speedSample.Tick) / 1000.0);
                // Exponential smoothing: a previous 20 MB/s and an instant 40 MB/s give 0.7·20 +
                // 0.3·40 = 26 MB/s, shown as "26 Mo/s"; the first measurement is taken as is.
                _speed = _speed == 0 ? instant : _speed * 0.7 + instant * 0.3;
            }
            _speedSample = (p.Done, now);
        }
        var speedText = _speed > 0 ? $"  ·  {_speed / 1e6:0} Mo/s" : "";
        // Decimal units: 1,500,000,000 of 3,000,000,000 bytes show as "1.50 / 3.00 Go".
        _transfer.Text = $"{p.Done / 1e9:0.00} / {p.Total / 1e9:0.00} Go{speedText}";
    }

    private void SetBusy(bool busy)
    {
        // Also read by the retry loop and by the low-spec and uninstall guards.
        _busy = busy;
        _update.Enabled = !busy;
        _play.Enabled = !busy && File.Exists(CreateInstaller().SptLauncherPath);
        _changeFolder.Enabled = !busy;
        _packUrl.Enabled = !busy;
        // While busy, the bar is indeterminate until OnProgress reports real values.
        _progress.Indeterminate = busy;
        _speed = 0;
        // Clearing the sample makes each operation's speed start fresh instead of continuing from
        // the previous transfer.
        _speedSample = (0, 0);
        if (!busy)
        {
            _progress.Indeterminate = false;
            _progress.Value = 1; // the bar stays filled once everything is in place
        }
    }

    private void SetStatus(string text)
    {
        _status.Text = text;
    }

    private void BrowseInstallDir()
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Dossier d'installation de SPT (disque avec ~200 Go libres)",
            SelectedPath = _installDir,
            UseDescriptionForTitle = true,
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            _installDir = dialog.SelectedPath;
            SaveSettings();
            UpdateFolderLabel();
            // Passing null leaves the mods card as it was, since recomputing it needs a manifest.
            RefreshCards(null);
        }
    }

    /// <summary>
    /// Picks the install folder at first install. A folder that already holds other
    /// files is only used after confirmation.
    /// </summary>
    private bool AskInstallDir()
    {
        // Starts at the current folder; after a refused folder, the picker reopens on that last
        // choice.
        var selected = _installDir;
        while (true)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "Où installer SPT ? Choisis un dossier sur un disque avec ~200 Go libres : le jeu y est copié avec tous les mods.",
                SelectedPath = selected,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
            };
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return false;

            // Normalized before it is checked and stored.
            var folder = InstallFolder.Normalize(dialog.SelectedPath);
            // A folder holding other files needs an explicit Yes; No loops back to the picker,
            // while cancelling the picker returns false.
            if (InstallFolder.HoldsOtherFiles(folder) &&
                MessageBox.Show(this, $"Le dossier « {folder} » n'est pas vide : SPT serait installé au milieu de ce qui s'y trouve.{Environment.NewLine}{Environment.NewLine}Installer ici quand même ?", Text,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                selected = folder;
                continue;
            }

            _installDir = folder;
            SaveSettings();
            UpdateFolderLabel();
            AppendLog("Dossier d'installation choisi : " + folder);
            return true;
        }
    }

    private void UpdateFolderLabel()
    {
        _folder.Text = _installDir;
    }

    private void ToggleDetails()
    {
        // Flips the panel's current visibility.
        ShowDetails(!_details.Visible);
    }

    private void ShowDetails(bool visible)
    {
        _details.Visible = visible;
        _toggleDetails.Text = visible ? "Détails ▴" : "Détails ▾";
        // Changing ClientSize triggers OnResize, and the next paint rebuilds the background cache
        // for the new height.
        ClientSize = new Size(ClientSize.Width, visible ? ExpandedHeight : CollapsedHeight);
    }

    private void ShowMessage(string text)
    {
        MessageBox.Show(this, text, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void SaveSettings()
    {
        _settings.InstallDir = _installDir;
        // Normalized so the stored URL always ends with a slash.
        _settings.PackUrl = NormalizeUrl(_packUrl.Text);
        _settings.Save();
    }

    private void AppendLog(string line)
    {
        // Each line is prefixed with the local time in 24-hour format.
        _log.AppendText($"[{DateTime.Now:HH:mm:ss}] {line}{Environment.NewLine}");
    }

    private static string NormalizeUrl(string url)
    {
        // Trims whitespace and appends a slash only when one is missing: "pack" becomes "pack/",
        // "pack/" stays as is, and an empty box becomes "/".
        url = url.Trim();
        return url.EndsWith('/') ? url : url + "/";
    }
}
