using DorroMex.Core.Transport;

namespace DorroMex.Core.Proxy;

/// <summary>
/// A Stream over one tunnel stream channel: reads drain ReadAllAsync, writes call SendAsync, and
/// disposing closes the channel. Reading returns 0 once the peer has sent FIN or closed.
/// </summary>
public sealed class P2PChannelStream : Stream
{
    private readonly IP2PStreamChannel _channel;
    private readonly IAsyncEnumerator<ReadOnlyMemory<byte>> _reader;
    // A read cancelled while waiting leaves its MoveNext pending; the next read awaits it.
    private Task<bool>? _pendingMove;
    private ReadOnlyMemory<byte> _current;
    private bool _ended;

    public P2PChannelStream(IP2PStreamChannel channel)
    {
        _channel = channel;
        _reader = channel.ReadAllAsync(CancellationToken.None).GetAsyncEnumerator();
    }

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => true;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        while (_current.IsEmpty)
        {
            if (_ended) return 0;
            _pendingMove ??= _reader.MoveNextAsync().AsTask();
            var hasMore = await _pendingMove.WaitAsync(cancellationToken);
            _pendingMove = null;
            if (hasMore) _current = _reader.Current;
            else _ended = true;
        }

        var n = Math.Min(buffer.Length, _current.Length);
        _current[..n].CopyTo(buffer);
        _current = _current[n..];
        return n;
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override int Read(byte[] buffer, int offset, int count) =>
        ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) =>
        _channel.SendAsync(buffer, cancellationToken);

    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    public override void Write(byte[] buffer, int offset, int count) =>
        WriteAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

    public override void Flush() { }
    public override Task FlushAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
        if (disposing) _channel.DisposeAsync().AsTask().GetAwaiter().GetResult();
        base.Dispose(disposing);
    }

    public override async ValueTask DisposeAsync()
    {
        await _channel.DisposeAsync();
        GC.SuppressFinalize(this);
    }
}
