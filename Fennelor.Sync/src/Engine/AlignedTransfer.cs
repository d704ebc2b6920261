/*
 * Cloud Files takes downloaded data only in whole 4 KiB pieces, except for the last piece of a
 * file. AlignedTransfer widens a requested range to those boundaries (clipped at the file's end),
 * buffers what the download delivers, and hands the sink only aligned pieces; Complete hands on the
 * tail that ends at the file's end.
 */
using System.Buffers;

namespace Fennelor.Sync.Engine;

public sealed class AlignedTransfer : IDisposable
{
    public const int Alignment = 4096;

    private readonly long _fileSize;
    private readonly Func<long, ReadOnlyMemory<byte>, CancellationToken, ValueTask> _sink;
    private byte[] _buffer = ArrayPool<byte>.Shared.Rent(4 * Alignment);
    private long _bufferStart;
    private int _count;

    public AlignedTransfer(long start, long length, long fileSize,
        Func<long, ReadOnlyMemory<byte>, CancellationToken, ValueTask> sink)
    {
        _fileSize = fileSize;
        _sink = sink;
        FetchOffset = start / Alignment * Alignment;
        var end = Math.Min((start + length + Alignment - 1) / Alignment * Alignment, fileSize);
        FetchLength = Math.Max(0, end - FetchOffset);
        _bufferStart = FetchOffset;
    }

    /// <summary>Where the download must start: the requested start rounded down to 4 KiB.</summary>
    public long FetchOffset { get; }

    /// <summary>How much to download: up to the next 4 KiB boundary, or the file's end.</summary>
    public long FetchLength { get; }

    /// <summary>Takes the next bytes of the download, which arrive in order.</summary>
    public async ValueTask WriteAsync(long offset, ReadOnlyMemory<byte> data, CancellationToken ct)
    {
        if (offset != _bufferStart + _count) throw new IOException("The download delivered data out of order.");
        if (_count + data.Length > _buffer.Length)
        {
            var bigger = ArrayPool<byte>.Shared.Rent(_count + data.Length);
            _buffer.AsSpan(0, _count).CopyTo(bigger);
            ArrayPool<byte>.Shared.Return(_buffer);
            _buffer = bigger;
        }
        data.CopyTo(_buffer.AsMemory(_count));
        _count += data.Length;

        var aligned = _count / Alignment * Alignment;
        if (aligned == 0) return;
        await _sink(_bufferStart, _buffer.AsMemory(0, aligned), ct);
        _buffer.AsSpan(aligned, _count - aligned).CopyTo(_buffer);
        _bufferStart += aligned;
        _count -= aligned;
    }

    /// <summary>Hands on the tail at the file's end; throws when the download stopped short.</summary>
    public void Complete()
    {
        if (_bufferStart + _count != FetchOffset + FetchLength)
            throw new IOException("The download stopped short of the range asked for.");
        if (_count == 0 || _bufferStart + _count != _fileSize) return;
        _sink(_bufferStart, _buffer.AsMemory(0, _count), CancellationToken.None).AsTask().GetAwaiter().GetResult();
        _bufferStart += _count;
        _count = 0;
    }

    public void Dispose()
    {
        ArrayPool<byte>.Shared.Return(_buffer);
        _buffer = [];
    }
}
