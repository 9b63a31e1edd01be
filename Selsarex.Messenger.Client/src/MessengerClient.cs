/*
 * Declares immutable records for messaging state, reaction and wait results, and Id-tagged native
 * requests and replies, with JSON and string output shaped by attributes and overrides.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed record MessageReactionView(
    string MessageId,
    ReactionCountView[] Reactions,
    string OwnEmoji);

public sealed record SavedMessagesState(
    string ConversationId,
    MessagingLocalMessage[] History,
    bool Alarm = false,
    string[]? LocalMessageTombstones = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, so formatting never shows the conversation id,
    /// history or tombstones.
    /// </summary>
    public override string ToString() => "SavedMessagesState(<redacted>)";
}

public sealed record MessagingWaitView(
    bool WaitUsed,
    bool Changed,
    int PollDelayMilliseconds,
    bool Cancelled = false);

public sealed record NativeRequest(
    int Id,
    string Action,
    JsonElement Payload);

/// <summary>
/// UiVisibility is never serialized, and Code is written only when non-null.
/// </summary>
public sealed record NativeReply(
    int Id,
    bool Ok,
    object? Data,
    string? Error,
    [property: System.Text.Json.Serialization.JsonIgnore] long? UiVisibility = null,
    [property: System.Text.Json.Serialization.JsonIgnore( Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)] string? Code = null);
