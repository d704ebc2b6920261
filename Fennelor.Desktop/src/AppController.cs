/*
 * Coordinates the tray icon, the flyout, welcome and settings windows, the sync host and the
 * updater. Host and updater events can arrive off the UI thread, so each is queued onto the WPF
 * dispatcher before it touches the view model or tray. StartAsync must run first: it shows the
 * current status, starts the update loop, and then either opens the welcome window or starts
 * syncing. The welcome and settings windows are created on demand and reused while loaded; the
 * flyout is created once and kept.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Fennelor.Desktop.Tray;
using Fennelor.Desktop.Views;
using Fennelor.Sync.Engine;
using ActivityKind = Fennelor.Sync.Engine.ActivityKind;

namespace Fennelor.Desktop;

/// <summary>Ties the tray, the flyout window, and the sync engine together.</summary>
public sealed class AppController : IDisposable
{
    private readonly Application _app;
    private readonly Logger _log;
    /// <summary>
    /// True when launched with --background, as the login Run entry does; it only stops StartAsync
    /// from opening the welcome window when signed out.
    /// </summary>
    private readonly bool _background;
    private readonly TrayIcon _tray;
    private readonly FlyoutViewModel _flyoutVm = new();
    /// <summary>
    /// Cancelled by QuitAsync to end the update loop that StartAsync starts.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();

    private FlyoutWindow? _flyout;
    private WelcomeWindow? _welcome;
    private SettingsWindow? _settings;
    /// <summary>
    /// Time of the last Idle status, handed to the flyout with every status; it stays null until
    /// the host first reports Idle.
    /// </summary>
    private DateTimeOffset? _lastUpToDate;

    public SyncHost Host { get; }
    public Updater Updater { get; }

    public AppController(Application app, Logger log, bool background)
    {
        _app = app;
        _log = log;
        _background = background;
        Host = new SyncHost(log);
        Updater = new Updater(log);
        _tray = new TrayIcon();

        _tray.Clicked += (_, _) => OnTrayClick();
        _tray.OpenFolder += (_, _) => OpenFolder();
        _tray.OpenSettings += (_, _) => ShowSettings("General");
        _tray.TogglePause += (_, _) => TogglePause();
        _tray.Quit += async (_, _) => await QuitAsync();

        // Handlers use BeginInvoke, so they never block the raising thread and always run on the
        // UI thread.
        Host.StatusChanged += (_, s) => _app.Dispatcher.BeginInvoke(() => ShowStatus(s));
        Host.Activity += (_, a) => _app.Dispatcher.BeginInvoke(() => OnActivity(a));
        Updater.ReadyChanged += (_, _) => _app.Dispatcher.BeginInvoke(() => _flyoutVm.UpdateReady = Updater.ReadyVersion);
    }

    public string RootPath => Host.RootPath;

    public async Task StartAsync()
    {
        ShowStatus(Host.Status);
        // Not awaited; the empty continuation observes any fault or cancellation of the update
        // loop, so it is not left unobserved.
        _ = Updater.RunAsync(_stop.Token).ContinueWith(_ => { }, TaskScheduler.Default);
        // Rewrites an existing Run entry with the current process path; a user with no entry gets
        // none here.
        if (Updater.IsInstalled && Startup.IsEnabled) Startup.Set(true);
        // Signed out, nothing starts syncing: a background launch stays quietly in the tray, an
        // interactive one shows the welcome window.
        if (!Host.IsSignedIn) { if (!_background) ShowWelcome(); return; }
        await RunAsync();
    }

    /// <summary>
    /// Returns the exception instead of throwing it, so StartAsync can carry on while SignInAsync
    /// turns it into a message; on failure the tray shows attention and the flyout shows Offline
    /// with the error text.
    /// </summary>
    private async Task<Exception?> RunAsync()
    {
        try
        {
            await Host.StartAsync();
            RefreshActivity();
            return null;
        }
        catch (Exception e)
        {
            _log.Write("Could not start syncing: " + e.Message);
            _tray.Show(TrayState.Attention, "Fennelor: could not start syncing");
            _flyoutVm.ShowStatus(new SyncStatus(SyncPhase.Offline, 0, null, e.Message), null);
            // Offline at start (the network not up yet at login): tried again in a minute, as the status says.
            if (e is System.Net.Http.HttpRequestException)
                _ = Task.Delay(TimeSpan.FromMinutes(1), _stop.Token).ContinueWith(t =>
                {
                    if (!t.IsCanceled) _app.Dispatcher.BeginInvoke(async () => { if (Host.IsSignedIn && !Host.IsRunning) await RunAsync(); });
                }, TaskScheduler.Default);
            return e;
        }
    }

    // ----------------------------------------------------------- flyout

    public void ShowMain()
    {
        if (!Host.IsSignedIn) { ShowWelcome(); return; }
        Flyout().ShowFlyout();
    }

    // Left click toggles the flyout. Signed out it opens the welcome window instead.
    private void OnTrayClick()
    {
        // A click still toggles the flyout when the host is running, even if it does not report a
        // signed-in user.
        if (!Host.IsSignedIn && !Host.IsRunning) { ShowWelcome(); return; }
        Flyout().Toggle();
    }

    /// <summary>
    /// The flyout field is never cleared, so every later call reuses this one window.
    /// </summary>
    private FlyoutWindow Flyout() => _flyout ??= new FlyoutWindow(this, _flyoutVm);

    private void ShowStatus(SyncStatus s)
    {
        // Example: Idle at 10:00, then Active at 10:05, then Offline at 10:06: the flyout still
        // gets 10:00 as the last up-to-date time.
        if (s.Phase == SyncPhase.Idle) _lastUpToDate = DateTimeOffset.Now;
        _flyoutVm.ShowStatus(s, _lastUpToDate);

        var tip = s.Phase switch
        {
            SyncPhase.Idle => "Fennelor: up to date",
            SyncPhase.Syncing => "Fennelor: " + (s.Activity ?? "syncing"),
            SyncPhase.Paused => "Fennelor: paused",
            SyncPhase.Offline => "Fennelor: offline, retrying",
            SyncPhase.SignedOut => "Fennelor: signed out",
            _ => "Fennelor: starting",
        };
        _tray.Show(TrayIcon.From(s), tip, s.Phase == SyncPhase.Paused);
    }

    private void OnActivity(SyncActivity a)
    {
        RefreshActivity();
        // The activity list is refreshed either way; the notification setting only gates balloons,
        // and only conflicts and errors raise one.
        if (!Host.Notifications) return;
        if (a.Kind == ActivityKind.Conflicted) _tray.Notify("Both versions kept", $"{a.Name}: {a.Detail}");
        else if (a.Kind == ActivityKind.Failed) _tray.Notify("A file did not sync", $"{a.Name}: {a.Detail}", error: true);
    }

    /// <summary>
    /// Shows at most the first 30 entries of RecentActivity, each built with the sync root path.
    /// </summary>
    private void RefreshActivity()
        => _flyoutVm.SetActivity(Host.RecentActivity.Take(30).Select(a => ActivityRow.From(a, Host.RootPath)));

    public void RefreshStorage()
    {
        RefreshActivity();
        // Storage figures need a running host; otherwise only the activity list is refreshed.
        if (!Host.IsRunning) return;
        // Usage and organisation lookups run on the thread pool, and the result goes back through
        // the dispatcher; any failure is only logged and leaves the old figures in place.
        _ = Task.Run(async () =>
        {
            try
            {
                var usage = Host.LocalUsage();
                var orgs = await Host.OrganisationsAsync();
                await _app.Dispatcher.BeginInvoke(() => _flyoutVm.ShowStorage(orgs, usage));
            }
            catch (Exception e) { _log.Write("Could not load storage: " + e.Message); }
        });
    }

    // ----------------------------------------------------------- windows

    public void ShowWelcome()
    {
        // A loaded window is brought forward instead of opening a second one; the Closed handler
        // clears the field so the next call builds a fresh window.
        if (_welcome is { IsLoaded: true }) { _welcome.Activate(); return; }
        _welcome = new WelcomeWindow(this);
        _welcome.Closed += (_, _) => _welcome = null;
        _welcome.Show();
        _welcome.Activate();
    }

    public void ShowSettings(string page = "General")
    {
        // The requested page is selected on both paths, whether the window is reused or new.
        if (_settings is { IsLoaded: true }) { _settings.ShowPage(page); _settings.Activate(); return; }
        _settings = new SettingsWindow(this);
        _settings.Closed += (_, _) => _settings = null;
        _settings.Show();
        _settings.ShowPage(page);
        _settings.Activate();
    }

    // ----------------------------------------------------------- actions

    public async Task SignInAsync(CancellationToken ct)
    {
        await Host.SignInAsync(ct);
        // Signing in turns on start at login if it was off, so syncing resumes after a restart.
        if (!Startup.IsEnabled) Startup.Set(true);
        // A sync start-up failure after a good sign-in is rethrown with the cause attached; for
        // example "Disk full." becomes "You're signed in, but syncing could not start: Disk full".
        var err = await RunAsync();
        if (err is not null)
            throw new InvalidOperationException("You're signed in, but syncing could not start: " + err.Message.TrimEnd('.'), err);
    }

    public async Task SignOutAsync()
    {
        // The flyout is hidden before signing out, and the activity list and status are cleared
        // afterwards, so no stale data stays visible behind the welcome window.
        _flyout?.Hide();
        await Host.SignOutAsync();
        _flyoutVm.SetActivity([]);
        ShowStatus(new SyncStatus(SyncPhase.SignedOut, 0));
        ShowWelcome();
    }

    public void TogglePause()
    {
        // Does nothing when Host.Engine is null.
        if (Host.Engine is { } engine) engine.Paused = !engine.Paused;
    }

    public void OpenFolder()
    {
        // When the sync folder does not exist, the user is sent to the welcome window instead of
        // to Explorer.
        if (Directory.Exists(Host.RootPath)) Open(Host.RootPath);
        else ShowWelcome();
    }

    public async Task FreeUpSpaceAsync()
    {
        var freed = await Host.FreeUpSpaceAsync();
        // A result of zero or less gives the nothing-to-free message.
        _tray.Notify("Space freed", freed > 0
            ? $"Freed {Ui.Format.Bytes(freed)}. Your files are still in the folder."
            : "Nothing to free right now.");
        RefreshStorage();
    }

    /// <summary>
    /// Updater.RestartToUpdate is queued on the dispatcher once StopAsync completes, whether it
    /// succeeded or faulted, because the continuation ignores the outcome.
    /// </summary>
    public void RestartToUpdate()
    {
        // Stop syncing first, so the installer never overlaps a half-finished upload.
        _ = Host.StopAsync().ContinueWith(_ => _app.Dispatcher.BeginInvoke(Updater.RestartToUpdate), TaskScheduler.Default);
    }

    /// <summary>
    /// The order matters: the updater loop is cancelled, the tray icon is removed, the host is
    /// disposed, and only then does WPF shut down.
    /// </summary>
    private async Task QuitAsync()
    {
        await _stop.CancelAsync();
        _tray.Dispose();
        await Host.DisposeAsync();
        _app.Shutdown();
    }

    public void Dispose()
    {
        _tray.Dispose();
        _stop.Dispose();
    }

    /// <summary>
    /// Folders open in Explorer with the path quoted so spaces survive; any other target goes to
    /// the shell's default handler, and a Win32Exception from a failed launch is ignored.
    /// </summary>
    public static void Open(string target)
    {
        try
        {
            if (Directory.Exists(target)) Process.Start("explorer.exe", "\"" + target + "\"");
            else Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }
        catch (System.ComponentModel.Win32Exception) { }
    }
}
