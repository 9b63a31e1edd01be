/*
 * Declares the client's data records and one exception: deletion views and local deletion state, a
 * pending owner pairing, and a local delete result. Two of these records replace the record's
 * built-in ToString, so logging or string interpolation prints a fixed placeholder instead of
 * their member values.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Formats.Cbor;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

/// <summary>
/// DeliveryCancelled defaults to false, so callers may omit it.
/// </summary>
public sealed record MessageDeletionView(
    string EventId,
    string ConversationId,
    string MessageId,
    string State,
    bool OwnHidden,
    bool PeerApplied,
    bool DeliveryCancelled = false);

public sealed record PendingOwnerPair(
    string PairId,
    string Code,
    string Signature,
    long ExpiresAt)
{
    /// <summary>
    /// Keeps Code and Signature out of logs and interpolated strings.
    /// </summary>
    public override string ToString() => "PendingOwnerPair(<redacted>)";
}

public sealed class AttachmentMediaPriorityException : InvalidOperationException
{
    /// <summary>
    /// As a constant, this text can be compared with Message; the parameterless constructor always
    /// passes it to the base.
    /// </summary>
    public const string PauseReason =
        "Передача файла приостановлена на время звонка. После звонка нажмите «Продолжить» в очереди. Если файл ещё не появился в очереди, выберите его повторно.";

    public AttachmentMediaPriorityException()
        : base(PauseReason)
    {
    }
}

public sealed record LocalMessageDeleteResult(
    bool Deleted,
    string CacheCleanup);

/// <summary>
/// CleanupPending and Observed default to null, so readers must handle their absence.
/// </summary>
public sealed record MessageDeletionLocalState(
    int Version,
    MessageDeletionCommand[] Outbox,
    MessageDeletionCommand[] Applied,
    MessageDeletionAck[] PendingAcks,
    string[]? CleanupPending = null,
    string[]? Observed = null)
{
    public override string ToString() => "MessageDeletionLocalState(<redacted>)";
}
