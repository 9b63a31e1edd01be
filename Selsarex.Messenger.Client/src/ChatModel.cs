/*
 * Immutable records hold chat summaries, send and sync outcomes, stored messages, reactions and
 * per-emoji reaction counts for the messaging client.
 */
using System.Text.Json;

namespace Selsarex.Messenger.Client;

public sealed record MessagingChatSummary(
    string ConversationId,
    string Username,
    string Fingerprint,
    string State,
    int MessageCount,
    bool IsSaved = false);

public sealed record MessagingSendResult(string MessageId, string Status);

public sealed record MessagingSyncResult(
    int Received,
    int PendingContacts,
    int PendingSend,
    bool Changed = true,
    int SkippedUnsupported = 0);

public sealed record LocalMessageView(
    string MessageId,
    string ConversationId,
    string Direction,
    string Kind,
    JsonElement Payload,
    long CreatedAt,
    string Status);

public sealed record MessagingReaction(
    string ConversationId,
    string TargetMessageId,
    string ActorDeviceId,
    long Revision,
    string Emoji,
    string EventId,
    string Status)
{
    /// <summary>
    /// Replaces the default record ToString, which lists every property, so logging or
    /// interpolating a reaction shows only this fixed text and none of its fields.
    /// </summary>
    public override string ToString() => "MessagingReaction(<redacted>)";
}

public sealed record ReactionCountView(
    string Emoji,
    int Count,
    bool Own);
