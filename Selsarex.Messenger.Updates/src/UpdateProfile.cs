/*
 * Describes the installed app that an update check targets. From it come the manifest URI, one
 * artifact URI per version code, the artifact file name and a size cap. Validate throws
 * UpdateFailure for any product, platform, channel, key id, version code or version string outside
 * the accepted values. UpdateTrustAnchor builds profiles with a fixed public key, and
 * VerifiedUpdate pairs a verified manifest with a file path and an open stream.
 */
namespace Selsarex.Messenger.Updates;

public sealed record UpdateProfile(
    string Product,
    string Platform,
    string InstalledVersion,
    long InstalledVersionCode,
    string PublicKeySpkiBase64,
    string KeyId = "selsarex-updates-v1",
    string Channel = "alpha")
{
    public Uri ManifestUri => new(
        $"https://downloads.example/messenger/updates/{Product}/{Platform}/manifest.json");

    /// <summary>
    /// Any platform other than windows-x64 gets an .apk name, and any product other than owner gets
    /// the plain name.
    /// </summary>
    public string ArtifactName => Platform == "windows-x64"
        ? Product == "owner" ? "SELSAREX-Owner-Setup.exe" : "SELSAREX-Setup.exe"
        : Product == "owner"
        ? "SELSAREX-Owner.apk"
        : "SELSAREX.apk";

    /// <summary>
    /// Each version code gets its own directory, for example code 42 resolves to
    /// .../42/SELSAREX.apk.
    /// </summary>
    public Uri ArtifactUri(long versionCode) => new(
        $"https://downloads.example/messenger/updates/{Product}/{Platform}/{versionCode}/{ArtifactName}");

    /// <summary>
    /// Windows allows 1,000,000,000 bytes, and every other platform allows 536,870,912 bytes (512
    /// MiB).
    /// </summary>
    public long MaximumArtifactBytes => Platform == "windows-x64"
        ? 1_000_000_000
        : 536_870_912;

    public void Validate()
    {
        // A version code of 0 or below is rejected.
        if (Product is not ("messenger" or "owner") || Platform is not
            ("windows-x64" or "android-arm64") || Channel != "alpha" ||
            KeyId != "selsarex-updates-v1" || InstalledVersionCode < 1 ||
            !ManifestVerifier.ValidVersion(InstalledVersion))
            throw new UpdateFailure("INVALID_UPDATE_PROFILE");
    }
}

public static class UpdateTrustAnchor
{
    public const string PublicKeySpkiBase64 =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEPeSX2zLvliKyp9PqhNv/x2V8" +
        "kSCEtXIh2MULC/vVAH2+OnHyqTVLQ4R0F6WYAj60xw8RG60iGsOvICtbjYtt" +
        "Pg==";

    /// <summary>
    /// The key id and channel are fixed to the only values that Validate accepts.
    /// </summary>
    public static UpdateProfile Production(string product, string platform,
        string version, long versionCode) => new(
        product, platform, version, versionCode, PublicKeySpkiBase64, "selsarex-updates-v1", "alpha");
}

public sealed class VerifiedUpdate
{
    internal VerifiedUpdate(VerifiedManifest manifest, string path, FileStream stream)
    {
        Manifest = manifest;
        Path = path;
        Content = stream;
    }

    public VerifiedManifest Manifest { get; }
    public string Path { get; }
    public FileStream Content { get; }
}
