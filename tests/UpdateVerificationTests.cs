/*
 * Checks ManifestVerifier's acceptance rules using envelopes built by TestSigner. Each TestSigner
 * creates its own P-256 key and places the public half in a test UpdateProfile. Payload builds a
 * valid manifest dictionary that tests alter field by field, and Sign wraps it as a keyId plus a
 * base64url payload and signature. Verify runs at the fixed TestSigner.Now against either no
 * ledger or one made by NextLedger. Each rejection is identified by the UpdateFailure code it
 * throws.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Selsarex.Messenger.Updates;

namespace Selsarex.Tests;

/// <summary>Signs manifests with a key made here; the profile carries its public half, the production anchor is untouched.</summary>
internal sealed class TestSigner
{
    public static readonly DateTimeOffset Now = new(2026, 1, 1, 12, 0, 0, TimeSpan.Zero);
    public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    public readonly UpdateProfile Profile;

    /// <summary>
    /// The profile describes installed version 0.6.3, code 18, so Payload's default of 0.6.4, code
    /// 19 counts as newer.
    /// </summary>
    public TestSigner() => Profile = new("messenger", "windows-x64", "0.6.3", 18, Convert.ToBase64String(Key.ExportSubjectPublicKeyInfo()));

    /// <summary>
    /// Formats whole seconds with a Z suffix and no fraction.
    /// </summary>
    public static string Time(DateTimeOffset value) => value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");

    /// <summary>
    /// Times are relative to Now: issued an hour before and expiring seven days after. The url,
    /// size and lowercase hex SHA-256 follow the given artifact and version code.
    /// </summary>
    public Dictionary<string, object> Payload(byte[] artifact, long versionCode = 19, string version = "0.6.4", long sequence = 1) => new()
    {
        ["schema"] = 1, ["product"] = "messenger", ["platform"] = "windows-x64", ["channel"] = "alpha",
        ["version"] = version, ["versionCode"] = versionCode, ["sequence"] = sequence,
        ["issuedAtUtc"] = Time(Now.AddHours(-1)), ["expiresAtUtc"] = Time(Now.AddDays(7)),
        ["url"] = Profile.ArtifactUri(versionCode).AbsoluteUri, ["size"] = artifact.Length,
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(artifact)),
    };

    public byte[] Sign(Dictionary<string, object> payload, ECDsa? key = null, string keyId = "selsarex-updates-v1")
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // The signature covers SigningBytes of the exact serialized payload, in the fixed 64-byte
        // r-then-s form used for P-256. Passing a key replaces the signer's own key, which
        // produces a signature that must fail.
        var signature = (key ?? Key).SignData(ManifestVerifier.SigningBytes(bytes), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The envelope carries the payload bytes themselves, base64url-encoded, so the verifier
        // checks exactly what was signed.
        return JsonSerializer.SerializeToUtf8Bytes(new { keyId, payload = ManifestVerifier.Base64Url(bytes), signature = ManifestVerifier.Base64Url(signature) });
    }
}

public class UpdateVerificationTests
{
    private static readonly byte[] Artifact = [1, 2, 3, 4, 5];
    private readonly TestSigner signer = new();

    [Fact]
    public void SignedNewerManifestIsAcceptedAndItsLedgerFollows()
    {
        // No ledger is given, so only the payload rules and the signature apply.
        var verified = ManifestVerifier.Verify(signer.Sign(signer.Payload(Artifact)), signer.Profile, null, TestSigner.Now);
        Assert.Equal(("0.6.4", 19L, 5L), (verified.Manifest.Version, verified.Manifest.VersionCode, verified.Manifest.Size));
        var ledger = ManifestVerifier.NextLedger(verified, null, TestSigner.Now);
        Assert.Equal((1L, 19L, verified.Manifest.Sha256), (ledger.HighestSequence, ledger.HighestVersionCode, ledger.ArtifactSha256));
    }

    /// <summary>
    /// Each row re-signs a valid payload with one field changed. The expiry cases are one second
    /// before Now and 31 days after it, and the issue case is ten minutes after Now. 0.6.2 is below
    /// the installed 0.6.3 even though the code stays 19.
    /// </summary>
    [Theory]
    [InlineData("product", "owner", "MANIFEST_CONTEXT_MISMATCH")]
    [InlineData("platform", "android-arm64", "MANIFEST_CONTEXT_MISMATCH")]
    [InlineData("channel", "beta", "MANIFEST_CONTEXT_MISMATCH")]
    [InlineData("versionCode", 17, "UPDATE_ROLLBACK_FORBIDDEN")]
    [InlineData("version", "0.6.2", "UPDATE_ROLLBACK_FORBIDDEN")]
    [InlineData("expiresAtUtc", "2026-01-01T11:59:59Z", "MANIFEST_TIME_INVALID")]
    [InlineData("expiresAtUtc", "2026-02-01T12:00:00Z", "MANIFEST_TIME_INVALID")]
    [InlineData("issuedAtUtc", "2026-01-01T12:10:00Z", "MANIFEST_TIME_INVALID")]
    [InlineData("url", "https://elsewhere.example/SELSAREX-Setup.exe", "MANIFEST_URL_FORBIDDEN")]
    [InlineData("sha256", "ABC", "MANIFEST_ARTIFACT_INVALID")]
    [InlineData("extra", 1, "MANIFEST_DUPLICATE_OR_UNKNOWN_FIELD")]
    public void PayloadRulesRejectSignedManifests(string field, object value, string code)
    {
        var payload = signer.Payload(Artifact);
        payload[field] = value;
        // Points the URL at version 17 as well, so the URL rule passes and the rejection comes
        // from 17 being below the installed 18.
        if (field == "versionCode") payload["url"] = signer.Profile.ArtifactUri(17).AbsoluteUri;
        AssertRejected(code, signer.Sign(payload));
    }

    [Fact]
    public void OnlyThePinnedKeyAndKeyIdPass()
    {
        var payload = signer.Payload(Artifact);
        AssertRejected("MANIFEST_SIGNATURE_INVALID", signer.Sign(payload, ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        AssertRejected("MANIFEST_KEY_UNKNOWN", signer.Sign(payload, keyId: "other-key"));
        // Reads the envelope as three strings, swaps in a payload with sequence 2 and keeps the
        // old signature, which then no longer matches.
        var tampered = JsonSerializer.Deserialize<Dictionary<string, string>>(signer.Sign(payload))!;
        tampered["payload"] = ManifestVerifier.Base64Url(JsonSerializer.SerializeToUtf8Bytes(signer.Payload(Artifact, sequence: 2)));
        AssertRejected("MANIFEST_SIGNATURE_INVALID", JsonSerializer.SerializeToUtf8Bytes(tampered));
        // The production anchor refuses what the test key signed.
        var production = UpdateTrustAnchor.Production("messenger", "windows-x64", "0.6.3", 18);
        Assert.Equal("MANIFEST_SIGNATURE_INVALID", Assert.Throws<UpdateFailure>(() => ManifestVerifier.Verify(signer.Sign(payload), production, null, TestSigner.Now)).Code);
    }

    [Theory]
    [InlineData("next", null)]
    [InlineData("sameSequenceOtherPayload", "UPDATE_SEQUENCE_REUSED")]
    [InlineData("lowerSequence", "UPDATE_ROLLBACK_FORBIDDEN")]
    [InlineData("lowerVersionCode", "UPDATE_ROLLBACK_FORBIDDEN")]
    [InlineData("sameVersionOtherFile", "UPDATE_VERSION_REUSED")]
    [InlineData("clockSetBack", "UPDATE_CLOCK_ROLLBACK")]
    public void LedgerRulesRejectReplayAndRollback(string change, string? code)
    {
        // The ledger built here records sequence 1, version code 19 and the artifact hash. Each
        // case then offers sequence 2 unless it changes something else.
        var first = ManifestVerifier.Verify(signer.Sign(signer.Payload(Artifact)), signer.Profile, null, TestSigner.Now);
        var ledger = ManifestVerifier.NextLedger(first, null, TestSigner.Now);
        var payload = signer.Payload(Artifact, sequence: 2);
        switch (change)
        {
            // Sequence 1 again with a different issue time gives different bytes under a sequence
            // the ledger already holds.
            case "sameSequenceOtherPayload": payload["sequence"] = 1; payload["issuedAtUtc"] = TestSigner.Time(TestSigner.Now.AddMinutes(-30)); break;
            // A ledger already at sequence 3 makes sequence 2 a step back.
            case "lowerSequence": ledger = ledger with { HighestSequence = 3 }; break;
            case "lowerVersionCode": ledger = ledger with { HighestVersionCode = 20 }; break;
            // Same version code 19, but with a different artifact hash.
            case "sameVersionOtherFile": payload = signer.Payload([9], sequence: 2); break;
            // The ledger was last checked ten minutes after Now, so Now looks like a clock that
            // moved backwards.
            case "clockSetBack": ledger = ledger with { LastCheckedAtUtc = TestSigner.Now.AddMinutes(10) }; break;
        }
        var envelope = signer.Sign(payload);
        if (code is null) Assert.Equal(2, ManifestVerifier.Verify(envelope, signer.Profile, ledger, TestSigner.Now).Manifest.Sequence);
        else Assert.Equal(code, Assert.Throws<UpdateFailure>(() => ManifestVerifier.Verify(envelope, signer.Profile, ledger, TestSigner.Now)).Code);
    }

    private void AssertRejected(string code, byte[] envelope) =>
        Assert.Equal(code, Assert.Throws<UpdateFailure>(() => ManifestVerifier.Verify(envelope, signer.Profile, null, TestSigner.Now)).Code);
}
