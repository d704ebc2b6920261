/*
 * Stand-in for a Windows Cloud Files sync root (CloudFilesTree), so the sync engine runs on Linux:
 * an ILocalTree over a plain folder. What Windows keeps in a placeholder (its identity, in-sync,
 * pin and download state, and its size while the bytes are not here) is kept beside the files in
 * .fennelor-tree.json at the root. A dehydrated file is an empty file; writing to a file takes it out
 * of sync, as on Windows. HydrateAsync fetches through SyncEngine.HydrateAsync in 4 KiB-aligned
 * pieces, as the Cloud Files fetch callback does; SetPin is what Explorer's "Always keep on this
 * device" and "Free up space" do.
 */
using System.Text.Json;
using Fennelor.Sync.Engine;
using Fennelor.Sync.State;

namespace Fennelor.Sync.WindowsHost;

/// <summary>
/// Keeps each placeholder's state in the _entries dictionary, keyed by path relative to Root, and
/// rewrites the whole JSON file under the lock after every change, so the state survives a restart.
/// Status combines that entry with what is on disk: a file counts as in sync only while its last
/// write time still equals the one recorded when it was last marked in sync. HydrateAsync throws
/// unless Connect has been called first.
/// </summary>
public sealed class FolderTree : ILocalTree
{
    /// <summary>A placeholder's state; Written is the file's last write time when it was last in sync.</summary>
    private sealed record Entry(string Org, string Id, bool InSync, bool Hydrated, PinState Pin, long Size, long Written);

    private readonly string _stateFile;
    private readonly Dictionary<string, Entry> _entries;
    private SyncEngine? _engine;

    public FolderTree(string root)
    {
        Root = Path.GetFullPath(root);
        Directory.CreateDirectory(Root);
        _stateFile = Path.Combine(Root, ".fennelor-tree.json");
        _entries = File.Exists(_stateFile)
            ? JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(_stateFile))!
            : [];
    }

    public string Root { get; }

    public void Connect(SyncEngine engine) => _engine = engine;

    private string Full(string relativePath) => Path.Combine(Root, relativePath);

    private static long WriteTime(string full) => File.GetLastWriteTimeUtc(full).Ticks;

    private void Save(string relativePath, Entry? entry)
    {
        lock (_entries)
        {
            if (entry is null) _entries.Remove(relativePath);
            else _entries[relativePath] = entry;
            Persist();
        }
    }

    private void Persist() => File.WriteAllText(_stateFile, JsonSerializer.Serialize(_entries));

    private Entry? EntryOf(string relativePath)
    {
        lock (_entries) return _entries.GetValueOrDefault(relativePath);
    }

    public LocalStatus Status(string relativePath)
    {
        var full = Full(relativePath);
        var isFolder = Directory.Exists(full);
        if (!isFolder && !File.Exists(full)) return new LocalStatus(false, false, false, false, false, PinState.Unspecified, 0);
        var length = isFolder ? 0 : new FileInfo(full).Length;
        if (EntryOf(relativePath) is not { } e) return new LocalStatus(true, isFolder, false, false, true, PinState.Unspecified, length);
        var inSync = e.InSync && (isFolder || e.Written == WriteTime(full));
        return new LocalStatus(true, isFolder, true, inSync, isFolder || e.Hydrated, e.Pin, isFolder || e.Hydrated ? length : e.Size);
    }

    public void EnsureRootFolder(string localName) => Directory.CreateDirectory(Full(localName));

    public void CreateFolder(string relativePath, Item item)
    {
        Directory.CreateDirectory(Full(relativePath));
        Save(relativePath, new Entry(item.Org, item.Id, true, true, PinState.Unspecified, 0, 0));
    }

    public void CreateFilePlaceholder(string relativePath, Item item)
    {
        var full = Full(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, []);
        Save(relativePath, new Entry(item.Org, item.Id, true, false, PinState.Unspecified, item.Size, WriteTime(full)));
    }

    public void UpdateFilePlaceholder(string relativePath, Item item, bool contentChanged)
    {
        var full = Full(relativePath);
        var e = EntryOf(relativePath) ?? throw new IOException(relativePath + " is not a placeholder.");
        if (contentChanged) File.WriteAllBytes(full, []);
        Save(relativePath, e with
        {
            Org = item.Org, Id = item.Id, InSync = true, Hydrated = e.Hydrated && !contentChanged, Size = item.Size, Written = WriteTime(full),
        });
    }

    public void MarkInSync(string relativePath, Item item)
    {
        var full = Full(relativePath);
        var folder = Directory.Exists(full);
        Save(relativePath, new Entry(item.Org, item.Id, true, true, EntryOf(relativePath)?.Pin ?? PinState.Unspecified,
            folder ? 0 : new FileInfo(full).Length, folder ? 0 : WriteTime(full)));
    }

    public void Move(string fromRelativePath, string toRelativePath)
    {
        var from = Full(fromRelativePath);
        var to = Full(toRelativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (Directory.Exists(from)) Directory.Move(from, to);
        else File.Move(from, to);
        MoveEntries(fromRelativePath, toRelativePath);
    }

    private void MoveEntries(string from, string to)
    {
        lock (_entries)
        {
            foreach (var key in _entries.Keys.Where(k => k == from || k.StartsWith(from + Path.DirectorySeparatorChar)).ToList())
            {
                _entries.Remove(key, out var e);
                _entries[to + key[from.Length..]] = e!;
            }
            Persist();
        }
    }

    public void Delete(string relativePath)
    {
        var full = Full(relativePath);
        if (File.Exists(full))
        {
            // As on Windows, a file with changes not yet uploaded stays.
            if (Status(relativePath) is { IsPlaceholder: true, InSync: true })
            {
                File.Delete(full);
                Save(relativePath, null);
            }
            return;
        }
        if (!Directory.Exists(full)) return;
        foreach (var child in Directory.EnumerateFileSystemEntries(full)) Delete(Path.GetRelativePath(Root, child));
        if (!Directory.EnumerateFileSystemEntries(full).Any())
        {
            Directory.Delete(full);
            Save(relativePath, null);
        }
    }

    public void Dehydrate(string relativePath)
    {
        var full = Full(relativePath);
        if (Status(relativePath) is not { IsPlaceholder: true, InSync: true })
            throw new IOException(relativePath + " has changes that are not uploaded yet.");
        var e = EntryOf(relativePath)!;
        File.WriteAllBytes(full, []);
        Save(relativePath, e with { Hydrated = false, Written = WriteTime(full) });
    }

    public async Task HydrateAsync(string relativePath, CancellationToken ct)
    {
        var full = Full(relativePath);
        var e = EntryOf(relativePath) ?? throw new IOException(relativePath + " is not a placeholder.");
        if (_engine is null) throw new InvalidOperationException("Not connected to a sync engine.");
        await using (var file = new FileStream(full, FileMode.Open, FileAccess.Write))
        {
            using var transfer = new AlignedTransfer(0, e.Size, e.Size, (offset, data, token) =>
            {
                file.Position = offset;
                return file.WriteAsync(data, token);
            });
            await _engine.HydrateAsync(e.Org, e.Id, transfer.FetchOffset, transfer.FetchLength, transfer.WriteAsync, ct);
            transfer.Complete();
        }
        Save(relativePath, e with { Hydrated = true, Written = WriteTime(full) });
    }

    public void RenameLocal(string relativePath, string newName)
    {
        var target = Path.Combine(Path.GetDirectoryName(relativePath)!, newName);
        File.Move(Full(relativePath), Full(target));
        MoveEntries(relativePath, target);
    }

    /// <summary>What Explorer's "Always keep on this device" (Pinned) and "Free up space" (Unpinned) set.</summary>
    public void SetPin(string relativePath, PinState pin) =>
        Save(relativePath, (EntryOf(relativePath) ?? throw new IOException(relativePath + " is not a placeholder.")) with { Pin = pin });
}
