// Stands in for the messenger server: 1:1 calls between the two devices of a conversation (create, accept,
// reject, end, state, join token) with ring expiry (60 s) and call expiry (7200 s), and the token check the
// media relay stand-in (stubs/rtc) asks for.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selsarex.Messenger;

namespace Selsarex.Stubs;

public sealed record RtcTokenCheck(string? Token);

public sealed partial class MessengerState
{
    public Dictionary<string, CallInfo> CallsById { get; } = [];
    /// <summary>Join tokens the relay may check: token to (room, device, expiry).</summary>
    public Dictionary<string, (string Room, string DeviceId, long ExpiresAt)> RtcTokens { get; } = [];
    /// <summary>Where leases send the page: the relay stand-in's default address, one path per room.</summary>
    public string RtcRelayUrl { get; set; } = "ws://127.0.0.1:7881/rtc/";

    /// <summary>The call as of now: an unanswered ring becomes missed, a call past its lifetime expired.</summary>
    public CallInfo CurrentCall(string id)
    {
        var call = CallsById[id];
        if (call.State == "ringing" && Now >= call.RingExpiresAt) call = call with { State = "missed", EndedAt = call.RingExpiresAt, EndReason = "timeout" };
        else if (call.State is "ringing" or "accepted" && Now >= call.ExpiresAt) call = call with { State = "expired", EndedAt = call.ExpiresAt, EndReason = "timeout" };
        return CallsById[id] = call;
    }
}

public static class CallEndpoints
{
    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed, MessengerState state)
    {
        authed.MapPost("calls", (HttpContext http, CreateCallRequest request) =>
        {
            var caller = MessengerState.Caller(http).DeviceId;
            lock (state.Sync)
            {
                if (request.CallId is null || !Regex.IsMatch(request.CallId, "\\A[0-9a-f]{32}\\z")) return MessengerState.Error("INVALID_REQUEST");
                if (request.ConversationId is null || !state.Conversations.TryGetValue(request.ConversationId, out var conversation) ||
                    caller != conversation.Initiator.Binding.DeviceId && caller != conversation.Recipient.Binding.DeviceId)
                    return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                // A repeated create (the first answer was lost) gets the same call back.
                if (state.CallsById.ContainsKey(request.CallId))
                {
                    var known = state.CurrentCall(request.CallId);
                    return known.CallerDeviceId == caller && known.ConversationId == request.ConversationId && known.Video == request.Video
                        ? Results.Json(known) : MessengerState.Error("IDEMPOTENCY_CONFLICT", StatusCodes.Status409Conflict);
                }
                if (state.CallsById.Keys.ToArray().Count(id => state.CurrentCall(id).State is "ringing" or "accepted") >= CallLimits.MaximumActiveCalls)
                    return MessengerState.Error("RATE_LIMITED", StatusCodes.Status429TooManyRequests);
                var callee = caller == conversation.Initiator.Binding.DeviceId ? conversation.Recipient : conversation.Initiator;
                var now = state.Now;
                var call = new CallInfo(request.CallId, request.ConversationId, caller, callee.Binding.DeviceId, request.Video, "ringing",
                    now, now + CallLimits.RingSeconds, now + CallLimits.MaximumCallSeconds);
                return Results.Json(state.CallsById[call.CallId] = call);
            }
        });
        authed.MapGet("calls/{id}", (HttpContext http, string id) => Change(http, state, id, null));
        // Accept and reject are the callee's; a call that is no longer ringing comes back unchanged.
        authed.MapPost("calls/{id}/accept", (HttpContext http, string id) => Change(http, state, id, "accept"));
        authed.MapPost("calls/{id}/reject", (HttpContext http, string id) => Change(http, state, id, "reject"));
        authed.MapPost("calls/{id}/end", (HttpContext http, string id) => Change(http, state, id, "end"));
        // A join lease for the call's one room; the caller may join while it rings, the callee once accepted.
        authed.MapPost("calls/{id}/token", (HttpContext http, string id) =>
        {
            var device = MessengerState.Caller(http).DeviceId;
            lock (state.Sync)
            {
                if (Participant(state, id, device) is not { } call) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                if (!(call.State == "accepted" || call.State == "ringing" && call.CallerDeviceId == device))
                    return MessengerState.Error("CALL_NOT_ACTIVE", StatusCodes.Status409Conflict);
                var room = CallLimits.RoomPrefix + call.CallId;
                var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
                var expiresAt = Math.Min(state.Now + CallLimits.MaximumLeaseSeconds, call.ExpiresAt);
                state.RtcTokens[token] = (room, device, expiresAt);
                return Results.Json(new CallJoinLease(call.CallId, device, room, state.RtcRelayUrl + room, token, expiresAt));
            }
        });
        // Asked by the relay stand-in (it holds no session): the room and device a live token admits.
        api.MapPost("rtc/check", (RtcTokenCheck check) =>
        {
            lock (state.Sync)
            {
                if (check.Token is null || !state.RtcTokens.TryGetValue(check.Token, out var lease) || lease.ExpiresAt <= state.Now ||
                    !state.CallsById.ContainsKey(lease.Room[CallLimits.RoomPrefix.Length..]) ||
                    state.CurrentCall(lease.Room[CallLimits.RoomPrefix.Length..]).State is not ("ringing" or "accepted"))
                    return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                return Results.Json(new { room = lease.Room, deviceId = lease.DeviceId });
            }
        });
    }

    static CallInfo? Participant(MessengerState state, string id, string device) =>
        state.CallsById.ContainsKey(id) && state.CurrentCall(id) is var call &&
        (call.CallerDeviceId == device || call.CalleeDeviceId == device) ? call : null;

    static IResult Change(HttpContext http, MessengerState state, string id, string? action)
    {
        var device = MessengerState.Caller(http).DeviceId;
        lock (state.Sync)
        {
            if (Participant(state, id, device) is not { } call) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
            if (action is "accept" or "reject" && device != call.CalleeDeviceId) return MessengerState.Error("FORBIDDEN", StatusCodes.Status403Forbidden);
            var now = state.Now;
            call = (action, call.State) switch
            {
                ("accept", "ringing") => call with { State = "accepted", AcceptedAt = now },
                ("reject", "ringing") => call with { State = "rejected", EndedAt = now, EndReason = "rejected" },
                ("end", "ringing" or "accepted") => call with { State = "ended", EndedAt = now, EndReason = device == call.CallerDeviceId ? "caller" : "callee" },
                _ => call
            };
            return Results.Json(state.CallsById[id] = call);
        }
    }
}
