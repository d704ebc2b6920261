/*
 * Keeps a local tree (ILocalTree: a Cloud Files sync root on Windows) and the Core service in step,
 * one top folder per organisation. StartAsync gives each organisation its folder and returns; a
 * background loop then pulls changes now and then, works through the queue of local changes
 * (uploads, renames and moves, deletions) and applies the storage rules. Its first pass, and every
 * tenth after it, also queues the local files that changed unseen (while not running, or past an
 * overflowing watcher). Passes never overlap.
 * A network failure reports Offline and the pass is tried again; an ended session reports
 * SignedOut and stops the loop; any other failure is a Failed activity for that one item and the
 * rest goes on. A file changed here and on the server keeps both versions: the local copy is
 * renamed and uploaded as a new file, the server's version takes the original name.
 */
using Fennelor.Sync.Api;
using Fennelor.Sync.Auth;
using Fennelor.Sync.State;

namespace Fennelor.Sync.Engine;

public sealed class SyncEngine : IAsyncDisposable
{
    private readonly CoreClient _api;
    private readonly SyncState _state;
    private readonly ILocalTree _tree;
    private readonly SyncOptions _options;
    private readonly Action<string> _log;
    private readonly SemaphoreSlim _pass = new(1, 1);
    private readonly SemaphoreSlim _wake = new(0);
    private readonly CancellationTokenSource _stop = new();
    private readonly List<LocalChange> _queue = [];
    /// <summary>Renames KeepBoth made here, which the local tree may report back as the user's.</summary>
    private readonly HashSet<(string From, string To)> _ownRenames = [];
    private Task? _loop;
    private bool _paused;

    /// <summary>A local change waiting for the server: an upload, a rename or move (To), or a deletion.</summary>
    private sealed record LocalChange(ActivityKind Kind, string Path, string? To = null);

    public SyncEngine(CoreClient api, SyncState state, ILocalTree tree, SyncOptions options, Action<string> log)
    {
        _api = api;
        _state = state;
        _tree = tree;
        _options = options;
        _log = log;
    }

    public SyncStatus Status { get; private set; } = new(SyncPhase.Loading);

    public event EventHandler<SyncStatus>? StatusChanged;

    public event EventHandler<SyncActivity>? Activity;

    /// <summary>While paused nothing is pulled or uploaded; local changes wait in the queue.</summary>
    public bool Paused
    {
        get => _paused;
        set
        {
            _paused = value;
            Report(value ? SyncPhase.Paused : SyncPhase.Syncing);
            if (!value) Wake();
        }
    }

    public async Task StartAsync()
    {
        Report(SyncPhase.Loading);
        var known = _state.Orgs();
        foreach (var org in await _api.ListOrganizationsAsync())
        {
            var root = known.FirstOrDefault(o => o.Id == org.Id);
            if (root is null)
            {
                root = new OrgRoot(org.Id, LocalName(org.Name, known), null);
                known.Add(root);
                _state.SaveOrg(root);
            }
            _tree.EnsureRootFolder(root.LocalName);
        }
        _loop = Task.Run(LoopAsync);
    }

    private async Task LoopAsync()
    {
        // A pass that did not go through is tried again as it was, local check and all.
        for (var passes = 0; !_stop.IsCancellationRequested;)
        {
            if (!_paused && await PassAsync(scanLocal: passes % 10 == 0)) passes++;
            try { await _wake.WaitAsync(_options.PollInterval, _stop.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>One pass; false when it did not go through.</summary>
    private async Task<bool> PassAsync(bool scanLocal)
    {
        await _pass.WaitAsync();
        try
        {
            foreach (var org in _state.Orgs())
            {
                // An organisation this account no longer reaches holds up none of the others.
                try { await PullAsync(org); }
                catch (CoreApiException e) { _log($"Could not get the changes of {org.LocalName}: {e.Message}"); }
            }
            if (scanLocal) QueueLocalChanges();
            await DrainAsync();
            ApplyStorageRules();
            Report(_paused ? SyncPhase.Paused : SyncPhase.Idle);
            return true;
        }
        catch (SignedOutException e)
        {
            Report(SyncPhase.SignedOut, error: e.Message);
            _stop.Cancel();
        }
        catch (HttpRequestException e) { Report(SyncPhase.Offline, error: e.Message); }
        catch (OperationCanceledException) when (_stop.IsCancellationRequested) { }
        catch (Exception e)
        {
            _log("Sync pass failed: " + e.Message);
            Report(_paused ? SyncPhase.Paused : SyncPhase.Idle, error: e.Message);
        }
        finally { _pass.Release(); }
        return false;
    }

    // ----------------------------------------------------------- server to this PC

    private async Task PullAsync(OrgRoot org)
    {
        var changes = await _api.ChangesAsync(org.Id, org.Cursor, _stop.Token);
        // What this PC has already, this PC's own changes among them, needs nothing.
        var waiting = changes.Items.Where(remote => _state.GetItem(org.Id, remote.Id) is not { } known ? !remote.Deleted
            : remote.Deleted || (known.Version, known.ParentId, known.Name) != (remote.Version, remote.ParentId, remote.Name)).ToList();
        if (waiting.Count > 0) Report(SyncPhase.Syncing, $"Updating {org.LocalName}");
        waiting.RemoveAll(remote => Apply(org, remote));
        // An item listed before the folder it is in (the folder changed later) waits for that folder.
        while (waiting.Count > 0 && waiting.RemoveAll(remote => Apply(org, remote)) > 0) { }
        if (changes.Cursor != org.Cursor) _state.SaveOrg(org with { Cursor = changes.Cursor });
    }

    /// <summary>Brings one server item onto this PC; false when its folder is not here yet.</summary>
    private bool Apply(OrgRoot org, RemoteItem remote)
    {
        var known = _state.GetItem(org.Id, remote.Id);
        try
        {
            if (remote.Deleted)
            {
                if (known is null) return true;
                _tree.Delete(known.RelativePath);
                _state.Remove(known);
                Emit(ActivityKind.Deleted, known.RelativePath);
                return true;
            }
            // A name that is no single file name here ("..", "a/b", or Windows' trailing dot) would land elsewhere.
            if (remote.Name == "" || remote.Name.TrimEnd('.', ' ') != remote.Name || Path.GetFileName(remote.Name) != remote.Name)
                throw new IOException($"\"{remote.Name}\" cannot be a file name on this PC.");
            var parent = remote.ParentId is null ? org.LocalName : _state.GetItem(org.Id, remote.ParentId)?.RelativePath;
            if (parent is null) return false;
            var path = Path.Combine(parent, remote.Name);
            var item = ToItem(org.Id, remote, path, known?.OpenedAt);
            if (known is null)
            {
                var here = _tree.Status(path);
                // A folder made here under the same name becomes this one; a file made or changed here
                // (while signed out, say) is kept beside it.
                if (remote.IsFolder && here is { Exists: true, IsFolder: true }) _tree.MarkInSync(path, item);
                else
                {
                    if (here.Exists && !(here.IsPlaceholder && here.InSync)) KeepBoth(path);
                    if (remote.IsFolder) _tree.CreateFolder(path, item);
                    else _tree.CreateFilePlaceholder(path, item);
                }
                _state.Put(item);
                Emit(ActivityKind.Added, path);
                return true;
            }
            if (known.RelativePath != path)
            {
                _tree.Move(known.RelativePath, path);
                _state.MoveChildren(org.Id, known.RelativePath, path);
                Emit(ActivityKind.Renamed, path, Path.GetFileName(known.RelativePath));
            }
            if (!remote.IsFolder && remote.Version != known.Version)
            {
                var local = _tree.Status(path);
                if (local.Exists && !local.InSync) KeepBoth(path);
                if (local.Exists && local.InSync) _tree.UpdateFilePlaceholder(path, item, contentChanged: true);
                else _tree.CreateFilePlaceholder(path, item);
                if (local.InSync) Emit(ActivityKind.Updated, path);
            }
            _state.Put(item);
        }
        catch (Exception e) when (e is not (HttpRequestException or SignedOutException or OperationCanceledException))
        {
            Emit(ActivityKind.Failed, known?.RelativePath ?? remote.Name, e.Message);
        }
        return true;
    }

    /// <summary>Renames a file changed here as well as on the server, and queues it as a new file.</summary>
    private void KeepBoth(string path)
    {
        var copy = $"{Path.GetFileNameWithoutExtension(path)} (conflicted copy {DateTime.Now:yyyy-MM-dd HHmmss}){Path.GetExtension(path)}";
        var copyPath = Path.Combine(Path.GetDirectoryName(path)!, copy);
        lock (_ownRenames) _ownRenames.Add((path, copyPath));
        _tree.RenameLocal(path, copy);
        Enqueue(new LocalChange(ActivityKind.Uploaded, copyPath));
        Emit(ActivityKind.Conflicted, path, $"Your changes are kept in {copy}");
    }

    /// <summary>Writes the bytes asked for of one file, as they download; the file counts as opened now.</summary>
    public async Task HydrateAsync(string org, string id, long offset, long length,
        Func<long, ReadOnlyMemory<byte>, CancellationToken, ValueTask> write, CancellationToken ct)
    {
        var item = _state.GetItem(org, id) ?? throw new FileNotFoundException("Fennelor no longer has this file.");
        // An empty range needs no download.
        if (length > 0)
        {
            await using var data = await _api.DownloadAsync(org, id, offset, length, ct);
            var buffer = new byte[64 * 1024];
            var at = offset;
            int read;
            while ((read = await data.ReadAsync(buffer, ct)) > 0)
            {
                await write(at, buffer.AsMemory(0, read), ct);
                at += read;
            }
        }
        _state.Opened(org, id, DateTimeOffset.Now);
        // Windows may fetch a file in several pieces; the first one stands for the opening.
        if (offset == 0) Emit(ActivityKind.Downloaded, item.RelativePath);
    }

    // ----------------------------------------------------------- this PC to the server

    public void OnLocalChanged(string relativePath) => Enqueue(new LocalChange(ActivityKind.Uploaded, relativePath));

    public ValueTask OnLocalRenamedAsync(string fromRelativePath, string toRelativePath)
    {
        lock (_ownRenames) if (_ownRenames.Remove((fromRelativePath, toRelativePath))) return ValueTask.CompletedTask;
        Enqueue(new LocalChange(ActivityKind.Renamed, fromRelativePath, toRelativePath));
        return ValueTask.CompletedTask;
    }

    public ValueTask OnLocalDeletedAsync(string relativePath)
    {
        Enqueue(new LocalChange(ActivityKind.Deleted, relativePath));
        return ValueTask.CompletedTask;
    }

    private void Enqueue(LocalChange change)
    {
        // The change at the head may be under way already, so only the waiting ones are checked for twins.
        lock (_queue) if (!_queue.Skip(1).Contains(change)) _queue.Add(change);
        Report(Status.Phase == SyncPhase.Idle ? SyncPhase.Syncing : Status.Phase, Status.Activity, Status.LastError);
        Wake();
    }

    private void Wake()
    {
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    private void QueueLocalChanges()
    {
        foreach (var org in _state.Orgs())
        {
            foreach (var path in EntriesUnder(org.LocalName))
            {
                var local = _tree.Status(path);
                if (!local.IsPlaceholder || !local.InSync) Enqueue(new LocalChange(ActivityKind.Uploaded, path));
            }
        }
    }

    /// <summary>Everything under a folder, as paths under the root; nothing when the folder is not there.</summary>
    private IEnumerable<string> EntriesUnder(string folder)
    {
        var full = Path.Combine(_tree.Root, folder);
        return Directory.Exists(full)
            ? Directory.EnumerateFileSystemEntries(full, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(_tree.Root, f))
            : [];
    }

    private async Task DrainAsync()
    {
        while (!_paused)
        {
            LocalChange? next;
            lock (_queue) next = _queue.FirstOrDefault();
            if (next is null) return;
            try
            {
                if (next.Kind == ActivityKind.Renamed) await RenameAsync(next.Path, next.To!);
                else if (next.Kind == ActivityKind.Deleted) await DeleteAsync(next.Path);
                else await UploadAsync(next.Path);
            }
            catch (Exception e) when (e is not (HttpRequestException or SignedOutException or OperationCanceledException))
            {
                Emit(ActivityKind.Failed, next.To ?? next.Path, e.Message);
            }
            lock (_queue) _queue.Remove(next);
        }
    }

    /// <summary>The organisation a path lies in, by its top folder; null for the top folders themselves.</summary>
    private OrgRoot? OrgOf(string path)
    {
        var top = path.Split(Path.DirectorySeparatorChar)[0];
        return top == path ? null : _state.Orgs().FirstOrDefault(o => o.LocalName == top);
    }

    /// <summary>The server's folder for a path's parent (null at an organisation's top), uploading it first when new.</summary>
    private async Task<Item?> ParentAsync(OrgRoot org, string path)
    {
        var dir = Path.GetDirectoryName(path)!;
        if (dir == org.LocalName) return null;
        return _state.ItemAt(dir) ?? await UploadAsync(dir) ?? throw new IOException($"Its folder {Path.GetFileName(dir)} is not synced.");
    }

    private async Task<Item?> UploadAsync(string path)
    {
        var known = _state.ItemAt(path);
        var local = _tree.Status(path);
        // A placeholder this PC has no record of was moved here from another organisation: it is new here.
        if (OrgOf(path) is not { } org || !local.Exists || known is not null && local.IsPlaceholder && local.InSync) return known;
        var parent = await ParentAsync(org, path);
        var name = Path.GetFileName(path);
        RemoteItem remote;
        if (local.IsFolder)
        {
            remote = known is null ? await _api.CreateFolderAsync(org.Id, parent?.Id, name)
                : await _api.MoveAsync(org.Id, known.Id, parent?.Id, name);
        }
        else
        {
            Report(SyncPhase.Syncing, $"Uploading {name}", progress: 0);
            var content = File.OpenRead(Path.Combine(_tree.Root, path));
            try
            {
                Action<double> progress = done => Report(SyncPhase.Syncing, $"Uploading {name}", progress: done);
                remote = known is null
                    ? await _api.UploadAsync(org.Id, parent?.Id, name, content, progress, _stop.Token)
                    : await _api.UploadVersionAsync(org.Id, known.Id, known.Version, content, progress, _stop.Token);
            }
            catch (CoreApiException e) when (e.StatusCode == 409)
            {
                await content.DisposeAsync();
                KeepBoth(path);
                await PullAsync(_state.Orgs().First(o => o.Id == org.Id));
                return null;
            }
            finally { await content.DisposeAsync(); }
        }
        var item = ToItem(org.Id, remote, path, DateTimeOffset.Now);
        _state.Put(item);
        _tree.MarkInSync(path, item);
        Emit(ActivityKind.Uploaded, path);
        return item;
    }

    private async Task RenameAsync(string from, string to)
    {
        var known = _state.ItemAt(from);
        var org = OrgOf(to);
        if (known is null || org is null || org.Id != known.Org)
        {
            // Not on the server yet, or moved to another organisation: there it is a new item, with all
            // that is in it, uploaded while the old one can still be downloaded.
            await UploadAsync(to);
            foreach (var path in EntriesUnder(to)) await UploadAsync(path);
            await DeleteAsync(from);
            return;
        }
        var parent = await ParentAsync(org, to);
        var remote = await _api.MoveAsync(org.Id, known.Id, parent?.Id, Path.GetFileName(to));
        _state.MoveChildren(org.Id, from, to);
        _state.Put(known with { ParentId = remote.ParentId, Name = remote.Name, RelativePath = to });
        Emit(ActivityKind.Renamed, to, Path.GetFileName(from));
    }

    private async Task DeleteAsync(string path)
    {
        if (_state.ItemAt(path) is not { } known) return;
        try { await _api.DeleteAsync(known.Org, known.Id); }
        catch (CoreApiException e) when (e.StatusCode == 404) { }
        _state.Remove(known);
        Emit(ActivityKind.Deleted, path);
    }

    // ----------------------------------------------------------- storage on this PC

    /// <summary>Always keep: download the file now; free up: give its space back.</summary>
    public async ValueTask OnPinChangedAsync(string relativePath)
    {
        var local = _tree.Status(relativePath);
        try
        {
            if (local.Pin == PinState.Pinned && !local.Hydrated) await _tree.HydrateAsync(relativePath, _stop.Token);
            else if (local.Pin == PinState.Unpinned && local.Hydrated && !local.IsFolder) _tree.Dehydrate(relativePath);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            Emit(ActivityKind.Failed, relativePath, e.Message);
        }
    }

    /// <summary>Bytes downloaded on this PC, of those the bytes kept by pinning, and the number of files.</summary>
    public (long DownloadedBytes, long PinnedBytes, int Files) LocalUsage()
    {
        long downloaded = 0, pinned = 0;
        var files = 0;
        foreach (var item in _state.Items().Where(i => !i.IsFolder))
        {
            var local = _tree.Status(item.RelativePath);
            if (!local.Exists) continue;
            files++;
            if (!local.Hydrated) continue;
            downloaded += local.Size;
            if (local.Pin == PinState.Pinned) pinned += local.Size;
        }
        return (downloaded, pinned, files);
    }

    /// <summary>Frees every downloaded file that is in sync and not kept on this PC; returns the bytes freed.</summary>
    public Task<long> FreeUpSpaceAsync() => Task.Run(() =>
        Downloaded().Where(f => f.Local.Pin != PinState.Pinned && Dehydrate(f.Item)).Sum(f => f.Local.Size));

    /// <summary>Frees files not opened for FreeUnusedAfter, then the least recently opened until under CacheLimitBytes.</summary>
    private void ApplyStorageRules()
    {
        var downloaded = Downloaded();
        var total = downloaded.Sum(f => f.Local.Size);
        var unusedSince = DateTimeOffset.Now - _options.FreeUnusedAfter;
        foreach (var (item, local) in downloaded.Where(f => f.Local.Pin != PinState.Pinned).OrderBy(f => f.Item.OpenedAt))
        {
            if (total <= _options.CacheLimitBytes && !(item.OpenedAt < unusedSince)) continue;
            if (Dehydrate(item)) total -= local.Size;
        }
    }

    private List<(Item Item, LocalStatus Local)> Downloaded() =>
        _state.Items().Where(i => !i.IsFolder)
            .Select(i => (Item: i, Local: _tree.Status(i.RelativePath)))
            .Where(f => f.Local.IsPlaceholder && f.Local.InSync && f.Local.Hydrated)
            .ToList();

    private bool Dehydrate(Item item)
    {
        try
        {
            _tree.Dehydrate(item.RelativePath);
            return true;
        }
        catch (Exception e)
        {
            _log($"Could not free {item.RelativePath}: {e.Message}");
            return false;
        }
    }

    // ----------------------------------------------------------- reporting

    private void Report(SyncPhase phase, string? activity = null, string? error = null, double? progress = null)
    {
        int pending;
        lock (_queue) pending = _queue.Count;
        Status = new SyncStatus(phase, pending, activity, error, progress);
        StatusChanged?.Invoke(this, Status);
    }

    private void Emit(ActivityKind kind, string path, string? detail = null)
    {
        if (kind == ActivityKind.Failed) _log($"{path} did not sync: {detail}");
        Activity?.Invoke(this, new SyncActivity(kind, Path.GetFileName(path),
            Path.GetFileName(Path.GetDirectoryName(path)) ?? "", path, detail, DateTimeOffset.Now));
    }

    private static Item ToItem(string org, RemoteItem remote, string path, DateTimeOffset? openedAt) =>
        new(org, remote.Id, remote.ParentId, remote.Name, remote.IsFolder, remote.Size, remote.Version, remote.ModifiedAt, path, openedAt);

    /// <summary>
    /// An organisation's folder name: its name made safe for a folder (Windows drops a trailing dot or
    /// space, and "." or ".." is no folder of its own), numbered when another has it.
    /// </summary>
    private static string LocalName(string name, List<OrgRoot> taken)
    {
        var clean = string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim().TrimEnd('.', ' ');
        if (clean.Length == 0) clean = "_";
        var local = clean;
        for (var n = 2; taken.Any(o => string.Equals(o.LocalName, local, StringComparison.OrdinalIgnoreCase)); n++)
            local = $"{clean} ({n})";
        return local;
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        if (_loop is not null) await _loop;
    }
}
