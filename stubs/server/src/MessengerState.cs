// Stands in for the messenger server: the in-memory state every endpoint area shares (accounts, devices, sessions).
// Later areas add their own state in another part of this partial class.
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace Selsarex.Stubs;

public sealed record StubUser(string UserId, string Username, long CreatedAt);
public sealed record StubDevice(string DeviceId, string UserId, string PublicKey, long CreatedAt);
public sealed record StubSession(string DeviceId, long ExpiresAt);

public sealed partial class MessengerState(StubServerOptions options)
{
    /// <summary>Every read and change of the state below happens under this lock.</summary>
    public object Sync { get; } = new();
    public TimeProvider Clock => options.Clock;
    public long Now => options.Clock.GetUtcNow().ToUnixTimeSeconds();
    public List<string> Invites { get; } = [.. options.Invites];
    public Dictionary<string, StubUser> Users { get; } = [];
    public Dictionary<string, StubDevice> Devices { get; } = [];
    /// <summary>Bearer token to session; logout removes the entry, which revokes the token.</summary>
    public Dictionary<string, StubSession> Sessions { get; } = [];

    public static IResult Error(string code, int status = StatusCodes.Status400BadRequest) =>
        Results.Json(new { error = code }, statusCode: status);

    /// <summary>32 lowercase hex characters, the id form the client requires.</summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public object IssueSession(StubDevice device)
    {
        var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        var expiresAt = Now + (long)options.SessionLifetime.TotalSeconds;
        Sessions[token] = new(device.DeviceId, expiresAt);
        var user = Users[device.UserId];
        return new { userId = user.UserId, username = user.Username, deviceId = device.DeviceId, accessToken = token, expiresAt };
    }

    /// <summary>Checks the bearer token; on success the calling device is kept for Caller.</summary>
    public bool Authenticate(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        lock (Sync)
        {
            if (!Sessions.TryGetValue(header[7..], out var session) || session.ExpiresAt <= Now ||
                !Devices.TryGetValue(session.DeviceId, out var device)) return false;
            http.Items[typeof(StubDevice)] = device;
            http.Items[typeof(StubSession)] = header[7..];
            return true;
        }
    }

    public static StubDevice Caller(HttpContext http) => (StubDevice)http.Items[typeof(StubDevice)]!;
    public static string CallerToken(HttpContext http) => (string)http.Items[typeof(StubSession)]!;

    /// <summary>Verifies a P1363 P-256 signature over text with a Base64 SPKI key.</summary>
    public static bool Verify(string publicKey, string text, string? signature)
    {
        try
        {
            using var key = ImportPublicKey(publicKey);
            var data = Convert.FromBase64String(signature ?? "");
            return data.Length == 64 && key.VerifyData(Encoding.UTF8.GetBytes(text), data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException) { return false; }
    }

    /// <summary>A Base64 SPKI P-256 public key with nothing after it; anything else throws.</summary>
    public static ECDsa ImportPublicKey(string? encoded)
    {
        var der = Convert.FromBase64String(encoded ?? throw new FormatException());
        var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(der, out var consumed);
        if (consumed != der.Length || key.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
        {
            key.Dispose();
            throw new FormatException();
        }
        return key;
    }
}
