/*
 * Manages encrypted one-to-one calls kept in MessagingState.PendingCalls. PutCall inserts or
 * replaces a call and evicts old entries past the limit, and ValidateCalls rejects any malformed
 * stored call list. StartCall records an outgoing call with a pending "create" action before any
 * network request. CompleteCallCreate then creates or cancels it on the server and sends invite or
 * end messages through the outbox. Incoming invite and end messages are applied by
 * ApplyCallContent. The in-memory callIntents set, guarded by callSync, marks calls this process
 * is driving. ReconcileAbandonedCalls moves calls without an intent into "ending".
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Selsarex.Messenger.Crypto;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    public event Action<string>? CallMediaStopRequested;

    /// <summary>
    /// A state with no PendingCalls array behaves as having no calls.
    /// </summary>
    static PendingCall[] Calls(MessagingState state) => state.PendingCalls ?? [];

    /// <summary>
    /// These six states are final; CallState also accepts the in-progress states creating,
    /// checking, ringing, accepted and ending.
    /// </summary>
    static bool TerminalCall(string state) => state is "rejected" or "ended" or "missed" or
        "expired" or "revoked" or "failed";

    static bool CallState(string state) => state is "creating" or "checking" or "ringing" or
        "accepted" or "ending" or "rejected" or "ended" or "missed" or "expired" or
        "revoked" or "failed";

    /// <summary>
    /// The call is removed by id and appended, so the most recently put call is last. Over the
    /// limit, the first terminal call is evicted, then the first "checking" call other than this
    /// one; if neither exists the put throws.
    /// </summary>
    static MessagingState PutCall(MessagingState state, PendingCall call)
    {
        var calls = Calls(state).Where(x => x.CallId != call.CallId).Append(call).ToArray();
        while (calls.Length > MaxPendingCalls)
        {
            var remove = calls.FirstOrDefault(x => TerminalCall(x.State)) ??
                calls.FirstOrDefault(x => x.State == "checking" && x.CallId != call.CallId) ??
                throw new InvalidOperationException("Локальная очередь звонков заполнена");
            calls = calls.Where(x => x.CallId != remove.CallId).ToArray();
        }
        return state with { PendingCalls = calls };
    }

    /// <summary>
    /// Stored call state is rejected as a CryptographicException in several cases: too many calls,
    /// duplicate ids, an unknown version, state or pending action, a non-positive CreatedAt, an
    /// epoch above the bound, a call to the own device, or a conversation with no established chat.
    /// </summary>
    static void ValidateCalls(MessagingState state)
    {
        var calls = Calls(state);
        if (calls.Length > MaxPendingCalls || calls.Select(x => x.CallId)
            .Distinct(StringComparer.Ordinal).Count() != calls.Length)
            throw new CryptographicException("Некорректное состояние звонков");
        foreach (var call in calls)
        {
            if (call is null || call.Version != 1 || !CallState(call.State) ||
                call.CreatedAt <= 0 || call.Epoch > 9007199254740991UL ||
                call.PendingAction is not null and not ("create" or "cancel_create" or "end" or "reject"))
                throw new CryptographicException("Некорректное состояние звонков");
            RequireId(call.CallId); RequireId(call.ConversationId); RequireId(call.CallerDeviceId);
            RequireId(call.CalleeDeviceId); RequireId(call.InviteMessageId); RequireId(call.EndMessageId);
            if (call.CallerDeviceId == call.CalleeDeviceId ||
                !state.Chats.Any(x => x.ConversationId == call.ConversationId && x.Conversation != null))
                throw new CryptographicException("Звонок не связан с перепиской");
        }
    }

    /// <summary>
    /// Calls need messaging and native secret export support, since call media keys are exported
    /// from the chat's MLS group.
    /// </summary>
    void RequireCalls(Snapshot snapshot)
    {
        RequireMessaging(snapshot);
        if (!MlsNativeClient.SupportsSecretExport)
            throw new InvalidOperationException("Защищённые звонки недоступны. Обновите приложение SELSAREX.");
    }

    /// <summary>
    /// The chat must be "ready" with a conversation, the own device must validate, and the peer's
    /// current verified fingerprint must still equal the stored one.
    /// </summary>
    MessagingChat CallChat(Snapshot snapshot, string cid)
    {
        RequireCalls(snapshot);
        var chat = Prepared(snapshot).Chats.SingleOrDefault(x => x.ConversationId == cid)
            ?? throw new InvalidOperationException("Сначала подтвердите ключи собеседника");
        if (chat.State != "ready" || chat.Conversation is null)
            throw new InvalidOperationException("Сначала подтвердите ключи собеседника");
        ValidateOwn(snapshot, Prepared(snapshot).OwnDevice);
        if (VerifiedFingerprint(chat.Peer) != chat.Fingerprint)
            throw new CryptographicException("Ключ собеседника изменился");
        return chat;
    }

    /// <summary>
    /// The context joins a version tag and the call fields with newlines, and formats the epoch
    /// with the invariant culture so both devices derive identical bytes.
    /// </summary>
    static byte[] CallExporterContext(PendingCall call) => Encoding.UTF8.GetBytes(
        "SELSAREX_RTC_CONTEXT_V1\n" + call.ConversationId + "\n" + call.CallId + "\n" +
        call.CallerDeviceId + "\n" + call.CalleeDeviceId + "\n" +
        call.Epoch.ToString(CultureInfo.InvariantCulture));

    static bool SameMlsIdentity(MlsPublicIdentity a, MlsPublicIdentity b) =>
        a.Credential.AsSpan().SequenceEqual(b.Credential) &&
        a.SignatureKey.AsSpan().SequenceEqual(b.SignatureKey);

    /// <summary>
    /// The group must be active with exactly two members, one matching the own identity and one
    /// matching the peer. When an epoch is given, the group epoch must equal it.
    /// </summary>
    static MlsGroupStatus VerifyCallGroup(MlsNativeClient native, MessagingState state,
        MessagingChat chat, ulong? epoch = null)
    {
        var group = native.GetStatus(Decode(chat.Conversation!.GroupId, MessagingLimits.MaximumGroupIdBytes));
        var own = NativeIdentity(state.OwnDevice);
        var peer = NativeIdentity(chat.Peer);
        if (!group.Active || group.Members.Count != 2 ||
            group.Members.Count(x => SameMlsIdentity(x, own)) != 1 ||
            group.Members.Count(x => SameMlsIdentity(x, peer)) != 1 ||
            group.Epoch > 9007199254740991UL || epoch is { } value && group.Epoch != value)
            throw new CryptographicException("Состав или эпоха шифрования звонка изменились");
        return group;
    }

    /// <summary>
    /// Server call info must echo the call's ids and video flag and use an allowed state. CreatedAt
    /// may be at most 300 seconds ahead of the local clock. With CreatedAt 1000, RingExpiresAt must
    /// be exactly 1000 + RingSeconds and ExpiresAt 1000 + MaximumCallSeconds.
    /// </summary>
    static void ValidateCallInfo(PendingCall call, CallInfo? info)
    {
        if (info is null || info.CallId != call.CallId ||
            info.ConversationId != call.ConversationId ||
            info.CallerDeviceId != call.CallerDeviceId ||
            info.CalleeDeviceId != call.CalleeDeviceId || info.Video != call.Video ||
            info.State is not ("ringing" or "expired" or "revoked" or "accepted" or
                "rejected" or "ended" or "missed") || info.CreatedAt <= 0 ||
            info.CreatedAt > MessagingNow + 300 ||
            info.RingExpiresAt != info.CreatedAt + CallLimits.RingSeconds ||
            info.ExpiresAt != info.CreatedAt + CallLimits.MaximumCallSeconds ||
            info.State == "accepted" && (info.AcceptedAt is null || info.AcceptedAt < info.CreatedAt))
            throw new CryptographicException("Сервер изменил контекст звонка");
    }

    /// <summary>
    /// The invite carries the server's CreatedAt and RingExpiresAt so the receiver can check the
    /// same ring relation in ApplyCallContent.
    /// </summary>
    static JsonElement InvitePayload(PendingCall call, CallInfo info) =>
        JsonSerializer.SerializeToElement(new CallInviteWire(1, call.CallId,
            call.ConversationId, call.CallerDeviceId, call.CalleeDeviceId, call.Video,
            call.Epoch, info.CreatedAt, info.RingExpiresAt), ContentJson);

    static JsonElement EndPayload(PendingCall call, string reason) =>
        JsonSerializer.SerializeToElement(new CallEndWire(1, call.CallId,
            call.ConversationId, call.CallerDeviceId, call.CalleeDeviceId, call.Epoch,
            reason), ContentJson);

    const string CallInviteKind = "call_invite", CallEndKind = "call_end";

    /// <summary>
    /// Creates the call on the server and queues the MLS invite with the ringing row in one commit;
    /// cancel_create ends a call this process abandoned (NOT_FOUND: it was never created).
    /// </summary>
    async Task<Snapshot> CompleteCallCreate(Snapshot snapshot, PendingCall call, CancellationToken ct)
    {
        CallInfo? info = null;
        // A pending "create" posts a new call. Any other action posts an end, and NOT_FOUND leaves
        // info null so the call becomes "failed".
        if (call.PendingAction == "create")
            info = ReadMessaging<CallInfo>(await RequestSnapshot(snapshot, "POST", "calls",
                new CreateCallRequest(call.CallId, call.ConversationId, call.Video), true, false, ct));
        else
            try { info = ReadMessaging<CallInfo>(await RequestSnapshot(snapshot, "POST", $"calls/{call.CallId}/end", null, true, false, ct)); }
            catch (ApiFailure ex) when (ex.Code == "NOT_FOUND") { }
        if (info is not null) ValidateCallInfo(call, info);
        // Without a server answer the previous Info is kept and the state falls back to "failed".
        var done = call with { State = info?.State ?? "failed", PendingAction = null, Info = info ?? call.Info };
        if (call.PendingAction == "create" && !TerminalCall(done.State))
        {
            done = done with { InviteQueued = true };
            // The invite is queued in the same commit that stores the call, and WithoutHistory
            // keeps the invite out of chat history.
            snapshot = QueueContentCore(snapshot, call.InviteMessageId!, call.ConversationId, CallInviteKind,
                InvitePayload(call, info!), state => PutCall(WithoutHistory(state, call.InviteMessageId!), done));
            return await FlushOutbox(snapshot, ct);
        }
        // A cancelled or terminal call drops its intent and stops media before the end is
        // committed.
        ClearCallIntent(snapshot, call.CallId);
        StopCallMedia(call.CallId);
        return await CommitCallEnd(snapshot, done, ct);
    }

    /// <summary>
    /// Commits a finished call; when the peer knows of it (an invite was sent or received) the
    /// end message goes out with it, once.
    /// </summary>
    async Task<Snapshot> CommitCallEnd(Snapshot snapshot, PendingCall call, CancellationToken ct)
    {
        var own = Prepared(snapshot).OwnDevice.Binding.DeviceId;
        // No end message is sent once one was queued, or when this device is the caller and its
        // invite never went out, since the peer never learned of the call.
        if (call.EndQueued || call.CallerDeviceId == own && !call.InviteQueued)
            return CommitMessaging(snapshot, PutCall(Prepared(snapshot), call), null);
        var ended = call with { EndQueued = true };
        // The call's own state is sent as the end reason.
        snapshot = QueueContentCore(snapshot, call.EndMessageId!, call.ConversationId, CallEndKind,
            EndPayload(call, call.State), state => PutCall(WithoutHistory(state, call.EndMessageId!), ended));
        return await FlushOutbox(snapshot, ct);
    }

    /// <summary>Call messages travel with the chat's content but are not chat history.</summary>
    static MessagingState WithoutHistory(MessagingState state, string messageId) =>
        state with { History = [.. state.History.Where(x => x.MessageId != messageId)] };

    /// <summary>
    /// Applies received call content from the chat's peer: an invite adds a ringing incoming call,
    /// an end finishes the call it names (SyncCalls then stops its media). Content that does not
    /// fit the chat is ignored. Called by the receive path (ApplyContent) for the call kinds.
    /// </summary>
    static MessagingState ApplyCallContent(MessagingState state, string kind, JsonElement payload,
        string conversationId, string senderDeviceId, string messageId)
    {
        var own = state.OwnDevice.Binding.DeviceId;
        var chat = state.Chats.SingleOrDefault(x => x.ConversationId == conversationId);
        // Content is ignored unless the chat has a conversation and the sender is the chat's peer
        // device.
        if (chat?.Conversation is null || chat.Peer.Binding.DeviceId != senderDeviceId) return state;
        try
        {
            if (kind == CallInviteKind)
            {
                var invite = payload.Deserialize<CallInviteWire>(ReadJson);
                RequireId(invite!.CallId); RequireId(messageId);
                // Invites that do not name this chat, the sender as caller and this device as
                // callee are dropped. So are invites with a wrong ring window or a call id already
                // known, which makes repeated invites no-ops.
                if (invite.Version != 1 || invite.ConversationId != conversationId ||
                    invite.CallerDeviceId != senderDeviceId || invite.CalleeDeviceId != own ||
                    invite.Epoch > 9007199254740991UL || invite.RingExpiresAt != invite.CreatedAt + CallLimits.RingSeconds ||
                    Calls(state).Any(x => x.CallId == invite.CallId)) return state;
                // The received message id and a newly generated id fill the call's two message-id
                // fields.
                return PutCall(state, new PendingCall(1, invite.CallId, conversationId, senderDeviceId, own,
                    invite.Video, invite.Epoch, "ringing", messageId, MessagingId(), invite.CreatedAt));
            }
            if (kind == CallEndKind)
            {
                var end = payload.Deserialize<CallEndWire>(ReadJson);
                var call = Calls(state).SingleOrDefault(x => x.CallId == end!.CallId);
                // An end is ignored for unknown or already terminal calls, and for calls with a
                // pending local action, so local intent wins over the peer's message.
                if (call is null || end!.Version != 1 || end.ConversationId != conversationId ||
                    end.CallerDeviceId != call.CallerDeviceId || end.CalleeDeviceId != call.CalleeDeviceId ||
                    TerminalCall(call.State) || call.PendingAction is not null) return state;
                // Only a terminal reason is adopted; any other reason, such as "ending", becomes
                // "ended".
                return PutCall(state, call with { State = TerminalCall(end.Reason) ? end.Reason : "ended" });
            }
        }
        catch (Exception ex) when (ex is JsonException or ArgumentException or InvalidOperationException) { }
        return state;
    }

    /// <summary>
    /// Media presence is read under callSync, and the call counts as incoming when the callee is
    /// this device. Without server info, the ring and call expiry are computed from CreatedAt.
    /// </summary>
    CallView CallProjection(MessagingState state, PendingCall call)
    {
        bool hasMedia;
        lock (callSync) hasMedia = rtcMediaIds.Contains(call.CallId);
        return new CallView(call.CallId, call.ConversationId, state.Chats.Single(
            x => x.ConversationId == call.ConversationId).Peer.Binding.Username,
            call.Video, call.State, call.CalleeDeviceId == state.OwnDevice.Binding.DeviceId,
            hasMedia, call.Info?.RingExpiresAt ?? call.CreatedAt + CallLimits.RingSeconds,
            call.Info?.ExpiresAt ?? call.CreatedAt + CallLimits.MaximumCallSeconds);
    }

    public IReadOnlyList<CallView> ListCalls()
    {
        lock (stateSync)
        {
            var current = Capture(allowLocked: false);
            RequireCalls(current);
            var state = Prepared(current);
            return Calls(state).Select(x => CallProjection(state, x)).ToArray();
        }
    }

    /// <summary>
    /// The lock order is stateSync, then callSync. Intents for calls that are no longer active are
    /// pruned before the new id is added.
    /// </summary>
    void MarkCallIntent(Snapshot snapshot, string id)
    {
        lock (stateSync)
        {
            CheckSnapshot(snapshot, false);
            lock (callSync)
            {
                var active = Calls(Prepared(snapshot)).Where(x => !TerminalCall(x.State))
                    .Select(x => x.CallId).ToHashSet(StringComparer.Ordinal);
                callIntents.RemoveWhere(x => !active.Contains(x));
                callIntents.Add(id);
            }
        }
    }

    /// <summary>
    /// A call that is not ended, is not marked as an intent in this process, and is outgoing or
    /// accepted is set to "ending". Its pending action becomes cancel_create if it was still being
    /// created, otherwise end. Incoming calls that are still ringing are left alone.
    /// </summary>
    Snapshot ReconcileAbandonedCalls(Snapshot snapshot)
    {
        var state = Prepared(snapshot);
        string[] intents;
        lock (callSync) intents = [.. callIntents];
        var changed = false;
        foreach (var call in Calls(state))
        {
            var ended = TerminalCall(call.State) ||
                call.PendingAction is "end" or "reject" or "cancel_create";
            if (!ended && !intents.Contains(call.CallId, StringComparer.Ordinal) &&
                (call.CallerDeviceId == state.OwnDevice.Binding.DeviceId || call.State == "accepted"))
            {
                state = PutCall(state, call with
                {
                    State = "ending",
                    PendingAction = call.PendingAction == "create" ? "cancel_create" : "end"
                });
                changed = true;
            }
        }
        // A commit happens only when at least one call changed.
        return changed ? CommitMessaging(snapshot, state) : snapshot;
    }

    /// <summary>
    /// Only one active call may exist. A matching active outgoing call in the same chat with the
    /// same video flag is reused, so a repeated start continues it instead of failing.
    /// </summary>
    public async Task<CallView> StartCall(string conversationId, bool video = false,
        CancellationToken ct = default)
    {
        RequireId(conversationId);
        using var mediaPriority = PrepareCallAttachmentPriority(ct);
        using var budget = MessagingTimeout(ct);
        await gate.WaitAsync(budget.Token);
        try
        {
            var snapshot = Capture(false);
            var chat = CallChat(snapshot, conversationId);
            var state = Prepared(snapshot);
            var call = Calls(state).FirstOrDefault(x => !TerminalCall(x.State));
            if (call is not null && (call.ConversationId != conversationId ||
                call.CallerDeviceId != state.OwnDevice.Binding.DeviceId ||
                call.Video != video)) throw new InvalidOperationException("Другой звонок уже выполняется");
            if (call is null)
            {
                // A new call takes its epoch from the verified MLS group. The call is committed as
                // "creating" with a pending "create" before any request, so reconciliation can
                // cancel it if this process stops.
                using var native = MlsNativeClient.Import(state.NativeSnapshot);
                var group = VerifyCallGroup(native, state, chat);
                call = new PendingCall(1, MessagingId(), conversationId, state.OwnDevice.Binding.DeviceId,
                    chat.Peer.Binding.DeviceId, video, group.Epoch, "creating",
                    MessagingId(), MessagingId(), MessagingNow, null, "create", false, false);
                snapshot = CommitMessaging(snapshot, PutCall(state, call));
            }
            // Marking the intent keeps ReconcileAbandonedCalls from ending the call while this
            // start drives it.
            MarkCallIntent(snapshot, call.CallId);
            snapshot = await CompleteCallAction(snapshot, call, budget.Token);
            CheckSnapshot(snapshot, false);
            var final = Prepared(snapshot);
            return CallProjection(final, Calls(final).Single(x => x.CallId == call.CallId));
        }
        finally { gate.Release(); }
    }
}
