using Selsarex.Messenger.Client;
using Selsarex.NotificationNative063;

namespace Selsarex.Messenger.WindowsNotifications063;

/// <summary>
/// Projects one DeviceClient and the session's window state for the notification policy. Capturing
/// access never throws; snapshot failures surface as InvalidOperationException.
/// </summary>
public sealed class DeviceClientNotificationSource(
    DeviceClient client,
    Func<DeviceClient?> current,
    Func<NativeWindowNotificationState> window) : INativeSyncNotificationSource
{
    private long epoch;

    public NotificationAccess CaptureAccess()
    {
        var state = window();
        var live = current();
        // The epoch follows the client's UI visibility, which moves on every lock, unlock and
        // erase but not on a sync, and is kept as a running maximum so it never goes back.
        long visibility = client.CaptureUiVisibility(), seen;
        do seen = Interlocked.Read(ref epoch);
        while (visibility > seen && Interlocked.CompareExchange(ref epoch, visibility, seen) != seen);
        return new(
            state.Generation,
            Math.Max(visibility, seen),
            live is not null && !live.IsLocked,
            state.Foreground && !state.OwnerMode,
            state.Closed || live is null,
            state.SelectedConversationId);
    }

    public IReadOnlyList<NativeMessageIdentity> Snapshot() =>
    [
        .. Live().MessageHistory().Select(m => new NativeMessageIdentity(
            m.MessageId,
            m.ConversationId,
            m.Direction != "outgoing",
            m.Kind is "text" or "file" or "sticker" or "animation"))
    ];

    public async Task<NativeSyncCompletion> SyncInboxAsync(CancellationToken cancellationToken)
    {
        var result = await Live().SyncInbox(cancellationToken).ConfigureAwait(false);
        return new(result.Received, result.PendingContacts, result.PendingSend, result.Changed, result.SkippedUnsupported);
    }

    // After retirement the source no longer reaches the client.
    private DeviceClient Live() => current() ?? throw new ObjectDisposedException(nameof(DeviceClient));
}
