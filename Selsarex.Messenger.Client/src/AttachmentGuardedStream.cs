/*
 * Wraps a readable stream so that a caller-supplied check runs before each read and a running byte
 * count goes to a progress callback. Seeking, length and writing are refused, so the stream can
 * only be read front to back.
 */
namespace Selsarex.Messenger.Client;

/// <summary>
/// Read-only pass-through over the selected file: the guard runs before every read, and the running
/// byte count is reported after it (once per read, or per 1 MiB when coalescing).
/// </summary>
internal sealed class AttachmentGuardedStream(Stream inner, Action guard, Action<long> progress, bool enableReadCoalescing) : Stream
{
    private long position;
    private long reported;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();
    public override long Position { get => position; set => throw new NotSupportedException(); }

    /// <summary>
    /// The array overload forwards to the span overload, so both paths share the guard and the
    /// counting.
    /// </summary>
    public override int Read(byte[] buffer, int offset, int count) => Read(buffer.AsSpan(offset, count));

    public override int Read(Span<byte> buffer)
    {
        // The guard runs before the inner read, so an exception it throws stops the transfer
        // before any further bytes are read.
        guard();
        return Advance(inner.Read(buffer));
    }

    public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
    {
        guard();
        return Advance(await inner.ReadAsync(buffer, cancellationToken).ConfigureAwait(false));
    }

    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

    private int Advance(int count)
    {
        position += count;
        // Progress is reported when coalescing is off, at end of stream (a zero-byte read), or
        // once at least 1 MiB has passed since the last report. For example, with 64 KiB reads and
        // coalescing on, it fires on the 16th read at 1,048,576 bytes and again on the final zero
        // read.
        if (!enableReadCoalescing || count == 0 || position - reported >= 1024 * 1024)
        {
            reported = position;
            progress(position);
        }
        return count;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
}
