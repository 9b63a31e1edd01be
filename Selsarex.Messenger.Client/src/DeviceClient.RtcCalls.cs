/*
 * Manages the life of a call and hands RTC media credentials to one verified page. Each public
 * call action takes the async gate, captures a messaging snapshot, checks the local call row,
 * posts to a calls/{id} endpoint, then commits the updated row and checks the snapshot again. RTC
 * access goes through three steps: a page ticket, then redemption (server lease plus a key
 * exported from the MLS group), then a single JSON grant delivery. Tickets, join contexts,
 * delivered media ids and call intents are kept under callSync, and StopCallMedia tears them all
 * down. The constructor sets up HTTP, probes the native crypto library and loads the identity from
 * the vault or creates one.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
    private readonly object attachmentSync = new();
    private readonly Dictionary<string, CancellationTokenSource> activeAttachments = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> attachmentReservations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> attachmentReservationArtifacts = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> attachmentDiskReservations = new(StringComparer.Ordinal);
    /// <summary>
    /// The free-space query is a field rather than a direct DriveInfo call and is not readonly, so
    /// it can be replaced.
    /// </summary>
    private Func<string, long> attachmentFreeSpace = path => new DriveInfo(path).AvailableFreeSpace;
    private readonly Dictionary<string, AttachmentPartialCache> partialAttachmentCaches = new(StringComparer.Ordinal);
    private readonly AttachmentWorkerPool attachmentWorkers = new();
    private TimeProvider attachmentClock = TimeProvider.System;
    /// <summary>
    /// In this code callSync guards rtcTickets, rtcContexts, rtcMediaIds and callIntents. Where it
    /// nests with other locks it is always taken last: after stateSync, and after context.Sync in
    /// DeliverRtcContext.
    /// </summary>
    private readonly object callSync = new();
    /// <summary>
    /// Outstanding page tickets across all calls. CreateRtcPageTicket refuses to add a ninth.
    /// </summary>
    private readonly HashSet<RtcPageTicket> rtcTickets = new();
    private readonly HashSet<SensitiveRtcJoinContext> rtcContexts = new();
    /// <summary>
    /// Ids of calls whose grant has been passed to a page. StopCallMedia raises
    /// CallMediaStopRequested only when the id was here or the call still had join contexts.
    /// </summary>
    private readonly HashSet<string> rtcMediaIds = new(StringComparer.Ordinal);
    private readonly HashSet<string> callIntents = new(StringComparer.Ordinal);
    /// <summary>
    /// Serialises the call operations. CreateRtcPageTicket uses Wait(0), so it fails at once
    /// instead of queueing behind a running operation.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Guards generation, visibility and the locked flag that the RTC ticket checks compare
    /// against.
    /// </summary>
    private readonly object stateSync = new();
    private readonly JsonSerializerOptions json = new(JsonSerializerDefaults.Web);
    private readonly CancellationTokenSource erasure = new();
    private long mediaPreparationGeneration = -1;
    private long mediaPreparationVisibility = -1;
    private readonly HashSet<string> purgedAttachmentCaches = new(StringComparer.Ordinal);
    private TimeProvider waitClock = TimeProvider.System;

    public DeviceClient(IDeviceVault vault, Uri developmentEndpoint = null, HttpMessageHandler messageHandler = null,
        HttpMessageHandler waitMessageHandler = null, TimeProvider waitClock = null)
    {
        this.vault = vault;
        // With no override the planned endpoint is used, and ValidateEndpoint is told whether a
        // development override was given.
        var endpoint = developmentEndpoint ?? ServerProfile.PlannedEndpoint;
        ValidateEndpoint(endpoint, developmentEndpoint != null);
        // Redirects and cookies are switched off for a newly created handler and for a supplied
        // HttpClientHandler. A handler of any other type is used exactly as given.
        if (messageHandler == null) messageHandler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        else if (messageHandler is HttpClientHandler handler) { handler.AllowAutoRedirect = false; handler.UseCookies = false; }
        http = new HttpClient(messageHandler) { BaseAddress = endpoint, Timeout = TimeSpan.FromSeconds(20) };
        ConfigureMessagingWait(endpoint, waitMessageHandler, waitClock);
        // Native crypto counts as available only when the ABI version is exactly 1. A missing
        // library, wrong image format or missing entry point sets the flag to false instead of
        // failing construction.
        try { NativeCryptoAvailable = MlsNativeClient.AbiVersion == 1; }
        catch (Exception ex) when (ex is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
        { NativeCryptoAvailable = false; }
        var stored = vault.Read();
        if (stored != null)
        {
            // The raw vault bytes are zeroed even when ReadIdentity throws.
            try { identity = ReadIdentity(stored); }
            finally { CryptographicOperations.ZeroMemory(stored); }
        }
        else
        {
            // With nothing stored, a fresh P-256 signing key becomes the identity and is persisted
            // at once. Every other identity field starts as null, and the exported PKCS#8 buffer
            // is zeroed afterwards.
            using var signing = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var pkcs8 = signing.ExportPkcs8PrivateKey();
            try
            {
                identity = new LocalIdentity(Convert.ToBase64String(pkcs8), null, null, null, null, null, null, null, null, null);
                Persist(identity);
            }
            finally { CryptographicOperations.ZeroMemory(pkcs8); }
        }
    }

    /// <summary>
    /// Performs a call action already committed as pending. This runs for a fresh reject or end,
    /// and again from SyncCalls when an earlier attempt did not finish.
    /// </summary>
    private async Task<Snapshot> CompleteCallAction(Snapshot snapshot, PendingCall call, CancellationToken ct)
    {
        if (call.PendingAction is "create" or "cancel_create") return await CompleteCallCreate(snapshot, call, ct);
        var endpoint = call.PendingAction == "accept" ? $"calls/{call.CallId}/accept" :
            call.PendingAction == "reject" ? $"calls/{call.CallId}/reject" :
            call.PendingAction == "end" ? $"calls/{call.CallId}/end" : null;
        // Any unknown pending action is reported as a JSON error, the same as malformed data.
        if (endpoint == null) throw new JsonException("Неизвестное действие звонка");
        var current = ReadMessaging<CallInfo>(await RequestSnapshot(snapshot, "POST", endpoint, null, true, false, ct));
        ValidateCallInfo(call, current);
        // If the server reports any state other than accepted after an accept, the method throws
        // before committing, so the pending row stays as it was.
        if (call.PendingAction == "accept" && current.State != "accepted") throw new InvalidOperationException("Звонок уже завершён");
        // A terminal server state is stored as reported. Any non-terminal state is stored as
        // accepted. The pending action is cleared either way.
        var done = call with { State = TerminalCall(current.State) ? current.State : "accepted", PendingAction = null, Info = current };
        // Accept commits the row directly, while reject and end go through CommitCallEnd.
        snapshot = call.PendingAction == "accept" ? CommitMessaging(snapshot, PutCall(Prepared(snapshot), done), null) : await CommitCallEnd(snapshot, done, ct);
        if (call.PendingAction == "accept") MarkCallIntent(snapshot, call.CallId); else ClearCallIntent(snapshot, call.CallId);
        // Media is stopped only when the server reports a terminal state.
        if (TerminalCall(current.State)) StopCallMedia(call.CallId);
        return snapshot;
    }

    public async Task<IReadOnlyList<CallView>> SyncCalls(CancellationToken ct = default, bool syncInbox = true)
    {
        // The inbox is synced before this method waits on the gate.
        if (syncInbox) await SyncInbox(ct);
        using var budget = MessagingTimeout(ct);
        await gate.WaitAsync(budget.Token);
        try
        {
            var snapshot = Capture(false);
            RequireCalls(snapshot);
            snapshot = ReconcileAbandonedCalls(snapshot);
            // Takes a copy of the rows that are still live or still pending, since the loop
            // replaces snapshot on each commit.
            foreach (var row in Calls(Prepared(snapshot)).Where(x => !TerminalCall(x.State) || x.PendingAction != null).ToArray())
            {
                // Pending rows are completed through CompleteCallAction instead of being refreshed
                // from the server.
                if (row.PendingAction != null) { snapshot = await CompleteCallAction(snapshot, row, budget.Token); continue; }
                CallInfo info;
                try
                { info = ReadMessaging<CallInfo>(await RequestSnapshot(snapshot, "GET", $"calls/{row.CallId}", null, true, false, budget.Token)); }
                catch (ApiFailure ex) when (ex.Code == "NOT_FOUND")
                {
                    // A call the server no longer knows is recorded locally as failed, and its
                    // media is stopped.
                    snapshot = CommitMessaging(snapshot, PutCall(Prepared(snapshot), row with { State = "failed" }), null);
                    StopCallMedia(row.CallId);
                    continue;
                }
                ValidateCallInfo(row, info);
                // Record equality means an unchanged server answer writes nothing.
                if (row.Info != info || row.State != info.State)
                    snapshot = CommitMessaging(snapshot, PutCall(Prepared(snapshot), row with { Info = info, State = info.State }), null);
                if (TerminalCall(info.State)) StopCallMedia(row.CallId);
            }
            CheckSnapshot(snapshot, false);
            var state = Prepared(snapshot);
            // After the loop, media is stopped for any call that is no longer live in the
            // committed state.
            CleanupCallMedia(state);
            return Calls(state).Select(x => CallProjection(state, x)).ToArray();
        }
        catch (ApiFailure ex) when (ex.Code is "UNAUTHORIZED" or "CALLS_NOT_READY")
        { CancelCallMedia(); throw; }
        finally { gate.Release(); }
    }

    public async Task<CallView> AcceptCall(string callId, CancellationToken ct = default)
    {
        RequireId(callId);
        using var mediaPriority = PrepareCallAttachmentPriority(ct);
        using var budget = MessagingTimeout(ct);
        await gate.WaitAsync(budget.Token);
        try
        {
            var snapshot = Capture(false);
            RequireCalls(snapshot);
            var state = Prepared(snapshot);
            // The call must already be in local state. An id that has not been received locally is
            // refused.
            var call = Calls(state).SingleOrDefault(x => x.CallId == callId)
                ?? throw new InvalidOperationException("Звонок не получен по защищённому каналу");
            var chat = CallChat(snapshot, call.ConversationId);
            // Only the callee device can accept, and only while the call is not terminal.
            if (call.CalleeDeviceId != state.OwnDevice.Binding.DeviceId || TerminalCall(call.State))
                throw new InvalidOperationException("Входящий звонок уже завершён");
            // The MLS group is checked at the call's epoch before anything is sent to the server.
            using (MlsNativeClient mls = MlsNativeClient.Import(state.NativeSnapshot))
                VerifyCallGroup(mls, state, chat, call.Epoch);
            var info = ReadMessaging<CallInfo>(await RequestSnapshot(snapshot, "POST", $"calls/{callId}/accept", null, true, false, budget.Token));
            ValidateCallInfo(call, info);
            if (info.State != "accepted") throw new InvalidOperationException("Звонок уже завершён");
            var updated = call with { State = "accepted", Info = info };
            snapshot = CommitMessaging(snapshot, PutCall(Prepared(snapshot), updated), null);
            // Recording the intent follows the commit, which marks the accept as done locally.
            MarkCallIntent(snapshot, callId);
            CheckSnapshot(snapshot, false);
            return CallProjection(Prepared(snapshot), updated);
        }
        finally { gate.Release(); }
    }

    public Task<CallView> RejectCall(string callId, CancellationToken ct = default) => FinishLocalCall(callId, "reject", ct);
    public Task<CallView> EndCall(string callId, CancellationToken ct = default) => FinishLocalCall(callId, "end", ct);
    private async Task<CallView> FinishLocalCall(string callId, string action, CancellationToken ct)
    {
        // Media is stopped before waiting on the gate, so hanging up takes effect even while
        // another operation holds the gate.
        RequireId(callId); StopCallMedia(callId);
        using var budget = MessagingTimeout(ct);
        await gate.WaitAsync(budget.Token);
        try
        {
            var snapshot = Capture(false);
            RequireCalls(snapshot);
            var state = Prepared(snapshot);
            var row = Calls(state).SingleOrDefault(x => x.CallId == callId) ?? throw new InvalidOperationException("Звонок не найден");
            // A finished call with nothing pending returns its current view without sending a
            // request.
            if (TerminalCall(row.State) && row.PendingAction == null) return CallProjection(state, row);
            // Only the callee may reject. Either side may end.
            if (action == "reject" && row.CalleeDeviceId != state.OwnDevice.Binding.DeviceId)
                throw new InvalidOperationException("Отклонить может получатель звонка");
            // The "ending" state and the pending action are committed before the request. If the
            // request fails, the next SyncCalls finishes the action via CompleteCallAction.
            // A call whose create never completed is cancelled instead, since the server may not know it.
            var updated = row with { State = "ending", PendingAction = row.PendingAction == "create" ? "cancel_create" : action };
            snapshot = CommitMessaging(snapshot, PutCall(state, updated), null);
            // The row is read back from the committed state so that CompleteCallAction sees the
            // pending action just stored.
            snapshot = await CompleteCallAction(snapshot, Calls(Prepared(snapshot)).Single(x => x.CallId == callId), budget.Token);
            CheckSnapshot(snapshot, false);
            var fresh = Prepared(snapshot);
            return CallProjection(fresh, Calls(fresh).Single(x => x.CallId == callId));
        }
        finally { gate.Release(); }
    }

    public RtcPageTicket CreateRtcPageTicket(string callId)
    {
        RequireId(callId);
        // Tickets are issued synchronously. If the gate is busy the call fails instead of waiting.
        if (!gate.Wait(0)) throw new InvalidOperationException("Дождитесь текущей операции");
        try
        {
            var snapshot = Capture(false);
            RequireCalls(snapshot);
            var state = Prepared(snapshot);
            var row = Calls(state).SingleOrDefault(x => x.CallId == callId)
                ?? throw new InvalidOperationException("Нет защищённого звонка");
            CallChat(snapshot, row.ConversationId);
            // The call needs server info and must be ringing or accepted. A caller may get a
            // ticket while the call rings, but a callee only after accepting.
            if (row.Info == null || row.State is not ("ringing" or "accepted") ||
                (row.CalleeDeviceId == state.OwnDevice.Binding.DeviceId && row.State != "accepted"))
                throw new InvalidOperationException("Сначала примите входящий звонок");
            // Stopping media first invalidates every earlier ticket and context for this call, so
            // only the new ticket stays live for it.
            StopCallMedia(callId);
            // The ticket records the snapshot's generation and visibility. Any later change makes
            // it stale.
            var ticket = new RtcPageTicket(this, callId, snapshot.Generation, snapshot.Visibility);
            lock (callSync) { if (rtcTickets.Count >= 8) throw new InvalidOperationException("Слишком много запросов RTC"); rtcTickets.Add(ticket); }
            return ticket;
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Called with a specific ticket. It marks the ticket invalid and drops it from the outstanding
    /// set.
    /// </summary>
    internal void InvalidateRtcTicket(RtcPageTicket ticket)
    {
        lock (callSync) { ticket.Invalid = true; rtcTickets.Remove(ticket); }
    }
    private static void CheckRtcDocument(string document, string nonce, RtcPageTicket ticket)
    {
        // The document must match TrustedRtcDocument exactly, and the nonce must be 64 characters.
        // The nonce is compared with the ticket's nonce as ASCII bytes in fixed time, and any
        // length mismatch already fails.
        if (document != TrustedRtcDocument || nonce == null || nonce.Length != 64 ||
            !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(nonce), Encoding.ASCII.GetBytes(ticket.Nonce)))
            throw new InvalidOperationException("Страница RTC не подтверждена");
    }
    private void CheckRtcTicket(RtcPageTicket ticket, bool used)
    {
        lock (stateSync)
        {
            CheckAvailable();
            // The ticket must belong to this client and must not be invalidated. Its used flag
            // must match the stage being checked. Generation and visibility must be unchanged, the
            // device must be unlocked, and the ticket must be at most 30 seconds old by the
            // monotonic stopwatch.
            if (ticket == null || !ReferenceEquals(ticket.Owner, this) || ticket.Invalid || ticket.Used != used ||
                ticket.Generation != generation || ticket.Visibility != visibility || locked ||
                Stopwatch.GetElapsedTime(ticket.IssuedAt) > TimeSpan.FromSeconds(30))
                throw new InvalidOperationException("Подключение RTC устарело");
        }
    }
    public async Task<SensitiveRtcJoinContext> RedeemRtcPageTicket(
        RtcPageTicket ticket, string verifiedDocumentUri, string handshakeNonce, CancellationToken ct = default)
    {
        CheckRtcDocument(verifiedDocumentUri, handshakeNonce, ticket);
        using var mediaPriority = PrepareCallAttachmentPriority(ct);
        using var budget = MessagingTimeout(ct);
        await gate.WaitAsync(budget.Token);
        byte[] key = null;
        try
        {
            // The ticket is marked used at once, so a second redemption fails the unused check
            // even if this one later throws.
            CheckRtcTicket(ticket, false); ticket.Used = true;
            var snapshot = Capture(false);
            RequireCalls(snapshot);
            var state = Prepared(snapshot);
            var call = Calls(state).Single(x => x.CallId == ticket.CallId);
            var chat = CallChat(snapshot, call.ConversationId);
            // The call state is checked twice, here against the local row and again below against
            // fresh server info.
            if (call.State is not ("ringing" or "accepted") || (call.CalleeDeviceId == state.OwnDevice.Binding.DeviceId && call.State != "accepted")) throw new InvalidOperationException("Звонок не принят");
            var info = ReadMessaging<CallInfo>(await RequestSnapshot(snapshot, "GET", $"calls/{call.CallId}", null, true, false, budget.Token));
            ValidateCallInfo(call, info);
            if (info.State is not ("ringing" or "accepted") || (call.CalleeDeviceId == state.OwnDevice.Binding.DeviceId && info.State != "accepted")) throw new InvalidOperationException("Звонок уже завершён");
            // The server issues a join lease, and ValidateCallLease checks it against the call,
            // the server info and this device.
            var lease = ReadMessaging<CallJoinLease>(await RequestSnapshot(snapshot, "POST", $"calls/{call.CallId}/token", null, true, false, budget.Token));
            ValidateCallLease(call, info, state.OwnDevice.Binding.DeviceId, lease);
            // Checked again after the awaits, because during the network calls the ticket may have
            // been invalidated by StopCallMedia, a lock or a visibility change.
            CheckRtcTicket(ticket, true);
            CheckSnapshot(snapshot, false);
            var innerContext = CallExporterContext(call);
            try
            {
                using var mls = MlsNativeClient.Import(state.NativeSnapshot);
                VerifyCallGroup(mls, state, chat, call.Epoch);
                // Derives a 32-byte media key from the conversation's MLS group, using the media
                // exporter label and a context built for this call.
                using var exported = mls.ExportSecret(Decode(chat.Conversation.GroupId, MessagingLimits.MaximumGroupIdBytes), MediaExporterLabel, innerContext, 32);
                key = exported.CopySensitiveBytes();
            }
            finally { CryptographicOperations.ZeroMemory(innerContext); }
            lock (stateSync)
            {
                // The last check and the registration of the context happen under stateSync, so no
                // lock or visibility change can fall between them.
                CheckRtcTicket(ticket, true);
                var resulting = new SensitiveRtcJoinContext(this, ticket, call, lease, key);
                lock (callSync) { rtcContexts.Add(resulting); }
                // Ownership of the key passes to the context. Nulling it stops the finally block
                // from zeroing bytes the context now holds. On any earlier failure the copy is
                // zeroed there.
                key = null;
                return resulting;
            }
        }
        finally { if (key != null) CryptographicOperations.ZeroMemory(key); gate.Release(); }
    }
    /// <summary>
    /// Turns a redeemed context into a single grant frame for the page, after rechecking the page's
    /// document and nonce.
    /// </summary>
    internal void DeliverRtcContext(
        SensitiveRtcJoinContext context, string document, string nonce, Action<ReadOnlyMemory<byte>> delivery)
    {
        ArgumentNullException.ThrowIfNull(delivery);
        CheckRtcDocument(document, nonce, context.Ticket);
        lock (stateSync)
        {
            CheckRtcTicket(context.Ticket, true);
            var state = Prepared(Capture(false));
            var call = Calls(state).SingleOrDefault(x => x.CallId == context.Call.CallId);
            // The call must still be ringing or accepted in freshly captured local state.
            if (call == null || call.State is not ("ringing" or "accepted")) throw new InvalidOperationException("Звонок уже завершён");
            lock (context.Sync)
            {
                // Each context can deliver once, and only while its key and lease are present and
                // the lease has not expired.
                if (context.Delivered || context.Key == null || context.Lease == null || context.Lease.ExpiresAt <= MessagingNow) throw new InvalidOperationException("Разрешение RTC уже использовано");
                using var frame = new MemoryStream();
                byte[] grant = null;
                try
                {
                    using (var writer = new Utf8JsonWriter(frame))
                    {
                        writer.WriteStartObject(); writer.WriteString("type", "rtc.grant");
                        writer.WriteString("nonce", context.Ticket.Nonce); writer.WriteString("url", context.Lease.ClientUrl);
                        writer.WriteString("token", context.Lease.Token); writer.WriteBase64String("keyBytes", context.Key);
                        writer.WriteBoolean("video", call.Video); writer.WriteNumber("expiresAt", context.Lease.ExpiresAt);
                        // Uses the server's call expiry when info exists. Otherwise it falls back
                        // to the creation time plus the maximum call length.
                        writer.WriteNumber("callExpiresAt", call.Info?.ExpiresAt ?? call.CreatedAt + CallLimits.MaximumCallSeconds);
                        writer.WriteStartObject("e2eeContext"); writer.WriteBoolean("verified", true); writer.WriteString("conversationId", call.ConversationId); writer.WriteString("callId", call.CallId); writer.WriteNumber("epoch", call.Epoch);
                        // The remote identity is whichever party the lease device is not. For
                        // example, if the lease belongs to the caller, the callee is expected.
                        writer.WriteString("expectedLocalIdentity", context.Lease.DeviceId); writer.WriteString("expectedRemoteIdentity", context.Lease.DeviceId == call.CallerDeviceId ? call.CalleeDeviceId : call.CallerDeviceId);
                        writer.WriteEndObject();
                        writer.WriteEndObject(); writer.Flush();
                    }
                    // Delivered is set before the delegate runs, so a delegate that throws cannot
                    // obtain a second grant.
                    grant = frame.ToArray(); context.Delivered = true;
                    // The call id is registered before delivery so that the StopCallMedia in the
                    // catch block raises the stop event.
                    lock (callSync) rtcMediaIds.Add(call.CallId);
                    delivery(grant);
                }
                catch { StopCallMedia(call.CallId); throw; }
                finally
                {
                    if (grant != null) CryptographicOperations.ZeroMemory(grant);
                    // GetBuffer exposes the whole backing array, including spare capacity, so
                    // every byte written to the stream is wiped, not only the ToArray copy.
                    CryptographicOperations.ZeroMemory(frame.GetBuffer());
                    if (context.Key != null) CryptographicOperations.ZeroMemory(context.Key);
                    // Key and lease are dropped whether delivery succeeds or fails, which leaves
                    // the context permanently spent.
                    context.Key = null; context.Lease = null;
                }
            }
        }
    }
    internal void ReleaseRtcContext(SensitiveRtcJoinContext context)
    {
        lock (callSync) rtcContexts.Remove(context);
    }
    /// <summary>
    /// Gathers everything for the call under callSync, then disposes contexts and raises the event
    /// outside the lock. Exceptions thrown by event handlers are swallowed.
    /// </summary>
    private void StopCallMedia(string id)
    {
        SensitiveRtcJoinContext[] contexts;
        bool media;
        lock (callSync)
        {
            foreach (var ticket in rtcTickets.Where(x => x.CallId == id).ToArray())
            { ticket.Invalid = true; rtcTickets.Remove(ticket); }
            contexts = rtcContexts.Where(x => x.Call.CallId == id).ToArray();
            foreach (var context in contexts) rtcContexts.Remove(context);
            media = rtcMediaIds.Remove(id);
        }
        foreach (var context in contexts) context.Dispose();
        // A call that only had tickets, with no delivered media and no contexts, raises no stop
        // event.
        if (media || contexts.Length > 0) try { CallMediaStopRequested?.Invoke(id); } catch { }
    }
    /// <summary>
    /// Clears all call intents and stops every call that has a ticket, a context or delivered
    /// media.
    /// </summary>
    private void CancelCallMedia()
    {
        string[] ids;
        lock (callSync)
        {
            callIntents.Clear();
            ids = rtcTickets.Select(x => x.CallId).Concat(rtcContexts.Select(x => x.Call.CallId))
                .Concat(rtcMediaIds).Distinct(StringComparer.Ordinal).ToArray();
        }
        foreach (var id in ids) StopCallMedia(id);
    }
    /// <summary>
    /// Outstanding tickets are not considered here. Any call whose id is missing from state,
    /// terminal or ending has its media stopped, and a null state stops all of them.
    /// </summary>
    private void CleanupCallMedia(MessagingState state)
    {
        string[] ids;
        lock (callSync)
        {
            ids = rtcMediaIds.Concat(rtcContexts.Select(x => x.Call.CallId)).Distinct(StringComparer.Ordinal).ToArray();
        }
        foreach (var id in ids)
            if (state == null || !Calls(state).Any(x => x.CallId == id && !TerminalCall(x.State) && x.State != "ending"))
                StopCallMedia(id);
    }
    internal ClipboardText ResolveMessageClipboard(string cid, string id, string selection)
    {
        RequireId(cid); RequireId(id);
        lock (stateSync)
        {
            var snapshot = Capture(false);
            MessagingLocalMessage message;
            var saved = snapshot.Identity.SavedMessages;
            // Saved messages are looked up directly, without the messaging checks that other
            // conversations go through.
            if (saved?.ConversationId == cid) message = saved.History.SingleOrDefault(x => x.MessageId == id);
            else
            {
                RequireMessaging(snapshot);
                var state = Prepared(snapshot);
                // Refuses erased conversations, hidden messages and conversations that are not
                // ready.
                if (WasErased(state, cid) || MessageHidden(state, cid, id) || !state.Chats.Any(x => x.ConversationId == cid && x.State == "ready"))
                    throw new InvalidOperationException("Сообщение больше недоступно.");
                message = state.History.SingleOrDefault(x => x.ConversationId == cid && x.MessageId == id);
            }
            if (message == null || message.Kind != "text") throw new InvalidOperationException("Текст сообщения больше недоступен.");
            var text = message.Payload.GetProperty("text").GetString() ?? throw new InvalidOperationException("Текст сообщения отсутствует.");
            // The text must be non-empty and within the message byte limit, measured with strict
            // UTF-8.
            if (text.Length == 0 || StrictUtf8.GetByteCount(text) > MessagingLimits.MaximumTextBytes) throw new ArgumentException("Некорректный текст сообщения.");
            if (selection != null)
            {
                // The selection must be an exact ordinal substring within the quote byte limit.
                // For example, "world" passes for "hello world" but "World" fails.
                if (selection.Length == 0 || StrictUtf8.GetByteCount(selection) > MaxQuoteBytes || !text.Contains(selection, StringComparison.Ordinal))
                    throw new ArgumentException("Выделение не совпадает с текущим текстом.");
                text = selection;
            }
            CheckSnapshot(snapshot, false);
            // The clipboard text is tagged with the current visibility.
            return new ClipboardText(text, snapshot.Visibility);
        }
    }

    public long DataRevision
    {
        // Capture is called for its checks before the revision is read.
        get { lock (stateSync) { Capture(false); return dataRevision; } }
    }
    public bool NativeCryptoAvailable { get; }
    /// <summary>
    /// An erased or disposed client also reports itself as locked.
    /// </summary>
    public bool IsLocked { get { lock (stateSync) return locked || erased || disposed; } }
    /// <summary>Captures the current foreground visibility before prompting for unlock confirmation.</summary>
    public long CaptureUnlockTicket()
    {
        // Throws if the device is already unlocked.
        lock (stateSync) { CheckAvailable(); if (!locked) throw new InvalidOperationException("Устройство уже разблокировано"); return visibility; }
    }
    /// <summary>Carry out a confirmed unlock if the ticket still matches the current visibility.</summary>
    public void UnlockIfCurrent(long ticket)
    {
        lock (stateSync)
        {
            CheckAvailable();
            // If visibility changed since CaptureUnlockTicket, for example the app went to the
            // background, the ticket no longer matches and the unlock is refused.
            if (!locked || ticket != visibility) throw new InvalidOperationException("Запрос разблокировки устарел. Подтвердите вход заново.");
            Unlock();
        }
    }
}
