// Stands in for the messenger server: the directory, key packages, conversations and the envelope relay
// (a queue per device, deleted on acknowledgement), the combined sync and the long-poll wait.
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selsarex.Messenger;

namespace Selsarex.Stubs;

public sealed record LookupRequest(string? Username);
public sealed record WaitRequest(string? Cursor, int TimeoutMilliseconds);
public sealed record StubClaim(string DeviceId, string ConversationId, DirectoryDevice Target, long ExpiresAt);

public sealed partial class MessengerState
{
    /// <summary>Each device as the directory lists it, from the binding it last published a key package with.</summary>
    public Dictionary<string, DirectoryDevice> Bindings { get; } = [];
    /// <summary>Unclaimed key packages per device; a claim consumes one.</summary>
    public Dictionary<string, List<PublishedKeyPackage>> KeyPackages { get; } = [];
    public Dictionary<string, StubClaim> Claims { get; } = [];
    public Dictionary<string, ConversationInfo> Conversations { get; } = [];
    /// <summary>A queue per device; an acknowledgement deletes the item.</summary>
    public Dictionary<string, List<InboxItem>> Inboxes { get; } = [];
    /// <summary>Accepted envelopes by message id, so a resend gets its first sequence back.</summary>
    public Dictionary<string, (SendEnvelopeRequest Request, long Sequence)> Envelopes { get; } = [];
    public long LastSequence { get; set; }
    /// <summary>Items a device's queue may hold before senders get MESSAGING_QUOTA.</summary>
    public int InboxQuota { get; set; } = 256;
    public int KeyPackageTarget { get; set; } = 4;

    /// <summary>The erasure area's part adds the erasures addressed to the device and the message-deletion capability.</summary>
    partial void AddSyncExtras(StubDevice device, List<ConversationErasure> erasures, ref bool messageDeleteReady);

    public List<InboxItem> Inbox(string deviceId) => Inboxes.TryGetValue(deviceId, out var queue) ? queue : Inboxes[deviceId] = [];

    public void Enqueue(string deviceId, string messageId, string conversationId, string senderDeviceId, string kind, string ciphertext, long expiresAt) =>
        Inbox(deviceId).Add(new(++LastSequence, messageId, conversationId, senderDeviceId, kind, ciphertext, expiresAt));

    /// <summary>What the wait compares: the newest item in the device's queue.</summary>
    public string WaitCursor(string deviceId) => (Inbox(deviceId).LastOrDefault()?.Sequence ?? 0).ToString();

    public object SyncBatch(StubDevice device)
    {
        List<ConversationErasure> erasures = [];
        var ready = false;
        AddSyncExtras(device, erasures, ref ready);
        var inbox = Inbox(device.DeviceId);
        inbox.RemoveAll(item => item.ExpiresAt <= Now);
        var pool = KeyPackages.GetValueOrDefault(device.DeviceId)?.Count(package => package.ExpiresAt > Now) ?? 0;
        return new
        {
            inbox = new InboxBatch([.. inbox.Take(MessagingLimits.InboxBatchSize)]),
            erasures = new ErasureBatch(erasures),
            keyPackages = new KeyPackagePoolStatus(pool, KeyPackageTarget),
            message_delete_ready = ready,
            message_delete_version = 1
        };
    }
}

public static class MessagingEndpoints
{
    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed, MessengerState state)
    {
        authed.MapPost("directory/search", (HttpContext http, DirectorySearchRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            string prefix;
            try { prefix = UsernamePolicy.NormalizeSearchPrefix(request.Query); }
            catch (ArgumentException) { return MessengerState.Error("INVALID_REQUEST"); }
            if (request.Limit is < 1 or > 20) return MessengerState.Error("INVALID_REQUEST");
            lock (state.Sync)
            {
                var found = state.Users.Values.Where(user => UsernamePolicy.CanonicalKey(user.Username, true).StartsWith(prefix, StringComparison.Ordinal))
                    .OrderBy(user => user.Username, StringComparer.Ordinal).ToArray();
                var users = found.Take(request.Limit).Select(user => new DirectorySearchUser(user.UserId, user.Username,
                    state.Bindings.Values.Any(device => device.Binding.UserId == user.UserId), user.UserId == caller.UserId)).ToArray();
                return Results.Json(new DirectorySearchResult(users, found.Length > request.Limit));
            }
        });
        // The device a conversation with username would reach: the newest one that published a key package.
        authed.MapPost("directory/lookup", (LookupRequest request) =>
        {
            lock (state.Sync)
            {
                var user = state.Users.Values.FirstOrDefault(user => request.Username is not null && UsernamePolicy.Same(user.Username, request.Username));
                if (user is null) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                var device = state.Devices.Values.Where(device => device.UserId == user.UserId && state.Bindings.ContainsKey(device.DeviceId))
                    .OrderByDescending(device => device.CreatedAt).FirstOrDefault();
                return device is null ? MessengerState.Error("E2EE_NOT_READY") : Results.Json(state.Bindings[device.DeviceId]);
            }
        });
        authed.MapPost("key-packages", (HttpContext http, PublishedKeyPackage package) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (package.Binding is not { } binding || binding.DeviceId != caller.DeviceId || binding.UserId != caller.UserId ||
                    binding.Username != state.Users[caller.UserId].Username || !PackageProof.Verify(package, caller.PublicKey, state.Now))
                    return MessengerState.Error("INVALID_PROOF");
                var pool = state.KeyPackages.TryGetValue(caller.DeviceId, out var list) ? list : state.KeyPackages[caller.DeviceId] = [];
                // A new binding makes the packages published under the old one unusable.
                if (state.Bindings.TryGetValue(caller.DeviceId, out var known) && known.Binding != binding) pool.Clear();
                state.Bindings[caller.DeviceId] = new DirectoryDevice(caller.PublicKey, binding);
                if (pool.Any(value => value.PackageId == package.PackageId)) return Results.Json(new KeyPackagePublished(package.PackageId, true));
                pool.RemoveAll(value => value.ExpiresAt <= state.Now);
                if (pool.Count >= 16) return MessengerState.Error("MESSAGING_QUOTA", StatusCodes.Status429TooManyRequests);
                pool.Add(package);
                return Results.Json(new KeyPackagePublished(package.PackageId, false));
            }
        });
        authed.MapGet("key-packages", (HttpContext http) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
                return Results.Json(new KeyPackagePoolStatus(state.KeyPackages.GetValueOrDefault(caller.DeviceId)?.Count(value => value.ExpiresAt > state.Now) ?? 0, state.KeyPackageTarget));
        });
        authed.MapPost("key-packages/claim", (HttpContext http, ClaimKeyPackageRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (!Id(request.ConversationId) || state.Conversations.ContainsKey(request.ConversationId) || request.TargetDeviceId == caller.DeviceId)
                    return MessengerState.Error("INVALID_REQUEST");
                if (request.TargetDeviceId is null || !state.Bindings.TryGetValue(request.TargetDeviceId, out var target))
                    return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                var pool = state.KeyPackages.GetValueOrDefault(request.TargetDeviceId) ?? [];
                pool.RemoveAll(value => value.ExpiresAt <= state.Now);
                if (pool.Count == 0) return MessengerState.Error("KEY_PACKAGE_UNAVAILABLE", StatusCodes.Status409Conflict);
                var package = pool[0];
                pool.RemoveAt(0);
                var claimId = MessengerState.NewId();
                var claim = new StubClaim(caller.DeviceId, request.ConversationId, target, state.Now + 300);
                state.Claims[claimId] = claim;
                return Results.Json(new ClaimedKeyPackage(claimId, request.ConversationId, claim.ExpiresAt, target, package));
            }
        });
        authed.MapPost("conversations", (HttpContext http, CreateConversationRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                // A repeated create (the first answer was lost) gets the same conversation back.
                if (request.ConversationId is not null && state.Conversations.TryGetValue(request.ConversationId, out var existing))
                    return existing.Initiator.Binding.DeviceId == caller.DeviceId && existing.GroupId == request.GroupId
                        ? Results.Json(existing) : MessengerState.Error("IDEMPOTENCY_CONFLICT", StatusCodes.Status409Conflict);
                if (request.ClaimId is null || !state.Claims.Remove(request.ClaimId, out var claim) || claim.DeviceId != caller.DeviceId ||
                    claim.ConversationId != request.ConversationId) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                if (claim.ExpiresAt <= state.Now) return MessengerState.Error("CLAIM_EXPIRED");
                if (!state.Bindings.TryGetValue(caller.DeviceId, out var initiator)) return MessengerState.Error("E2EE_NOT_READY");
                if (!Binary(request.GroupId, 255) || !Binary(request.Welcome, MessagingLimits.MaximumWireBytes)) return MessengerState.Error("INVALID_REQUEST");
                var info = new ConversationInfo(request.ConversationId!, request.GroupId, initiator, claim.Target, state.Now, MessengerState.NewId());
                state.Conversations[info.ConversationId] = info;
                state.Enqueue(claim.Target.Binding.DeviceId, info.WelcomeMessageId, info.ConversationId, caller.DeviceId,
                    MessagingLimits.WelcomeKind, request.Welcome, state.Now + MessagingLimits.MaximumLifetimeSeconds);
                return Results.Json(info);
            }
        });
        authed.MapGet("conversations/{cid}", (HttpContext http, string cid) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
                return Member(state, cid, caller) is { } info ? Results.Json(info) : MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
        });
        authed.MapPost("envelopes", (HttpContext http, SendEnvelopeRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (Member(state, request.ConversationId, caller) is not { } info) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                if (state.Envelopes.TryGetValue(request.MessageId ?? "", out var accepted))
                    return accepted.Request == request ? Results.Json(new EnvelopeReceipt(request.MessageId!, accepted.Sequence, true))
                        : MessengerState.Error("IDEMPOTENCY_CONFLICT", StatusCodes.Status409Conflict);
                if (!Id(request.MessageId) || !Binary(request.Ciphertext, MessagingLimits.MaximumWireBytes) || request.ExpiresAt <= state.Now ||
                    request.ExpiresAt > state.Now + MessagingLimits.MaximumLifetimeSeconds) return MessengerState.Error("INVALID_REQUEST");
                var recipient = info.Initiator.Binding.DeviceId == caller.DeviceId ? info.Recipient : info.Initiator;
                if (state.Inbox(recipient.Binding.DeviceId).Count >= state.InboxQuota)
                    return MessengerState.Error("MESSAGING_QUOTA", StatusCodes.Status429TooManyRequests);
                state.Enqueue(recipient.Binding.DeviceId, request.MessageId!, request.ConversationId, caller.DeviceId,
                    MessagingLimits.ApplicationKind, request.Ciphertext, request.ExpiresAt);
                state.Envelopes[request.MessageId!] = (request, state.LastSequence);
                return Results.Json(new EnvelopeReceipt(request.MessageId!, state.LastSequence, false));
            }
        });
        authed.MapGet("sync", (HttpContext http) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync) return Results.Json(state.SyncBatch(caller));
        });
        authed.MapPost("inbox/ack", (HttpContext http, AckInboxRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            if (request.Ids is null || request.Ids.Count > MessagingLimits.InboxBatchSize) return MessengerState.Error("INVALID_REQUEST");
            lock (state.Sync)
                return Results.Json(new InboxAckResult(state.Inbox(caller.DeviceId).RemoveAll(item => request.Ids.Contains(item.MessageId))));
        });
        // Answers at once when the queue differs from the cursor, else when it changes or the time is up.
        authed.MapPost("inbox/wait", async (HttpContext http, WaitRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            var until = Environment.TickCount64 + Math.Clamp(request.TimeoutMilliseconds, 0, 20000);
            while (true)
            {
                string cursor;
                lock (state.Sync) cursor = state.WaitCursor(caller.DeviceId);
                if (cursor != request.Cursor || Environment.TickCount64 >= until)
                    return Results.Json(new { cursor, changed = cursor != request.Cursor });
                try { await Task.Delay(50, http.RequestAborted); }
                catch (OperationCanceledException) { return Results.Empty; }
            }
        });
    }

    static ConversationInfo? Member(MessengerState state, string? cid, StubDevice caller) =>
        cid is not null && state.Conversations.TryGetValue(cid, out var info) &&
        (info.Initiator.Binding.DeviceId == caller.DeviceId || info.Recipient.Binding.DeviceId == caller.DeviceId) ? info : null;

    static bool Id(string? value) => value is not null && Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z");

    static bool Binary(string? value, int maximum)
    {
        try { return value is { Length: > 0 } && Convert.FromBase64String(value).Length <= maximum; }
        catch (FormatException) { return false; }
    }
}
