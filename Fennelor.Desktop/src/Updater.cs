using Velopack;
using Velopack.Sources;

namespace Fennelor.Desktop;

/// <summary>
/// Checks the release feed for a newer version, downloads it, and installs it
/// once the app exits.
/// </summary>
public sealed class Updater
{
    public Updater(Logger log) => _log = log;

    private readonly Logger _log;
    private readonly UpdateManager _manager = new(new SimpleWebSource(FeedUrl));
    private UpdateInfo? _ready;

    public bool IsInstalled => _manager.IsInstalled;

    /// <summary>The version downloaded and waiting, if there is one.</summary>
    public string? ReadyVersion => _ready?.TargetFullRelease.Version.ToString();

    /// <summary>Raised when a new version has finished downloading.</summary>
    public event EventHandler? ReadyChanged;

    /// <summary>Downloads a newer version if there is one. Returns the message to show.</summary>
    public async Task<string> CheckAsync()
    {
        if (!_manager.IsInstalled) return "Updates are off for development builds.";
        try
        {
            var info = await _manager.CheckForUpdatesAsync();
            if (info is null) return "Fennelor is up to date.";

            await _manager.DownloadUpdatesAsync(info);
            _ready = info;
            // Applied the next time Fennelor starts, rather than pulled out from
            // under the user.
            _manager.WaitExitThenApplyUpdates(info, silent: true, restart: false);
            ReadyChanged?.Invoke(this, EventArgs.Empty);
            _log.Write($"Update {ReadyVersion} downloaded; it installs when Fennelor restarts.");
            return $"Version {ReadyVersion} is ready. Restart Fennelor to finish updating.";
        }
        catch (Exception e)
        {
            _log.Write($"Update check failed: {e.Message}");
            return "Could not check for updates. Fennelor tries again later.";
        }
    }

    public void RestartToUpdate()
    {
        if (_ready is not null) _manager.ApplyUpdatesAndRestart(_ready);
    }

    /// <summary>Checks once quite soon after start, then a few times a day.</summary>
    public async Task RunAsync(CancellationToken ct)
    {
        await Task.Delay(TimeSpan.FromSeconds(30), ct);
        while (!ct.IsCancellationRequested)
        {
            if (_ready is null) await CheckAsync();
            await Task.Delay(TimeSpan.FromHours(6), ct);
        }
    }

    public static string FeedUrl { get; } =
        Environment.GetEnvironmentVariable("FENNELOR_UPDATE_URL")
        ?? "https://updates.example/downloads/windows";
}
