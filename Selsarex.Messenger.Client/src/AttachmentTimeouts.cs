/*
 * Defines fixed attachment time limits and a disposable deadline whose token cancels when any
 * caller token cancels or its own timer, run by the given TimeProvider, elapses.
 */
using System;
using System.Linq;
using System.Threading;

namespace Selsarex.Messenger.Client;

public static class AttachmentTimeouts
{
    public static readonly TimeSpan Operation = TimeSpan.FromHours(2);
    public static readonly TimeSpan Request = TimeSpan.FromSeconds(90);
    public static readonly TimeSpan Complete = TimeSpan.FromMinutes(2);
}

internal sealed class AttachmentDeadline : IDisposable
{
    private readonly CancellationTokenSource timer;

    internal AttachmentDeadline(TimeSpan duration, TimeProvider clock, params CancellationToken[] tokens)
    {
        timer = new CancellationTokenSource(duration, clock);
        // The timer token is appended after the caller tokens, so an empty tokens array still
        // gives a deadline-only source.
        Source = CancellationTokenSource.CreateLinkedTokenSource(tokens.Append(timer.Token).ToArray());
    }

    internal CancellationTokenSource Source { get; }
    internal CancellationToken Token => Source.Token;
    /// <summary>
    /// Cancel() and caller tokens leave the timer untouched, so this is true only when the duration
    /// actually ran out.
    /// </summary>
    internal bool RequestTimerExpired => timer.IsCancellationRequested;

    internal void Cancel() => Source.Cancel();

    public void Dispose()
    {
        Source.Dispose();
        timer.Dispose();
    }
}
