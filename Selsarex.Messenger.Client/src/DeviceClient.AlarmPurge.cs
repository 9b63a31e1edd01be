/*
 * Part of the device client that wipes chosen conversations and, when flagged, saved messages
 * after an alarm, and that turns a pending invitation into a ready chat. The alarm purge reads the
 * stored identity under stateSync and builds signed erasure proofs. It persists the purged state,
 * locks the client, and then tries for up to five seconds to deliver the queued erasures.
 * Accepting an invitation checks the server's conversation against the stored copy before joining
 * the native group. The nested scope class runs each attachment-export check through the owning
 * client while holding stateSync.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
    /// <summary>
    /// Every member dereferences request, so all fields must be set before any method is called.
    /// </summary>
    private sealed class AttachmentExportScope
    {
        public Snapshot anchor;
        public MessagingLocalMessage message;
        public (string UploadId, SensitiveDescriptor Descriptor) content;
        public SensitiveDescriptor descriptor;
        public AttachmentExportRequest request;

        /// <summary>
        /// Under stateSync, the context guard runs first. History is then re-read and must still
        /// hold a file message with this message id, conversation and upload id, otherwise the
        /// export stops with AccessChangedException.
        /// </summary>
        internal void EnsureAttachmentPresent()
        {
            lock (request.owner.stateSync)
            {
                request.owner.AttachmentGuard(anchor, message.ConversationId);
                if (!Prepared(request.owner.Capture(false)).History.Any(x => x.MessageId == request.messageId && x.ConversationId == message.ConversationId && x.Kind == "file" && x.Payload.GetProperty("uploadId").GetString() == content.UploadId))
                {
                    throw new AccessChangedException("Вложение удалено или изменено");
                }
            }
        }

        /// <summary>
        /// Uses the same match as EnsureAttachmentPresent, without the lock.
        /// </summary>
        internal bool IsAttachment(MessagingLocalMessage x)
        {
            return x.MessageId == request.messageId && x.ConversationId == message.ConversationId && x.Kind == "file" && x.Payload.GetProperty("uploadId").GetString() == content.UploadId;
        }

        /// <summary>
        /// Progress is measured against the descriptor's ciphertext length, not the plaintext size.
        /// </summary>
        internal void Report(string stage,long bytes)
        {
            request.owner.ReportAttachment(anchor,message.ConversationId,request.progress,new AttachmentTransferProgress(request.messageId,stage,bytes,descriptor.CiphertextLength));
        }

        internal string Authorization()
        {
            return request.owner.AttachmentAuth(anchor, message.ConversationId);
        }

        internal string RefreshAuthorization()
        {
            return request.owner.AttachmentAuth(anchor, message.ConversationId);
        }

        internal void ReportDownloading(long bytes)
        {
            Report("downloading", bytes);
        }

        /// <summary>
        /// The guard and the action share one hold on stateSync, so the action sees the state the
        /// guard approved.
        /// </summary>
        internal void RunGuarded(Action action)
        {
            lock (request.owner.stateSync)
            {
                request.owner.AttachmentContextGuard(anchor, message.ConversationId);
                action();
            }
        }

        internal void ReportDecrypting(long bytes)
        {
            Report("decrypting",bytes);
        }
    }

    public async Task<AlarmPurgeResult> PurgeForAlarmAsync(AlarmPurgeTicket ticket, Func<Task>? onLocalCommitted, CancellationToken ct)
    {
        // Set only after the gate is acquired, so a cancelled wait never releases a slot it did
        // not take.
        var entered = false;
        byte[]? purgedNative = null;
        byte[]? previousNative = null;
        try
        {
            await gate.WaitAsync(ct);
            entered = true;
            ct.ThrowIfCancellationRequested();
            Snapshot snapshot;
            lock (stateSync)
            {
                // The ticket is checked before and after reading the vault, so a ticket revoked
                // during the read stops the purge.
                CheckAlarmTicket(ticket);
                var stored = vault.Read() ?? throw new CryptographicException("Ключ устройства отсутствует");
                try
                {
                    snapshot = new Snapshot(ReadIdentity(stored), generation, visibility);
                }
                finally
                {
                    // The decrypted key bytes are wiped as soon as the identity is parsed, even if
                    // parsing throws.
                    CryptographicOperations.ZeroMemory(stored);
                }
                previousNative = snapshot.Identity.MessagingState?.NativeSnapshot;
                CheckAlarmTicket(ticket);
            }

            var state = snapshot.Identity.MessagingState;
            var purgeSaved = snapshot.Identity.SavedMessages?.Alarm == true;
            var ids = (state is null ? Array.Empty<string>() : SelectedAlarm(state)).ToHashSet(StringComparer.Ordinal);
            var chats = state?.Chats.Where(chat => ids.Contains(chat.ConversationId)).ToArray() ?? Array.Empty<MessagingChat>();
            // With nothing to remove, the ticket is consumed and the result reports zero purged
            // items and no commit.
            if (chats.Length == 0 && !purgeSaved)
            {
                lock (stateSync)
                {
                    CheckAlarmTicket(ticket);
                    InvalidateAlarmTicket();
                }
                return new AlarmPurgeResult(0, state is null ? 0 : Erasures(state).Length, false);
            }

            var purged = state;
            if (chats.Length != 0)
            {
                if (!NativeCryptoAvailable)
                {
                    throw new InvalidOperationException("Нативное шифрование недоступно. Удаление остановлено.");
                }
                ValidateOwn(snapshot, state!.OwnDevice);
                var erasures = Erasures(state).ToList();
                using (var signer = ImportKey(snapshot.Identity.PrivateKey))
                {
                    foreach (var chat in chats)
                    {
                        // A proof is added only for conversations without one in the outbox. With
                        // two selected chats, one of them already queued, exactly one proof is
                        // created.
                        if (erasures.All(x => x.ConversationId != chat.ConversationId))
                        {
                            erasures.Add(ErasureProof.Create(signer, MessagingId(), chat.ConversationId, state.OwnDevice.Binding.DeviceId, chat.Peer.Binding.DeviceId, MessagingNow));
                        }
                    }
                }
                // The limit is checked before anything is persisted, so an overflow leaves stored
                // state unchanged.
                if (erasures.Count > MaxErasureOutbox)
                {
                    throw new InvalidOperationException("Очередь удаления переполнена. Сначала синхронизируйте приложение.");
                }
                purged = PurgeChats(state, ids);
                // Kept so the finally block can zero the purged native snapshot.
                purgedNative = purged.NativeSnapshot;
                purged = purged with { ErasureOutbox = erasures.ToArray() };
            }

            ct.ThrowIfCancellationRequested();
            // This lock is the last point where a revoked ticket or cancellation aborts the purge.
            // After Persist the purge counts as committed.
            lock (stateSync)
            {
                CheckAlarmTicket(ticket);
                ct.ThrowIfCancellationRequested();
                var committed = snapshot.Identity with { MessagingState = purged, SavedMessages = purgeSaved ? null : snapshot.Identity.SavedMessages };
                Persist(committed);
                locked = true;
                // Both counters are incremented, so they differ from those in any snapshot taken
                // earlier.
                generation++;
                visibility++;
                // The in-memory identity drops the private key, token and all messaging data,
                // while the persisted copy keeps them.
                identity = committed with { PrivateKey = "", AccessToken = null, MessagingState = null, PendingOwnerPair = null, SavedMessages = null, ContactFolders = null };
                InvalidateAlarmTicket();
                // The erasure sends below work from the committed identity and the new counters,
                // not from the stripped in-memory copy.
                snapshot = new Snapshot(committed, generation, visibility);
            }

            Task? committedTask = null;
            try
            {
                // Callback failures are ignored except OutOfMemoryException, because the local
                // purge is already committed.
                committedTask = onLocalCommitted?.Invoke();
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
            }
            // Attachment and call work are cancelled while the callback task may still be running,
            // before it is awaited.
            CancelAttachmentOperations();
            CancelCallMedia();
            if (committedTask is not null)
            {
                try
                {
                    await committedTask;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                }
            }
            CleanupPurgedAttachments(state, purged);
            CleanupCallMedia(purged);

            // Delivery is best effort, bounded by five seconds or the caller's token.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(5));
            var pending = purged is null ? Array.Empty<ConversationErasure>() : Erasures(purged).ToArray();
            foreach (var erasure in pending)
            {
                try
                {
                    // NOT_FOUND skips that erasure. Any other failure ends the loop, and the
                    // unsent erasures stay in the outbox.
                    snapshot = await SendErasure(snapshot, erasure, true, timeout.Token);
                }
                catch (ApiFailure failure) when (failure.Code == "NOT_FOUND")
                {
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    break;
                }
            }
            var remaining = snapshot.Identity.MessagingState;
            // Two chats plus saved messages give a purged count of 3. The pending count comes from
            // the latest snapshot after sending.
            return new AlarmPurgeResult(chats.Length + (purgeSaved ? 1 : 0), remaining is null ? 0 : Erasures(remaining).Length, true);
        }
        finally
        {
            // The key material is wiped and the ticket cancelled on every exit path, including
            // failures.
            if (previousNative is not null)
            {
                CryptographicOperations.ZeroMemory(previousNative);
            }
            if (purgedNative is not null)
            {
                CryptographicOperations.ZeroMemory(purgedNative);
            }
            CancelAlarmPurge(ticket);
            if (entered)
            {
                gate.Release();
            }
        }
    }

    /// <summary>
    /// Joins the pending group only if the invitation is still pending-contact and the server's
    /// conversation equals the stored one. A chat that is already ready is returned unchanged.
    /// </summary>
    public async Task<MessagingChatSummary> AcceptInvitationAsync(string conversationId, string? expectedFingerprint, CancellationToken ct)
    {
        RequireId(conversationId);
        // The linked timeout covers the gate wait and all network calls.
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var state = Prepared(snapshot);
            ValidateOwn(snapshot, state.OwnDevice);
            var chat = state.Chats.SingleOrDefault(x => x.ConversationId == conversationId) ?? throw new InvalidOperationException("Приглашение не найдено");
            Pin(chat.Fingerprint, expectedFingerprint);
            if (chat.State == "ready")
            {
                CheckSnapshot(snapshot, false);
                return Summary(state, chat);
            }
            if (chat.State != "pending-contact" || chat.PendingWelcome is null || chat.Conversation is null)
            {
                throw new InvalidOperationException("Приглашение не готово");
            }

            var response = await RequestSnapshot(snapshot, "GET", "conversations/" + conversationId, null, true, false, timeout.Token);
            var conversation = ReadMessaging<ConversationInfo>(response);
            ValidateConversation(state, conversation, chat.Peer, conversationId);
            // Record equality requires every server parameter to match what the invitation
            // recorded.
            if (conversation != chat.Conversation)
            {
                throw new CryptographicException("Параметры приглашения изменились");
            }

            // The group is joined with both parties' identities. The state is committed inside the
            // using block, so the native export happens before the client is disposed.
            using (var native = MlsNativeClient.Import(state.NativeSnapshot))
            {
                native.JoinGroup(Decode(conversation.GroupId, MessagingLimits.MaximumGroupIdBytes), Decode(chat.PendingWelcome.Ciphertext, MessagingLimits.MaximumWireBytes), new[] { NativeIdentity(conversation.Initiator), NativeIdentity(conversation.Recipient) });
                // The welcome is recorded and cleared from the chat, so it cannot be applied
                // twice.
                state = Remember(state, chat.PendingWelcome);
                state = ReplaceChat(state, chat with { State = "ready", PendingWelcome = null }) with { NativeSnapshot = ExportMessaging(native) };
                snapshot = CommitMessaging(snapshot, state, null);
            }

            // Acknowledgements are flushed before the summary, which is rebuilt from the newest
            // snapshot.
            snapshot = await FlushAcks(snapshot, timeout.Token);
            CheckSnapshot(snapshot, false);
            return Summary(Prepared(snapshot), Prepared(snapshot).Chats.Single(x => x.ConversationId == conversationId));
        }
        finally
        {
            gate.Release();
        }
    }
}
