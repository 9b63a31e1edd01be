/*
 * Builds and checks signed commands that erase a conversation between two distinct devices. Create
 * passes the key to MessagingProofFormat.P256, fills a version-1 command with an empty signature,
 * then signs the canonical text from SigningText. Verify rebuilds that text from the received
 * fields and checks it against the given public key, turning argument, format and cryptographic
 * errors into false. Both paths share SigningText, so any change to its layout breaks existing
 * signatures.
 */
using System.Security.Cryptography;

namespace Selsarex.Messenger;

public sealed record ConversationErasure(int Version, string EventId, string ConversationId, string SenderDeviceId, string RecipientDeviceId, long CreatedAt, string Signature);
public sealed record ErasureReceipt(string EventId, string ConversationId, bool AlreadyErased);
public sealed record ErasureBatch(IReadOnlyList<ConversationErasure> Items);
public static class ErasureProof
{
    public static ConversationErasure Create(ECDsa key, string eventId, string conversationId, string senderDeviceId,
        string recipientDeviceId, long createdAt)
    {
        MessagingProofFormat.P256(key);
        var command = new ConversationErasure(1, eventId, conversationId, senderDeviceId, recipientDeviceId, createdAt,
            "");
        // SigningText does not read Signature, so the empty placeholder leaves the signed text
        // unchanged and the returned record verifies.
        return command with { Signature = MessagingProofFormat.Sign(key, SigningText(command)) };
    }

    public static bool Verify(ConversationErasure command, string authPublicKey)
    {
        try { using var key = MessagingProofFormat.Public(authPublicKey); return MessagingProofFormat.Verify(key, SigningText(command), command.Signature); }
        catch (Exception exception) when (exception is ArgumentException or FormatException or CryptographicException) { return false; }
    }

    private static string SigningText(ConversationErasure command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // In Verify this exception, like the Id checks below, becomes false.
        if (command.Version != 1 || command.CreatedAt <= 0 || command.SenderDeviceId == command.RecipientDeviceId) throw new ArgumentException("Некорректная команда удаления");
        MessagingProofFormat.Id(command.EventId); MessagingProofFormat.Id(command.ConversationId); MessagingProofFormat.Id(command.SenderDeviceId); MessagingProofFormat.Id(command.RecipientDeviceId);
        // CreatedAt is formatted with the invariant culture, so the text is the same on every
        // machine; for example, 12345 gives "12345" with no group separators.
        return "SELSAREX_ERASE_CONVERSATION_V1\n1\n" + command.EventId + "\n" + command.ConversationId + "\n" + command.SenderDeviceId + "\n" + command.RecipientDeviceId + "\n" + command.CreatedAt.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
