/*
 * Request and receipt records for relaying envelopes; the receipt echoes MessageId alongside a
 * Sequence.
 */
namespace Selsarex.Messenger;

public sealed record SendEnvelopeRequest(
    string MessageId,
    string ConversationId,
    string Ciphertext,
    long ExpiresAt);

public sealed record EnvelopeReceipt(
    string MessageId,
    long Sequence,
    bool AlreadyAccepted);
