/*
 * Immutable call record holding identifiers, video flag, epoch, state, and the invite or end
 * messages and their queued flags.
 */
namespace Selsarex.Messenger.Client;

public sealed record PendingCall(
    int Version,
    string CallId,
    string ConversationId,
    string CallerDeviceId,
    string CalleeDeviceId,
    bool Video,
    ulong Epoch,
    string State,
    string? InviteMessageId,
    string? EndMessageId,
    long CreatedAt,
    CallInfo? Info = null,
    string? PendingAction = null,
    bool InviteQueued = false,
    bool EndQueued = false)
{
    /// <summary>
    /// Returns fixed text, so formatting or logging an instance shows none of its field values.
    /// </summary>
    public override string ToString() => "PendingCall(<redacted>)";
}
