/*
 * Shared helpers of the device client. New messaging or local state is validated, then committed
 * under the state lock through CheckSnapshot and Commit, and each commit returns a fresh snapshot
 * stamped with the current generation and visibility. Later steps continue from that returned
 * snapshot, so they work against what was actually stored. The file also holds consistency checks
 * for saved messages, reactions, own-device bindings, conversations and call leases, plus small
 * state transforms used by send and sync. The attachment helpers read the attachment directory and
 * bearer token under their locks, and refuse when the anchored device or user has changed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Selsarex.Messenger.Crypto;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    /// <summary>
    /// The second argument makes encoding throw on invalid data, so text with an unpaired surrogate
    /// is rejected instead of being counted with replacement characters. No byte order mark is
    /// emitted.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Web defaults give camelCase property names for content sent to peers. The default encoder
    /// escapes non-ASCII and HTML-sensitive characters in the produced JSON.
    /// </summary>
    private static readonly JsonSerializerOptions ContentJson = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.Default };
    private static readonly JsonSerializerOptions ReadJson = new(JsonSerializerDefaults.Web);

    /// <summary>Commits a new messaging state for an unlocked client and returns the fresh snapshot.</summary>
    private Snapshot CommitMessaging(Snapshot snapshot, MessagingState state, string? userId = null)
    {
        // Validation runs before the snapshot check and the lock, so an invalid state is refused
        // without touching stored data.
        ValidateMessagingState(state);
        CheckSnapshot(snapshot, false);
        // A null userId keeps the identity's existing user id.
        var next = snapshot.Identity with { MessagingState = state, UserId = userId ?? snapshot.Identity.UserId };
        lock (stateSync)
        {
            Commit(snapshot, next);
            // The returned snapshot carries the generation and visibility read inside the same
            // lock as the commit, so callers can chain the next commit from it.
            return new Snapshot(next, generation, visibility);
        }
    }

    /// <summary>Commits local-only data (saved messages, folders, the ALARM selection).</summary>
    private Snapshot CommitLocal(Snapshot snapshot, LocalIdentity next)
    {
        ValidateMessagingState(next.MessagingState);
        ValidateSavedMessages(next.SavedMessages);
        ValidateContactFolders(next.ContactFolders);
        CheckSnapshot(snapshot, false);
        lock (stateSync)
        {
            Commit(snapshot, next);
            return new Snapshot(next, generation, visibility);
        }
    }

    private static T ReadMessaging<T>(JsonElement element)
    {
        // A JSON null deserializes to null and is reported as an empty reply. Malformed JSON
        // becomes an IOException, which SendContent and SetReaction absorb as a network-level
        // failure.
        try { return element.Deserialize<T>(ReadJson) ?? throw new IOException("Пустой ответ сервера"); }
        catch (JsonException) { throw new IOException("Некорректный ответ сервера"); }
    }

    /// <summary>A budget for one messaging operation, also cancelled by erase and dispose.</summary>
    private CancellationTokenSource MessagingTimeout(CancellationToken ct)
    {
        // The source is linked to both the caller's token and the erasure token, so erasing the
        // client cancels any messaging operation in flight.
        var source = CancellationTokenSource.CreateLinkedTokenSource(ct, erasure.Token);
        // Each operation gets 60 seconds in total, and callers also use this token while waiting
        // for the gate.
        source.CancelAfter(TimeSpan.FromSeconds(60));
        return source;
    }

    private static void ValidateSavedMessages(SavedMessagesState? saved)
    {
        if (saved is null) return;
        RequireId(saved.ConversationId);
        // History must exist, stay within MaxSavedMessages and belong entirely to the saved
        // conversation. A single row from another conversation fails the whole state.
        if (saved.History is null || saved.History.Length > MaxSavedMessages ||
            saved.History.Any(x => x is null || x.ConversationId != saved.ConversationId))
            throw new CryptographicException("Некорректное избранное");
        ValidateHidden(saved.LocalMessageTombstones ?? []);
        var hidden = (saved.LocalMessageTombstones ?? []).ToHashSet(StringComparer.Ordinal);
        // A row whose hash appears among the tombstones is refused, so a hidden message cannot be
        // restored into saved messages.
        if (saved.History.Any(x => hidden.Contains(HiddenMessageHash(x.ConversationId, x.MessageId))))
            throw new CryptographicException("Скрытое сообщение вернулось в избранное");
    }

    private static void ValidateReactionState(MessagingState state)
    {
        var rows = Reactions(state);
        if (rows.Length > MaxReactionRows) throw new CryptographicException("Слишком много реакций");
        foreach (var row in rows)
        {
            // Each reaction needs a revision from 0 to MaxReactionRevision, a catalog emoji, valid
            // ids, and a chat that still exists for its conversation. A reaction left behind by a
            // removed chat invalidates the whole state.
            if (row is null || row.Revision is < 0 or > MaxReactionRevision || !EmojiCatalog.IsAllowed(row.Emoji) ||
                !state.Chats.Any(x => x.ConversationId == row.ConversationId))
                throw new CryptographicException("Некорректная реакция");
            RequireId(row.TargetMessageId); RequireId(row.ActorDeviceId); RequireId(row.EventId);
        }
    }

    /// <summary>
    /// A state without reactions is treated as having none.
    /// </summary>
    private static MessagingReaction[] Reactions(MessagingState state) => state.Reactions ?? [];

    private static byte[] ExportMessaging(MlsNativeClient native)
    {
        // The native export is disposed as soon as its bytes are copied into the returned array.
        using var snapshot = native.ExportSnapshot();
        return snapshot.CopySensitiveBytes();
    }

    public long CaptureUiVisibility()
    {
        lock (stateSync) return visibility;
    }

    public bool CanPublishUi(long expectedVisibility)
    {
        // The UI may publish only while the client is unlocked, not erased or disposed, and its
        // visibility counter still equals the value captured earlier.
        lock (stateSync) return !locked && !erased && !disposed && visibility == expectedVisibility;
    }

    /// <summary>The machine-readable code of a failure reply: the server's code, or null.</summary>
    internal static string NativeFailureCode(Exception exception) => exception is ApiFailure failure ? failure.Code : null!;

    private void CancelAttachmentOperations()
    {
        CancellationTokenSource[] operations;
        // The sources are copied under the lock and cancelled outside it, so cancellation
        // callbacks run without attachmentSync held. A source that is already disposed is skipped.
        lock (attachmentSync) operations = [.. activeAttachments.Values];
        foreach (var operation in operations)
            try { operation.Cancel(); }
            catch (ObjectDisposedException) { }
    }

    /// <summary>Checks that the stored own device is this device, correctly bound to its MLS identity.</summary>
    private void ValidateOwn(Snapshot snapshot, DirectoryDevice own)
    {
        using var key = ImportKey(snapshot.Identity.PrivateKey);
        // The stored public key must equal the one derived from this device's private key. The
        // binding proof must verify for that key, and the binding must name this device id, user
        // id and username.
        if (own.PublicKey != Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) ||
            !MlsBindingProof.Verify(own.Binding, own.PublicKey) || own.Binding.DeviceId != snapshot.Identity.DeviceId ||
            own.Binding.UserId != snapshot.Identity.UserId || own.Binding.Username != snapshot.Identity.Username)
            throw new CryptographicException("Ключ этого устройства не совпадает с сохранённым");
    }

    private static string VerifiedFingerprint(DirectoryDevice device) => MlsBindingProof.Fingerprint(device);

    private static void ValidateConversation(MessagingState state, ConversationInfo conversation, DirectoryDevice peer, string conversationId)
    {
        if (conversation is null || conversation.ConversationId != conversationId || conversation.CreatedAt <= 0)
            throw new CryptographicException("Некорректная переписка");
        RequireId(conversation.WelcomeMessageId);
        Decode(conversation.GroupId, MessagingLimits.MaximumGroupIdBytes);
        var pair = new[] { conversation.Initiator, conversation.Recipient };
        // The conversation's two ends must be this device and the peer, in either order as
        // initiator and recipient. Both bindings must also verify against their own keys.
        if (!(pair[0] == state.OwnDevice && pair[1] == peer) && !(pair[0] == peer && pair[1] == state.OwnDevice) ||
            pair.Any(x => !MlsBindingProof.Verify(x.Binding, x.PublicKey)))
            throw new CryptographicException("Участники переписки не совпадают");
    }

    private static void Pin(string fingerprint, string? expected)
    {
        // A null expected value skips the check. Otherwise the UTF-8 bytes are compared in fixed
        // time, and a length difference also fails.
        if (expected is not null && !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(fingerprint), Encoding.UTF8.GetBytes(expected)))
            throw new CryptographicException("Отпечаток ключа собеседника не совпадает");
    }

    /// <summary>
    /// The count covers every history row of the conversation, including rows that LocalMessages
    /// hides.
    /// </summary>
    private static MessagingChatSummary Summary(MessagingState state, MessagingChat chat) => new(
        chat.ConversationId, chat.Peer.Binding.Username, chat.Fingerprint, chat.State,
        state.History.Count(x => x.ConversationId == chat.ConversationId));

    /// <summary>Records a received inbox item once, and queues its acknowledgement.</summary>
    private static MessagingState Remember(MessagingState state, InboxItem item)
    {
        // The hash of the ciphertext text is stored with the id and time, so the dedupe entry
        // records what was received without keeping the ciphertext.
        var digest = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(item.Ciphertext)));
        var seen = new MessagingSeen(item.MessageId, digest, MessagingNow, item.ConversationId);
        // Any earlier entry for the same id is removed and only the newest MaxDedupe-1 are kept
        // before appending, so the list holds at most MaxDedupe entries with this item last. The
        // acknowledgement is added only if it is not already pending.
        return state with
        {
            Dedupe = [.. state.Dedupe.Where(x => x.MessageId != item.MessageId).TakeLast(MaxDedupe - 1), seen],
            PendingAcks = state.PendingAcks.Contains(item.MessageId) ? state.PendingAcks : [.. state.PendingAcks, item.MessageId]
        };
    }

    /// <summary>
    /// Chats are matched by conversation id and keep their order. An unknown id leaves the chat
    /// list unchanged.
    /// </summary>
    private static MessagingState ReplaceChat(MessagingState state, MessagingChat chat) => state with
    {
        Chats = [.. state.Chats.Select(x => x.ConversationId == chat.ConversationId ? chat : x)]
    };

    private static void ValidateCallLease(PendingCall call, CallInfo info, string ownDeviceId, CallJoinLease lease)
    {
        var now = MessagingNow;
        // The lease must match the call and this device, name a room with the call prefix, and
        // carry a token. It must expire after now, within the lease maximum, and no later than the
        // call. Its client URL must be absolute https or wss; plain http or ws is accepted only
        // for a loopback host.
        if (lease is null || lease.CallId != call.CallId || lease.CallId != info.CallId || lease.DeviceId != ownDeviceId ||
            lease.Room is null || !lease.Room.StartsWith(CallLimits.RoomPrefix, StringComparison.Ordinal) ||
            string.IsNullOrEmpty(lease.Token) || lease.ExpiresAt <= now ||
            lease.ExpiresAt > now + CallLimits.MaximumLeaseSeconds || lease.ExpiresAt > info.ExpiresAt ||
            !Uri.TryCreate(lease.ClientUrl, UriKind.Absolute, out var url) ||
            !(url.Scheme is "https" or "wss" || url.IsLoopback && url.Scheme is "http" or "ws"))
            throw new CryptographicException("Некорректный допуск к звонку");
    }

    private void ClearCallIntent(Snapshot snapshot, string callId)
    {
        // The intent is removed only while the snapshot is still current. Here callSync is taken
        // inside stateSync.
        lock (stateSync)
        {
            CheckSnapshot(snapshot, false);
            lock (callSync) callIntents.Remove(callId);
        }
    }

    /// <summary>Removes the cached parts and verified copy of a hidden file message.</summary>
    private string CleanupHiddenMessageCache(string messageId)
    {
        // Cached parts are purged first, whether or not an attachment directory is set.
        PurgeAttachmentParts(messageId);
        string? directory;
        lock (attachmentSync) directory = attachmentDirectory;
        // Returns "none" with no directory and "complete" once the verified copy is gone
        // (File.Delete also succeeds when the file is already absent). Returns "pending" when
        // deletion fails with an IO or access error.
        if (directory is null) return "none";
        try { File.Delete(StagePath(messageId, ".verified")); return "complete"; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return "pending"; }
    }

    /// <summary>The bearer token for attachment requests, while the anchor's device and user are current.</summary>
    private string AttachmentSession(Snapshot anchor)
    {
        lock (stateSync)
        {
            CheckSnapshot(anchor, false);
            RequireAttachmentMediaPriorityLocked();
            // The device and user must be the anchor's, so a transfer started before a sign-out or
            // account switch cannot pick up the new session's token.
            if (identity.DeviceId != anchor.Identity.DeviceId || identity.UserId != anchor.Identity.UserId)
                throw new AccessChangedException("Изменился владелец передачи");
            return identity.AccessToken ?? throw new InvalidOperationException("Сначала войдите в SELSAREX");
        }
    }
}
