/*
 * Models an update manifest's fields, pairs a manifest with its payload hash and a private copy of
 * its envelope bytes, and defines an IOException that carries a failure code.
 */
namespace Selsarex.Messenger.Updates;

public sealed record UpdateManifest(
    int Schema,
    string Product,
    string Platform,
    string Channel,
    string Version,
    long VersionCode,
    long Sequence,
    DateTimeOffset IssuedAtUtc,
    DateTimeOffset ExpiresAtUtc,
    Uri Url,
    long Size,
    string Sha256);

public sealed class VerifiedManifest
{
    private readonly byte[] envelope;

    internal VerifiedManifest(UpdateManifest manifest, string payloadSha256, byte[] envelope)
    {
        Manifest = manifest;
        PayloadSha256 = payloadSha256;
        // The envelope is copied here and again in ExportEnvelope, so no caller's array can change
        // the stored bytes.
        this.envelope = envelope.ToArray();
    }

    public UpdateManifest Manifest { get; }
    public string PayloadSha256 { get; }

    public byte[] ExportEnvelope() => envelope.ToArray();
}

/// <summary>
/// The code string is also used as the exception message.
/// </summary>
public sealed class UpdateFailure(string code) : IOException(code)
{
    public string Code { get; } = code;
}
