using System.Runtime.CompilerServices;
using Selsarex.Messenger.Client;
using Selsarex.NotificationNative063;

namespace Selsarex.Messenger.WindowsNotifications063;

/// <summary>
/// Composes the retained inbox source with the pure generic-notification policy. The source must be
/// trusted, current, and still visible after an authenticated sync.
/// </summary>
public sealed class WindowsNotificationSession : INativeInboxNotification
{
    private readonly DeviceClient client;
    private readonly long generation;
    private readonly INotificationSink sink;
    private readonly DeviceClientNotificationSource source;
    private readonly NotificationForeground policy = new(false);
    private readonly object sync = new();
    /// <summary>
    /// Serializes inbox passes so the before/after snapshots of one pass never interleave with
    /// another's.
    /// </summary>
    private readonly SemaphoreSlim inboxLane = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Replaced whenever the window leaves an eligible state; cancelling the old source aborts only
    /// the notification half of in-flight syncs.
    /// </summary>
    private CancellationTokenSource notificationEpoch = new();
    private readonly HashSet<Task> operations = [];
    private NotificationUiSnapshot ui = new(false, false, true, false, null);
    private long? selectionVisibility;
    /// <summary>
    /// Starts as "selection unknown" so a read before any sync reports no delivery.
    /// </summary>
    private NotificationDelivery last = new(0, 0, "NATIVE_SELECTION_UNKNOWN");
    private long snapshotSerial;
    private bool retired;

    /// <summary>Binds the monotonic operation generation to its opaque native notification capability.</summary>
    public WindowsNotificationSession(
        DeviceClient client,
        long generation,
        INotificationSink sink)
    {
        this.client = client;
        this.generation = generation;
        this.sink = sink;
        // Generation must be positive; zero or negative is rejected before the source is built.
        if (generation <= 0) throw new ArgumentException("NOTIFICATION_GENERATION");
        // The source's accessor yields null once retired, so it stops reaching the client after
        // retirement.
        source = new(
            client,
            () => { lock (sync) return retired ? null : client; },
            ReadWindow);
    }

    private NativeWindowNotificationState ReadWindow()
    {
        // Eligibility needs foreground, unlocked and a known selection together; retirement also
        // counts as closed.
        lock (sync) return new(
            generation,
            false,
            ui.Foreground && ui.Unlocked && ui.SelectionKnown,
            ui.Closed || retired,
            ui.SelectedConversationId);
    }

    /// <summary>Last prepared/failed attempt without raw conversation, sender, or message content.</summary>
    public NotificationDelivery LastDelivery
    {
        get { lock (sync) return last; }
    }

    /// <summary>Most recent edge-trigger retention state without raw native or conversation identifiers.</summary>
    public NotificationRetentionStatus Retention => policy.Status();

    /// <summary>Immutable UI/selection snapshot.</summary>
    public NotificationUiSnapshot UiSnapshot
    {
        get { lock (sync) return ui; }
    }

    /// <summary>Count of notification-requested sync operations still running.</summary>
    public int ActiveOperations
    {
        get { lock (sync) return operations.Count; }
    }

    /// <param name="foreground">Trusted visible/key/foreground top-level state for the unlocked window.</param>
    /// <param name="closed">True once the unlock window has closed permanently.</param>
    /// <param name="resetSelection">True after a user selected another conversation or on lock/new identity.</param>
    public void PublishUi(bool unlocked, bool foreground, bool closed, bool resetSelection = false)
    {
        CancellationTokenSource? epoch = null;
        NotificationUiSnapshot adopted;
        long? adoptedVisibility;
        lock (sync)
        {
            if (retired) return;
            // Lock, close or an explicit reset drops the selection, which must then be accepted
            // again.
            var cleared = resetSelection || !unlocked || closed;
            if (cleared) selectionVisibility = null;
            ui = new(unlocked, foreground, closed,
                !cleared && ui.SelectionKnown,
                cleared ? null : ui.SelectedConversationId);
            // Any loss of eligibility rotates the epoch so pending notification work from the old
            // state is cancelled.
            if (!unlocked || !foreground || closed)
            {
                epoch = notificationEpoch;
                notificationEpoch = new();
            }
            adopted = ui;
            adoptedVisibility = selectionVisibility;
        }
        // Validation contains server calls: never perform it while holding the native UI lock.
        if (foreground && adopted.SelectionKnown)
            RevalidateSelection(adopted, adoptedVisibility);
        // Access is republished after the UI change so the policy sees the new state before the
        // old epoch is cancelled.
        policy.PublishAccess(source.CaptureAccess());
        try { epoch?.Cancel(); } catch (AggregateException) { }
    }

    /// <summary>Synchronously revokes on lock, new identity, or the system-facing user move.</summary>
    public void Revoke() => PublishUi(false, false, false, true);

    /// <summary>Window hard-hidden or deactivated: only suspends the foreground state, never privacy reset.</summary>
    public void Suspend()
    {
        CancellationTokenSource epoch;
        lock (sync)
        {
            if (retired) return;
            // Persist the boolean so the same epoch stays suppressed after the owner reactivates.
            ui = ui with { Foreground = false };
            epoch = notificationEpoch;
            notificationEpoch = new();
        }
        policy.PublishAccess(source.CaptureAccess());
        try { epoch.Cancel(); } catch (AggregateException) { }
    }

    private bool SelectionCurrent(string cid, long? visibility)
    {
        try
        {
            // A null lease or id, a refused lease, or a chat that is neither saved nor "ready" all
            // count as not current; any thrown read also does.
            return visibility is { } v && cid is not null &&
                client.CanPublishUi(v) &&
                client.ListChats().Any(c => c.ConversationId == cid && (c.IsSaved || c.State == "ready"));
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return false;
        }
    }

    private void RevalidateSelection(NotificationUiSnapshot captured, long? visibility)
    {
        // Keep any concurrent user update as the truth.
        var current = captured.Unlocked && !captured.Closed &&
                      SelectionCurrent(captured.SelectedConversationId!, visibility);
        lock (sync)
        {
            // If the UI changed during the server check, the newer state wins and this result is
            // dropped.
            if (retired || !ReferenceEquals(ui, captured)) return;
            if (!current ||
                visibility is not { } v || !client.CanPublishUi(v))
            {
                ui = ui with { SelectionKnown = false, SelectedConversationId = null };
                selectionVisibility = null;
            }
        }
    }

    /// <summary>UI publishes only a conversation already present in the fully ready Client list.</summary>
    /// <param name="nativeVisibility">Visibility lease for this exact trusted native window.</param>
    public void AcceptSelection(string conversationId, long nativeVisibility)
    {
        NotificationUiSnapshot captured;
        lock (sync)
        {
            if (retired) return;
            captured = ui;
        }
        var current = false;
        try
        {
            // Brief native DeviceClient read; publication re-checks the capture identity before storing.
            current = captured.Unlocked && !captured.Closed &&
                      SelectionCurrent(conversationId, nativeVisibility);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { }
        lock (sync)
        {
            // The lease is checked again under the lock because it may have lapsed during the
            // unlocked read.
            if (retired || !ReferenceEquals(ui, captured) || !client.CanPublishUi(nativeVisibility))
                return;
            ui = ui with { SelectionKnown = current, SelectedConversationId = current ? conversationId : null };
            selectionVisibility = current ? nativeVisibility : null;
        }
        policy.PublishAccess(source.CaptureAccess());
    }

    /// <summary>
    /// Runs an authenticated inbox pass on one serial lane using the caller's operation lifetime.
    /// Retirement cancels the complete pass.
    /// </summary>
    public Task<MessagingSyncResult> SyncInboxAsync(CancellationToken ct)
    {
        lock (sync)
        {
            if (retired) throw new OperationCanceledException("NOTIFICATION_SESSION_RETIRED");
            // The outer token governs the whole sync; the inner one also follows the notification
            // epoch.
            var outer = CancellationTokenSource.CreateLinkedTokenSource(ct, lifetime.Token);
            // Epoch cancellation stops only notification delivery, not the authenticated inbox
            // sync.
            var inner = CancellationTokenSource.CreateLinkedTokenSource(outer.Token, notificationEpoch.Token);
            // The pass starts on the thread pool, so its snapshot and the start of the server sync
            // never run under this lock.
            var task = Task.Run(() => RunObservedAsync(outer, inner));
            operations.Add(task);
            // Removal runs on completion in any state, so ActiveOperations counts only live
            // passes.
            task.ContinueWith(
                t => { lock (sync) operations.Remove(t); },
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return task;
        }
    }

    private async Task<MessagingSyncResult> RunObservedAsync(
        CancellationTokenSource corePending,
        CancellationTokenSource noticePending)
    {
        SyncObservation? observation = null;
        IReadOnlyList<NativeMessageIdentity>? after = null;
        long serial = 0;
        string? unavailable = null;
        MessagingSyncResult core;
        try
        {
            await inboxLane.WaitAsync(corePending.Token).ConfigureAwait(false);
            try
            {
                NotificationUiSnapshot captured;
                lock (sync) captured = ui;
                policy.PublishAccess(source.CaptureAccess());
                // Observation starts only when the window is fully eligible at lane entry;
                // otherwise the reason is recorded and the sync still runs.
                if (captured.Unlocked && captured.Foreground && !captured.Closed &&
                    captured.SelectionKnown && !noticePending.IsCancellationRequested)
                    try { observation = policy.BeginSync(source.Snapshot()); }
                    catch (NotificationBusyException) { unavailable = "NOTIFICATION_OBSERVATIONS_BUSY"; }
                    catch (InvalidOperationException) { unavailable = "NATIVE_SNAPSHOT_UNAVAILABLE"; }
                else
                    unavailable = captured.SelectionKnown
                        ? "NATIVE_NOTIFICATION_INELIGIBLE"
                        : "NATIVE_SELECTION_UNKNOWN";
                // The inbox sync always runs, even when no notification will be prepared.
                core = await client.SyncInbox(corePending.Token).ConfigureAwait(false);
                if (observation is null)
                {
                    lock (sync) last = new(0, 0, unavailable ?? "NOTIFICATION_UNAVAILABLE");
                    return core;
                }
                // A sync is a fresh conservative publication; an ambiguous final probe suppresses only
                // its visible array, never the newly authenticated inbox values.
                policy.PublishAccess(source.CaptureAccess());
                // The serial is incremented inside the lane, so serials rise in the order the
                // passes run.
                try { after = source.Snapshot(); serial = ++snapshotSerial; }
                catch (InvalidOperationException) { unavailable = "NATIVE_SNAPSHOT_UNAVAILABLE"; }
            }
            finally { inboxLane.Release(); }

            NotificationDelivery delivery;
            // With no observation or final snapshot, the delivery records a reason and zero
            // counts.
            if (observation is null || after is null)
                delivery = new(0, 0, unavailable ?? "NOTIFICATION_UNAVAILABLE");
            else
                try
                {
                    delivery = await policy.CompleteSyncAsync(
                            observation, after, core.Received, serial, sink, noticePending.Token)
                        .ConfigureAwait(false);
                }
                catch (ArgumentException) { delivery = new(0, 0, "NOTIFICATION_NATIVE_CONTRACT"); }
            // Last is updated only by passes that reached delivery; cancelled passes leave the
            // previous value.
            lock (sync) last = delivery;
            return core;
        }
        finally
        {
            // Both token sources are owned by this pass and disposed here on every exit path.
            observation?.Dispose();
            noticePending.Dispose();
            corePending.Dispose();
        }
    }

    /// <summary>Orderly retirement: revoke, request cancellation, and await the active operations.</summary>
    public async Task RetireAsync()
    {
        Task[] active;
        lock (sync)
        {
            // Retired is set first so calls racing this one return early or throw.
            retired = true;
            ui = new NotificationUiSnapshot(false, false, true, false, null);
            selectionVisibility = null;
            // Copied under the lock; operations added later are refused because retired is already
            // set.
            active = [.. operations];
        }
        policy.PublishAccess(source.CaptureAccess());
        try { lifetime.Cancel(); } catch (AggregateException) { }
        var all = Task.WhenAll(active);
        // Failures of retired operations are absorbed here; retirement never throws them.
        try { await all.ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException && all.IsCompleted)
        {
            // The runtime observes any exception belonging to this bounded retirement task.
        }
    }
}
