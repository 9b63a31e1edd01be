/*
 * Runs one native inbox sync at a time and brackets it with message snapshots taken before and
 * after, so the notification policy can decide what to publish to the sink. Access state is
 * captured and published before the sync, and again before the after-snapshot. Failures in the
 * observation step become a zero-count delivery with a failure code, and the sync still completes.
 * Exceptions from the access gate or the sync itself propagate after the observation is disposed.
 */
namespace Selsarex.NotificationNative063;

public sealed record NativeSyncCompletion(
    int Received,
    int PendingContacts,
    int PendingSend,
    bool Changed,
    int SkippedUnsupported);

public sealed record ObservedNativeSync(
    NativeSyncCompletion Core,
    NotificationDelivery Notification);

public sealed class ForegroundSyncHook
{
    private readonly INativeSyncNotificationSource source;
    private readonly NotificationForeground policy;
    private readonly INotificationSink sink;
    /// <summary>
    /// Lets only one RunAsync in at a time, so both snapshots and the serial increment happen in
    /// order for each hook.
    /// </summary>
    private readonly SemaphoreSlim coreLane = new(1, 1);
    /// <summary>
    /// Advances only after an after-snapshot succeeds, so serials handed to CompleteSyncAsync
    /// follow the order of the snapshots.
    /// </summary>
    private long snapshotSerial;

    public ForegroundSyncHook(
        INativeSyncNotificationSource source,
        NotificationForeground policy,
        INotificationSink sink)
    {
        this.source = source;
        this.policy = policy;
        this.sink = sink;
    }

    public void PublishAccess() => policy.PublishAccess(source.CaptureAccess());

    public async Task<ObservedNativeSync> RunAsync(CancellationToken ct = default)
    {
        SyncObservation? observation = null;
        IReadOnlyList<NativeMessageIdentity>? after = null;
        long serial = 0;
        string? failure = null;
        await coreLane.WaitAsync(ct).ConfigureAwait(false);
        NativeSyncCompletion result;
        try
        {
            var before = source.CaptureAccess();
            policy.PublishAccess(before);
            // Throwing here skips the inbox sync entirely, and the finally block still releases
            // the lane.
            if (!before.Unlocked || !before.Foreground || before.Closed)
                throw new InvalidOperationException("NOTIFICATION_NATIVE_ACCESS");
            // NotificationBusyException derives from InvalidOperationException, so its catch must
            // come first. Either failure leaves observation null, but the inbox sync still runs.
            try { observation = policy.BeginSync(source.Snapshot()); }
            catch (NotificationBusyException) { failure = "NOTIFICATION_OBSERVATIONS_BUSY"; }
            catch (InvalidOperationException) { failure = "NATIVE_SNAPSHOT_UNAVAILABLE"; }
            result = await source.SyncInboxAsync(ct).ConfigureAwait(false);
            if (observation is not null)
            {
                policy.PublishAccess(source.CaptureAccess());
                try { after = source.Snapshot(); serial = ++snapshotSerial; }
                catch (InvalidOperationException) { failure = "NATIVE_SNAPSHOT_UNAVAILABLE"; }
            }
        }
        catch { observation?.Dispose(); throw; }
        finally { coreLane.Release(); }
        // Disposes the observation on every return path below, including when CompleteSyncAsync
        // throws.
        using (observation)
        {
            // Falls back to NOTIFICATION_UNAVAILABLE only when no catch above has recorded a
            // failure code.
            if (observation is null || after is null)
                return new(result, new NotificationDelivery(0, 0, failure ?? "NOTIFICATION_UNAVAILABLE"));
            try { return new(result, await policy.CompleteSyncAsync(observation, after, result.Received, serial, sink, ct).ConfigureAwait(false)); }
            catch (ArgumentException) { return new(result, new NotificationDelivery(0, 0, "NOTIFICATION_NATIVE_CONTRACT")); }
        }
    }
}
