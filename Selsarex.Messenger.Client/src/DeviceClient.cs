/*
 * Manages ALARM erasure of chats, syncs erasure commands with the server, lazily creates the
 * messaging state, and checks attachment state. A caller picks chats with SetAlarmChats, takes an
 * AlarmPurgeTicket with CaptureAlarmTicket, and CheckAlarmTicket accepts that ticket only while
 * generation, visibility and dataRevision are unchanged. PurgeChats drops the chosen conversations
 * from the native MLS snapshot and from every per-conversation list, leaving hashed tombstones.
 * SyncErasures first sends this device's own queued erase commands, then applies peer commands
 * whose signatures verify, and acknowledges them in batches of eight. Shared fields are read and
 * changed under stateSync, and SetAlarmChats also holds the gate.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
    /// <summary>
    /// Upper bound on stored tombstone hashes, enforced both when loading state
    /// (ValidateAlarmState) and when adding new ones (PurgeChats).
    /// </summary>
    private const int MaxAlarmTombstones = 4096;
    private const int MaxErasureOutbox = 128;
    /// <summary>
    /// The only ticket CheckAlarmTicket will accept; each CaptureAlarmTicket replaces it.
    /// </summary>
    private AlarmPurgeTicket? alarmTicket;
    private const int MaxAttachmentTransfers = 4;
    private const long MaxAttachmentStagedBytes = 2001000000L;
    private AttachmentHttpTransport attachmentTransport;
    private string? attachmentDirectory;
    public const string TrustedRtcDocument = "https://selsarex-rtc.local/call.html";
    private const string MediaExporterLabel = "SELSAREX_RTC_MEDIA_V1";
    private const int MaxPendingCalls = 8;
    private readonly HttpClient http;
    private readonly IDeviceVault vault;
    private LocalIdentity identity;
    private bool locked;
    private bool erased;
    private bool disposed;
    private bool fastSyncAvailable;
    /// <summary>
    /// generation, visibility and dataRevision are copied into tickets and snapshots; a change in
    /// any of them makes those older values fail the equality checks below.
    /// </summary>
    private long generation;
    private long visibility;
    private long dataRevision;
    private int mediaPreparations;
    private const int MaxLocalTombstones = 10000;
    private const int MaxQuoteBytes = 2048;
    private bool messageDeleteServerReady;
    private long messageDeleteRegisteredUntil;
    private const int MaxChats = 64;
    private const int MaxHistory = 10000;
    private const int MaxOutbox = 64;
    private const int MaxDedupe = 4096;
    private const int MaxNativeSnapshot = 16777216;
    private const int MaxApplication = 16384;
    private const int MaxReactionRows = 20000;
    private const long MaxReactionRevision = 9007199254740991L;
    private const int MaxSavedMessages = 2000;
    private HttpClient? waitHttp;
    private bool messagingWaitAvailable;
    private bool waitNativeForeground;
    private bool waitChatVisible;
    private bool messagingWaitBacklog;
    private string? messagingWaitCursor;
    private long messagingWaitEpoch;
    private long waitNotBefore;
    private WaitOperation messagingWaitOperation;

    /// <summary>
    /// These helpers read a null array in the state as empty, so callers never need null checks.
    /// </summary>
    private static string[] SelectedAlarm(MessagingState state) => state.AlarmConversationIds ?? [];
    private static string[] Tombstones(MessagingState state) => state.AlarmTombstones ?? [];
    private static ConversationErasure[] Erasures(MessagingState state) => state.ErasureOutbox ?? [];
    private static string[] ErasureAcks(MessagingState state) => state.PendingErasureAcks ?? [];
    /// <summary>
    /// A tombstone is the lowercase hex SHA-256 of a fixed prefix plus the conversation id, so it
    /// is always 64 characters and the plain id is not stored.
    /// </summary>
    private static string AlarmHash(string conversationId) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes("SELSAREX_LOCAL_ERASE_V1\n" + conversationId)));
    private static bool WasErased(MessagingState state, string conversationId)
        => Tombstones(state).Contains(AlarmHash(conversationId), StringComparer.Ordinal);
    private static void ValidateAlarmState(MessagingState state)
    {
        // Size limits are checked before any element is read, so oversized state is rejected
        // early.
        if (SelectedAlarm(state).Length > MaxChats || Tombstones(state).Length > MaxAlarmTombstones ||
            Erasures(state).Length > MaxErasureOutbox || ErasureAcks(state).Length > MaxDedupe)
            throw new CryptographicException("Некорректный размер состояния ALARM");
        foreach (string id in SelectedAlarm(state)) RequireId(id);
        // Each tombstone must have exactly the shape AlarmHash produces: 64 characters, digits or
        // lowercase a–f.
        foreach (string hash in Tombstones(state))
            if (hash == null || hash.Length != 64 || hash.Any(c => !char.IsAsciiHexDigit(c) || char.IsUpper(c)))
                throw new CryptographicException("Некорректный tombstone ALARM");
    }

    /// <summary>
    /// Setting Invalid as well as clearing the field means a caller that still holds the old ticket
    /// fails CheckAlarmTicket.
    /// </summary>
    private void InvalidateAlarmTicket()
    {
        var previous = alarmTicket;
        if (previous != null) previous.Invalid = true;
        alarmTicket = null;
    }
    private void CheckAlarmTicket(AlarmPurgeTicket ticket)
    {
        CheckAvailable();
        // A ticket passes only if it belongs to this client, is still the current ticket, the
        // client is unlocked, all three counters match the values at capture, and it is under two
        // minutes old. For example, a ticket taken at visibility 5 fails after any later capture,
        // because that capture raises visibility to 6.
        if (ticket == null || !ReferenceEquals(ticket.Owner, this) || !ReferenceEquals(alarmTicket, ticket) ||
            ticket.Invalid || locked || generation != ticket.Generation || visibility != ticket.Visibility ||
            dataRevision != ticket.Revision || Stopwatch.GetElapsedTime(ticket.IssuedAt) > TimeSpan.FromMinutes(2))
            throw new AccessChangedException("Подтверждение ALARM устарело или отменено");
    }

    public IReadOnlyList<string> ListAlarmChats()
    {
        lock (stateSync)
        {
            var snapshot = Capture(false);
            string[] selected = snapshot.Identity.MessagingState is { } state ? SelectedAlarm(state) : [];
            var notes = snapshot.Identity.SavedMessages;
            // The saved-messages conversation is not kept in AlarmConversationIds; its Alarm flag
            // makes it appear at the end of the list.
            return notes is { Alarm: true } ? selected.Append(notes.ConversationId).ToArray() : [.. selected];
        }
    }
    public void SetAlarmChats(IReadOnlyList<string> conversationIds)
    {
        // MaxChats + 1 leaves room for all 64 chats plus the saved-messages conversation.
        if (conversationIds == null || conversationIds.Count > MaxChats + 1)
            throw new ArgumentException("Некорректный список ALARM");
        var requested = conversationIds.Distinct(StringComparer.Ordinal).ToArray();
        foreach (var id in requested) RequireId(id);
        // Wait(0) returns false at once instead of queueing behind a running operation.
        if (!gate.Wait(0)) throw new InvalidOperationException("Дождитесь текущей операции");
        try
        {
            var snapshot = Capture(false);
            var state = snapshot.Identity.MessagingState;
            var notes = snapshot.Identity.SavedMessages;
            // The saved-messages id is taken out here and stored as a flag on SavedMessages
            // instead.
            var selected = requested.Where(id => id != notes?.ConversationId).ToArray();
            // Every selected id must match a chat whose Conversation is already set; chats still
            // being created are rejected.
            if (selected.Any(id => state == null || !state.Chats.Any(chat =>
                chat.ConversationId == id && chat.Conversation != null)))
                throw new ArgumentException("ALARM доступен после завершения создания переписки");
            // The selection is replaced as a whole, so any id left out of the request is removed
            // from ALARM.
            CommitLocal(snapshot, snapshot.Identity with
            {
                MessagingState = state == null ? null : state with { AlarmConversationIds = selected },
                SavedMessages = notes == null ? null : notes with { Alarm = requested.Contains(notes.ConversationId, StringComparer.Ordinal) }
            });
        }
        finally { gate.Release(); }
    }
    public AlarmPurgeTicket CaptureAlarmTicket()
    {
        lock (stateSync)
        {
            Capture(false);
            InvalidateAlarmTicket();
            // Raising visibility makes any earlier ticket or snapshot that compares against the
            // old value fail its check.
            visibility++;
            var ticket = new AlarmPurgeTicket(this, generation, visibility, dataRevision);
            alarmTicket = ticket;
            return ticket;
        }
    }
    public void CancelAlarmPurge(AlarmPurgeTicket ticket)
    {
        // Cancelling a ticket that is no longer current does nothing.
        lock (stateSync) if (ReferenceEquals(alarmTicket, ticket)) InvalidateAlarmTicket();
    }
    private static MessagingState PurgeChats(MessagingState state, HashSet<string> ids)
    {
        // New hashes are merged with existing ones and duplicates removed before the limit check,
        // so purging a chat a second time does not use up capacity.
        var tombstones = Tombstones(state).Concat(ids.Select(AlarmHash)).Distinct(StringComparer.Ordinal).ToArray();
        if (tombstones.Length > MaxAlarmTombstones)
            throw new InvalidOperationException("Достигнут предел локальных tombstone");
        // The native MLS state is rebuilt from the stored snapshot, groups are forgotten in it,
        // and it is exported again below.
        using var core = MlsNativeClient.Import(state.NativeSnapshot);
        foreach (var chat in state.Chats.Where(x => ids.Contains(x.ConversationId)))
        {
            var id = chat.Conversation?.GroupId ?? chat.PendingCreate?.GroupId;
            if (id != null)
            {
                var group = Decode(id, MessagingLimits.MaximumGroupIdBytes);
                // For a pending contact with a stored welcome, the group is first joined from that
                // welcome and then forgotten like the others.
                if (chat.State == "pending-contact" && chat.PendingWelcome is { } pending &&
                    chat.Conversation is { } c)
                    core.JoinGroup(group, Decode(pending.Ciphertext, MessagingLimits.MaximumWireBytes),
                    [NativeIdentity(c.Initiator), NativeIdentity(c.Recipient)]);
                core.ForgetGroup(group);
            }
        }
        // Gathers the message ids from history, outbox, held inbox and pending welcomes of the
        // purged chats; dedupe entries and pending acks are pruned by these ids.
        var removedMessages = state.History.Where(x => ids.Contains(x.ConversationId)).Select(x => x.MessageId)
            .Concat(state.Outbox.Where(x => ids.Contains(x.Request.ConversationId)).Select(x => x.Request.MessageId))
            .Concat(Held(state).Where(x => ids.Contains(x.ConversationId)).Select(x => x.MessageId))
            .Concat(state.Chats.Where(x => ids.Contains(x.ConversationId) && x.PendingWelcome != null)
                .Select(x => x.PendingWelcome!.MessageId)).ToHashSet(StringComparer.Ordinal);
        // A dedupe entry with no conversation id is kept unless its message id is among the
        // removed ones.
        var dedupe = state.Dedupe.Where(x => (x.ConversationId == null || !ids.Contains(x.ConversationId)) &&
            !removedMessages.Contains(x.MessageId)).ToArray();
        // Returns a new state record in which every conversation-keyed collection has the purged
        // ids filtered out.
        return state with
        {
            NativeSnapshot = ExportMessaging(core),
            Chats = state.Chats.Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            PendingStarts = state.PendingStarts.Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            Outbox = state.Outbox.Where(x => !ids.Contains(x.Request.ConversationId)).ToArray(),
            History = state.History.Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            HeldInbox = Held(state).Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            Dedupe = dedupe,
            PendingAcks = state.PendingAcks.Where(x => !removedMessages.Contains(x)).ToArray(),
            AlarmConversationIds = SelectedAlarm(state).Where(x => !ids.Contains(x)).ToArray(),
            AlarmTombstones = tombstones,
            AttachmentTransfers = Transfers(state).Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            PendingCalls = Calls(state).Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            Reactions = Reactions(state).Where(x => !ids.Contains(x.ConversationId)).ToArray(),
            MessageDeletions = PruneMessageDeletions(state, ids)
        };
    }
    private Snapshot CommitErasure(Snapshot snapshot, MessagingState state, bool allowLocked)
    {
        // When unlocked, the normal commit path is used. The locked path below writes to storage
        // but keeps only a stripped identity in memory.
        if (!allowLocked) return CommitMessaging(snapshot, state);
        ValidateMessagingState(state);
        lock (stateSync)
        {
            CheckAvailable();
            // While locked, the erase goes through only if the client is still locked and neither
            // generation nor visibility has changed.
            if (!locked || generation != snapshot.Generation || visibility != snapshot.Visibility)
                throw new AccessChangedException("Контекст ALARM изменился");
            LocalIdentity next = snapshot.Identity with { MessagingState = state };
            Persist(next);
            // After persisting, the in-memory identity holds no private key, token, messaging
            // state, saved messages or folders; the returned Snapshot still carries the full
            // identity.
            identity = next with { PrivateKey = "", AccessToken = null, MessagingState = null,
                PendingOwnerPair = null, SavedMessages = null, ContactFolders = null };
            return new Snapshot(next, generation, visibility);
        }
    }
    private async Task<Snapshot> SendErasure(Snapshot snapshot, ConversationErasure command, bool allowLocked,
        CancellationToken ct)
    {
        // The locked context is checked before the network request so a stale erase is not sent.
        if (allowLocked)
            lock (stateSync)
            {
                CheckAvailable();
                if (!locked || generation != snapshot.Generation || visibility != snapshot.Visibility)
                    throw new AccessChangedException("Контекст ALARM изменился");
            }
        var receipt = ReadMessaging<ErasureReceipt>(await RequestSnapshot(snapshot, "POST",
            $"conversations/{command.ConversationId}/erase", command, true, allowLocked, ct));
        // The receipt must name the same conversation, and its event id must match unless the
        // server reports the conversation as already erased.
        if (receipt.ConversationId != command.ConversationId ||
            (!receipt.AlreadyErased && receipt.EventId != command.EventId))
            throw new CryptographicException("Неверное подтверждение удаления");
        var prepared = Prepared(snapshot);
        // Only the confirmed command leaves the outbox; other queued commands stay.
        var outbox = Erasures(prepared).Where(x => x.EventId != command.EventId).ToArray();
        return CommitErasure(snapshot, prepared with { ErasureOutbox = outbox }, allowLocked);
    }
    private async Task<Snapshot> SyncErasures(Snapshot snapshot, CancellationToken ct,
        ErasureBatch? knownBatch = null)
    {
        foreach (var command in Erasures(Prepared(snapshot)).ToArray())
        {
            // On NOT_FOUND the command stays queued and the loop moves on. On a temporary failure
            // the remaining commands are left for a later sync. Any other error propagates.
            try { snapshot = await SendErasure(snapshot, command, false, ct); }
            catch (ApiFailure e) when (e.Code == "NOT_FOUND") { }
            catch (ApiFailure e) when (Temporary(e)) { break; }
        }
        // Pending acks are flushed before a new batch is fetched.
        snapshot = await FlushErasureAcks(snapshot, ct);
        var batch = knownBatch ?? ReadMessaging<ErasureBatch>(await RequestSnapshot(
            snapshot, "GET", "erasures", null, true, false, ct));
        // A batch with a null list or more than 8 commands is rejected as a whole.
        if (batch.Items == null || batch.Items.Count > 8) throw new IOException("Некорректная очередь удаления");
        foreach (var command in batch.Items)
        {
            RequireId(command.EventId); RequireId(command.ConversationId); RequireId(command.SenderDeviceId);
            RequireId(command.RecipientDeviceId);
            var state = Prepared(snapshot);
            // Each command must be version 1, have a positive CreatedAt, be addressed to this
            // device, and come from a different device.
            if (command.Version != 1 || command.CreatedAt <= 0 || command.RecipientDeviceId != state.OwnDevice.Binding.DeviceId ||
                command.SenderDeviceId == command.RecipientDeviceId)
                throw new CryptographicException("Команда удаления адресована другому устройству");
            var peer = state.Chats.FirstOrDefault(x => x.ConversationId == command.ConversationId)?.Peer
                    ?? state.PendingStarts.FirstOrDefault(x => x.ConversationId == command.ConversationId)?.Peer;
            // If the conversation is known as a chat or a pending start, the sender must be that
            // peer's device and the proof must verify against the peer's public key.
            if (peer != null && (command.SenderDeviceId != peer.Binding.DeviceId ||
                !ErasureProof.Verify(command, peer.PublicKey)))
                throw new CryptographicException("Подпись собеседника под командой удаления не подтверждена");
            // For an unknown conversation there is nothing to purge, so the command is only queued
            // for acknowledgement.
            if (peer == null)
            {
                var acks = ErasureAcks(state).Append(command.EventId).Distinct(StringComparer.Ordinal).ToArray();
                if (acks.Length > MaxDedupe) throw new InvalidOperationException("Очередь подтверждений удаления заполнена");
                snapshot = CommitMessaging(snapshot, state with { PendingErasureAcks = acks });
                continue;
            }
            var purged = PurgeChats(state, [command.ConversationId]);
            var purgeAcks = ErasureAcks(purged).Append(command.EventId).Distinct(StringComparer.Ordinal).ToArray();
            if (purgeAcks.Length > MaxDedupe) throw new InvalidOperationException("Очередь подтверждений удаления заполнена");
            purged = purged with { PendingErasureAcks = purgeAcks };
            snapshot = CommitMessaging(snapshot, purged);
            // Cleanup runs after the commit and compares the old state with the purged one.
            CleanupPurgedAttachments(state, purged); CleanupCallMedia(purged);
            // The old native snapshot bytes are zeroed once the new one is committed, unless both
            // are the same array.
            if (!ReferenceEquals(state.NativeSnapshot, purged.NativeSnapshot))
                CryptographicOperations.ZeroMemory(state.NativeSnapshot);
        }
        return await FlushErasureAcks(snapshot, ct);
    }
    private async Task<Snapshot> FlushErasureAcks(Snapshot snapshot, CancellationToken ct)
    {
        // Sends acks eight at a time until none remain; for example, 20 pending ids go out as
        // requests of 8, 8 and 4. Every id sent is removed whatever count the server returns, so
        // the loop always ends.
        while (ErasureAcks(Prepared(snapshot)).Length != 0)
        {
            var ids = ErasureAcks(Prepared(snapshot)).Take(8).ToArray();
            var result = ReadMessaging<InboxAckResult>(await RequestSnapshot(snapshot, "POST", "erasures/ack",
                new AckInboxRequest(ids), true, false, ct));
            // The reported count must lie between 0 and the number of ids sent.
            if (result.Acknowledged < 0 || result.Acknowledged > ids.Length) throw new IOException("Неверное подтверждение удаления");
            var acknowledged = ids.ToHashSet(StringComparer.Ordinal);
            snapshot = CommitMessaging(snapshot, Prepared(snapshot) with
            {
                PendingErasureAcks = ErasureAcks(Prepared(snapshot)).Where(x => !acknowledged.Contains(x)).ToArray()
            });
        }
        return snapshot;
    }
    private async Task<Snapshot> EnsureMessagingState(Snapshot snapshot, CancellationToken ct)
    {
        // The messaging state is created only once; if it already exists the snapshot is returned
        // unchanged.
        if (snapshot.Identity.MessagingState != null) return snapshot;
        var me = await RequestSnapshot(snapshot, "GET", "me", null, true, false, ct);
        var userId = me.GetProperty("userId").GetString();
        // The server's view of the session must match the stored device id and username before any
        // keys are created.
        if (me.GetProperty("deviceId").GetString() != snapshot.Identity.DeviceId ||
            me.GetProperty("username").GetString() != snapshot.Identity.Username)
            throw new CryptographicException("Сессия не соответствует устройству");
        using var ownerKey = ImportKey(snapshot.Identity.PrivateKey);
        // A new MLS client is created from the user and device ids, and the binding proof signs
        // its signature key with the owner key.
        using var core = MlsNativeClient.Create(MlsBindingProof.CredentialBytes(userId!,
            snapshot.Identity.DeviceId));
        var binding = MlsBindingProof.Create(ownerKey, userId!, snapshot.Identity.Username,
            snapshot.Identity.DeviceId, core.GetIdentity().SignatureKey);
        // The initial state is version 1 with empty collections, and every optional field is null.
        var messaging = new MessagingState(1, ExportMessaging(core), new DirectoryDevice(
            Convert.ToBase64String(ownerKey.ExportSubjectPublicKeyInfo()), binding), [], [], [], [], [], [], [], null, null, null, null, null, null, null, null, null, null);
        return CommitMessaging(snapshot, messaging, userId);
    }
    public bool CanExportAttachment(string messageId, string conversationId, long uiVisibility)
    {
        // Export is allowed only while the client is unlocked, not erased or disposed, the UI
        // visibility matches, the chat is ready, and the message is a file in that conversation.
        lock (stateSync) return !locked && !erased && !disposed && visibility == uiVisibility && !AttachmentMediaPriorityLocked() && identity.MessagingState is { } state &&
            state.Chats.Any(x => x.ConversationId == conversationId && x.State == "ready") &&
            state.History.Any(x => x.MessageId == messageId && x.ConversationId == conversationId && x.Kind == "file");
    }
    private static PendingAttachmentTransfer[] Transfers(MessagingState state)
        => state.AttachmentTransfers ?? [];
    private static void ValidateAttachmentState(MessagingState state)
    {
        // At most four transfers may be queued.
        var list = Transfers(state); if (list.Length > MaxAttachmentTransfers) throw new CryptographicException("Переполнена очередь файлов");
        var ids = new HashSet<string>(); var stages = new HashSet<string>();
        // Each transfer must be version 1 with a descriptor of 1 to MaxApplication bytes, a
        // positive CreatedAt no more than 300 past MessagingNow, and a transfer id and stage id
        // used by no other transfer.
        foreach (var transfer in list)
            if (transfer == null || transfer.Version != 1 || transfer.Descriptor == null || transfer.Descriptor.Length is < 1 or > MaxApplication ||
                transfer.CreatedAt <= 0 || transfer.CreatedAt > MessagingNow + 300 || !ids.Add(transfer.TransferId) ||
                !stages.Add(transfer.StageId)) throw new CryptographicException("Некорректная очередь файлов");
            else
            { RequireId(transfer.TransferId); RequireId(transfer.ConversationId); RequireId(transfer.StageId);
              if (transfer.UploadId != null) RequireId(transfer.UploadId);
              // Each transfer must belong to a ready chat that has a Conversation.
              if (!state.Chats.Any(chat => chat.ConversationId == transfer.ConversationId && chat.State == "ready" && chat.Conversation != null))
                  throw new CryptographicException("Файловая очередь не связана с перепиской");
              // The descriptor is imported only to check that it parses, and is disposed straight
              // away.
              using var descriptor = FileCrypto.SensitiveDescriptor.ImportSensitiveBytes(transfer.Descriptor); }
    }
}
