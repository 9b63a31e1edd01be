/*
 * Immutable records pass access state, message identities, delivery counts and retention counters
 * between the sync hook and the policy, alongside a fixed generic notice.
 */
namespace Selsarex.NotificationNative063;

public sealed record NotificationAccess(long Generation, long Epoch, bool Unlocked,
    bool Foreground, bool Closed, string? SelectedConversationId);

public sealed record NativeMessageIdentity(string MessageId, string ConversationId,
    bool Incoming, bool UserMessage);

public sealed class GenericNotice
{
    /// <summary>
    /// Only code in this assembly can create it, and every property is a constant, so a notice
    /// never carries message content.
    /// </summary>
    internal GenericNotice() { }
    public int Version => 1;
    public string Kind => "new-message";
    public string Title => "SELSAREX";
    public string Body => "Новое сообщение в SELSAREX";
}

public sealed record NotificationDelivery(
    int Published,
    int Suppressed,
    string? FailureCode = null);

public sealed record NotificationRetentionStatus(
    int SeenEntries,
    int PendingObservations,
    int CompletingObservations,
    int ReservedEntries,
    long LatestSnapshotSerial,
    long RetiredObservations);
