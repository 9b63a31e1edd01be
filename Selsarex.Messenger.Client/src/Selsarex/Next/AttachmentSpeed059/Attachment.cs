namespace Selsarex.Next.AttachmentSpeed059;

/// <summary>Stable identity and monotonic position of one attachment report.</summary>
public readonly record struct ProgressStamp(string TransferId, string Stage,
                                            long BytesProcessed, long TotalBytes);

/// <summary>
/// Small filter between a worker and its IPC pump.
/// <see cref="Report"/> forwards a report when it starts another transfer, stage
/// or total, when it completes the transfer, or when at least 125 ms have passed
/// since the last forwarded report. Lower byte counts within the same transfer,
/// stage and total are dropped, and so are equal stamps.
/// </summary>
public sealed class AttachmentProgressCoalescer<T>(
    IProgress<T> downstream,
    Func<T, ProgressStamp> describe,
    Func<bool> current,
    TimeProvider? clock = null) : IProgress<T>, IDisposable
{
    /// <summary>
    /// Reports arriving closer together than this are dropped unless they change transfer, stage or
    /// total, or complete the transfer.
    /// </summary>
    public static readonly TimeSpan MinimumInterval =
        TimeSpan.FromMilliseconds(125);
    readonly IProgress<T> downstream = downstream ?? throw new ArgumentNullException(nameof(downstream));
    readonly Func<T, ProgressStamp> describe = describe ?? throw new ArgumentNullException(nameof(describe));
    readonly Func<bool> current = current ?? throw new ArgumentNullException(nameof(current));
    readonly TimeProvider clock = clock ?? TimeProvider.System;
    readonly object sync = new();
    ProgressStamp? lastObserved;
    ProgressStamp? lastPublished;
    long publishedAt;
    bool disposed;

    public void Report(T value)
    {
        // Checked before taking the lock, so a report from a worker that is no longer current is
        // ignored without touching any held state.
        if (!current()) return;
        var stamp = describe(value);
        var now = clock.GetTimestamp();
        lock (sync) {
            if (disposed) return;
            // A lower byte count is bounded producer error, not public progress.
            if (lastObserved is { } seen &&
                seen.TransferId == stamp.TransferId && seen.Stage == stamp.Stage &&
                seen.TotalBytes == stamp.TotalBytes && stamp.BytesProcessed < seen.BytesProcessed)
                return;
            // Remembered before the equality and rate checks, so a report dropped for rate still
            // raises the floor for later lower counts.
            lastObserved = stamp;
            if (lastPublished is { } released && released == stamp) return;
            bool crossedBoundary = lastPublished is not {} published ||
                published.TransferId != stamp.TransferId || published.Stage != stamp.Stage ||
                published.TotalBytes != stamp.TotalBytes;
            // A negative total never counts as complete; with total 1000, a report of 1000 or more
            // bytes is forwarded at once.
            bool completed = stamp.TotalBytes >= 0 && stamp.BytesProcessed >= stamp.TotalBytes;
            // Only a published stamp starts the interval; the first report always passes as a
            // boundary crossing.
            bool intervalElapsed = lastPublished is not null &&
                clock.GetElapsedTime(publishedAt, now) >= MinimumInterval;
            if (!crossedBoundary && !completed && !intervalElapsed) return;

            // Publishing replaces the held snapshot by design; it never grows.
            lastPublished = stamp;
            publishedAt = now;
            // Forwarded under the lock, so downstream never sees two reports at once or a report
            // after disposal.
            downstream.Report(value);
        }
    }

    public void Dispose()
    {
        // After this, Report returns without forwarding; downstream is not disposed here.
        lock (sync) disposed = true;
    }
}
