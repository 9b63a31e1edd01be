/*
 * Immutable records hold messaging data: an outbox entry wrapping one send request, stored
 * messages with JSON payloads, seen markers with digests, decoded application messages, counts of
 * pending work and a contact fingerprint preview.
 */
using System.Text.Json;

namespace Selsarex.Messenger.Client;

public sealed record MessagingOutbox(SendEnvelopeRequest Request);

public sealed record MessagingLocalMessage(
    string MessageId,
    string ConversationId,
    string Direction,
    string Kind,
    JsonElement Payload,
    long CreatedAt,
    string Status)
{
    /// <summary>
    /// Overrides the compiler-generated record ToString so that logging or printing an instance
    /// never shows its payload, identifiers or status.
    /// </summary>
    public override string ToString() => "MessagingLocalMessage(<redacted>)";
}

public sealed record MessagingSeen(string MessageId, string Digest, long SeenAt, string? ConversationId = null);

public sealed record MessagingApplication(int Version, string MessageId, string ConversationId, string Kind, JsonElement Payload);

public sealed record MessagingOverview(bool Prepared, int PendingPublish, int PendingSend, int PendingContacts);

public sealed record MessagingContactPreview(string Username, string UserId, string DeviceId, string Fingerprint, bool PreviouslyPinned, bool KeyChanged);
