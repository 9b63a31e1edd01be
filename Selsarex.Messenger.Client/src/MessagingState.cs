/*
 * Describes the client's saved messaging state as one MessagingState snapshot. It holds an opaque
 * native byte snapshot, the own device and arrays of package, chat, pending-start, outbox,
 * history, dedupe and other rows. The row records are plain positional data with no behavior.
 */
using System.Buffers.Binary;
using System.Text.Json;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed record MessagingState(
    int Version,
    byte[] NativeSnapshot,
    DirectoryDevice OwnDevice,
    MessagingPackage[] Packages,
    MessagingChat[] Chats,
    MessagingPendingStart[] PendingStarts,
    MessagingOutbox[] Outbox,
    MessagingLocalMessage[] History,
    MessagingSeen[] Dedupe,
    string[] PendingAcks,
    // Rows added after the first snapshot shape default to null, so an older
    // saved state still loads.
    InboxItem[] HeldInbox = null,
    string[] AlarmConversationIds = null,
    string[] AlarmTombstones = null,
    ConversationErasure[] ErasureOutbox = null,
    string[] PendingErasureAcks = null,
    PendingAttachmentTransfer[] AttachmentTransfers = null,
    PendingCall[] PendingCalls = null,
    MessagingReaction[] Reactions = null,
    string[] LocalMessageTombstones = null,
    MessageDeletionLocalState MessageDeletions = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would print every member, including the
    /// native snapshot bytes, with a fixed string.
    /// </summary>
    public override string ToString() => "MessagingState(<redacted>)";
}

public sealed record MessagingPackage(
    PublishedKeyPackage Package,
    bool Published);

public sealed record MessagingChat(
    string ConversationId,
    DirectoryDevice Peer,
    string Fingerprint,
    string State,
    ConversationInfo Conversation,
    CreateConversationRequest PendingCreate,
    InboxItem PendingWelcome);

/// <summary>
/// Carries only the conversation id, peer and fingerprint, without the State, ConversationInfo,
/// pending request or pending welcome that a MessagingChat holds.
/// </summary>
public sealed record MessagingPendingStart(
    string ConversationId,
    DirectoryDevice Peer,
    string Fingerprint);
