using System.Collections.Generic;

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
