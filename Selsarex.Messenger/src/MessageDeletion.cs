/*
 * Defines the records exchanged when one device deletes a message for itself and one other device
 * (signed commands, acknowledgements, short-lived capabilities and plain wrapper records) and the
 * static class that signs and verifies the signed ones. Each create method first calls
 * MessagingProofFormat.P256 on the key, builds the record with an empty signature, signs its
 * newline-joined canonical text and returns a copy that carries the signature. Verify rebuilds
 * that same text, so changing any signed field breaks the signature. A malformed record throws
 * ArgumentException inside SigningText, and Verify reports that as false. Digest ties each
 * acknowledgement to the exact command it answers.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Selsarex.Messenger;

/// <summary>
/// A device's signed, expiring permission to delete; CreatedAt and ExpiresAt share one time unit,
/// which the record itself neither checks nor orders.
/// </summary>
public sealed record MessageDeletionCapability(
    int Version,
    string DeviceId,
    long CreatedAt,
    long ExpiresAt,
    string Signature);

/// <summary>
/// Signing requires ActorDeviceId and OtherDeviceId to differ, OriginalSenderDeviceId to equal one
/// of them, and CreatedAt to be positive.
/// </summary>
public sealed record MessageDeletionCommand(
    int Version,
    string EventId,
    string ConversationId,
    string MessageId,
    string ActorDeviceId,
    string OtherDeviceId,
    string OriginalSenderDeviceId,
    long CreatedAt,
    string Signature);

/// <summary>
/// EventDigest must be 64 lowercase hex characters, as Digest produces, and CacheCleanup must be
/// "none", "pending" or "complete".
/// </summary>
public sealed record MessageDeletionAck(
    int Version,
    string EventId,
    string DeviceId,
    string EventDigest,
    long AppliedAt,
    string CacheCleanup,
    bool TargetObserved,
    string Signature);

/// <summary>
/// Applied holds the acknowledgements of devices that applied Command; AlreadyDeleted is stored
/// separately from them.
/// </summary>
public sealed record MessageDeletionReceipt(
    MessageDeletionCommand Command,
    bool AlreadyDeleted,
    IReadOnlyList<MessageDeletionAck> Applied);

public sealed record MessageDeletionBatch(IReadOnlyList<MessageDeletionCommand> Items);

public sealed record MessageDeletionAvailability(int Version, bool Ready, long ExpiresAt);

public sealed record MessageDeletionAcknowledged(bool Acknowledged);

public sealed record MessageDeletionPoll(IReadOnlyList<string> ConversationIds);

/// <summary>
/// Signs and verifies deletion commands, acknowledgements and capabilities the way ErasureProof does:
/// each record is built with an empty signature and signed over its canonical text.
/// </summary>
public static class MessageDeletionProof
{
    /// <summary>
    /// SigningText validates the command before anything is signed, so Create throws rather than
    /// return a signed command that Verify would then reject.
    /// </summary>
    public static MessageDeletionCommand Create(ECDsa key, string eventId, string conversationId, string messageId,
        string actorDeviceId, string otherDeviceId, string originalSenderDeviceId, long createdAt)
    {
        MessagingProofFormat.P256(key);
        var command = new MessageDeletionCommand(1, eventId, conversationId, messageId, actorDeviceId, otherDeviceId, originalSenderDeviceId, createdAt, "");
        // The signing text leaves out Signature, so the empty placeholder never affects what gets
        // signed.
        return command with { Signature = MessagingProofFormat.Sign(key, SigningText(command)) };
    }

    public static MessageDeletionAck Applied(ECDsa key, MessageDeletionCommand command, string deviceId, long now, string cacheCleanup, bool targetObserved)
    {
        MessagingProofFormat.P256(key);
        // Digest rebuilds the command's signing text, so an ack for an invalid command throws here
        // instead of being signed.
        var ack = new MessageDeletionAck(1, command.EventId, deviceId, Digest(command), now, cacheCleanup, targetObserved, "");
        return ack with { Signature = MessagingProofFormat.Sign(key, SigningText(ack)) };
    }

    public static MessageDeletionCapability Capability(ECDsa key, string deviceId, long now)
    {
        MessagingProofFormat.P256(key);
        // The capability lasts 120 units from now: now = 1000 gives ExpiresAt = 1120. A now near
        // long.MaxValue wraps ExpiresAt negative, and SigningText then throws.
        var capability = new MessageDeletionCapability(1, deviceId, now, now + 120, "");
        return capability with { Signature = MessagingProofFormat.Sign(key, SigningText(capability)) };
    }

    /// <summary>
    /// For a null record the signature is null and SigningText throws ArgumentNullException, which
    /// is an ArgumentException, so the result is false rather than an exception.
    /// </summary>
    public static bool Verify(MessageDeletionCommand command, string authPublicKey) => Verify(() => SigningText(command), command?.Signature, authPublicKey);
    public static bool Verify(MessageDeletionAck ack, string authPublicKey) => Verify(() => SigningText(ack), ack?.Signature, authPublicKey);
    public static bool Verify(MessageDeletionCapability capability, string authPublicKey) => Verify(() => SigningText(capability), capability?.Signature, authPublicKey);

    /// <summary>Lower-hex SHA-256 of the command's signing text; throws ArgumentException for a malformed command.</summary>
    public static string Digest(MessageDeletionCommand command) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(SigningText(command))));

    private static bool Verify(Func<string> text, string? signature, string authPublicKey)
    {
        // The key is parsed before the text is built, so an unparseable key returns false before
        // the record is validated. The key is disposed on every path.
        try { using var key = MessagingProofFormat.Public(authPublicKey); return MessagingProofFormat.Verify(key, text(), signature!); }
        catch (Exception exception) when (exception is ArgumentException or FormatException or CryptographicException or NullReferenceException) { return false; }
    }

    private static string SigningText(MessageDeletionCommand command)
    {
        ArgumentNullException.ThrowIfNull(command);
        // With actor "a" and other "b", an original sender of "b" passes, while "c" throws. The
        // original sender skips the Id check because it must equal an id that is checked.
        if (command.Version != 1 || command.CreatedAt <= 0 || command.ActorDeviceId == command.OtherDeviceId ||
            (command.OriginalSenderDeviceId != command.ActorDeviceId && command.OriginalSenderDeviceId != command.OtherDeviceId))
            throw new ArgumentException("Некорректная команда удаления сообщения");
        MessagingProofFormat.Id(command.EventId); MessagingProofFormat.Id(command.ConversationId); MessagingProofFormat.Id(command.MessageId);
        MessagingProofFormat.Id(command.ActorDeviceId); MessagingProofFormat.Id(command.OtherDeviceId);
        // Field order and the header line are fixed. Invariant culture prints CreatedAt as plain
        // ASCII digits on any locale, so signer and verifier produce identical bytes.
        return "SELSAREX_MESSAGE_DELETE_V1\n1\n" + command.EventId + "\n" + command.ConversationId + "\n" + command.MessageId + "\n" +
            command.ActorDeviceId + "\n" + command.OtherDeviceId + "\n" + command.OriginalSenderDeviceId + "\n" + command.CreatedAt.ToString(CultureInfo.InvariantCulture);
    }

    private static string SigningText(MessageDeletionAck ack)
    {
        ArgumentNullException.ThrowIfNull(ack);
        // \A and \z anchor the whole string, and only lowercase digits match, so an uppercase hex
        // digest is rejected.
        if (ack.Version != 1 || ack.AppliedAt <= 0 || ack.EventDigest is null || !System.Text.RegularExpressions.Regex.IsMatch(ack.EventDigest, "\\A[0-9a-f]{64}\\z") ||
            ack.CacheCleanup is not ("none" or "pending" or "complete"))
            throw new ArgumentException("Некорректное подтверждение удаления");
        MessagingProofFormat.Id(ack.EventId); MessagingProofFormat.Id(ack.DeviceId);
        return "SELSAREX_MESSAGE_DELETE_ACK_V1\n1\n" + ack.EventId + "\n" + ack.DeviceId + "\n" + ack.EventDigest + "\n" +
            ack.AppliedAt.ToString(CultureInfo.InvariantCulture) + "\n" + ack.CacheCleanup + "\n" + (ack.TargetObserved ? "1" : "0");
    }

    private static string SigningText(MessageDeletionCapability capability)
    {
        ArgumentNullException.ThrowIfNull(capability);
        // Only the relation between the timestamps is checked. Verify does not compare ExpiresAt
        // with the current time.
        if (capability.Version != 1 || capability.CreatedAt <= 0 || capability.ExpiresAt <= capability.CreatedAt)
            throw new ArgumentException("Некорректное разрешение удаления");
        MessagingProofFormat.Id(capability.DeviceId);
        return "SELSAREX_MESSAGE_DELETE_CAPABILITY_V1\n1\n" + capability.DeviceId + "\n" + capability.CreatedAt.ToString(CultureInfo.InvariantCulture) + "\n" +
            capability.ExpiresAt.ToString(CultureInfo.InvariantCulture);
    }
}
