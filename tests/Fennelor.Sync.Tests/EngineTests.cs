/*
 * The sync engine as SyncHost and CloudFilesTree join it, run against the Core stand-in (a server
 * of its own per test) and FolderTree, the stand-in for a Cloud Files sync root. Tests wait on the
 * engine's own events; the engine polls every 100 ms here. StartAsync returns once the folders are
 * there, so the tests that need the first pass wait for its Idle.
 */
using System.Security.Cryptography;
using System.Text;
using Fennelor.Sync.Api;
using Fennelor.Sync.Auth;
using Fennelor.Sync.Engine;
using Fennelor.Sync.State;
using Fennelor.Sync.WindowsHost;
using Microsoft.Data.Sqlite;

namespace Fennelor.Sync.Tests;

/// <summary>
/// Each test gets its own server and temp directory, signs in through the loopback flow, and wires
/// a SyncEngine to a SyncState database and a FolderTree under that directory. Connecting the tree
/// to the engine routes its hydrate and pin requests back into it. The tests act as a host would,
/// through the server API and the engine's OnLocal…, OnPinChangedAsync and HydrateAsync entry
/// points. They then wait on Activity or StatusChanged through Expect and Until, which must be
/// called before the action that raises the awaited event. Teardown disposes the engine before the
/// state and the server, then deletes the directory.
/// </summary>
public sealed class EngineTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test has its own directory holding
    /// state.db and the sync root.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "fennelor-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The storage test changes CacheLimitBytes and FreeUnusedAfter on this same object while the
    /// engine runs, and expects the engine to act on the new values.
    /// </summary>
    private readonly SyncOptions _options = new() { PollInterval = TimeSpan.FromMilliseconds(100) };
    /// <summary>
    /// Every status report in order, added under a lock because the event may fire on engine
    /// threads while the test reads the list.
    /// </summary>
    private readonly List<SyncStatus> _statuses = [];
    private CoreInstance _server = null!;
    private TokenManager _tokens = null!;
    private CoreClient _api = null!;
    private SyncState _state = null!;
    private FolderTree _tree = null!;
    private SyncEngine _engine = null!;
    /// <summary>
    /// Id and Name of the personal organisation; the name is also its folder under the root, so P
    /// builds paths inside it.
    /// </summary>
    private string _org = "", _home = "";

    public async Task InitializeAsync()
    {
        _server = await CoreInstance.StartAsync();
        _tokens = new TokenManager(_server.Core, new MemoryTokenStore());
        _tokens.Accept(await CoreFixture.SignInTokensAsync(_server.Core));
        _api = new CoreClient(_server.Core, _tokens);
        (_org, _home) = (await _api.ListOrganizationsAsync()).Where(o => o.Kind == "personal").Select(o => (o.Id, o.Name)).Single();
        // CreateDirectory makes _dir before the database file is opened inside it.
        _state = new SyncState(Path.Combine(Directory.CreateDirectory(_dir).FullName, "state.db"));
        _tree = new FolderTree(Path.Combine(_dir, "root"));
        _engine = new SyncEngine(_api, _state, _tree, _options, _ => { });
        // Subscribed before StartAsync, so the first report, Loading, is captured.
        _engine.StatusChanged += (_, s) => { lock (_statuses) _statuses.Add(s); };
        // Connected after the engine exists, so hydration through the tree is served by this
        // engine.
        _tree.Connect(_engine);
    }

    public async Task DisposeAsync()
    {
        // The engine goes first since it may still be using the state and the API.
        await _engine.DisposeAsync();
        _state.Dispose();
        // Releases pooled SQLite connections that could still hold state.db open, which would make
        // the directory delete fail.
        SqliteConnection.ClearAllPools();
        await _server.DisposeAsync();
        _tokens.Dispose();
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// P("Docs", "a.txt") gives "&lt;home&gt;/Docs/a.txt" relative to the root; P() alone is the
    /// organisation's folder.
    /// </summary>
    private string P(params string[] names) => Path.Combine([_home, .. names]);
    private string Local(string path) => Path.Combine(_tree.Root, path);
    private static MemoryStream Bytes(string text) => new(Encoding.UTF8.GetBytes(text));
    /// <summary>
    /// A null parent puts the item at the organisation's top level.
    /// </summary>
    private Task<RemoteItem> PutAsync(string name, string text, string? parent = null) => _api.UploadAsync(_org, parent, name, Bytes(text));
    /// <summary>
    /// A null cursor asks for the whole feed; deleted items stay in it with Deleted set, which
    /// later tests check.
    /// </summary>
    private async Task<List<RemoteItem>> ServerItemsAsync() => (await _api.ChangesAsync(_org, null)).Items;

    private async Task<string> ServerTextAsync(RemoteItem item)
    {
        // Offset 0 and the item's Size fetch the whole content.
        using var data = await _api.DownloadAsync(_org, item.Id, 0, item.Size);
        return await new StreamReader(data).ReadToEndAsync();
    }

    private async Task<string> OpenAsync(string path)
    {
        // Files from the server are placeholders until hydrated, so reading without this would not
        // give the content.
        await _tree.HydrateAsync(path, default);
        return await File.ReadAllTextAsync(Local(path));
    }

    /// <summary>Writes a file here, as a program would, and waits for the engine to upload it.</summary>
    private async Task WriteAndUploadAsync(string path, string text)
    {
        await File.WriteAllTextAsync(Local(path), text);
        // Expectation made before the change is reported, so a fast Uploaded is not missed; it
        // matches on the file name only.
        var uploaded = Expect(ActivityKind.Uploaded, Path.GetFileName(path));
        // The change is reported as the host's file watcher would report it, rather than relying
        // on the write alone.
        _engine.OnLocalChanged(path);
        await uploaded;
    }

    /// <summary>Starts the engine and waits for its first pass, which runs in the background.</summary>
    private async Task StartedAsync()
    {
        // Subscribed first: StartAsync returns once the folders exist, and the first pass may
        // reach Idle before the await resumes.
        var idle = Until(s => s.Phase == SyncPhase.Idle);
        await _engine.StartAsync();
        await idle;
    }

    /// <summary>The next activity that matches; ask before causing it.</summary>
    private Task<SyncActivity> Expect(ActivityKind kind, Func<string, bool> name)
    {
        // Continuations run asynchronously so the test does not resume on the engine thread inside
        // the handler; TrySetResult lets later matches arrive without throwing, since the handler
        // is never removed.
        var seen = new TaskCompletionSource<SyncActivity>(TaskCreationOptions.RunContinuationsAsynchronously);
        _engine.Activity += (_, a) => { if (a.Kind == kind && name(a.Name)) seen.TrySetResult(a); };
        // A missing event fails the test with a TimeoutException after 15 s rather than hanging.
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    private Task<SyncActivity> Expect(ActivityKind kind, string name) => Expect(kind, n => n == name);

    /// <summary>Waits for a status report after which the condition holds.</summary>
    private Task Until(Func<SyncStatus, bool> holds)
    {
        var seen = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Only later reports are checked, not the current status, so a condition that already
        // holds still waits for the next report.
        _engine.StatusChanged += (_, s) => { if (holds(s)) seen.TrySetResult(); };
        return seen.Task.WaitAsync(TimeSpan.FromSeconds(15));
    }

    [Fact]
    public async Task Start_GivesEachOrganisationAFolder_PullsItsItems_AndUploadsWhatChangedMeanwhile()
    {
        // One file on the server inside a folder, and one local file written before the engine
        // starts; the first pass should both pull and upload.
        var docs = await _api.CreateFolderAsync(_org, null, "Docs");
        await PutAsync("a.txt", "hello", docs.Id);
        Directory.CreateDirectory(Local(P()));
        await File.WriteAllTextAsync(Local(P("offline.txt")), "made while not running");

        var firstPass = Until(s => s.Phase == SyncPhase.Idle);
        await _engine.StartAsync();
        // Checked straight after StartAsync, before the first pass ends: by then every
        // organisation already has its folder.
        Assert.All(await _api.ListOrganizationsAsync(), o => Assert.True(Directory.Exists(Local(o.Name))));
        await firstPass;

        SyncStatus[] seen;
        // Copied under the lock because handlers may still be adding reports.
        lock (_statuses) seen = [.. _statuses];
        Assert.Equal(SyncPhase.Loading, seen[0].Phase);
        // The whole status record is compared; 5 is the length of "hello".
        Assert.Equal(new LocalStatus(true, false, true, true, false, PinState.Unspecified, 5), _tree.Status(P("Docs", "a.txt")));
        var uploaded = (await ServerItemsAsync()).Single(i => i.Name == "offline.txt");
        Assert.Equal("made while not running", await ServerTextAsync(uploaded));
        // The upload is reported in the Syncing phase with its file name in the activity text.
        Assert.Contains(seen, s => s is { Phase: SyncPhase.Syncing, Activity: "Uploading offline.txt", Progress: 1 });
        Assert.Equal(SyncPhase.Idle, _engine.Status.Phase);
    }

    [Fact]
    public async Task ServerChanges_RenamesMovesAndDeletions_FollowOnThisPC()
    {
        await StartedAsync();
        // Expectation first, since the poll every 100 ms may report the item soon after the
        // upload.
        var added = Expect(ActivityKind.Added, "b.txt");
        var item = await PutAsync("b.txt", "one");
        await added;
        Assert.Equal("one", await OpenAsync(P("b.txt")));

        var updated = Expect(ActivityKind.Updated, "b.txt");
        await _api.UploadVersionAsync(_org, item.Id, 1, Bytes("two!"));
        await updated;
        // After a server update the local copy is a placeholder again, so the next open downloads
        // "two!".
        Assert.False(_tree.Status(P("b.txt")).Hydrated);
        Assert.Equal("two!", await OpenAsync(P("b.txt")));

        var folder = await _api.CreateFolderAsync(_org, null, "F");
        var renamed = Expect(ActivityKind.Renamed, "c.txt");
        // A move into F with a new name in one call is reported as one Renamed, with the old name
        // in Detail.
        await _api.MoveAsync(_org, item.Id, folder.Id, "c.txt");
        Assert.Equal("b.txt", (await renamed).Detail);
        // Read without hydrating: the content opened above stays with the file through the move.
        Assert.Equal("two!", await File.ReadAllTextAsync(Local(P("F", "c.txt"))));

        var deleted = Expect(ActivityKind.Deleted, "F");
        await _api.DeleteAsync(_org, folder.Id);
        await deleted;
        // Deleting the folder on the server removes the local directory.
        Assert.False(Directory.Exists(Local(P("F"))));
    }

    [Fact]
    public async Task LocalFiles_Upload_AndLocalRenamesAndDeletions_FollowOnTheServer()
    {
        await StartedAsync();
        await WriteAndUploadAsync(P("d.txt"), "draft");
        Assert.True(_tree.Status(P("d.txt")).InSync);

        await WriteAndUploadAsync(P("d.txt"), "final");
        var remote = (await ServerItemsAsync()).Single(i => i.Name == "d.txt");
        // Each upload makes a new server version, so the second write is version 2.
        Assert.Equal((2, "final"), (remote.Version, await ServerTextAsync(remote)));

        // Moved into a new folder, which the server gets first.
        Directory.CreateDirectory(Local(P("Sub")));
        // The tree moves first and the engine is told afterwards, in the order a watcher reports a
        // rename.
        _tree.Move(P("d.txt"), P("Sub", "e.txt"));
        var renamed = Expect(ActivityKind.Renamed, "e.txt");
        await _engine.OnLocalRenamedAsync(P("d.txt"), P("Sub", "e.txt"));
        Assert.Equal("d.txt", (await renamed).Detail);
        var items = await ServerItemsAsync();
        // The item keeps its id under the new name, and its parent is the folder "Sub", created on
        // the server before the move.
        Assert.Equal("Sub", items.Single(i => i.Id == items.Single(i => i.Id == remote.Id && i.Name == "e.txt").ParentId).Name);

        File.Delete(Local(P("Sub", "e.txt")));
        var deleted = Expect(ActivityKind.Deleted, "e.txt");
        await _engine.OnLocalDeletedAsync(P("Sub", "e.txt"));
        await deleted;
        // A local deletion marks the server item Deleted rather than dropping it from the feed.
        Assert.True((await ServerItemsAsync()).Single(i => i.Id == remote.Id).Deleted);
    }

    [Fact]
    public async Task AFolderMovedToAnotherOrganisation_IsUploadedThereWithItsFiles_AndDeletedHere()
    {
        await StartedAsync();
        Directory.CreateDirectory(Local(P("Box")));
        await WriteAndUploadAsync(P("Box", "m.txt"), "moving");
        // The seeded account has two organisations, so Single finds the other one.
        var other = (await _api.ListOrganizationsAsync()).Single(o => o.Id != _org);

        var to = Path.Combine(other.Name, "Box");
        _tree.Move(P("Box"), to);
        // Both expectations are made before the rename: the file is uploaded in the target
        // organisation and the folder deleted in the source.
        var uploaded = Expect(ActivityKind.Uploaded, "m.txt");
        var deleted = Expect(ActivityKind.Deleted, "Box");
        await _engine.OnLocalRenamedAsync(P("Box"), to);
        await uploaded;
        await deleted;
        // Found by name, since the upload gives the file a new item in the other organisation.
        var there = (await _api.ChangesAsync(other.Id, null)).Items;
        var file = there.Single(i => i.Name == "m.txt");
        Assert.Equal("Box", there.Single(i => i.Id == file.ParentId).Name);
        using (var data = await _api.DownloadAsync(other.Id, file.Id, 0, file.Size))
            Assert.Equal("moving", await new StreamReader(data).ReadToEndAsync());
        Assert.True((await ServerItemsAsync()).Single(i => i.Name == "Box").Deleted);
    }

    [Fact]
    public async Task AnOrganisationNoLongerReached_HoldsUpNoneOfTheOthers()
    {
        // Left since the last run: its feed is refused and its folder is gone.
        _state.SaveOrg(new OrgRoot("o-left", "Left Ltd", null));
        // The first pass must still reach Idle with an organisation on record that no longer
        // answers.
        await StartedAsync();
        await WriteAndUploadAsync(P("still.txt"), "syncs");
        Assert.Equal("syncs", await ServerTextAsync((await ServerItemsAsync()).Single(i => i.Name == "still.txt")));
    }

    [Fact]
    public async Task AFileChangedHereAndOnTheServer_KeepsBothVersions()
    {
        await StartedAsync();
        await WriteAndUploadAsync(P("n.txt"), "base");

        // Paused so both sides change before the engine looks; unpausing makes it find the two at
        // once.
        _engine.Paused = true;
        // ItemAt gives the id the engine recorded for the local file.
        await _api.UploadVersionAsync(_org, _state.ItemAt(P("n.txt"))!.Id, 1, Bytes("theirs"));
        await File.WriteAllTextAsync(Local(P("n.txt")), "mine");
        _engine.OnLocalChanged(P("n.txt"));
        var conflicted = Expect(ActivityKind.Conflicted, "n.txt");
        // Only the start of the copy's name is fixed; the rest is taken from the event.
        var copyUploaded = Expect(ActivityKind.Uploaded, n => n.StartsWith("n (conflicted copy"));
        _engine.Paused = false;

        Assert.Contains("n (conflicted copy", (await conflicted).Detail);
        var copy = (await copyUploaded).RelativePath;
        // The server's version keeps the original name, and the local edit survives as the copy,
        // both here and on the server.
        Assert.Equal("theirs", await OpenAsync(P("n.txt")));
        Assert.Equal("mine", await File.ReadAllTextAsync(Local(copy)));
        Assert.Equal("mine", await ServerTextAsync((await ServerItemsAsync()).Single(i => i.Name == Path.GetFileName(copy))));
    }

    [Fact]
    public async Task ANewServerFile_WhereThisPCMadeOneOfTheSameName_KeepsBoth()
    {
        await StartedAsync();
        // Paused so the local file and the server file of the same name both exist before the
        // engine sees either.
        _engine.Paused = true;
        await File.WriteAllTextAsync(Local(P("same.txt")), "made here");
        await PutAsync("same.txt", "made there");
        var conflicted = Expect(ActivityKind.Conflicted, "same.txt");
        var copyUploaded = Expect(ActivityKind.Uploaded, n => n.StartsWith("same (conflicted copy"));
        _engine.Paused = false;
        await conflicted;
        var copy = (await copyUploaded).RelativePath;
        // CloudFilesTree's watcher reports the engine's own rename of a file that is no placeholder.
        await _engine.OnLocalRenamedAsync(P("same.txt"), copy);
        // This upload completing shows the rename report above was handled without holding up what
        // follows.
        await WriteAndUploadAsync(P("after.txt"), "queued behind that rename");

        Assert.Equal("made here", await File.ReadAllTextAsync(Local(copy)));
        Assert.Equal("made there", await OpenAsync(P("same.txt")));
        var items = (await ServerItemsAsync()).Where(i => !i.Deleted).ToList();
        Assert.Equal("made there", await ServerTextAsync(items.Single(i => i.Name == "same.txt")));
        Assert.Equal("made here", await ServerTextAsync(items.Single(i => i.Name == Path.GetFileName(copy))));
    }

    [Fact]
    public async Task AFileChangedWhileSignedOut_IsKeptWhenSyncStartsAfresh()
    {
        await StartedAsync();
        await WriteAndUploadAsync(P("w.txt"), "before");
        // Signing out stops the engine and deletes its state; the folder stays.
        await _engine.DisposeAsync();
        // A new database file gives the next engine no record of w.txt, while the file on disk
        // keeps the later edit.
        _state.Dispose();
        await File.WriteAllTextAsync(Local(P("w.txt")), "while signed out");

        _state = new SyncState(Path.Combine(_dir, "state-again.db"));
        _engine = new SyncEngine(_api, _state, _tree, _options, _ => { });
        _tree.Connect(_engine);
        // Made before StartAsync because the copy is uploaded during the first pass.
        var copyUploaded = Expect(ActivityKind.Uploaded, n => n.StartsWith("w (conflicted copy"));
        await StartedAsync();
        Assert.Equal("while signed out", await File.ReadAllTextAsync(Local((await copyUploaded).RelativePath)));
        // The server's content stays at the original name; the local edit goes to the copy.
        Assert.Equal("before", await OpenAsync(P("w.txt")));
    }

    [Fact]
    public async Task Opening_DownloadsExactlyTheRangeAskedFor_AndRecordsTheOpening()
    {
        var data = RandomNumberGenerator.GetBytes(10_000);
        await _api.UploadAsync(_org, null, "big.bin", new MemoryStream(data));
        await StartedAsync();
        var item = _state.ItemAt(P("big.bin"))!;

        var pieces = new List<(long Offset, byte[] Data)>();
        // A request for 100 bytes at 5000 in a 10 000-byte file widens to the 4096-aligned block
        // 4096..8192; pieces records what the transfer hands on.
        using (var transfer = new AlignedTransfer(5000, 100, 10_000, (o, d, _) => { pieces.Add((o, d.ToArray())); return default; }))
        {
            await _engine.HydrateAsync(_org, item.Id, transfer.FetchOffset, transfer.FetchLength, transfer.WriteAsync, default);
            // Complete hands on any buffered bytes and checks that the whole range arrived.
            transfer.Complete();
        }
        // One piece of 4096 bytes at 4096, the block that holds 5000..5100.
        Assert.Equal(4096, pieces.Single().Offset);
        Assert.Equal(data[4096..8192], pieces.Single().Data);

        var opened = Expect(ActivityKind.Downloaded, "big.bin");
        await _tree.HydrateAsync(P("big.bin"), default);
        await opened;
        Assert.Equal(data, await File.ReadAllBytesAsync(Local(P("big.bin"))));
        // Opening through the tree records OpenedAt, which the storage rules order by.
        Assert.NotNull(_state.ItemAt(P("big.bin"))!.OpenedAt);
    }

    [Fact]
    public async Task AlignedTransfer_WidensTo4KiB_HandsOnAlignedPieces_AndTheTailAtTheEnd()
    {
        // 5000..5100 widens to 4096..8192, which is then cut at the file's end of 6000, giving
        // length 1904.
        Assert.Equal((4096, 1904), Range(new AlignedTransfer(5000, 100, 6000, (_, _, _) => default)));
        // One byte at offset 0 widens to a whole 4096 block.
        Assert.Equal((0, 4096), Range(new AlignedTransfer(0, 1, 100_000, (_, _, _) => default)));

        var pieces = new List<(long, int)>();
        using var whole = new AlignedTransfer(0, 10_000, 10_000, (o, d, _) => { pieces.Add((o, d.Length)); return default; });
        // Ten 1000-byte writes: a piece is handed on only when a full 4096 block is buffered, so
        // two leave during the writes.
        for (var at = 0; at < 10_000; at += 1000) await whole.WriteAsync(at, new byte[1000], default);
        Assert.Equal([(0, 4096), (4096, 4096)], pieces);
        whole.Complete();
        // The tail of 10 000 − 8192 = 1808 bytes is handed on only at Complete.
        Assert.Equal((8192, 1808), pieces[^1]);

        using var cut = new AlignedTransfer(0, 8192, 10_000, (_, _, _) => default);
        await cut.WriteAsync(0, new byte[5000], default);
        // The range asked for is 8192 bytes but only 5000 came, so Complete throws.
        Assert.Throws<IOException>(cut.Complete);

        static (long, long) Range(AlignedTransfer t) => (t.FetchOffset, t.FetchLength);
    }

    [Fact]
    public async Task Pinning_DownloadsTheFile_AndUnpinningFreesIt()
    {
        await PutAsync("p.txt", "keep me");
        await StartedAsync();
        // The pin is set on the tree first and the engine told afterwards, as the host reports it.
        _tree.SetPin(P("p.txt"), PinState.Pinned);
        await _engine.OnPinChangedAsync(P("p.txt"));
        Assert.Equal("keep me", await File.ReadAllTextAsync(Local(P("p.txt"))));
        _tree.SetPin(P("p.txt"), PinState.Unpinned);
        await _engine.OnPinChangedAsync(P("p.txt"));
        // Unpinning returns the file to a placeholder.
        Assert.False(_tree.Status(P("p.txt")).Hydrated);

        // Free up space on a folder frees its files, each by its own pin; the folder has nothing to free.
        var folderAdded = Expect(ActivityKind.Added, "Kept");
        await _api.CreateFolderAsync(_org, null, "Kept");
        await folderAdded;
        var failures = 0;
        // Counts every Failed from here on; unpinning a folder should raise none.
        _engine.Activity += (_, a) => { if (a.Kind == ActivityKind.Failed) failures++; };
        _tree.SetPin(P("Kept"), PinState.Unpinned);
        await _engine.OnPinChangedAsync(P("Kept"));
        Assert.Equal(0, failures);
    }

    [Fact]
    public async Task StorageRules_FreeTheLeastRecentlyOpened_TheUnused_AndAllOnRequest_ButNotPinnedFiles()
    {
        foreach (var (name, size) in new[] { ("x1", 1000), ("x2", 2000), ("x3", 3000) })
            await PutAsync(name, new string('x', size));
        await StartedAsync();
        foreach (var name in new[] { "x1", "x2", "x3" }) await OpenAsync(P(name));
        _tree.SetPin(P("x3"), PinState.Pinned);
        // 6000 is the sum of the three sizes; once x1 and x2 are freed the first value falls to
        // 3000, x3's size.
        Assert.Equal((6000L, 3000L, 3), _engine.LocalUsage());

        _options.CacheLimitBytes = 5000;
        // A 5000 limit is below 6000, so the least recently opened file, x1, goes; that leaves
        // 5000 and x2 is kept.
        await Until(_ => !_tree.Status(P("x1")).Hydrated);
        Assert.True(_tree.Status(P("x2")).Hydrated);

        // With zero, every unpinned hydrated file counts as unused, so x2 goes; x3 is pinned and
        // stays.
        _options.FreeUnusedAfter = TimeSpan.Zero;
        await Until(_ => !_tree.Status(P("x2")).Hydrated);
        Assert.True(_tree.Status(P("x3")).Hydrated);

        (_options.CacheLimitBytes, _options.FreeUnusedAfter) = (1L << 30, null);
        await OpenAsync(P("x1"));
        // It returns the bytes freed: x1's 1000, as pinned x3 is kept.
        Assert.Equal(1000, await _engine.FreeUpSpaceAsync());
        Assert.Equal((3000L, 3000L, 3), _engine.LocalUsage());
    }

    [Fact]
    public async Task Pause_HoldsUploads_Offline_IsRetried_AndAnEndedSession_SignsOut()
    {
        await StartedAsync();
        _engine.Paused = true;
        await File.WriteAllTextAsync(Local(P("q.txt")), "later");
        _engine.OnLocalChanged(P("q.txt"));
        // While paused the change is counted as pending, not uploaded.
        Assert.Equal((SyncPhase.Paused, 1), (_engine.Status.Phase, _engine.Status.PendingUploads));
        var uploaded = Expect(ActivityKind.Uploaded, "q.txt");
        _engine.Paused = false;
        await uploaded;

        // Stopping the server must produce Offline with an error; the restart on the same address
        // and data brings Idle back.
        var offline = Until(s => s is { Phase: SyncPhase.Offline, LastError: not null });
        await _server.StopAsync();
        await offline;
        var back = Until(s => s.Phase == SyncPhase.Idle);
        await _server.RestartAsync();
        await back;

        var signedOut = Until(s => s.Phase == SyncPhase.SignedOut);
        // Expired, forged tokens force a renewal that the server refuses, which signs the session
        // out.
        _tokens.Accept(new TokenSet("forged", "forged", DateTimeOffset.MinValue));
        await signedOut;
        Assert.False(_tokens.IsSignedIn);
    }

    [Fact]
    public async Task OneItemsFailure_IsReportedWithItsReason_AndTheRestGoesOn()
    {
        await StartedAsync();
        var failed = Expect(ActivityKind.Failed, _ => true);
        var added = Expect(ActivityKind.Added, "fine.txt");
        // The null character makes the name impossible to create locally; the failure carries that
        // reason, and the next item still arrives.
        await PutAsync("bad\0name", "no such name here");
        await PutAsync("fine.txt", "fine");
        Assert.Contains("Null character", (await failed).Detail);
        await added;
    }
}
