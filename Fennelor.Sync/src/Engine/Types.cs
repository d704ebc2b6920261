/*
 * The engine's small types: what it reports (status, phases, activity), its options, and what it
 * needs of the local folder (ILocalTree, which CloudFilesTree implements over a Cloud Files sync root).
 */
using Fennelor.Sync.State;

namespace Fennelor.Sync.Engine;

public enum SyncPhase { Loading, Syncing, Idle, Paused, Offline, SignedOut }

/// <summary>What the engine is doing; Progress is the share of the current upload done, 0 to 1.</summary>
public sealed record SyncStatus(
    SyncPhase Phase,
    int PendingUploads = 0,
    string? Activity = null,
    string? LastError = null,
    double? Progress = null);

public enum ActivityKind { Uploaded, Added, Updated, Downloaded, Renamed, Deleted, Conflicted, Failed }

/// <summary>One thing that happened to one item; Folder is the folder it lies in, RelativePath is under the root.</summary>
public sealed record SyncActivity(
    ActivityKind Kind,
    string Name,
    string Folder,
    string RelativePath,
    string? Detail,
    DateTimeOffset At);

public sealed class SyncOptions
{
    /// <summary>Past this many downloaded bytes the least recently opened files are freed.</summary>
    public long CacheLimitBytes { get; set; } = 20L << 30;

    /// <summary>Files not opened for this long are freed; null never frees them.</summary>
    public TimeSpan? FreeUnusedAfter { get; set; } = TimeSpan.FromDays(30);

    /// <summary>How often the server is asked for changes.</summary>
    internal TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(30);
}

public enum PinState { Unspecified, Pinned, Unpinned }

public sealed record LocalStatus(
    bool Exists,
    bool IsFolder,
    bool IsPlaceholder,
    bool InSync,
    bool Hydrated,
    PinState Pin,
    long Size);

/// <summary>The local side of a sync root; paths are relative to Root.</summary>
public interface ILocalTree
{
    string Root { get; }
    LocalStatus Status(string relativePath);
    void EnsureRootFolder(string localName);
    void CreateFolder(string relativePath, Item item);
    void CreateFilePlaceholder(string relativePath, Item item);
    void UpdateFilePlaceholder(string relativePath, Item item, bool contentChanged);
    void MarkInSync(string relativePath, Item item);
    void Move(string fromRelativePath, string toRelativePath);
    void Delete(string relativePath);
    void Dehydrate(string relativePath);
    Task HydrateAsync(string relativePath, CancellationToken ct);
    void RenameLocal(string relativePath, string newName);
}
