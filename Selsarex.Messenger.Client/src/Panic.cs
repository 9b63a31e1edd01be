using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Selsarex.Messenger.Client;

/// <summary>
/// Tracks one ALARM hold at a time. Every observable state change requires the
/// unguessable identifier of the current arm, so a stale request cannot act on a
/// newer hold.
/// </summary>
public sealed class AlarmHoldCoordinator(TimeProvider? clock = null) : IDisposable
{
    /// <summary>Minimum time a hold must last before it can be confirmed.</summary>
    public const int HoldMilliseconds = 5_000;
    readonly object sync = new();
    readonly TimeProvider time = clock ?? TimeProvider.System;
    AlarmConfirmationLease? active;
    bool disposed;

    public string Start(long epoch, long visibility, string selection)
    {
        ArgumentException.ThrowIfNullOrEmpty(selection);
        lock (sync) {
            ObjectDisposedException.ThrowIf(disposed, this);
            CancelCurrent();
            // Sixteen random bytes become a 32-character hex identifier; any previous hold is
            // cancelled first, so only one arm is ever active.
            active = new(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)),
                         epoch, visibility, selection, time.GetTimestamp());
            return active.ArmId;
        }
    }

    /// <summary>
    /// Starts confirming the current hold once it has lasted between the hold time
    /// and 30 seconds and still matches its epoch, visibility and selection.
    /// Once this returns a lease the caller is obliged to finish or cancel it.
    /// </summary>
    public AlarmConfirmationLease? BeginConfirmation(
        string armId, long epoch, long visibility, string selection, out string reason)
    {
        lock (sync) {
            // Every early null return leaves this reason set; it is cleared only when a lease is
            // handed out.
            reason = "Удержание ALARM отменено. Данные сохранены.";
            if (disposed || active is null ||
                !string.Equals(active.ArmId, armId, StringComparison.Ordinal))
                return null;
            // A hold that is already being confirmed is not confirmed a second time.
            if (active.Confirming) return null;
            var age = time.GetElapsedTime(active.Started);
            // The window is 5 to 30 seconds from Start; a hold outside it or with changed epoch,
            // visibility or selection is cancelled, not just refused.
            if (age < TimeSpan.FromMilliseconds(HoldMilliseconds) ||
                age > TimeSpan.FromSeconds(30) ||
                !Matches(active, epoch, visibility, selection)) {
                CancelCurrent();
                return null;
            }
            active.Confirming = true;
            // The two-minute limit in IsCurrent counts from here, not from Start.
            active.ConfirmedAt = time.GetTimestamp();
            reason = string.Empty;
            return active;
        }
    }

    static bool Matches(AlarmConfirmationLease lease, long epoch,
                        long visibility, string selection) =>
        lease.Epoch == epoch && lease.Visibility == visibility &&
        string.Equals(lease.Selection, selection, StringComparison.Ordinal);
    public bool IsCurrent(AlarmConfirmationLease lease, long epoch,
                          long visibility, string selection)
    {
        // A lease stays valid only while it is still the active one, has not been cancelled, is
        // under two minutes old and still matches its context.
        lock (sync) return !disposed && ReferenceEquals(active, lease) && lease.Confirming &&
                !lease.Cancellation.IsCancellationRequested &&
                time.GetElapsedTime(lease.ConfirmedAt) <= TimeSpan.FromMinutes(2) &&
                Matches(lease, epoch, visibility, selection);
    }

    public bool Cancel(string armId)
    {
        lock (sync) {
            if (active is null || !string.Equals(active.ArmId, armId, StringComparison.Ordinal))
                return false;
            CancelCurrent();
            return true;
        }
    }

    public void CancelAll() { lock (sync) CancelCurrent(); }

    public void Finish(AlarmConfirmationLease lease)
    {
        // A lease that was already replaced or cancelled is ignored, so finishing late cannot
        // cancel a newer hold.
        lock (sync) if (ReferenceEquals(active, lease)) CancelCurrent();
    }

    void CancelCurrent()
    {
        // Active is cleared before cancelling, so anything run by the cancellation sees no current
        // hold.
        var abandoned = active;
        active = null;
        if (abandoned is null) return;
        abandoned.Cancellation.Cancel();
    }

    public void Dispose()
    {
        lock (sync) {
            if (disposed) return;
            disposed = true;
            CancelCurrent();
        }
    }
}

public sealed class AlarmConfirmationLease
{
    internal readonly string ArmId;
    internal readonly string Selection;
    internal readonly long Epoch, Visibility, Started;
    internal long ConfirmedAt;
    internal bool Confirming;
    public CancellationToken Token => Cancellation.Token;
    internal readonly CancellationTokenSource Cancellation = new();

    internal AlarmConfirmationLease(string armId, long epoch, long visibility,
                                    string selection, long started)
    {
        ArmId = armId; Epoch = epoch; Visibility = visibility;
        Selection = selection; Started = started;
    }
}
