/*
 * Runs the device client's messaging over the server's HTTP API: a long-poll wait that signals
 * inbox changes, key-package publishing, directory lookups, conversation creation, sending
 * encrypted content and reactions, and SyncInbox. SyncInbox retries pending conversation creates,
 * flushes the outbox, applies the inbox, acknowledges items, and handles erasures, deletions and
 * key-package top-up. Operations that change messaging state serialize through gate under
 * MessagingTimeout, commit through CommitMessaging or CommitLocal, and continue from the snapshot
 * each commit returns. MLS state lives in NativeSnapshot: it is imported into MlsNativeClient for
 * each step and exported back in the same commit as the change it produced. Outbound content is
 * committed to the outbox before it is sent, and inbound items are committed before they are
 * acknowledged, so a lost reply is repaired on a later sync.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Selsarex.Messenger.Crypto;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    /// <summary>Creates the long-poll client: no redirects, no cookies, its own clock.</summary>
    private void ConfigureMessagingWait(Uri endpoint, HttpMessageHandler? handler, TimeProvider? clock)
    {
        // Redirects and cookies are off only on the default handler; a supplied handler is used as
        // given.
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        // There is no client-wide timeout; each wait sets its own deadline through its
        // cancellation source.
        waitHttp = new HttpClient(handler) { BaseAddress = endpoint, Timeout = Timeout.InfiniteTimeSpan };
        // An injected TimeProvider replaces the system clock in the back-off computations below.
        waitClock = clock ?? TimeProvider.System;
    }

    /// <summary>Cancels the running long-poll; resetCursor also forgets where the wait stood.</summary>
    private void CancelMessagingWait(bool resetCursor)
    {
        WaitOperation? running;
        lock (stateSync)
        {
            running = messagingWaitOperation;
            messagingWaitOperation = null!;
            // Bumping the epoch marks any wait still in flight as superseded. When that wait
            // returns, it sees the mismatch and reports itself interrupted instead of storing its
            // cursor.
            messagingWaitEpoch++;
            if (resetCursor)
            {
                // The next wait then sends a null cursor.
                messagingWaitCursor = null;
                messagingWaitBacklog = false;
            }
        }
        // The source is cancelled outside the lock; one already disposed by its finished wait is
        // ignored.
        try { running?.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void InterruptMessagingWait() => CancelMessagingWait(false);

    public void SetMessagingWaitChatVisible(bool visible)
    {
        lock (stateSync) waitChatVisible = visible;
    }

    public void SetMessagingWaitNativeForeground(bool foreground)
    {
        lock (stateSync) waitNativeForeground = foreground;
    }

    /// <summary>
    /// One long-poll on the server's inbox/wait: answers when this device's queue differs from the
    /// cursor of the previous wait, when the time is up, or when the wait is interrupted.
    /// </summary>
    public async Task<MessagingWaitView> WaitForMessagingChange(int milliseconds, CancellationToken ct)
    {
        // Accepts 1 to 20000 ms; any other value is refused before any state changes.
        if (milliseconds is < 1 or > 20000) throw new ArgumentException("Некорректное время ожидания");
        // Only one wait runs at a time: starting a new one cancels and supersedes the previous
        // one.
        CancelMessagingWait(false);
        Snapshot snapshot;
        WaitOperation operation;
        string? cursor;
        lock (stateSync)
        {
            snapshot = Capture(false);
            RequireMessaging(snapshot);
            Prepared(snapshot);
            // After a failed or unavailable wait the page polls with syncInbox until waitNotBefore.
            var delay = waitNotBefore - waitClock.GetUtcNow().ToUnixTimeMilliseconds();
            // While back-off is active no request is made, and the reply tells the page how many
            // milliseconds remain. For example, a failure sets waitNotBefore 10000 ms ahead, and a
            // call 3000 ms later returns 7000.
            if (delay > 0) return new(false, false, (int)delay);
            operation = new(CancellationTokenSource.CreateLinkedTokenSource(ct, erasure.Token), messagingWaitEpoch);
            messagingWaitOperation = operation;
            cursor = messagingWaitCursor;
        }
        using var cancellation = operation.Cancellation;
        // The local deadline is 5 seconds past the server-side timeout, so the server normally
        // answers first. For example, 20000 ms asks the server for 20 s and cancels locally at 25
        // s.
        cancellation.CancelAfter(milliseconds + 5000);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "inbox/wait")
            { Content = JsonContent.Create(new { cursor, timeoutMilliseconds = milliseconds }, options: json) };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", snapshot.Identity.AccessToken);
            using var response = await waitHttp!.SendAsync(request, cancellation.Token);
            // A non-success status leaves reply as the default element (Undefined), which is
            // handled below as the wait being unavailable.
            var reply = response.IsSuccessStatusCode ? await response.Content.ReadFromJsonAsync<JsonElement>(json, cancellation.Token) : default;
            lock (stateSync)
            {
                CheckSnapshot(snapshot, false);
                // A newer wait or a cancel bumped the epoch meanwhile, so this reply is discarded
                // without touching the cursor or the back-off.
                if (operation.Epoch != messagingWaitEpoch) return new(true, false, 0, true);
                messagingWaitOperation = null!;
                messagingWaitAvailable = reply.ValueKind == JsonValueKind.Object;
                if (!messagingWaitAvailable)
                {
                    // A failed or non-object reply starts the back-off: 2000 ms when a chat is
                    // visible or the window is in the foreground, otherwise 10000 ms.
                    waitNotBefore = waitClock.GetUtcNow().ToUnixTimeMilliseconds() + WaitRetryDelay;
                    return new(false, false, WaitRetryDelay);
                }
                // The cursor is stored only after the epoch check, so the next wait sends the
                // cursor of the latest completed wait.
                messagingWaitCursor = reply.GetProperty("cursor").GetString();
                return new(true, reply.GetProperty("changed").GetBoolean(), 0);
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested && !erasure.IsCancellationRequested)
        {
            // A cancellation not caused by the caller or by erasure comes from the local deadline
            // or a newer wait. It is reported as a completed wait with no change, flagged
            // interrupted when the epoch has moved.
            lock (stateSync) return new(true, false, 0, operation.Epoch != messagingWaitEpoch);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException and not AccessChangedException)
        {
            // Network, JSON or missing-property failures start the same back-off.
            // AccessChangedException is excluded from the InvalidOperationException case and
            // propagates, as do caller and erasure cancellations.
            lock (stateSync) waitNotBefore = waitClock.GetUtcNow().ToUnixTimeMilliseconds() + WaitRetryDelay;
            return new(true, false, WaitRetryDelay);
        }
    }

    /// <summary>A visible chat or a foreground window polls sooner after a failed wait.</summary>
    private int WaitRetryDelay => waitChatVisible || waitNativeForeground ? 2000 : 10000;

    /// <summary>Creates the messaging identity once, then publishes key packages up to the server's target.</summary>
    public async Task<MessagingOverview> PrepareMessaging(CancellationToken ct)
    {
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            snapshot = await EnsureMessagingState(snapshot, timeout.Token);
            // The server's pool status (available and target counts) decides how many new packages
            // PublishPackages creates.
            var pool = ReadMessaging<KeyPackagePoolStatus>(await RequestSnapshot(snapshot, "GET", "key-packages", null, true, false, timeout.Token));
            snapshot = await PublishPackages(snapshot, pool, timeout.Token);
            CheckSnapshot(snapshot, false);
            var state = Prepared(snapshot);
            // Reports unpublished packages, queued outbox entries, and chats still waiting for
            // fingerprint confirmation.
            return new(true, state.Packages.Count(x => !x.Published), state.Outbox.Length, state.Chats.Count(x => x.State == "pending-contact"));
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Tops the server's pool up to its target: new packages are committed unpublished with the
    /// native state that holds their keys, then published one by one.
    /// </summary>
    private async Task<Snapshot> PublishPackages(Snapshot snapshot, KeyPackagePoolStatus pool, CancellationToken ct)
    {
        var state = Prepared(snapshot);
        var pending = state.Packages.Where(x => !x.Published).ToArray();
        // The target is clamped to 0..16, and packages already waiting for publication count as
        // available. For example, target 10 with 3 on the server and 2 unpublished locally gives
        // 10 - 3 - 2 = 5 new packages. A null status gives zero or less, so nothing is created.
        var missing = Math.Clamp(pool?.Target ?? 0, 0, 16) - (pool?.Available ?? 0) - pending.Length;
        if (missing > 0)
        {
            using var owner = ImportKey(snapshot.Identity.PrivateKey);
            using var native = MlsNativeClient.Import(state.NativeSnapshot);
            // Each package is signed with the device key under this device's binding and carries
            // an expiry six days ahead.
            var created = Enumerable.Range(0, missing).Select(_ => new MessagingPackage(PackageProof.Create(owner, state.OwnDevice.Binding,
                MessagingId(), native.CreateKeyPackage(), MessagingNow + 6 * 86400), false)).ToArray();
            // Unpublished packages are committed together with the native snapshot holding their
            // private parts before any upload. The keys therefore exist locally before the server
            // can hand a package out.
            snapshot = CommitMessaging(snapshot, state with { Packages = [.. pending, .. created], NativeSnapshot = ExportMessaging(native) });
        }
        // Every unpublished package is published, including any left from an earlier interrupted
        // run. Each is marked published in its own commit once the server echoes its id.
        foreach (var entry in Prepared(snapshot).Packages.Where(x => !x.Published).ToArray())
        {
            var published = ReadMessaging<KeyPackagePublished>(await RequestSnapshot(snapshot, "POST", "key-packages", entry.Package, true, false, ct));
            if (published.PackageId != entry.Package.PackageId) throw new IOException("Некорректный ответ сервера");
            snapshot = CommitMessaging(snapshot, Prepared(snapshot) with
            {
                Packages = [.. Prepared(snapshot).Packages.Select(x => x == entry ? x with { Published = true } : x)]
            });
        }
        return snapshot;
    }

    public IReadOnlyList<MessagingChatSummary> ListChats()
    {
        lock (stateSync)
        {
            var snapshot = Capture(false);
            var state = snapshot.Identity.MessagingState;
            // Without messaging state only the saved-messages entry can appear; when it exists, it
            // is listed first.
            MessagingChatSummary[] chats = state is null ? [] : [.. state.Chats.Select(x => Summary(state, x))];
            return snapshot.Identity.SavedMessages is { } saved ? [SavedSummary(saved), .. chats] : chats;
        }
    }

    /// <summary>
    /// The saved conversation has no peer fingerprint and is always reported as ready.
    /// </summary>
    private static MessagingChatSummary SavedSummary(SavedMessagesState saved) =>
        new(saved.ConversationId, "Избранное", "", "ready", saved.History.Length, true);

    public async Task<MessagingChatSummary> OpenSavedMessages(CancellationToken ct)
    {
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = Capture(false);
            // Saved messages are created on first open with a fresh conversation id; later opens
            // return the same one.
            if (snapshot.Identity.SavedMessages is null)
                snapshot = CommitLocal(snapshot, snapshot.Identity with { SavedMessages = new(MessagingId(), []) });
            return SavedSummary(snapshot.Identity.SavedMessages!);
        }
        finally { gate.Release(); }
    }

    public IReadOnlyList<LocalMessageView> LocalMessages(string conversationId)
    {
        RequireId(conversationId);
        lock (stateSync)
        {
            var snapshot = Capture(false);
            MessagingLocalMessage[] history;
            // The saved conversation is served straight from local data; any other id must name an
            // existing chat.
            if (snapshot.Identity.SavedMessages is { } saved && saved.ConversationId == conversationId) history = saved.History;
            else
            {
                var state = Prepared(snapshot);
                if (!state.Chats.Any(x => x.ConversationId == conversationId)) throw new InvalidOperationException("Переписка не найдена.");
                // Hidden messages are dropped, and the remaining rows pass through
                // ClearHiddenReply so replies do not expose hidden targets.
                history = [.. state.History.Where(x => x.ConversationId == conversationId && !MessageHidden(state, conversationId, x.MessageId))
                    .Select(x => ClearHiddenReply(state, x))];
            }
            // The map of shown messages lets MessageUiPayload resolve replies. ToDictionary throws
            // on a duplicate message id.
            var visible = history.ToDictionary(x => x.MessageId, StringComparer.Ordinal);
            return [.. history.Select(x => new LocalMessageView(x.MessageId, x.ConversationId, x.Direction, x.Kind, MessageUiPayload(x, visible), x.CreatedAt, x.Status))];
        }
    }

    /// <summary>The device a conversation with username would reach, with its verified fingerprint.</summary>
    private async Task<(DirectoryDevice Device, string Fingerprint)> LookupDevice(Snapshot snapshot, string username, CancellationToken ct)
    {
        // The reply must carry a binding whose username matches the requested one under
        // UsernamePolicy.Same. The fingerprint is computed locally from the returned device.
        var device = ReadMessaging<DirectoryDevice>(await RequestSnapshot(snapshot, "POST", "directory/lookup", new { username }, true, false, ct));
        if (device.Binding is null || !UsernamePolicy.Same(device.Binding.Username, username)) throw new IOException("Некорректный ответ каталога");
        return (device, VerifiedFingerprint(device));
    }

    public async Task<MessagingContactPreview> LookupPreview(string username, CancellationToken ct)
    {
        RequireUsername(username);
        using var timeout = MessagingTimeout(ct);
        var snapshot = Capture(false);
        RequireMessaging(snapshot);
        var (device, fingerprint) = await LookupDevice(snapshot, username, timeout.Token);
        CheckSnapshot(snapshot, false);
        // Pinned: a chat with this user exists; changed: none of those chats has this key.
        var known = (snapshot.Identity.MessagingState?.Chats ?? []).Where(x => x.Peer.Binding.UserId == device.Binding.UserId).ToArray();
        // With two chats for this user, one having the same fingerprint, pinned is true and
        // changed is false. With a single chat having a different fingerprint, both are true.
        return new(device.Binding.Username, device.Binding.UserId, device.Binding.DeviceId, fingerprint,
            known.Length != 0, known.Length != 0 && known.All(x => x.Fingerprint != fingerprint));
    }

    /// <summary>
    /// Claims the peer's key package, creates the group with the peer added, and creates the
    /// conversation carrying the welcome; the fingerprint the user checked must match the key.
    /// </summary>
    public async Task<MessagingChatSummary> StartConversation(string username, string fingerprint, CancellationToken ct)
    {
        RequireUsername(username);
        // An empty fingerprint is refused, because a new chat requires one that the user has
        // checked.
        if (string.IsNullOrEmpty(fingerprint)) throw new ArgumentException("Сверьте отпечаток ключа собеседника");
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var state = Prepared(snapshot);
            // The stored own-device record is checked against this device's key before anything is
            // sent.
            ValidateOwn(snapshot, state.OwnDevice);
            var (device, actual) = await LookupDevice(snapshot, username, timeout.Token);
            // The directory's current key must match what the user checked; otherwise the start
            // fails before anything is committed.
            Pin(actual, fingerprint);
            if (device.Binding.UserId == state.OwnDevice.Binding.UserId) throw new InvalidOperationException("Для заметок себе откройте «Избранное».");
            // An existing chat with a peer equal to this device record is returned as it is,
            // without a new claim.
            if (state.Chats.FirstOrDefault(x => x.Peer == device) is { } existing) return Summary(state, existing);
            // Pending starts count against the chat limit alongside existing chats.
            if (state.Chats.Length + state.PendingStarts.Length >= MaxChats) throw new InvalidOperationException("Достигнут предел переписок.");
            var cid = MessagingId();
            // The pending start is committed before claiming, so the conversation id is recorded
            // locally even if the claim reply is lost.
            snapshot = CommitMessaging(snapshot, state with { PendingStarts = [.. state.PendingStarts, new(cid, device, actual)] });
            var claimed = ReadMessaging<ClaimedKeyPackage>(await RequestSnapshot(snapshot, "POST", "key-packages/claim",
                new ClaimKeyPackageRequest(device.Binding.DeviceId, cid), true, false, timeout.Token));
            // The claimed package must be for this conversation and device, carry the same
            // binding, and verify against the device's key at the current time.
            if (claimed.ConversationId != cid || claimed.Device != device || claimed.Package?.Binding != device.Binding ||
                !PackageProof.Verify(claimed.Package, device.PublicKey, MessagingNow))
                throw new CryptographicException("Ключ собеседника изменился");
            state = Prepared(snapshot);
            using (var native = MlsNativeClient.Import(state.NativeSnapshot))
            {
                // Creating the group, adding the peer and producing the welcome all use one
                // imported native state, which is exported once into the commit below.
                var group = native.CreateGroup();
                var added = native.AddMember(group, Decode(claimed.Package.KeyPackage, MessagingLimits.MaximumPackageBytes), NativeIdentity(device));
                var create = new CreateConversationRequest(cid, claimed.ClaimId, Convert.ToBase64String(group), Convert.ToBase64String(added.Welcome));
                // The group and the request are committed before the server sees them, so a lost answer is retried by SyncInbox.
                snapshot = CommitMessaging(snapshot, state with
                {
                    PendingStarts = [.. state.PendingStarts.Where(x => x.ConversationId != cid)],
                    Chats = [.. state.Chats, new(cid, device, actual, "creating", null!, create, null!)],
                    NativeSnapshot = ExportMessaging(native)
                });
            }
            // If this send fails, the chat stays "creating" with PendingCreate set, and SyncInbox
            // retries it.
            snapshot = await CreateConversation(snapshot, cid, timeout.Token);
            CheckSnapshot(snapshot, false);
            return Summary(Prepared(snapshot), Prepared(snapshot).Chats.Single(x => x.ConversationId == cid));
        }
        finally { gate.Release(); }
    }

    private async Task<Snapshot> CreateConversation(Snapshot snapshot, string conversationId, CancellationToken ct)
    {
        var chat = Prepared(snapshot).Chats.Single(x => x.ConversationId == conversationId);
        // The request committed in the chat is posted, so a retry sends identical data.
        var info = ReadMessaging<ConversationInfo>(await RequestSnapshot(snapshot, "POST", "conversations", chat.PendingCreate, true, false, ct));
        var state = Prepared(snapshot);
        ValidateConversation(state, info, chat.Peer, conversationId);
        // Beyond the shared checks, the server must return the group id that was sent and name
        // this device as initiator.
        if (info.GroupId != chat.PendingCreate.GroupId || info.Initiator != state.OwnDevice)
            throw new CryptographicException("Сервер изменил параметры переписки");
        // Clearing PendingCreate stops SyncInbox from retrying this conversation.
        return CommitMessaging(snapshot, ReplaceChat(state, chat with { State = "ready", Conversation = info, PendingCreate = null! }));
    }

    public Task<MessagingSendResult> SendText(string conversationId, string text, CancellationToken ct)
    {
        // Whitespace-only text is refused, and the limit counts strict UTF-8 bytes rather than
        // characters.
        if (string.IsNullOrWhiteSpace(text) || StrictUtf8.GetByteCount(text) > MessagingLimits.MaximumTextBytes)
            throw new ArgumentException("Текст должен содержать от 1 до 8192 байт UTF-8");
        return SendContent(conversationId, "text", JsonSerializer.SerializeToElement(new { text }, ContentJson), ct);
    }

    /// <summary>Saved messages are committed locally; a chat's content is queued and flushed, staying queued when the network fails.</summary>
    private async Task<MessagingSendResult> SendContent(string conversationId, string kind, JsonElement payload, CancellationToken ct)
    {
        RequireId(conversationId);
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            var id = MessagingId();
            // A saved-messages id never reaches the network: the row is committed locally with
            // status "saved".
            if (snapshot.Identity.SavedMessages is { } saved && saved.ConversationId == conversationId)
            {
                if (saved.History.Length >= MaxSavedMessages) throw new InvalidOperationException("Избранное заполнено.");
                CommitLocal(snapshot, snapshot.Identity with
                {
                    SavedMessages = saved with { History = [.. saved.History, new(id, conversationId, "outgoing", kind, payload, MessagingNow, "saved")] }
                });
                return new(id, "saved");
            }
            RequireMessaging(snapshot);
            // The encrypted entry is committed to the outbox before the flush, so a network
            // failure leaves it queued.
            snapshot = QueueContentCore(snapshot, id, conversationId, kind, payload, null);
            try { snapshot = await FlushOutbox(snapshot, timeout.Token); }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException) { CheckSnapshot(snapshot, false); snapshot = Capture(false); }
            CheckSnapshot(snapshot, false);
            // The status is read back from history: "sent" or "failed" after a flush, "queued" if
            // still pending, and "sent" when no row is found.
            return new(id, Prepared(snapshot).History.FirstOrDefault(x => x.MessageId == id)?.Status ?? "sent");
        }
        finally { gate.Release(); }
    }

    public static object GetEmojiCatalog() => new { version = EmojiCatalog.Version, items = EmojiCatalog.Items };

    public static RichMediaPack GetRichMediaCatalog() => RichMediaCatalog.Pack;

    public IReadOnlyList<MessageReactionView> GetReactions(string conversationId)
    {
        RequireId(conversationId);
        lock (stateSync)
        {
            var snapshot = Capture(false);
            if (snapshot.Identity.MessagingState is not { } state) return [];
            var own = state.OwnDevice.Binding.DeviceId;
            // Reactions are grouped by target message, then by emoji with a count and whether this
            // device is among the reactors. The last field is this device's own emoji, or null
            // when it has none.
            return [.. Reactions(state).Where(x => x.ConversationId == conversationId).GroupBy(x => x.TargetMessageId).Select(rows =>
                new MessageReactionView(rows.Key, [.. rows.GroupBy(x => x.Emoji).Select(x => new ReactionCountView(x.Key, x.Count(), x.Any(r => r.ActorDeviceId == own)))],
                    rows.FirstOrDefault(x => x.ActorDeviceId == own)?.Emoji!))];
        }
    }

    /// <summary>Sets (emoji) or clears (null) this device's reaction with the next revision; a cleared reaction leaves no row.</summary>
    public async Task<IReadOnlyList<MessageReactionView>> SetReaction(string conversationId, string targetMessageId, string? emoji, CancellationToken ct)
    {
        RequireId(conversationId); RequireId(targetMessageId);
        // A null emoji clears the reaction; a non-null one must be in the catalog.
        if (emoji is not null && !EmojiCatalog.IsAllowed(emoji)) throw new InvalidOperationException("Такой реакции нет в наборе.");
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var state = Prepared(snapshot);
            // Reactions are allowed only on messages still present in history.
            if (!state.History.Any(x => x.ConversationId == conversationId && x.MessageId == targetMessageId))
                throw new InvalidOperationException("Сообщение для реакции удалено.");
            var own = state.OwnDevice.Binding.DeviceId;
            var current = Reactions(state).SingleOrDefault(x => x.ConversationId == conversationId && x.TargetMessageId == targetMessageId && x.ActorDeviceId == own);
            // Setting the same emoji again, or clearing when there is no reaction, sends nothing.
            if (current?.Emoji != emoji)
            {
                // The revision is one above this device's current row. A clear leaves no row, so a
                // set at revision 3 followed by a clear sends revision 4, and the next set after
                // that sends revision 1.
                var revision = (current?.Revision ?? 0) + 1;
                var id = MessagingId();
                var payload = emoji is null ? JsonSerializer.SerializeToElement(new ClearReactionContent(1, targetMessageId, revision), ContentJson)
                    : JsonSerializer.SerializeToElement(new SetReactionContent(1, targetMessageId, revision, emoji), ContentJson);
                // The local reaction row changes in the same commit as the outbox entry, through
                // the extra callback.
                snapshot = QueueContentCore(snapshot, id, conversationId, ReactionKind, payload, s => s with
                {
                    Reactions = [.. Reactions(s).Where(x => x != current), .. emoji is null ? Array.Empty<MessagingReaction>() :
                        [new MessagingReaction(conversationId, targetMessageId, own, revision, emoji, id, "queued")]]
                });
                // Network failures leave the reaction queued. The result is read through
                // GetReactions after the gate is released.
                try { snapshot = await FlushOutbox(snapshot, timeout.Token); }
                catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException) { CheckSnapshot(snapshot, false); }
            }
        }
        finally { gate.Release(); }
        return GetReactions(conversationId);
    }

    private const string ReactionKind = "reaction";

    /// <summary>
    /// Only catalog stickers are sent, and the payload carries just the pack and item names.
    /// </summary>
    public Task<MessagingSendResult> SendSticker(string conversationId, string pack, string item, CancellationToken ct) =>
        RichMediaCatalog.IsAllowed("sticker", pack, item) ? SendContent(conversationId, "sticker", JsonSerializer.SerializeToElement(new { pack, item }, ContentJson), ct)
            : throw new InvalidOperationException("Такого стикера нет в наборе.");

    public Task<MessagingSendResult> SendAnimation(string conversationId, string pack, string item, CancellationToken ct) =>
        RichMediaCatalog.IsAllowed("animation", pack, item) ? SendContent(conversationId, "animation", JsonSerializer.SerializeToElement(new { pack, item }, ContentJson), ct)
            : throw new InvalidOperationException("Такой анимации нет в наборе.");

    /// <summary>
    /// Finishes interrupted conversation creates, flushes the outbox, then applies the inbox in
    /// server order (each item once, acknowledged after its commit), remote erasures and message
    /// deletions, and tops the key-package pool up.
    /// </summary>
    public async Task<MessagingSyncResult> SyncInbox(CancellationToken ct = default)
    {
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            // Chats whose create reply was lost are retried first. An expired claim or an unknown
            // conversation removes the chat entirely.
            foreach (var chat in Prepared(snapshot).Chats.Where(x => x.PendingCreate is not null).ToArray())
                try { snapshot = await CreateConversation(snapshot, chat.ConversationId, timeout.Token); }
                catch (ApiFailure e) when (e.Code is "CLAIM_EXPIRED" or "NOT_FOUND") { snapshot = CommitMessaging(snapshot, PurgeChats(Prepared(snapshot), [chat.ConversationId])); }
            // Queued outbound content is flushed before the inbox is read.
            snapshot = await FlushOutbox(snapshot, timeout.Token);
            int received = 0, skipped = 0;
            MessagingSyncBatch batch;
            // Up to 16 batches are pulled: the loop ends when a batch is shorter than
            // InboxBatchSize, or after round 15.
            for (var round = 0; ; round++)
            {
                var response = await RequestSnapshot(snapshot, "GET", "sync", null, true, false, timeout.Token);
                batch = ReadMessaging<MessagingSyncBatch>(response);
                ApplyMessageDeleteCapabilities(response);
                // A missing item list, or one larger than the batch size, is treated as a
                // malformed reply.
                if (batch.Inbox?.Items is not { Count: <= MessagingLimits.InboxBatchSize } items) throw new IOException("Некорректная очередь сообщений");
                var ready = Prepared(snapshot).Chats.Where(x => x.State == "ready").Select(x => x.ConversationId).ToHashSet(StringComparer.Ordinal);
                // Items held for chats that have since become ready are processed first, ahead of
                // the new batch.
                foreach (var item in Held(Prepared(snapshot)).Where(x => ready.Contains(x.ConversationId)).Concat(items).ToArray())
                {
                    var state = Prepared(snapshot);
                    var held = Held(state).Contains(item);
                    // A redelivered item (its acknowledgement was lost) is only acknowledged again.
                    if (!held && (state.Dedupe.Any(x => x.MessageId == item.MessageId) || Held(state).Any(x => x.MessageId == item.MessageId)))
                    {
                        // Only the acknowledgement is queued again. Dedupe is restored, so the
                        // entry keeps its first recorded time and position.
                        snapshot = CommitMessaging(snapshot, Remember(state, item) with { Dedupe = state.Dedupe });
                        continue;
                    }
                    // The item leaves the held list before processing; ApplyContent puts it back
                    // if its chat still awaits confirmation.
                    state = state with { HeldInbox = [.. Held(state).Where(x => x != item)] };
                    if (item.Kind == MessagingLimits.WelcomeKind)
                    {
                        ConversationInfo? info = null;
                        // A welcome needs the server's conversation record. NOT_FOUND leaves info
                        // null, so the welcome is skipped but still acknowledged.
                        try { info = ReadMessaging<ConversationInfo>(await RequestSnapshot(snapshot, "GET", "conversations/" + item.ConversationId, null, true, false, timeout.Token)); }
                        catch (ApiFailure e) when (e.Code == "NOT_FOUND") { }
                        state = Invitation(state, item, info, ref received, ref skipped);
                    }
                    else state = ApplyContent(state, item, ref received, ref skipped);
                    // Each item is committed before FlushAcks sends its acknowledgement, so a
                    // redelivery after an interruption is caught by dedupe.
                    snapshot = CommitMessaging(snapshot, state);
                }
                // Acknowledgements are flushed after each batch, so the server removes those items
                // before the next request.
                snapshot = await FlushAcks(snapshot, timeout.Token);
                if (items.Count < MessagingLimits.InboxBatchSize || round == 15) break;
            }
            // Erasures from the last batch are applied. NOT_FOUND or E2EE_NOT_READY captures the
            // snapshot again and lets the sync continue.
            try { snapshot = await SyncErasures(snapshot, timeout.Token, batch.Erasures); }
            catch (ApiFailure e) when (e.Code is "NOT_FOUND" or "E2EE_NOT_READY") { snapshot = Capture(false); }
            snapshot = await SyncMessageDeletions(snapshot, timeout.Token);
            // The pool status from the last batch decides the key-package top-up.
            snapshot = await PublishPackages(snapshot, batch.KeyPackages, timeout.Token);
            CheckSnapshot(snapshot, false);
            var result = Prepared(snapshot);
            return new(received, result.Chats.Count(x => x.State == "pending-contact"), result.Outbox.Length, received != 0, skipped);
        }
        finally { gate.Release(); }
    }

    /// <summary>A welcome becomes a chat awaiting the user's confirmation of the peer's fingerprint (AcceptInvitationAsync).</summary>
    private static MessagingState Invitation(MessagingState state, InboxItem item, ConversationInfo? info, ref int received, ref int skipped)
    {
        try
        {
            // A welcome is accepted only if it is the one the conversation names and comes from
            // its initiator. Its conversation must be neither known nor erased, and the chat count
            // must be under MaxChats.
            if (info is null || info.WelcomeMessageId != item.MessageId || info.Initiator.Binding.DeviceId != item.SenderDeviceId ||
                state.Chats.Any(x => x.ConversationId == item.ConversationId) || state.Chats.Length >= MaxChats || WasErased(state, item.ConversationId))
                throw new CryptographicException();
            ValidateConversation(state, info, info.Initiator, item.ConversationId);
            // Decoding here only checks the welcome's encoding and size; the item itself is kept
            // in the new chat.
            Decode(item.Ciphertext, MessagingLimits.MaximumWireBytes);
            received++;
            return Remember(state with
            {
                Chats = [.. state.Chats, new(item.ConversationId, info.Initiator, VerifiedFingerprint(info.Initiator), "pending-contact", info, null!, item)]
            }, item);
        }
        catch (Exception ex) when (ex is CryptographicException or ArgumentException or IOException)
        {
            skipped++;
            // A refused welcome is still remembered, so it is acknowledged and not processed
            // again.
            return Remember(state, item);
        }
    }

    /// <summary>
    /// Decrypts application content from the chat's peer into history (or reactions). Content for
    /// a chat still awaiting confirmation is held until it is joined; anything undecryptable or
    /// unknown is acknowledged and counted as skipped.
    /// </summary>
    private static MessagingState ApplyContent(MessagingState state, InboxItem item, ref int received, ref int skipped)
    {
        var chat = state.Chats.SingleOrDefault(x => x.ConversationId == item.ConversationId);
        // Up to 64 items can wait for a chat pending confirmation, and each is queued for
        // acknowledgement while held (moved to the end if already pending). At the limit the item
        // falls through and is skipped, because the chat is not ready.
        if (chat?.State == "pending-contact" && Held(state).Length < 64)
            return state with { HeldInbox = [.. Held(state), item], PendingAcks = [.. state.PendingAcks.Where(x => x != item.MessageId), item.MessageId] };
        try
        {
            // Content must be an application message from the chat's peer device, for a ready
            // chat, and not for a hidden message.
            if (chat?.Conversation is null || chat.State != "ready" || item.Kind != MessagingLimits.ApplicationKind ||
                item.SenderDeviceId != chat.Peer.Binding.DeviceId || MessageHidden(state, item.ConversationId, item.MessageId))
                throw new CryptographicException();
            using var native = MlsNativeClient.Import(state.NativeSnapshot);
            using var message = native.Receive(Decode(chat.Conversation.GroupId, MessagingLimits.MaximumGroupIdBytes), Decode(item.Ciphertext, MessagingLimits.MaximumWireBytes));
            // next is returned only on success. Any failure below falls to the catch, which keeps
            // the earlier native state.
            var next = Remember(state, item) with { NativeSnapshot = ExportMessaging(native) };
            // Non-application messages only advance the native state and add nothing to history.
            if (message.Kind != MlsReceiveKind.Application) return next;
            // The MLS sender credential must equal the peer's bound credential, decoded with a
            // 128-byte limit.
            if (!message.SenderCredential!.AsSpan().SequenceEqual(Decode(chat.Peer.Binding.Credential, 128))) throw new CryptographicException();
            var content = JsonSerializer.Deserialize<MessagingApplication>(message.Plaintext.Span, ReadJson)!;
            // The inner ids must repeat the envelope's, which ties the content to this message and
            // conversation.
            if (content.Version != 1 || content.MessageId != item.MessageId || content.ConversationId != item.ConversationId) throw new CryptographicException();
            var payload = content.Payload;
            if (content.Kind == ReactionKind)
            {
                // A clear arrives without an emoji and is read through the same type, with Emoji
                // null.
                var reaction = payload.Deserialize<SetReactionContent>(ReadJson)!;
                RequireId(reaction.TargetMessageId);
                var current = Reactions(next).SingleOrDefault(x => x.ConversationId == item.ConversationId && x.TargetMessageId == reaction.TargetMessageId && x.ActorDeviceId == item.SenderDeviceId);
                // The revision must be from 1 to MaxReactionRevision, the emoji must be in the
                // catalog when present, and the target must be in history.
                if (reaction.Version != 1 || reaction.Revision is < 1 or > MaxReactionRevision || reaction.Emoji is not null && !EmojiCatalog.IsAllowed(reaction.Emoji) ||
                    !next.History.Any(x => x.ConversationId == item.ConversationId && x.MessageId == reaction.TargetMessageId)) throw new CryptographicException();
                received++;
                // Only a newer revision replaces this peer's reaction; a clear leaves no row.
                return current is not null && current.Revision >= reaction.Revision ? next : next with
                {
                    Reactions = [.. Reactions(next).Where(x => x != current), .. reaction.Emoji is null ? Array.Empty<MessagingReaction>() :
                        [new MessagingReaction(item.ConversationId, reaction.TargetMessageId, item.SenderDeviceId, reaction.Revision, reaction.Emoji, item.MessageId, "received")]]
                };
            }
            // Call invites and ends go to ApplyCallContent with the already advanced state.
            if (content.Kind is CallInviteKind or CallEndKind) return ApplyCallContent(next, content.Kind, payload, item.ConversationId, item.SenderDeviceId, item.MessageId);
            // Text must be non-empty and within the byte limit, stickers and animations must be in
            // the catalog, and a file needs an uploadId; any other kind is refused. A missing
            // property throws KeyNotFoundException and a wrong value type throws
            // InvalidOperationException, and both land in the catch.
            var valid = content.Kind switch
            {
                "text" => payload.GetProperty("text").GetString() is { Length: > 0 } text && StrictUtf8.GetByteCount(text) <= MessagingLimits.MaximumTextBytes,
                "sticker" or "animation" => RichMediaCatalog.IsAllowed(content.Kind, payload.GetProperty("pack").GetString()!, payload.GetProperty("item").GetString()!),
                "file" => payload.GetProperty("uploadId").GetString() is not null,
                _ => false
            };
            // A full history skips new content instead of dropping older rows.
            if (!valid || next.History.Length >= MaxHistory) throw new CryptographicException();
            received++;
            return next with { History = [.. next.History, new(item.MessageId, item.ConversationId, "incoming", content.Kind, payload, MessagingNow, "received")] };
        }
        catch (Exception ex) when (ex is MlsException or CryptographicException or JsonException or IOException or ArgumentException or
            InvalidOperationException or KeyNotFoundException or NullReferenceException)
        {
            // A skipped item is still remembered and acknowledged, so it leaves the server's
            // queue.
            skipped++;
            return Remember(state, item);
        }
    }

    /// <summary>
    /// Encrypts the content for the chat's group and commits it to the outbox, with its history
    /// row (reactions have none) and the caller's extra change, in one state.
    /// </summary>
    private Snapshot QueueContentCore(Snapshot snapshot, string messageId, string conversationId, string kind, JsonElement payload,
        Func<MessagingState, MessagingState>? extra)
    {
        var state = Prepared(snapshot);
        var chat = state.Chats.SingleOrDefault(x => x.ConversationId == conversationId);
        // Content is accepted only for a ready chat that has a conversation record and has not
        // been erased.
        if (chat is not { State: "ready", Conversation: not null } || WasErased(state, conversationId))
            throw new InvalidOperationException("Переписка ещё не готова: дождитесь подтверждения собеседника.");
        if (state.Outbox.Length >= MaxOutbox) throw new InvalidOperationException("Очередь отправки заполнена. Дождитесь связи с сервером.");
        if (state.History.Length >= MaxHistory) throw new InvalidOperationException("История переписки заполнена.");
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new MessagingApplication(1, messageId, conversationId, kind, payload), ContentJson);
        // The size limit applies to the whole serialized application envelope, not only the
        // payload.
        if (plaintext.Length > MaxApplication) throw new InvalidOperationException("Сообщение слишком большое.");
        using var native = MlsNativeClient.Import(state.NativeSnapshot);
        // Encrypting advances the group state. The exported state goes into the same commit as the
        // outbox entry.
        var wire = native.Encrypt(Decode(chat.Conversation.GroupId, MessagingLimits.MaximumGroupIdBytes), plaintext);
        state = state with
        {
            Outbox = [.. state.Outbox, new(new SendEnvelopeRequest(messageId, conversationId, Convert.ToBase64String(wire), MessagingNow + MessagingLimits.MaximumLifetimeSeconds))],
            History = kind == ReactionKind ? state.History : [.. state.History, new(messageId, conversationId, "outgoing", kind, payload, MessagingNow, "queued")],
            NativeSnapshot = ExportMessaging(native)
        };
        // The extra change is applied to the already updated state, so it sees the new outbox and
        // history.
        return CommitMessaging(snapshot, extra is null ? state : extra(state));
    }

    /// <summary>
    /// Sends the outbox in order; each entry leaves it after the server's receipt. A full peer
    /// queue (MESSAGING_QUOTA) stops the flush with the rest still queued; an entry the server
    /// refuses for good is marked failed.
    /// </summary>
    private async Task<Snapshot> FlushOutbox(Snapshot snapshot, CancellationToken ct)
    {
        // The loop runs over a copy taken at the start, and each entry's result is committed
        // before the next entry is sent.
        foreach (var entry in Prepared(snapshot).Outbox.ToArray())
        {
            var id = entry.Request.MessageId;
            var status = "sent";
            try
            {
                var receipt = ReadMessaging<EnvelopeReceipt>(await RequestSnapshot(snapshot, "POST", "envelopes", entry.Request, true, false, ct));
                // A receipt for another id, or without a positive sequence, raises an IOException
                // that ends the flush.
                if (receipt.MessageId != id || receipt.Sequence < 1) throw new IOException("Некорректная квитанция сервера");
            }
            catch (ApiFailure e) when (e.Code == "MESSAGING_QUOTA") { break; }
            catch (ApiFailure e) when (e.Code is "IDEMPOTENCY_CONFLICT" or "NOT_FOUND") { status = "failed"; }
            // Removal from the outbox and the new status on the history row and any matching
            // reaction happen in one commit. IDEMPOTENCY_CONFLICT or NOT_FOUND sets the status to
            // "failed".
            var state = Prepared(snapshot);
            snapshot = CommitMessaging(snapshot, state with
            {
                Outbox = [.. state.Outbox.Where(x => x.Request.MessageId != id)],
                History = [.. state.History.Select(x => x.MessageId == id ? x with { Status = status } : x)],
                Reactions = [.. Reactions(state).Select(x => x.EventId == id ? x with { Status = status } : x)]
            });
        }
        return snapshot;
    }

    /// <summary>Acknowledges received items in batches of 8; an acknowledged item is deleted from the server's queue.</summary>
    private async Task<Snapshot> FlushAcks(Snapshot snapshot, CancellationToken ct)
    {
        while (Prepared(snapshot).PendingAcks.Length != 0)
        {
            // Each request carries up to InboxBatchSize ids. For example, 20 pending ids with a
            // batch size of 8 are sent as 8, 8 and 4.
            var ids = Prepared(snapshot).PendingAcks.Take(MessagingLimits.InboxBatchSize).ToArray();
            var result = ReadMessaging<InboxAckResult>(await RequestSnapshot(snapshot, "POST", "inbox/ack", new AckInboxRequest(ids), true, false, ct));
            // Any count from 0 to the number sent is accepted, and every sent id then leaves the
            // pending list.
            if (result.Acknowledged < 0 || result.Acknowledged > ids.Length) throw new IOException("Неверное подтверждение получения");
            // Except removes by value, so an id queued twice is cleared in one pass.
            snapshot = CommitMessaging(snapshot, Prepared(snapshot) with { PendingAcks = [.. Prepared(snapshot).PendingAcks.Except(ids, StringComparer.Ordinal)] });
        }
        return snapshot;
    }

    /// <summary>What the page shows of non-text content: a file without its key descriptor, other kinds as stored.</summary>
    private static JsonElement UiPayload(MessagingLocalMessage message) => message.Kind == "file"
        ? JsonSerializer.SerializeToElement(new { uploadId = message.Payload.GetProperty("uploadId").GetString() }, ContentJson)
        : message.Payload;
}
