/*
 * Runs one fingerprint check at a time through the adapter and turns every outcome into a status
 * instead of an exception. AvailabilityAsync and VerifyAsync both open a session on the thread
 * pool and dispose it afterwards. VerifyAsync marks itself busy under a lock and keeps a linked
 * cancellation source in current, so that Cancel and Dispose can stop the blocking Verify from
 * another thread. It checks stillCurrent and the window focus both before and after Verify, and a
 * result counts as Matched only when the native HResult is non-negative and the match flag is set.
 */
using System.Runtime.CompilerServices;

namespace Selsarex.Messenger.Windows;

public sealed record AlarmBiometricAvailability(bool Available, string Reason);

public readonly record struct AlarmBiometricResult(AlarmBiometricStatus Status)
{
    public bool Matched => Status == AlarmBiometricStatus.Matched;
}

public readonly record struct AlarmBiometricNativeMatch(int HResult, bool Match);

/// <summary>
/// One fingerprint verification at a time over the adapter. Verify blocks on the thread pool;
/// stillCurrent is called on the caller's context (the UI thread) before and after it.
/// </summary>
public class AlarmBiometricAuthenticator(IWindowsAlarmBiometricAdapter adapter) : IDisposable
{
    /// <summary>
    /// Guards current, busy and disposed, which Cancel and Dispose touch from other threads.
    /// </summary>
    private readonly object sync = new();
    private CancellationTokenSource? current;
    private bool busy, disposed;

    /// <summary>Opens a session only to read its availability; a failure to open reads as unavailable.</summary>
    public async Task<AlarmBiometricAvailability> AvailabilityAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            return await Task.Run(() =>
            {
                using var session = adapter.OpenCurrentUserSession();
                return session.Availability;
            }, cancellationToken);
        }
        catch (Exception exception) when (exception is not (OutOfMemoryException or OperationCanceledException))
        {
            return new(false, "Сканер отпечатков Windows недоступен. ALARM подтверждается только отпечатком.");
        }
    }

    public async Task<AlarmBiometricResult> VerifyAsync(nint ownerWindow, Func<bool> stillCurrent, TimeSpan timeout, CancellationToken cancellationToken)
    {
        CancellationTokenSource attempt;
        lock (sync)
        {
            // After Dispose, new calls end as Cancelled without touching the adapter.
            if (disposed) return new(AlarmBiometricStatus.Cancelled);
            // A second call while one is running returns Busy at once rather than waiting.
            if (busy) return new(AlarmBiometricStatus.Busy);
            busy = true;
            // Linked, so either the caller's token or Cancel/Dispose stops this attempt.
            current = attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        }
        try
        {
            if (attempt.IsCancellationRequested) return new(AlarmBiometricStatus.Cancelled);
            if (!stillCurrent()) return new(AlarmBiometricStatus.Stale);
            if (!adapter.IsForegroundWindow(ownerWindow)) return new(AlarmBiometricStatus.FocusLost);
            IWindowsAlarmBiometricSession session;
            try { session = await Task.Run(adapter.OpenCurrentUserSession); }
            catch (Exception exception) when (exception is not OutOfMemoryException) { return new(AlarmBiometricStatus.Unavailable); }
            using (session)
            {
                if (!session.Availability.Available) return new(AlarmBiometricStatus.Unavailable);
                using var deadline = new CancellationTokenSource(timeout);
                AlarmBiometricNativeMatch match;
                // Any of the token, Cancel, Dispose or the deadline interrupts the blocking Verify.
                using (attempt.Token.Register(session.Cancel))
                using (deadline.Token.Register(session.Cancel))
                {
                    // Register runs the callback at once if the token is already cancelled, so
                    // this check keeps Verify from running on a session that has just been
                    // cancelled.
                    if (attempt.IsCancellationRequested) return new(AlarmBiometricStatus.Cancelled);
                    try { match = await Task.Run(session.Verify); }
                    catch (Exception exception) when (exception is not OutOfMemoryException) { return new(AlarmBiometricStatus.Unavailable); }
                }
                // Cancellation is checked before the deadline, so a cancel that lands together
                // with the timeout reports Cancelled; both are checked before the match because
                // session.Cancel makes Verify return early.
                if (attempt.IsCancellationRequested) return new(AlarmBiometricStatus.Cancelled);
                if (deadline.IsCancellationRequested) return new(AlarmBiometricStatus.TimedOut);
                if (!stillCurrent()) return new(AlarmBiometricStatus.Stale);
                if (!adapter.IsForegroundWindow(ownerWindow)) return new(AlarmBiometricStatus.FocusLost);
                // For example, HResult -1 with Match true still gives NoMatch.
                return new(match.HResult >= 0 && match.Match ? AlarmBiometricStatus.Matched : AlarmBiometricStatus.NoMatch);
            }
        }
        finally
        {
            // Cleared under the lock before the source is disposed, so Cancel or Dispose never
            // reaches a disposed source; this also frees the authenticator for the next call.
            lock (sync) { current = null; busy = false; }
            attempt.Dispose();
        }
    }

    /// <summary>Stops the running verification, if any; it then ends as Cancelled.</summary>
    public void Cancel()
    {
        lock (sync) current?.Cancel();
    }

    public void Dispose()
    {
        // Only cancels the running attempt; that attempt's finally block disposes its source.
        lock (sync) { disposed = true; current?.Cancel(); }
    }
}
