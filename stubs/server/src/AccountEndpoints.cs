// Stands in for the messenger server: enrollment, login, device recovery, logout and the session's device record.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selsarex.Messenger;

namespace Selsarex.Stubs;

public sealed record EnrollmentChallengeRequest(string? Username, string? Invite, string? DevicePublicKey);
public sealed record LoginChallengeRequest(string? DeviceId);
public sealed record RecoverDeviceRequest(string? DevicePublicKey);
public sealed record ChallengeAnswer(string? ChallengeId, string? Signature);

/// <summary>A pending challenge: enrollment carries the new identity, login and recovery the device id.</summary>
public sealed record StubChallenge(string Domain, string SigningText, long ExpiresAt, string PublicKey,
    string? Username = null, string? Invite = null, string? DeviceId = null);

public sealed partial class MessengerState
{
    public Dictionary<string, StubChallenge> Challenges { get; } = [];
}

public static class AccountEndpoints
{
    const string EnrollDomain = "SELSAREX_DEVICE_ENROLL_V1", LoginDomain = "SELSAREX_DEVICE_LOGIN_V1";
    const long ChallengeSeconds = 300;

    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed, MessengerState state)
    {
        api.MapPost("enrollment/challenge", (EnrollmentChallengeRequest request) =>
        {
            string username;
            try
            {
                username = UsernamePolicy.NormalizeDisplay(request.Username!);
                using var key = MessengerState.ImportPublicKey(request.DevicePublicKey);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or CryptographicException) { return MessengerState.Error("INVALID_REQUEST"); }
            lock (state.Sync)
            {
                if (request.Invite is null || !state.Invites.Contains(request.Invite)) return MessengerState.Error("INVALID_INVITE");
                if (Taken(state, username, request.DevicePublicKey!)) return MessengerState.Error("IDENTITY_ALREADY_EXISTS", StatusCodes.Status409Conflict);
                return Challenge(state, new(EnrollDomain, "", 0, request.DevicePublicKey!, username, request.Invite));
            }
        });
        api.MapPost("enrollment/complete", (ChallengeAnswer answer) =>
        {
            lock (state.Sync)
            {
                if (Answered(state, answer, EnrollDomain) is not { } challenge) return MessengerState.Error("INVALID_PROOF");
                // Checked again: the invite or the name may have been used since the challenge was issued.
                if (!state.Invites.Remove(challenge.Invite!)) return MessengerState.Error("INVALID_INVITE");
                if (Taken(state, challenge.Username!, challenge.PublicKey)) return MessengerState.Error("IDENTITY_ALREADY_EXISTS", StatusCodes.Status409Conflict);
                var user = new StubUser(MessengerState.NewId(), challenge.Username!, state.Now);
                var device = new StubDevice(MessengerState.NewId(), user.UserId, challenge.PublicKey, state.Now);
                state.Users[user.UserId] = user;
                state.Devices[device.DeviceId] = device;
                return Results.Json(state.IssueSession(device));
            }
        });
        api.MapPost("login/challenge", (LoginChallengeRequest request) =>
        {
            lock (state.Sync)
            {
                if (request.DeviceId is null || !state.Devices.TryGetValue(request.DeviceId, out var device)) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                return Challenge(state, new(LoginDomain, "", 0, device.PublicKey, DeviceId: device.DeviceId));
            }
        });
        // Recovery finds the device by the key it registered and answers a login challenge for it.
        api.MapPost("login/recover-device", (RecoverDeviceRequest request) =>
        {
            lock (state.Sync)
            {
                var device = state.Devices.Values.FirstOrDefault(value => value.PublicKey == request.DevicePublicKey);
                if (device is null) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                return Challenge(state, new(LoginDomain, "", 0, device.PublicKey, DeviceId: device.DeviceId), device.DeviceId);
            }
        });
        api.MapPost("login/complete", (ChallengeAnswer answer) =>
        {
            lock (state.Sync)
            {
                if (Answered(state, answer, LoginDomain) is not { } challenge) return MessengerState.Error("INVALID_PROOF");
                if (!state.Devices.TryGetValue(challenge.DeviceId!, out var device)) return MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
                return Results.Json(state.IssueSession(device));
            }
        });
        authed.MapPost("logout", (HttpContext http) =>
        {
            lock (state.Sync) state.Sessions.Remove(MessengerState.CallerToken(http));
            return Results.Json(new { });
        });
        authed.MapPost("device", (HttpContext http) =>
        {
            var device = MessengerState.Caller(http);
            lock (state.Sync)
            {
                var user = state.Users[device.UserId];
                var devices = state.Devices.Values.Where(value => value.UserId == user.UserId)
                    .Select(value => new { deviceId = value.DeviceId, createdAt = value.CreatedAt, current = value.DeviceId == device.DeviceId }).ToArray();
                return Results.Json(new { deviceId = device.DeviceId, userId = user.UserId, username = user.Username, pendingInvites = state.Invites.Count, devices });
            }
        });
        authed.MapGet("me", (HttpContext http) =>
        {
            var device = MessengerState.Caller(http);
            lock (state.Sync) return Results.Json(new { userId = device.UserId, deviceId = device.DeviceId, username = state.Users[device.UserId].Username });
        });
    }

    static bool Taken(MessengerState state, string username, string publicKey) =>
        state.Users.Values.Any(user => UsernamePolicy.Same(user.Username, username)) ||
        state.Devices.Values.Any(device => device.PublicKey == publicKey);

    /// <summary>Stores a fresh challenge; the signed text is domain, id and a random 64-hex nonce.</summary>
    static IResult Challenge(MessengerState state, StubChallenge pending, string? deviceId = null)
    {
        var challengeId = MessengerState.NewId();
        var text = pending.Domain + "\n" + challengeId + "\n" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));
        var challenge = pending with { SigningText = text, ExpiresAt = state.Now + ChallengeSeconds };
        state.Challenges[challengeId] = challenge;
        return deviceId is null
            ? Results.Json(new { challengeId, signingText = text, expiresAt = challenge.ExpiresAt })
            : Results.Json(new { challengeId, deviceId, signingText = text, expiresAt = challenge.ExpiresAt });
    }

    /// <summary>A challenge is used once: it is removed on any answer, right or wrong.</summary>
    static StubChallenge? Answered(MessengerState state, ChallengeAnswer answer, string domain)
    {
        if (answer.ChallengeId is null || !state.Challenges.Remove(answer.ChallengeId, out var challenge)) return null;
        return challenge.Domain == domain && challenge.ExpiresAt > state.Now &&
            MessengerState.Verify(challenge.PublicKey, challenge.SigningText, answer.Signature) ? challenge : null;
    }
}
