/*
 * SKELETON (being written).
 */
using Fennelor.Sync.Api;
using Fennelor.Sync.State;

namespace Fennelor.Sync.Engine;

public sealed class SyncEngine : IAsyncDisposable
{
    public SyncEngine(CoreClient api, SyncState state, ILocalTree tree, SyncOptions options, Action<string> log) { }
    public SyncStatus Status { get; private set; } = new(SyncPhase.Loading);
    public event EventHandler<SyncStatus>? StatusChanged;
    public event EventHandler<SyncActivity>? Activity;
    public bool Paused { get; set; }
    public Task StartAsync() => throw new NotImplementedException();
    public (long ResidentBytes, long HydratedBytes, int ResidentFiles) LocalUsage() => throw new NotImplementedException();
    public Task<long> FreeUpSpaceAsync() => throw new NotImplementedException();
    public void OnLocalChanged(string relativePath) => throw new NotImplementedException();
    public ValueTask OnLocalRenamedAsync(string fromRelativePath, string toRelativePath) => throw new NotImplementedException();
    public ValueTask OnLocalDeletedAsync(string relativePath) => throw new NotImplementedException();
    public ValueTask OnPinChangedAsync(string relativePath) => throw new NotImplementedException();
    public Task HydrateAsync(string org, string id, long offset, long length,
        Func<long, ReadOnlyMemory<byte>, CancellationToken, ValueTask> write, CancellationToken ct) => throw new NotImplementedException();
    public ValueTask DisposeAsync() => throw new NotImplementedException();
}
