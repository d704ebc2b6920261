using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Fennelor.Sync.Api;
using Fennelor.Sync.Auth;
using Fennelor.Sync.Engine;
using Fennelor.Sync.State;
using Fennelor.Sync.Windows;
using Microsoft.Data.Sqlite;

namespace Fennelor.Desktop;

/// <summary>
/// One account's sync, owned by whichever side (GUI or service) is running.
/// Everything an account needs lives under one folder, root + tokens + state, so
/// signing out is deleting it and nothing else.
/// </summary>
public sealed class SyncHost : IAsyncDisposable
{
    public SyncHost(Logger log)
    {
        _log = log;
        _tokens = new TokenManager(AppPaths.Core, new DpapiTokenStore(AppPaths.Tokens));
        _api = new CoreClient(AppPaths.Core, _tokens);
        _tokens.SignedOut += (_, _) => StatusChanged?.Invoke(this, new SyncStatus(SyncPhase.SignedOut, 0, null, "Signed out."));
    }

    private readonly Logger _log;
    private readonly TokenManager _tokens;
    private readonly CoreClient _api;
    private SyncState? _state;
    private CloudFilesTree? _tree;
    private SyncEngine? _engine;
    private string? _accountId;
    private readonly List<SyncActivity> _activity = [];
    private const int ActivityKept = 60;
    public const string ExplorerName = "Fennelor Cloud";

    public SyncOptions Options { get; } = new();
    public bool Notifications { get; private set; } = true;

    public event EventHandler<SyncStatus>? StatusChanged;
    public event EventHandler<SyncActivity>? Activity;

    public bool IsSignedIn => _tokens.IsSignedIn;
    public bool IsRunning => _engine is not null;
    public string RootPath => _state?.Get("root") ?? AppPaths.DefaultRoot;
    public SyncEngine? Engine => _engine;
    public SyncStatus Status => _engine?.Status
        ?? new SyncStatus(IsSignedIn ? SyncPhase.Loading : SyncPhase.SignedOut);
    public UserProfile? User { get; private set; }

    /// <summary>Newest first, kept to something a flyout can show.</summary>
    public IReadOnlyList<SyncActivity> RecentActivity
    {
        get { lock (_activity) return _activity.ToList(); }
    }

    public string Version =>
        typeof(SyncHost).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";

    // Sign in

    public async Task SignInAsync(CancellationToken ct)
    {
        var tokens = await LoopbackSignIn.RunAsync(
            AppPaths.Core,
            url => Process.Start(new ProcessStartInfo(url.ToString()) { UseShellExecute = true }),
            null, ct);
        _tokens.Accept(tokens);
        _log.Write("Signed in.");
    }

    /// <summary>The account's id is in its own access token, so it doubles as which folder + state to load.</summary>
    private async Task<string> AccountIdAsync()
    {
        var token = await _tokens.GetAccessTokenAsync();
        // base64url, with the padding a .NET decoder wants put back.
        var b64 = token.Split('.')[1].Replace('-', '+').Replace('_', '/');
        b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
        using var doc = JsonDocument.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(b64)));
        return doc.RootElement.GetProperty("sub").GetString()!;
    }

    // Start

    public async Task StartAsync()
    {
        // A session that ended (a refused renewal) leaves its tree, state and engine: let them go first.
        if (_state is not null) await StopAsync();
        _accountId = await AccountIdAsync();
        var accountDir = Path.Combine(AppPaths.Data, _accountId);
        Directory.CreateDirectory(accountDir);
        _state = new SyncState(Path.Combine(accountDir, "state.db"));
        LoadSettings();
        LoadActivity();

        var root = RootPath;

        // Register the sync root (refreshing it if its name or icon changed since),
        // and give it a device id.
        var icon = AppPaths.ExplorerIcon + ",0";
        if (!SyncRootRegistrar.IsRegistered(_accountId)
            || !SyncRootRegistrar.IsCurrent(_accountId, ExplorerName, icon))
        {
            await SyncRootRegistrar.RegisterAsync(root, _accountId, ExplorerName, icon, Version);
            _log.Write($"Registered {root} with Windows as \"{ExplorerName}\".");
        }
        _api.DeviceId = null;
        var device = await _api.RegisterDeviceAsync(Environment.MachineName, "windows", Version);
        _api.DeviceId = device.Id;
        _state.Set("device_id", device.Id);
        try { User = await _api.MeAsync(); } catch (CoreApiException) { }

        _tree = new CloudFilesTree(root, _log.Write);
        _engine = new SyncEngine(_api, _state, _tree, Options, _log.Write);
        _engine.StatusChanged += (_, s) => StatusChanged?.Invoke(this, s);
        _engine.Activity += (_, a) => AddActivity(a);
        _tree.Connect(_engine);

        await _engine.StartAsync();
        _log.Write($"Syncing {root}.");
    }

    public async Task StopAsync()
    {
        SaveActivity();
        _tree?.Disconnect();
        if (_engine is not null) await _engine.DisposeAsync();
        _engine = null;
        _tree = null;
        _state?.Dispose();
        _state = null;
    }

    public async Task SignOutAsync()
    {
        var deviceId = _state?.Get("device_id");
        var account = _accountId;

        // Tell the server first, while we still hold a session to do it with.
        if (deviceId is not null)
        {
            try { await _api.RevokeDeviceAsync(deviceId); }
            catch (Exception e) when (e is HttpRequestException or CoreApiException or SignedOutException) { }
        }
        await StopAsync();
        _tokens.SignOut();
        _api.DeviceId = null;

        if (account is not null)
        {
            SyncRootRegistrar.Unregister(account);

            // Every pooled connection has to let go before the state database can be deleted.
            SqliteConnection.ClearAllPools();
            foreach (var name in new[] { "state.db", "state.db-wal", "state.db-shm", "activity.json" })
                try { File.Delete(Path.Combine(AppPaths.Data, account, name)); } catch (IOException) { }
        }
        lock (_activity) _activity.Clear();
        // Nothing is saved for this account any more, not even the empty activity list at quit.
        _accountId = null;
        User = null;
        _log.Write("Signed out.");
    }

    // Organisations

    /// <summary>The organisations this account can reach, named as they are on the server.</summary>
    public async Task<List<OrgSummary>> OrganisationsAsync()
    {
        var orgs = await _api.ListOrganizationsAsync();
        var local = _state?.Orgs() ?? new List<OrgRoot>();
        var result = new List<OrgSummary>();
        foreach (var o in orgs.OrderBy(o => o.Kind == "personal" ? 0 : 1).ThenBy(o => o.Name, StringComparer.OrdinalIgnoreCase))
        {
            StorageUsage? usage = null;
            try { usage = await _api.StorageUsageAsync(o.Id); }
            catch (CoreApiException) { }
            result.Add(new OrgSummary(o.Id, o.Name,
                local.FirstOrDefault(l => l.Id == o.Id)?.LocalName ?? o.Name,
                o.Kind, usage));
        }
        return result;
    }

    /// <summary>What is downloaded on this machine right now.</summary>
    public (long DownloadedBytes, long PinnedBytes, int Files) LocalUsage()
        => _engine?.LocalUsage() ?? (0, 0, 0);

    /// <summary>Turn every downloaded file back into a placeholder now, returning the bytes given back.</summary>
    public Task<long> FreeUpSpaceAsync()
        => _engine?.FreeUpSpaceAsync() ?? Task.FromResult(0L);

    // Activity

    private void AddActivity(SyncActivity a)
    {
        lock (_activity)
        {
            _activity.Insert(0, a);
            if (_activity.Count > ActivityKept)
                _activity.RemoveRange(ActivityKept, _activity.Count - ActivityKept);
        }
        Activity?.Invoke(this, a);
    }

    private string? ActivityFile => _accountId is null ? null
        : Path.Combine(AppPaths.Data, _accountId, "activity.json");

    private void SaveActivity()
    {
        try
        {
            var file = ActivityFile;
            if (file is null) return;
            lock (_activity) File.WriteAllText(file, JsonSerializer.Serialize(_activity));
        }
        catch (IOException) { }
    }

    /// <summary>Reads back what SaveActivity wrote, newest first; a missing or broken file leaves the list empty.</summary>
    private void LoadActivity()
    {
        lock (_activity)
        {
            _activity.Clear();
            try
            {
                if (ActivityFile is { } file && File.Exists(file)
                    && JsonSerializer.Deserialize<List<SyncActivity>>(File.ReadAllText(file)) is { } saved)
                    _activity.AddRange(saved.Take(ActivityKept));
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        }
    }

    // Settings

    private void LoadSettings()
    {
        if (long.TryParse(_state!.Get("cache_limit_gb"), out var gb)) Options.CacheLimitBytes = gb << 30;
        var keep = _state.Get("free_after_days");
        Options.FreeUnusedAfter = keep == "never" ? null
            : int.TryParse(keep, out var d) ? TimeSpan.FromDays(d)
            : Options.FreeUnusedAfter;
        Notifications = _state.Get("notifications") != "off";
    }

    public void SaveStorageSettings(long cacheLimitGb, int? freeAfterDays)
    {
        Options.CacheLimitBytes = cacheLimitGb << 30;
        Options.FreeUnusedAfter = freeAfterDays is { } d ? TimeSpan.FromDays(d) : null;
        _state?.Set("cache_limit_gb", cacheLimitGb.ToString(System.Globalization.CultureInfo.InvariantCulture));
        _state?.Set("free_after_days", freeAfterDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "never");
    }

    public void SaveNotifications(bool on)
    {
        Notifications = on;
        _state?.Set("notifications", on ? "on" : "off");
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        _tokens.Dispose();
    }
}
