/*
 * Inbox sync plus conversation selection; WindowsNotificationSession runs syncs one at a time.
 */
using Selsarex.Messenger.Client;

namespace Selsarex.Messenger.WindowsNotifications063;

public interface INativeInboxNotification
{
    Task<MessagingSyncResult> SyncInboxAsync(CancellationToken ct);
    void AcceptSelection(string conversationId, long nativeVisibility);
}
