/*
 * Keeps deleted messages in step between this device and its chat peer through the server.
 * SyncMessageDeletions runs the steps in order: it retries leftover cache cleanups, renews a
 * short-lived deletion capability, sends queued deletion commands, polls incoming ones for ready
 * chats, applies each one and then posts signed acknowledgements. ApplyDeletion is the single
 * point where a verified command removes the message from local state, clears attachment caches
 * and queues an ack. The readiness flag and registration expiry are shared by all these paths. The
 * two public methods hold gate while they run, and attachment dictionaries are read under
 * attachmentSync.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Buffers.Text;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Numerics;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
    /// <summary>
    /// Reads server capability flags under stateSync.
    /// </summary>
    private void ApplyMessageDeleteCapabilities(JsonElement capabilities)
    {
        lock (stateSync)
        {
            // Ready only when message_delete_ready is JSON true and message_delete_version is the
            // number 1; a missing key, a string or version 2 all give false.
            messageDeleteServerReady = capabilities.TryGetProperty("message_delete_ready", out var ready) &&
                ready.ValueKind == JsonValueKind.True &&
                capabilities.TryGetProperty("message_delete_version", out var version) &&
                version.ValueKind == JsonValueKind.Number && version.TryGetInt32(out var parsed) && parsed == 1;
            // Clearing the expiry makes the next RegisterMessageDeletion request a new capability
            // instead of trusting an old one.
            if (!messageDeleteServerReady) messageDeleteRegisteredUntil = 0;
        }
    }
    /// <summary>
    /// Obtains a signed deletion capability from the server unless the current one still has over a
    /// minute left, and returns a recaptured snapshot when it registers.
    /// </summary>
    private async Task<Snapshot> RegisterMessageDeletion(
        Snapshot snapshot,
        CancellationToken ct)
    {
        // Example: with registration valid until 1000, a call at 939 returns early, while one at
        // 940 registers again.
        if (messageDeleteRegisteredUntil > MessagingNow + 60) return snapshot;
        using var key = ImportKey(snapshot.Identity.PrivateKey);
        // The capability is signed with the identity private key and stamped with the current Unix
        // time.
        var capability = MessageDeletionProof.Capability(key, snapshot.Identity.DeviceId!, MessagingNow);
        var value = ReadMessaging<MessageDeletionAvailability>(await RequestSnapshot(snapshot, "POST",
            "message-deletions/capability", capability, true, false, ct));
        // The expiry must lie in (now, now + 120]; a past expiry or one more than two minutes
        // ahead is rejected.
        if (value.Version != 1 || !value.Ready || value.ExpiresAt <= MessagingNow ||
            value.ExpiresAt > MessagingNow + 120) throw new IOException("Некорректная capability удаления.");
        lock (stateSync)
        {
            CheckSnapshot(snapshot, false);
            messageDeleteServerReady = true;
            messageDeleteRegisteredUntil = value.ExpiresAt;
            return Capture(false);
        }
    }
    /// <summary>
    /// Finds the single chat whose keys are confirmed; a missing or unconfirmed chat throws, and so
    /// does a duplicate match, through SingleOrDefault.
    /// </summary>
    private static MessagingChat DeletionChat(MessagingState state, string cid)
    {
        return state.Chats.SingleOrDefault(x => x.ConversationId == cid && x.State == "ready" && x.Conversation is not null)
            ?? throw new InvalidOperationException("Сначала подтвердите ключи переписки.");
    }
    /// <summary>
    /// Checks a deletion command against the local pair of devices before it may change anything.
    /// </summary>
    private static void VerifyDeletion(Snapshot snapshot, MessageDeletionCommand c)
    {
        var local = Prepared(snapshot);
        var chat = DeletionChat(local, c.ConversationId);
        var own = local.OwnDevice.Binding.DeviceId;
        var other = chat.Peer.Binding.DeviceId;
        // Rejects commands dated over 300 seconds ahead, an actor outside the pair, an
        // OtherDeviceId that is not the opposite device, an original sender outside the pair, or a
        // bad signature checked with the actor's own public key.
        if (c.CreatedAt > MessagingNow + 300 || !new[] { own, other }.Contains(c.ActorDeviceId, StringComparer.Ordinal) ||
            c.OtherDeviceId != (c.ActorDeviceId == own ? other : own) ||
            !new[] { own, other }.Contains(c.OriginalSenderDeviceId, StringComparer.Ordinal) ||
            !MessageDeletionProof.Verify(c, c.ActorDeviceId == own ? local.OwnDevice.PublicKey : chat.Peer.PublicKey))
            throw new CryptographicException("Подпись/пара удаления не подтверждена.");
        // An unknown message passes, because a deletion may arrive for a message this device never
        // stored.
        var message = local.History.SingleOrDefault(x => x.ConversationId == c.ConversationId && x.MessageId == c.MessageId);
        // A stored target must be a kind ReplyKind accepts, and its sender (this device for
        // outgoing, the peer otherwise) must equal OriginalSenderDeviceId.
        if (message is not null && (!ReplyKind(message.Kind) ||
            (message.Direction == "outgoing" ? own : other) != c.OriginalSenderDeviceId))
            throw new CryptographicException("Target удаления не совпадает с историей.");
    }
    /// <summary>
    /// Verifies and applies one deletion command; running it again with an identical command leaves
    /// the result unchanged and queues no second ack.
    /// </summary>
    private Snapshot ApplyDeletion(Snapshot snapshot, MessageDeletionCommand c)
    {
        VerifyDeletion(snapshot, c);
        var state = Prepared(snapshot);
        var local = Deletions(state);
        var applied = local.Applied.SingleOrDefault(x => x.EventId == c.EventId);
        // The same EventId with a different digest means the event content changed, so it is
        // refused.
        if (applied is not null && MessageDeletionProof.Digest(applied) != MessageDeletionProof.Digest(c))
            throw new CryptographicException("Event удаления изменён.");
        // The 10000 limit counts only new events; replays of known ones still pass when the list
        // is full.
        if (applied is null && local.Applied.Length >= 10000) throw new InvalidOperationException("Лимит локальных удалений заполнен.");
        var target = state.History.SingleOrDefault(x => x.MessageId == c.MessageId && x.ConversationId == c.ConversationId);
        var file = target?.Kind == "file";
        // Cleanup is owed for files, for targets not in history and for events still waiting on
        // earlier cleanup.
        var cacheOwed = file || target is null ||
            (local.CleanupPending ?? []).Contains(c.EventId, StringComparer.Ordinal);
        // On first application this records whether the message was actually seen locally; on
        // replay the earlier answer is kept from Observed.
        var targetObserved = applied is null
            ? target is not null
            : (local.Observed ?? []).Contains(c.EventId, StringComparer.Ordinal);
        // Removes every trace of the message: history entry, replies pointing to it, queued sends,
        // held inbox items, reactions and queued deletions, and adds a local tombstone.
        state = state with
        {
            History = state.History.Where(x => x.ConversationId != c.ConversationId || x.MessageId != c.MessageId)
                .Select(x => ClearReplyTo(x, c.ConversationId, c.MessageId)).ToArray(),
            Outbox = state.Outbox.Where(x => x.Request.ConversationId != c.ConversationId || x.Request.MessageId != c.MessageId).ToArray(),
            HeldInbox = Held(state).Where(x => x.ConversationId != c.ConversationId || x.MessageId != c.MessageId).ToArray(),
            Reactions = Reactions(state).Where(x => x.ConversationId != c.ConversationId ||
                x.TargetMessageId != c.MessageId).ToArray(),
            LocalMessageTombstones = HideMessage(state.LocalMessageTombstones, c.ConversationId, c.MessageId),
            MessageDeletions = local with
            {
                Outbox = local.Outbox.Where(x => x.ConversationId != c.ConversationId || x.MessageId != c.MessageId).ToArray(),
                Applied = applied is null ? [.. local.Applied, c] : local.Applied,
                CleanupPending = cacheOwed
                    ? (local.CleanupPending ?? []).Append(c.EventId).Distinct(StringComparer.Ordinal).ToArray()
                    : local.CleanupPending,
                Observed = targetObserved
                    ? (local.Observed ?? []).Append(c.EventId).Distinct(StringComparer.Ordinal).ToArray()
                    : local.Observed
            }
        };
        // The state is committed before attachment work, so the message is already gone even if
        // the cache steps below fail.
        snapshot = CommitMessaging(snapshot, state);
        bool activeAttachment;
        // Both in-flight and partial caches count as active.
        lock (attachmentSync) activeAttachment = activeAttachments.ContainsKey(c.MessageId) ||
            partialAttachmentCaches.ContainsKey(c.MessageId);
        // A file target or any active transfer is marked purged and cancelled so no further bytes
        // land in the cache.
        if (file || activeAttachment)
        {
            MarkPurgedAttachmentCache(c.MessageId);
            CancelAttachmentTransfer(c.MessageId);
        }
        string? directory;
        lock (attachmentSync) directory = attachmentDirectory;
        // Status is "pending" when a transfer is active or no directory is set yet, the result of
        // CleanupHiddenMessageCache when cleanup is owed, otherwise "none".
        var status = activeAttachment || (cacheOwed && directory is null) ? "pending" :
            cacheOwed ? CleanupHiddenMessageCache(c.MessageId) : "none";
        // Reread from the committed snapshot so the ack update builds on the state just written.
        local = Deletions(Prepared(snapshot));
        // One ack per event; a replayed event that already has a queued ack skips this block.
        if (!local.PendingAcks.Any(a => a.EventId == c.EventId))
        {
            // At most 64 acks may wait; the 65th new deletion throws here after its state change
            // is committed.
            if (local.PendingAcks.Length >= 64) throw new InvalidOperationException("Очередь ACK удаления заполнена.");
            using var key = ImportKey(snapshot.Identity.PrivateKey);
            // The signed ack carries the cleanup status and whether the target was observed.
            var ack = MessageDeletionProof.Applied(key, c, snapshot.Identity.DeviceId!, MessagingNow, status, targetObserved);
            // A "pending" event stays in CleanupPending for RetryMessageDeletionCaches; any other
            // status removes it.
            snapshot = CommitMessaging(snapshot, Prepared(snapshot) with
            {
                MessageDeletions = local with
                {
                    PendingAcks = [.. local.PendingAcks, ack],
                    CleanupPending = status == "pending"
                        ? local.CleanupPending
                        : (local.CleanupPending ?? []).Where(x => x != c.EventId).ToArray()
                }
            });
        }
        return snapshot;
    }
    /// <summary>
    /// Retries cache cleanup for up to eight pending events per call and needs an attachment
    /// directory to do anything.
    /// </summary>
    private Snapshot RetryMessageDeletionCaches(Snapshot snapshot)
    {
        var state = Prepared(snapshot);
        var local = Deletions(state);
        string? directory;
        lock (attachmentSync) directory = attachmentDirectory;
        if (directory is null) return snapshot;
        var completed = new HashSet<string>(StringComparer.Ordinal);
        // Events past the first eight stay queued for later calls.
        foreach (var id in (local.CleanupPending ?? []).Take(8))
        {
            // Each pending id is looked up in Applied, where ApplyDeletion placed it.
            var command = local.Applied.Single(c => c.EventId == id);
            bool active;
            lock (attachmentSync)
                active = activeAttachments.ContainsKey(command.MessageId) ||
                    partialAttachmentCaches.ContainsKey(command.MessageId);
            // Active transfers are only cancelled here; their event stays pending until a later
            // pass can clean the cache.
            if (active)
            {
                MarkPurgedAttachmentCache(command.MessageId);
                CancelAttachmentTransfer(command.MessageId);
            }
            else if (CleanupHiddenMessageCache(command.MessageId) == "complete") completed.Add(id);
        }
        // Only events whose cleanup returned "complete" leave the list; with none complete the
        // snapshot is returned uncommitted.
        return completed.Count == 0 ? snapshot : CommitMessaging(snapshot, state with
        {
            MessageDeletions = local with
            {
                CleanupPending = (local.CleanupPending ?? []).Where(x => !completed.Contains(x)).ToArray()
            }
        });
    }
    /// <summary>
    /// Posts up to eight queued acks, removing each from the queue only after the server accepts
    /// it.
    /// </summary>
    private async Task<Snapshot> FlushMessageDeletionAcks(Snapshot snapshot, CancellationToken ct)
    {
        foreach (var ack in Deletions(Prepared(snapshot)).PendingAcks.Take(8))
        {
            try
            {
                // A response with Acknowledged false raises IOException, which stops the loop and
                // keeps this ack and later ones queued.
                if (!ReadMessaging<MessageDeletionAcknowledged>(await RequestSnapshot(snapshot, "POST",
                    "message-deletions/ack", ack, true, false, ct)).Acknowledged)
                    throw new IOException("ACK удаления не принят.");
            }
            catch (ApiFailure e) when (e.Code == "NOT_FOUND") { }
            // NOT_FOUND also lands here, so an ack the server no longer knows is dropped rather
            // than retried.
            var state = Prepared(snapshot);
            snapshot = CommitMessaging(snapshot, state with
            {
                MessageDeletions = Deletions(state) with
                {
                    PendingAcks = Deletions(state).PendingAcks.Where(x => x.EventId != ack.EventId).ToArray()
                }
            });
        }
        return snapshot;
    }
    /// <summary>
    /// Sends queued outgoing deletions; strict makes errors reach the caller and onlyEventId limits
    /// the run to one command.
    /// </summary>
    private async Task<Snapshot> FlushMessageDeletions(
        Snapshot snapshot,
        CancellationToken ct,
        bool strict = false,
        string? onlyEventId = null)
    {
        // The outbox is copied to an array first, so commits inside the loop do not alter the
        // iteration.
        foreach (var command in Deletions(Prepared(snapshot)).Outbox
            .Where(x => onlyEventId is null || x.EventId == onlyEventId).ToArray())
        {
            MessageDeletionReceipt value;
            try
            {
                value = ReadMessaging<MessageDeletionReceipt>(await RequestSnapshot(
                    snapshot, "POST", $"conversations/{command.ConversationId}/message-deletions",
                    command, true, false, ct));
            }
            catch (ApiFailure e) when (e.Code == "MESSAGING_QUOTA")
            {
                // Without strict, a quota failure ends the run and leaves the command and all
                // later ones queued for the next sync.
                if (!strict) break;
                var state = Prepared(snapshot);
                // In strict mode the command is taken off the outbox and the quota error is
                // rethrown.
                CommitMessaging(snapshot, state with
                {
                    MessageDeletions = Deletions(state) with
                    {
                        Outbox = Deletions(state).Outbox.Where(x => x.EventId != command.EventId).ToArray()
                    }
                });
                throw;
            }
            catch (ApiFailure e) when (e.Code is "NOT_FOUND" or "MESSAGE_DELETE_PEER_UNSUPPORTED" or "INVALID_MESSAGE_DELETE")
            {
                // Commands the server rejects outright are dropped from the outbox, since sending
                // them again would meet the same answer.
                var state = Prepared(snapshot);
                snapshot = CommitMessaging(snapshot, state with
                {
                    MessageDeletions = Deletions(state) with
                    {
                        Outbox = Deletions(state).Outbox.Where(x => x.EventId != command.EventId).ToArray()
                    }
                });
                if (strict) throw;
                continue;
            }
            // The server's returned command must target the same conversation, message and
            // original sender as the one sent.
            if (value.Command.ConversationId != command.ConversationId ||
                value.Command.MessageId != command.MessageId ||
                value.Command.OriginalSenderDeviceId != command.OriginalSenderDeviceId)
                throw new CryptographicException("Сервер вернул другое удаление.");
            // The server's copy is applied, so its signature and pair checks run in ApplyDeletion.
            snapshot = ApplyDeletion(snapshot, value.Command);
        }
        return snapshot;
    }
    /// <summary>
    /// Runs one full deletion sync round in the order the server protocol expects.
    /// </summary>
    private async Task<Snapshot> SyncMessageDeletions(Snapshot snapshot, CancellationToken ct)
    {
        // Cache retries run even when the server does not support deletion.
        snapshot = RetryMessageDeletionCaches(snapshot);
        if (!messageDeleteServerReady) return snapshot;
        try
        {
            snapshot = await RegisterMessageDeletion(snapshot, ct);
            snapshot = await FlushMessageDeletions(snapshot, ct);
            // Only chats with confirmed keys are polled.
            var ids = Prepared(snapshot).Chats.Where(c => c.State == "ready" && c.Conversation is not null)
                .Select(c => c.ConversationId).ToArray();
            if (ids.Length != 0)
            {
                var batch = ReadMessaging<MessageDeletionBatch>(await RequestSnapshot(
                    snapshot, "POST", "message-deletions/poll", new MessageDeletionPoll(ids),
                    true, false, ct));
                // A batch must be present, hold at most eight items and repeat no EventId.
                if (batch.Items is null || batch.Items.Count > 8 ||
                    batch.Items.Select(x => x.EventId).Distinct(StringComparer.Ordinal).Count() != batch.Items.Count)
                    throw new IOException("Некорректная очередь удалений.");
                foreach (var command in batch.Items)
                {
                    // A command for a chat that was not asked for is refused before anything is
                    // applied.
                    if (!ids.Contains(command.ConversationId, StringComparer.Ordinal))
                        throw new CryptographicException("Удаление вне запрошенных чатов.");
                    snapshot = ApplyDeletion(snapshot, command);
                }
            }
            // Acks queued by the applications above are sent in the same round.
            return await FlushMessageDeletionAcks(snapshot, ct);
        }
        catch (ApiFailure e) when (e.Code == "NOT_FOUND" || e.Code == "E2EE_NOT_READY")
        {
            // These codes turn deletion support off until capabilities report it ready again, and
            // the current state is recaptured.
            messageDeleteServerReady = false;
            messageDeleteRegisteredUntil = 0;
            return Capture(false);
        }
    }
    /// <summary>
    /// Asks the server whether deletion is available in one confirmed chat, registering a
    /// capability first when needed.
    /// </summary>
    public async Task<MessageDeletionAvailability> MessageDeleteAvailability(
        string conversationId,
        CancellationToken ct = default)
    {
        RequireId(conversationId);
        using var timeout = MessagingTimeout(ct);
        // The gate serializes this call with the client's other gated operations; the timeout also
        // bounds the wait.
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            // Throws unless the chat exists with confirmed keys.
            DeletionChat(Prepared(snapshot), conversationId);
            try
            {
                snapshot = await RegisterMessageDeletion(snapshot, timeout.Token);
                var value = ReadMessaging<MessageDeletionAvailability>(await RequestSnapshot(
                    snapshot, "GET", $"conversations/{conversationId}/message-deletions/availability",
                    null, true, false, timeout.Token));
                // Version must be 1; the expiry window is checked only when Ready is true, so a
                // not-ready answer may carry any expiry.
                if (value.Version != 1 || (value.Ready && (value.ExpiresAt <= MessagingNow ||
                    value.ExpiresAt > MessagingNow + 120)))
                    throw new IOException("Некорректная готовность удаления.");
                return value;
            }
            catch (ApiFailure e) when (e.Code == "NOT_FOUND" || e.Code == "E2EE_NOT_READY")
            {
                messageDeleteServerReady = false;
                messageDeleteRegisteredUntil = 0;
                // The server cannot do deletion, so a not-ready result with zero expiry is
                // returned.
                return new MessageDeletionAvailability(1, false, 0);
            }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Fetches the server receipt for a locally applied deletion and reports how far both devices
    /// have applied it.
    /// </summary>
    public async Task<MessageDeletionView> MessageDeletionStatus(
        string conversationId,
        string eventId,
        CancellationToken ct = default)
    {
        RequireId(conversationId);
        RequireId(eventId);
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var state = Prepared(snapshot);
            // Only events this device has already applied can be queried.
            var local = Deletions(state).Applied.SingleOrDefault(x => x.ConversationId == conversationId && x.EventId == eventId)
                ?? throw new InvalidOperationException("Удаление не найдено.");
            var value = ReadMessaging<MessageDeletionReceipt>(await RequestSnapshot(
                snapshot, "GET", $"conversations/{conversationId}/message-deletions/{eventId}",
                null, true, false, timeout.Token));
            VerifyDeletion(snapshot, value.Command);
            // The receipt must hold the same event as the local copy, with at most two acks from
            // distinct devices.
            if (MessageDeletionProof.Digest(value.Command) != MessageDeletionProof.Digest(local) ||
                value.Applied is null || value.Applied.Count > 2 ||
                value.Applied.Select(x => x.DeviceId).Distinct(StringComparer.Ordinal).Count() != value.Applied.Count)
                throw new CryptographicException("Receipt удаления изменён.");
            var chat = DeletionChat(state, conversationId);
            var own = state.OwnDevice.Binding.DeviceId;
            var peer = chat.Peer.Binding.DeviceId;
            // Each ack must name this event and digest, be dated no more than 300 seconds ahead,
            // come from one of the two devices and carry a valid signature.
            foreach (var ack in value.Applied)
                if (ack.EventId != eventId || ack.EventDigest != MessageDeletionProof.Digest(local) ||
                    ack.AppliedAt > MessagingNow + 300 ||
                    !new[] { own, peer }.Contains(ack.DeviceId, StringComparer.Ordinal) ||
                    !MessageDeletionProof.Verify(ack, ack.DeviceId == own ? state.OwnDevice.PublicKey : chat.Peer.PublicKey))
                    throw new CryptographicException("ACK собеседника не подтверждён.");
            // Example: two acks that both observed the target give "both-applied"; any ack without
            // observation gives "unproven-target"; one observing ack or no acks give
            // "pending-peer".
            var both = value.Applied.Count == 2 && value.Applied.All(a => a.TargetObserved);
            // The peer flag is true only when the peer's own ack saw the target.
            return new MessageDeletionView(eventId, conversationId, local.MessageId,
                both ? "both-applied" : value.Applied.Any(a => !a.TargetObserved) ? "unproven-target" : "pending-peer",
                true, value.Applied.Any(a => a.DeviceId == peer && a.TargetObserved), true);
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Current time in whole Unix seconds, the unit used by every expiry and timestamp check here.
    /// </summary>
    private static long MessagingNow => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    private static string MessagingId()
    {
        // The "N" format gives 32 lowercase hex digits, the form RequireId accepts.
        return Guid.NewGuid().ToString("N");
    }
    private static void RequireId(string value)
    {
        // Exactly 32 lowercase hex characters; \A and \z also reject a trailing newline, and upper
        // case fails.
        if (value is null || !Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant))
            throw new ArgumentException("Некорректный идентификатор");
    }
    private static void RequireUsername(string? value)
    {
        UsernamePolicy.NormalizeDisplay(value, false);
    }
    /// <summary>
    /// Decodes base64 from the server with a byte limit and requires the canonical encoding.
    /// </summary>
    private static byte[] Decode(string value, int maximum)
    {
        // The length check runs before decoding: for maximum 32 the cap is (32 + 2) / 3 * 4 = 44
        // characters.
        if (value is null || value.Length == 0 || value.Length > (maximum + 2) / 3 * 4)
            throw new IOException("Некорректный размер ответа сервера");
        var bytes = Convert.FromBase64String(value);
        // Re-encoding must give the same text, so padding or other variants that decode to the
        // same bytes are refused.
        if (bytes.Length == 0 || bytes.Length > maximum || Convert.ToBase64String(bytes) != value)
            throw new IOException("Некорректное бинарное поле сервера");
        return bytes;
    }
    /// <summary>
    /// Checks a loaded messaging state's version, required parts and size limits, then runs each
    /// feature's own checks.
    /// </summary>
    private static void ValidateMessagingState(MessagingState? state)
    {
        // No messaging state yet is valid.
        if (state is null) return;
        // HeldInbox may be null; every other listed collection must exist and stay within its
        // limit.
        if (state.Version != 1 || state.NativeSnapshot is null || state.NativeSnapshot.Length is < 1 or > MaxNativeSnapshot ||
            state.OwnDevice is null || state.Packages is null || state.Packages.Length > 16 ||
            state.Chats is null || state.Chats.Length > MaxChats || state.PendingStarts is null ||
            state.PendingStarts.Length > MaxChats || state.Outbox is null || state.Outbox.Length > MaxOutbox ||
            state.History is null || state.History.Length > MaxHistory || state.Dedupe is null ||
            state.Dedupe.Length > MaxDedupe || state.PendingAcks is null || state.PendingAcks.Length > MaxDedupe ||
            state.HeldInbox?.Length > 64)
            throw new CryptographicException("Некорректное защищённое состояние переписки");
        ValidateAlarmState(state);
        ValidateAttachmentState(state);
        ValidateCalls(state);
        ValidateReactionState(state);
        ValidateMessageActions(state);
        ValidateMessageDeletions(state);
    }
    /// <summary>
    /// Needs a current snapshot, native crypto and a signed-in device with an access token.
    /// </summary>
    private void RequireMessaging(Snapshot snapshot)
    {
        CheckSnapshot(snapshot, false);
        if (!NativeCryptoAvailable)
            throw new InvalidOperationException("Нативное шифрование недоступно. Переписка остановлена.");
        if (snapshot.Identity.DeviceId is null || snapshot.Identity.AccessToken is null)
            throw new InvalidOperationException("Сначала войдите в SELSAREX");
    }
    /// <summary>
    /// Throws when messaging state has not been prepared, so callers can use the result without
    /// null checks.
    /// </summary>
    private static MessagingState Prepared(Snapshot snapshot)
    {
        return snapshot.Identity.MessagingState ??
            throw new InvalidOperationException("Сначала подготовьте зашифрованную переписку");
    }
    /// <summary>
    /// Treats a missing held inbox as empty.
    /// </summary>
    private static InboxItem[] Held(MessagingState state) => state.HeldInbox ?? [];
    /// <summary>
    /// These codes are treated as transient.
    /// </summary>
    private static bool Temporary(ApiFailure e) =>
        e.Code is "RATE_LIMITED" or "IDENTITY_BUSY" or "MESSAGING_QUOTA";
    /// <summary>
    /// Decodes the device credential up to MaxErasureOutbox bytes and the signature key up to 32
    /// bytes.
    /// </summary>
    private static Selsarex.Messenger.Crypto.MlsPublicIdentity NativeIdentity(DirectoryDevice device) =>
        new(Decode(device.Binding.Credential, MaxErasureOutbox), Decode(device.Binding.SignatureKey, 32));
}
