/*
 * Implements the engine's local-tree interface on top of a Windows Cloud Files sync root, carrying
 * events in both directions. Connect registers four platform callbacks and starts a
 * FileSystemWatcher. Those callbacks and watcher events turn hydration requests, deletions,
 * renames, local edits and pin changes into engine calls. The engine in turn drives placeholder
 * creation, updates, moves, deletes and hydration through CfApi calls on paths relative to Root.
 * Placeholders are tied to items by a UTF-8 "org|id" identity blob, written when a placeholder is
 * created, updated or converted and read back in fetch callbacks. Running fetches share a
 * dictionary keyed by transfer key, so that cancel callbacks and Disconnect can reach them.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Fennelor.Sync.Engine;
using Fennelor.Sync.State;
using Vanara.PInvoke;
using static Vanara.PInvoke.CldApi;
using static Vanara.PInvoke.Kernel32;
using FILETIME = System.Runtime.InteropServices.ComTypes.FILETIME;

namespace Fennelor.Sync.Windows;

/// <summary>
/// Bridges the platform-neutral engine onto a Cloud Files sync root: placeholder
/// creation, local status, hydration callbacks, and filesystem change detection.
/// </summary>
public sealed class CloudFilesTree : ILocalTree, IDisposable
{
    /// <summary>
    /// Status uses these bits from the find data: the pinned and unpinned bits give the pin state
    /// (pinned wins if both are set), and either the recall or the offline bit marks a file as not
    /// hydrated.
    /// </summary>
    private const int FileAttributePinned = 0x00080000;
    private const int FileAttributeUnpinned = 0x00100000;
    private const int FileAttributeRecallOnDataAccess = 0x00400000;
    private const int FileAttributeOffline = 0x00001000;

    /// <summary>
    /// The registration table passed to CfConnectSyncRoot, ended by the END sentinel; holding it in
    /// a field keeps the registered delegates referenced for as long as this object lives.
    /// </summary>
    private readonly CF_CALLBACK_REGISTRATION[] _callbacks;
    private readonly Action<string> _log;
    /// <summary>
    /// Stays null until Connect; every callback and watcher handler checks it and drops the event
    /// while it is null.
    /// </summary>
    private SyncEngine? _engine;
    /// <summary>
    /// Only meaningful while _connected is true; Disconnect passes it to CfDisconnectSyncRoot only
    /// in that case.
    /// </summary>
    private CF_CONNECTION_KEY _connection;
    private bool _connected;
    private FileSystemWatcher? _watcher;
    /// <summary>
    /// In-flight hydrations keyed by TransferKeyValue: OnFetchData adds an entry, and either the
    /// fetch's own finally or OnCancelFetchData removes it.
    /// </summary>
    private readonly ConcurrentDictionary<long, CancellationTokenSource> _fetches = new();

    public CloudFilesTree(string root, Action<string>? log = null)
    {
        // Normalised to an absolute path so Rel and Path.Combine agree with the full paths that
        // the watcher and callbacks report.
        Root = Path.GetFullPath(root);
        // A null logger becomes a no-op, so _log can be called without checks.
        _log = log ?? (_ => { });
        _callbacks =
        [
            new CF_CALLBACK_REGISTRATION
            {
                // Fetch and cancel-fetch serve on-demand downloads; the two notify types let local
                // deletes and renames of placeholders reach the engine.
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_FETCH_DATA,
                Callback = OnFetchData,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_CANCEL_FETCH_DATA,
                Callback = OnCancelFetchData,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_DELETE,
                Callback = OnNotifyDelete,
            },
            new CF_CALLBACK_REGISTRATION
            {
                Type = CF_CALLBACK_TYPE.CF_CALLBACK_TYPE_NOTIFY_RENAME,
                Callback = OnNotifyRename,
            },
            CF_CALLBACK_REGISTRATION.CF_CALLBACK_REGISTRATION_END,
        ];
    }

    public string Root { get; }

    public void Connect(SyncEngine engine)
    {
        // Set before connecting so a callback that arrives as soon as the root is connected
        // already finds the engine.
        _engine = engine;
        // Process info is requested so IsSelf can see which process caused a delete or rename.
        CfConnectSyncRoot(
            Root,
            _callbacks,
            nint.Zero,
            CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_PROCESS_INFO | CF_CONNECT_FLAGS.CF_CONNECT_FLAG_REQUIRE_FULL_FILE_PATH,
            out _connection).ThrowIfFailed();
        // Set only after a successful connect; if ThrowIfFailed throws, _connected stays false and
        // Disconnect skips CfDisconnectSyncRoot.
        _connected = true;

        // Attributes are watched as well as names, size and write time because pin changes appear
        // as attribute changes; a buffer overflow surfaces through the Error event below.
        _watcher = new FileSystemWatcher(Root)
        {
            IncludeSubdirectories = true,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Attributes |
                           NotifyFilters.Size | NotifyFilters.LastWrite,
            InternalBufferSize = 64 * 1024,
        };
        // Created and Changed share one handler; no Deleted handler is attached, so placeholder
        // deletions reach the engine only through OnNotifyDelete.
        _watcher.Created += (_, e) => OnWatcher(e.FullPath);
        _watcher.Changed += (_, e) => OnWatcher(e.FullPath);
        // Renames whose new path lies outside the root are dropped, and so are renamed
        // placeholders, which OnNotifyRename reports through the callback instead.
        _watcher.Renamed += (_, e) =>
        {
            var path = Rel(e.FullPath);
            if (_engine is null || path.StartsWith("..", StringComparison.Ordinal) || Status(path).IsPlaceholder)
            {
                return;
            }

            // Fire-and-forget: the engine's task is not awaited here, so its exceptions are not
            // observed by this handler.
            _ = _engine.OnLocalRenamedAsync(Rel(e.OldFullPath), path).AsTask();
        };
        // Nothing is retried here; the message only records the error.
        _watcher.Error += (_, e) => _log("File watcher: " + e.GetException().Message + "; a full check runs on the next reconcile.");
        _watcher.EnableRaisingEvents = true;
    }

    public void Disconnect()
    {
        // The watcher is stopped first so no new events reach the engine while the fetches and the
        // connection are torn down.
        _watcher?.Dispose();
        _watcher = null;
        // Cancels without removing; each fetch's finally removes its own entry and disposes its
        // token source.
        foreach (var cts in _fetches.Values)
        {
            cts.Cancel();
        }
        // A second call finds _watcher null and _connected false, so it only cancels any fetches
        // still registered.
        if (_connected)
        {
            CfDisconnectSyncRoot(_connection);
        }
        _connected = false;
    }

    public void Dispose() => Disconnect();

    /// <summary>
    /// A path outside Root comes back starting with "..", which callers test for; for example, with
    /// Root C:\Sync, C:\Other\a.txt gives ..\Other\a.txt.
    /// </summary>
    private string Rel(string fullPath) => Path.GetRelativePath(Root, fullPath);

    /// <summary>Was this operation triggered by our own process (a dehydrate or our writes)?</summary>
    private static bool IsSelf(in CF_CALLBACK_INFO info) =>
        info.ProcessInfo != nint.Zero &&
        Marshal.ReadInt32(info.ProcessInfo, 4) == Environment.ProcessId;

    private void OnWatcher(string fullPath)
    {
        // Entries directly under the root are ignored because they have no separator: "Docs" is
        // skipped, while "Docs\a.txt" goes on.
        var rel = Rel(fullPath);
        if (_engine is null || rel.StartsWith("..", StringComparison.Ordinal) ||
            !rel.Contains(Path.DirectorySeparatorChar, StringComparison.Ordinal))
        {
            return;
        }
        var status = Status(rel);
        // The entry may already be gone by the time the event is handled; nothing is reported in
        // that case.
        if (!status.Exists)
        {
            return;
        }
        // An in-sync placeholder whose pin disagrees with its content is a pin change: pinned but
        // not hydrated, or unpinned but still hydrated. The engine is told so it can hydrate or
        // dehydrate the file.
        if (status.IsPlaceholder && status.InSync &&
            (status.Pin == PinState.Pinned && !status.Hydrated ||
             status.Pin == PinState.Unpinned && status.Hydrated))
        {
            _ = _engine.OnPinChangedAsync(rel).AsTask();
            return;
        }
        // Plain files and placeholders out of sync count as local edits; an in-sync placeholder
        // whose pin matches its state needs nothing.
        if (!status.IsPlaceholder || !status.InSync)
        {
            _engine.OnLocalChanged(rel);
        }
    }

    // --- callbacks ----------------------------------------------------------------------

    private static (string Org, string Id)? Identity(in CF_CALLBACK_INFO info)
    {
        // No identity blob means the file was not created by CreatePlaceholder or MarkInSync; the
        // fetch then fails it as unmanaged.
        if (info.FileIdentity == nint.Zero || info.FileIdentityLength == 0)
        {
            return null;
        }
        var raw = new byte[info.FileIdentityLength];
        Marshal.Copy(info.FileIdentity, raw, 0, raw.Length);
        // The blob must split into exactly two parts: "acme|42" gives ("acme", "42"), while
        // "a|b|c" gives null.
        var parts = System.Text.Encoding.UTF8.GetString(raw).Split('|');
        return parts.Length == 2 ? (parts[0], parts[1]) : null;
    }

    /// <summary>
    /// The inverse of Identity; the same bytes are attached at creation, update and conversion.
    /// </summary>
    private static byte[] IdentityBytes(Item item) => System.Text.Encoding.UTF8.GetBytes(item.Org + "|" + item.Id);

    /// <summary>
    /// Joins the volume's drive name with the volume-relative path, such as "C:" + "\Sync\a.txt".
    /// </summary>
    private string FullPathOf(in CF_CALLBACK_INFO info) => info.VolumeDosName + info.NormalizedPath;

    private void OnFetchData(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        // Everything the task needs is copied into locals here, because in parameters cannot be
        // captured by the lambda below.
        var fetch = parameters.GetParam<CF_CALLBACK_PARAMETERS.FETCHDATA>();
        var connection = info.ConnectionKey;
        var transferKey = info.TransferKey;
        var requestKey = info.RequestKey;
        var identity = Identity(in info);
        var fileSize = info.FileSize;
        var path = FullPathOf(in info);

        // Fetches run in the right file's context, so the engine's download writes go
        // straight into the placeholder — no explorer-side handle, no sharing conflict.
        var cts = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        // Registered under the transfer key so OnCancelFetchData and Disconnect can cancel this
        // download; the token source also cancels itself after 30 minutes.
        _fetches[TransferKeyValue(transferKey)] = cts;
        // The callback returns at once; data reaches the platform later from the pool thread,
        // through Transfer calls that carry the request's keys.
        _ = Task.Run(
            async () => {
                try {
                    // Throwing here routes the request into the catch, which fails the whole
                    // required range.
                    if (identity is null || _engine is null)
                    {
                        throw new InvalidOperationException("This file is not managed by Fennelor.");
                    }
                    // Each block that AlignedTransfer hands back is sent as a successful
                    // TRANSFER_DATA at its offset; the engine is asked for the FetchOffset and
                    // FetchLength it derives from the required range and the file size.
                    var transfer = new AlignedTransfer(fetch.RequiredFileOffset, fetch.RequiredLength, fileSize, (offset, data, _) => {
                        Transfer(connection, transferKey, requestKey, offset, data, NTStatus.STATUS_SUCCESS);
                        return ValueTask.CompletedTask;
                    });
                    try
                    {
                        // The token ends the download on the 30-minute timeout, on a cancel
                        // callback, or on Disconnect.
                        await _engine.HydrateAsync(
                            identity.Value.Org,
                            identity.Value.Id,
                            transfer.FetchOffset,
                            transfer.FetchLength,
                            transfer.WriteAsync,
                            cts.Token).ConfigureAwait(false);
                        // Complete runs only after the engine finished without throwing; Dispose
                        // runs on both paths.
                        transfer.Complete();
                    }
                    finally
                    {
                        transfer.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Only the file name is logged, not the full path.
                    _log("Could not download " + Path.GetFileName(path) + ": " + ex.Message);
                    try
                    {
                        // A failure is reported over the whole required range with an empty
                        // buffer, so the length is passed explicitly instead of data.Length, which
                        // is 0.
                        Transfer(connection, transferKey, requestKey, fetch.RequiredFileOffset, ReadOnlyMemory<byte>.Empty,
                            NTStatus.STATUS_UNSUCCESSFUL, fetch.RequiredLength);
                    }
                    catch (IOException) { }
                }
                finally
                {
                    // If OnCancelFetchData already removed the entry, TryRemove finds nothing; the
                    // token source is disposed here either way.
                    _fetches.TryRemove(TransferKeyValue(transferKey), out _);
                    cts.Dispose();
                }
            });
    }

    /// <summary>
    /// Gives the same number for equal keys, so adding, cancelling and removing in _fetches all
    /// match. The struct is copied to unmanaged memory and read back as 8 bytes when it is at least
    /// that large, otherwise as 4.
    /// </summary>
    private static long TransferKeyValue(CF_TRANSFER_KEY key)
    {
        // The key is a small value type; read it back out as a number for the dictionary.
        var size = Marshal.SizeOf<CF_TRANSFER_KEY>();
        var ptr = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(key, ptr, false);
            return size >= 8 ? Marshal.ReadInt64(ptr) : Marshal.ReadInt32(ptr);
        }
        finally
        {
            Marshal.FreeHGlobal(ptr);
        }
    }

    /// <summary>
    /// Sends one TRANSFER_DATA operation for the given offset; the status says whether it carries
    /// data or fails the range.
    /// </summary>
    private static unsafe void Transfer(
        CF_CONNECTION_KEY connection,
        CF_TRANSFER_KEY transferKey,
        CF_REQUEST_KEY requestKey,
        long offset,
        ReadOnlyMemory<byte> data,
        NTStatus status,
        long? failedLength = null)
    {
        // The buffer stays pinned until the method returns, covering the CfExecute call that reads
        // it.
        using var pin = data.Pin();
        var operation = new CF_OPERATION_INFO
        {
            StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
            Type = CF_OPERATION_TYPE.CF_OPERATION_TYPE_TRANSFER_DATA,
            ConnectionKey = connection,
            TransferKey = transferKey,
            RequestKey = requestKey,
        };
        var parameters = CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.TRANSFERDATA
        {
            CompletionStatus = status,
            Buffer = (nint)pin.Pointer,
            Offset = offset,
            Length = failedLength ?? data.Length,
        });
        CfExecute(ref operation, ref parameters).ThrowIfFailed();
    }

    private void OnCancelFetchData(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        // TryRemove lets this callback and the fetch's own cleanup race without both acting on the
        // entry; the fetch still disposes the token source.
        if (_fetches.TryRemove(TransferKeyValue(info.TransferKey), out var cts))
        {
            cts.Cancel();
        }
    }

    private void OnNotifyDelete(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        // The path is read before the ack, while the callback data is in hand.
        var path = Rel(FullPathOf(in info));
        // Allow it: the engine deletes the remote copy to follow a local deletion.
        Ack(in info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_DELETE,
            CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.ACKDELETE { CompletionStatus = NTStatus.STATUS_SUCCESS }));
        // Deletes caused by this process, such as the engine's own deletions, are not reported
        // back to the engine.
        if (_engine is not null && !IsSelf(in info))
        {
            _ = _engine.OnLocalDeletedAsync(path).AsTask();
        }
    }

    private void OnNotifyRename(in CF_CALLBACK_INFO info, in CF_CALLBACK_PARAMETERS parameters)
    {
        var rename = parameters.GetParam<CF_CALLBACK_PARAMETERS.RENAME>();
        var source = Rel(FullPathOf(in info));
        // The target path is built from the same drive name as the source, so Rel can make it
        // relative to Root.
        var target = info.VolumeDosName + rename.TargetPath;
        // The rename is always allowed before any engine work; the engine follows up afterwards.
        Ack(in info, CF_OPERATION_TYPE.CF_OPERATION_TYPE_ACK_RENAME,
            CF_OPERATION_PARAMETERS.Create(new CF_OPERATION_PARAMETERS.ACKRENAME { CompletionStatus = NTStatus.STATUS_SUCCESS }));
        if (_engine is null || IsSelf(in info))
        {
            return;
        }
        if ((rename.Flags & CF_CALLBACK_RENAME_FLAGS.CF_CALLBACK_RENAME_FLAG_TARGET_IN_SCOPE) == 0)
        {
            // Moved out of the sync root: from the sync's point of view it's a deletion.
            _ = _engine.OnLocalDeletedAsync(source).AsTask();
        }
        else
        {
            // A move within the root keeps the item and only changes its path.
            _ = _engine.OnLocalRenamedAsync(source, Rel(target)).AsTask();
        }
    }

    /// <summary>
    /// Completes a notification by executing the given ack type with the connection, transfer and
    /// request keys taken from the callback.
    /// </summary>
    private static void Ack(in CF_CALLBACK_INFO info, CF_OPERATION_TYPE type, CF_OPERATION_PARAMETERS parameters)
    {
        var operation = new CF_OPERATION_INFO
        {
            StructSize = (uint)Marshal.SizeOf<CF_OPERATION_INFO>(),
            Type = type,
            ConnectionKey = info.ConnectionKey,
            TransferKey = info.TransferKey,
            RequestKey = info.RequestKey,
        };
        CfExecute(ref operation, ref parameters).ThrowIfFailed();
    }

    // --- local actions ------------------------------------------------------------------

    public LocalStatus Status(string relativePath)
    {
        // FindFirstFile yields the attributes and, in dwReserved0, the reparse tag, which together
        // give the placeholder state.
        using var h = FindFirstFile(Path.Combine(Root, relativePath), out var data);
        if (h.IsInvalid)
        {
            // A missing entry reports Exists false, every other flag false, pin Unspecified and
            // size 0.
            return new LocalStatus(false, false, false, false, false, PinState.Unspecified, 0);
        }
        var attributes = (int)data.dwFileAttributes;
        var state = CfGetPlaceholderStateFromAttributeTag((FileFlagsAndAttributes)attributes, (uint)data.dwReserved0);
        var isPlaceholder = state.HasFlag(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PLACEHOLDER);
        var isFolder = (attributes & (int)FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY) != 0;
        // Folders always count as hydrated; a file counts as hydrated only when it is not partial
        // and has neither the recall nor the offline attribute.
        var hydrated = isFolder ||
                          (!state.HasFlag(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_PARTIAL) &&
                           (attributes & (FileAttributeRecallOnDataAccess | FileAttributeOffline)) == 0);
        return new LocalStatus(
            true,
            isFolder,
            isPlaceholder,
            isPlaceholder && state.HasFlag(CF_PLACEHOLDER_STATE.CF_PLACEHOLDER_STATE_IN_SYNC),
            hydrated,
            (attributes & FileAttributePinned) != 0 ? PinState.Pinned :
            (attributes & FileAttributeUnpinned) != 0 ? PinState.Unpinned : PinState.Unspecified,
            (long)data.FileSize);
    }

    /// <summary>
    /// CreateDirectory does nothing when the folder already exists.
    /// </summary>
    public void EnsureRootFolder(string localName) => Directory.CreateDirectory(Path.Combine(Root, localName));

    private static FILETIME FileTime(DateTimeOffset? time)
    {
        // A missing time means now; the 64-bit file time is split into two halves, so
        // 0x0000000100000002 becomes low 2 and high 1.
        var value = (time ?? DateTimeOffset.UtcNow).ToFileTime();
        return new FILETIME { dwLowDateTime = (int)(value & 0xffffffff), dwHighDateTime = (int)(value >> 32) };
    }

    /// <summary>
    /// Builds placeholder metadata in which folders have size 0 and all four timestamps take the
    /// item's ModifiedAt.
    /// </summary>
    private static CF_FS_METADATA Metadata(Item item) => new()
    {
        FileSize = item.IsFolder ? 0 : item.Size,
        BasicInfo = new FILE_BASIC_INFO
        {
            CreationTime = FileTime(item.ModifiedAt),
            LastWriteTime = FileTime(item.ModifiedAt),
            ChangeTime = FileTime(item.ModifiedAt),
            LastAccessTime = FileTime(item.ModifiedAt),
            FileAttributes = item.IsFolder ? FileFlagsAndAttributes.FILE_ATTRIBUTE_DIRECTORY : FileFlagsAndAttributes.FILE_ATTRIBUTE_NORMAL,
        },
    };

    /// <summary>Holds managed bytes on the pinned heap so native callers can read them.</summary>
    private sealed class PinnedBytes : IDisposable
    {
        /// <summary>
        /// Pins the array until Dispose; the using blocks below keep it pinned until after the
        /// native calls that read Pointer.
        /// </summary>
        private GCHandle _handle;
        public PinnedBytes(byte[] bytes) => _handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        public nint Pointer => _handle.AddrOfPinnedObject();
        public void Dispose() => _handle.Free();
    }

    private void CreatePlaceholder(string rel, Item item)
    {
        // The identity bytes are pinned for the native call, which reads them through
        // FileIdentity.
        var identity = IdentityBytes(item);
        using var pinned = new PinnedBytes(identity);
        // Only the leaf name is given, and the parent directory is passed to CfCreatePlaceholders.
        // SUPERSEDE replaces an existing entry, and folders are created with on-demand population
        // disabled.
        var info = new CF_PLACEHOLDER_CREATE_INFO
        {
            RelativeFileName = Path.GetFileName(rel),
            FsMetadata = Metadata(item),
            FileIdentity = pinned.Pointer,
            FileIdentityLength = (uint)identity.Length,
            Flags = CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_MARK_IN_SYNC |
                    CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_SUPERSEDE |
                    (item.IsFolder ? CF_PLACEHOLDER_CREATE_FLAGS.CF_PLACEHOLDER_CREATE_FLAG_DISABLE_ON_DEMAND_POPULATION : 0),
        };
        var parent = Path.GetDirectoryName(Path.Combine(Root, rel))!;
        // Missing ancestors are created as ordinary directories, not placeholders.
        Directory.CreateDirectory(parent);
        CfCreatePlaceholders(parent, [info], 1, CF_CREATE_FLAGS.CF_CREATE_FLAG_NONE, out _).ThrowIfFailed();
    }

    /// <summary>
    /// Folders and files go through the same path; CreatePlaceholder tells them apart by
    /// item.IsFolder.
    /// </summary>
    public void CreateFolder(string relativePath, Item item) => CreatePlaceholder(relativePath, item);

    public void CreateFilePlaceholder(string relativePath, Item item) => CreatePlaceholder(relativePath, item);

    /// <summary>
    /// Opens a protected handle with an oplock, with write access by default; a failure becomes an
    /// IOException that carries the HRESULT code.
    /// </summary>
    private static SafeHCFFILE Open(string full, bool write = true)
    {
        var hr = CfOpenFileWithOplock(full, write ? CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_WRITE_ACCESS : CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out var handle);
        if (hr.Failed)
        {
            throw new IOException("Cannot open " + Path.GetFileName(full) + ": " + hr.GetException()?.Message, hr.Code);
        }
        return handle;
    }

    public void UpdateFilePlaceholder(string relativePath, Item item, bool contentChanged)
    {
        using var handle = Open(Path.Combine(Root, relativePath));
        var identity = IdentityBytes(item);
        using var pinned = new PinnedBytes(identity);
        var fs = Metadata(item);
        // When the content changed the placeholder is also dehydrated, so the next read fetches
        // the new data through OnFetchData.
        var flags = CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC | (contentChanged ? CF_UPDATE_FLAGS.CF_UPDATE_FLAG_DEHYDRATE : CF_UPDATE_FLAGS.CF_UPDATE_FLAG_NONE);
        long usn = 0;
        CfUpdatePlaceholder(
            CfGetWin32HandleFromProtectedHandle(handle),
            ref fs,
            pinned.Pointer,
            (uint)identity.Length,
            null,
            0,
            flags,
            ref usn,
            nint.Zero).ThrowIfFailed();
    }

    public void MarkInSync(string relativePath, Item item)
    {
        var full = Path.Combine(Root, relativePath);
        var identity = IdentityBytes(item);
        using var pinned = new PinnedBytes(identity);
        using var handle = Open(full);
        var win32 = CfGetWin32HandleFromProtectedHandle(handle);
        long usn = 0;
        // An existing placeholder: a plain mark-in-sync metadata update is right, and
        // (unlike a convert) works on folders too.
        if (Status(relativePath).IsPlaceholder)
        {
            // The local write time and, for files, the local size replace the item's values, so
            // the recorded metadata describes the file as it is on disk.
            var fs = Metadata(item with { ModifiedAt = new DateTimeOffset(File.GetLastWriteTimeUtc(full)) });
            if (!item.IsFolder)
            {
                fs.FileSize = new FileInfo(full).Length;
            }
            // 0 leaves the attributes as they are: the pin ("Always keep on this device") among them.
            fs.BasicInfo.FileAttributes = 0;
            CfUpdatePlaceholder(win32, ref fs, pinned.Pointer, (uint)identity.Length, null, 0,
                CF_UPDATE_FLAGS.CF_UPDATE_FLAG_MARK_IN_SYNC, ref usn, nint.Zero).ThrowIfFailed();
        }
        else
        {
            // A file that is not yet a placeholder is converted in place, keeping its content and
            // getting the identity blob.
            CfConvertToPlaceholder(
                win32,
                pinned.Pointer,
                (uint)identity.Length,
                CF_CONVERT_FLAGS.CF_CONVERT_FLAG_MARK_IN_SYNC,
                out usn,
                nint.Zero).ThrowIfFailed();
        }
    }

    public void Move(string fromRelativePath, string toRelativePath)
    {
        var from = Path.Combine(Root, fromRelativePath);
        var to = Path.Combine(Root, toRelativePath);
        // The destination's parent is created first, since neither move creates missing folders.
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        if (Directory.Exists(from))
        {
            Directory.Move(from, to);
        }
        else
        {
            File.Move(from, to);
        }
    }

    public void Delete(string relativePath)
    {
        var full = Path.Combine(Root, relativePath);
        // Only in-sync placeholder files are deleted; a plain file or a placeholder with unsynced
        // changes is left where it is.
        if (File.Exists(full))
        {
            var status = Status(relativePath);
            if (status.IsPlaceholder && status.InSync)
            {
                File.Delete(full);
            }
            return;
        }
        if (!Directory.Exists(full))
        {
            return;
        }
        foreach (var child in Directory.EnumerateFileSystemEntries(full))
        {
            // Each child is handled recursively with a path converted back to relative, so the
            // same in-sync rule applies at every level.
            Delete(Rel(child));
        }
        // The folder goes only when it is empty afterwards; any file kept above keeps all of its
        // ancestor folders.
        if (!Directory.EnumerateFileSystemEntries(full).Any())
        {
            Directory.Delete(full);
        }
    }

    public void Dehydrate(string relativePath)
    {
        using var handle = Open(Path.Combine(Root, relativePath));
        // Offset 0 with length -1 covers the whole file.
        CfDehydratePlaceholder(
            CfGetWin32HandleFromProtectedHandle(handle),
            0,
            -1,
            CF_DEHYDRATE_FLAGS.CF_DEHYDRATE_FLAG_NONE,
            nint.Zero).ThrowIfFailed();
    }

    /// <summary>
    /// The hydration runs on the thread pool; the token only stops it from starting, and once
    /// started it runs until the platform has the data.
    /// </summary>
    public Task HydrateAsync(string relativePath, CancellationToken ct) => Task.Run(() => {
        using var handle = Open(Path.Combine(Root, relativePath), write: false);
        // The data for this request arrives through OnFetchData, the same path as any other access
        // to a dehydrated file.
        CfHydratePlaceholder(
            CfGetWin32HandleFromProtectedHandle(handle),
            0,
            -1,
            CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE,
            nint.Zero).ThrowIfFailed();
    }, ct);

    /// <summary>
    /// Renames within the same folder; File.Move moves files only and throws when the target
    /// exists.
    /// </summary>
    public void RenameLocal(string relativePath, string newName)
    {
        var dir = Path.GetDirectoryName(relativePath)!;
        var target = Path.Combine(dir, newName);
        File.Move(Path.Combine(Root, relativePath), Path.Combine(Root, target));
    }
}

/// <summary>
/// Turns a failed HRESULT into an IOException that carries the code, with a hex message when the
/// HRESULT supplies no exception text.
/// </summary>
internal static class HResultExtensions
{
    public static void ThrowIfFailed(this HRESULT hr)
    {
        if (hr.Failed)
        {
            throw new IOException(hr.GetException()?.Message ?? $"Cloud Files error 0x{hr.Code:X8}", hr.Code);
        }
    }
}
