/*
 * Builds and checks signed proofs for MLS messaging. A device's P-256 auth key signs a binding
 * that ties its user and device ids to an MLS credential and an Ed25519 signature key. The same
 * auth key signs each published key package, which refers to the binding by its digest.
 * SigningText methods check every field and throw ArgumentException on bad input. The public
 * Verify methods catch argument, format and cryptographic errors and return false instead. Create
 * methods build a record with an empty Signature, sign its text, and fill the signature in with a
 * with-expression.
 */
using System.Security.Cryptography;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Selsarex.Messenger;

public sealed record InboxItem(long Sequence, string MessageId, string ConversationId, string SenderDeviceId, string Kind, string Ciphertext, long ExpiresAt);

public sealed record InboxBatch(IReadOnlyList<InboxItem> Items);

public sealed record AckInboxRequest(IReadOnlyList<string> Ids);

public sealed record InboxAckResult(int Acknowledged);

/// <summary>Signed link between a device's auth key and its MLS credential and signature key (MlsBindingProof).</summary>
public sealed record MlsDeviceBinding(int Version, string UserId, string Username, string DeviceId, string Credential, string SignatureKey, string Signature);

/// <summary>A device as the directory lists it: the Base64 SPKI of its P-256 auth key and its MLS binding.</summary>
public sealed record DirectoryDevice(string PublicKey, MlsDeviceBinding Binding);

public static class MlsBindingProof
{
    /// <summary>
    /// The ids are checked before they are joined, so a newline cannot enter through them.
    /// SigningText accepts a credential only if it decodes to exactly these bytes, so the
    /// credential follows from the two ids.
    /// </summary>
    public static byte[] CredentialBytes(string userId, string deviceId)
    {
        MessagingProofFormat.Id(userId);
        MessagingProofFormat.Id(deviceId);
        return Encoding.UTF8.GetBytes("SELSAREX_MLS_DEVICE_V1\n" + userId + "\n" + deviceId);
    }

    /// <summary>
    /// Throws unless the key is on P-256. The empty Signature is only a placeholder, since
    /// SigningText leaves that field out.
    /// </summary>
    public static MlsDeviceBinding Create(ECDsa authKey, string userId, string username, string deviceId, ReadOnlySpan<byte> signatureKey)
    {
        MessagingProofFormat.P256(authKey);
        var binding = new MlsDeviceBinding(1, userId, username, deviceId, Convert.ToBase64String(CredentialBytes(userId, deviceId)), Convert.ToBase64String(signatureKey), "");
        return binding with { Signature = MessagingProofFormat.Sign(authKey, SigningText(binding)) };
    }

    /// <summary>
    /// Returns false rather than throwing when the key, any binding field or the signature is
    /// malformed.
    /// </summary>
    public static bool Verify(MlsDeviceBinding binding, string authPublicKey)
    {
        try
        {
            using var key = MessagingProofFormat.Public(authPublicKey);
            return MessagingProofFormat.Verify(key, SigningText(binding), binding.Signature);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    public static string Digest(MlsDeviceBinding binding) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(SigningText(binding))));

    /// <summary>
    /// Throws for a null device or a binding that fails verification. The hash covers the auth key
    /// text and the binding digest, so changing either one changes the fingerprint.
    /// </summary>
    public static string Fingerprint(DirectoryDevice? device)
    {
        if (device is null || !Verify(device.Binding, device.PublicKey))
        {
            throw new ArgumentException("Недействительная привязка MLS");
        }
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("SELSAREX_MLS_FINGERPRINT_V1\n" + device.PublicKey + "\n" + Digest(device.Binding))));
    }

    /// <summary>
    /// The username must already be in the form NormalizeDisplay(…, false) returns. The credential
    /// may be at most 128 bytes and the signature key must be exactly 32. Binary requires canonical
    /// Base64, so each stored byte string has one text form in the signed text.
    /// </summary>
    internal static string SigningText(MlsDeviceBinding binding)
    {
        if (binding is null || binding.Version != 1)
        {
            throw new ArgumentException("Недействительная версия MLS binding");
        }
        MessagingProofFormat.Id(binding.UserId);
        MessagingProofFormat.Id(binding.DeviceId);
        if (UsernamePolicy.NormalizeDisplay(binding.Username, false) != binding.Username)
        {
            throw new ArgumentException("Недействительное отображаемое имя пользователя");
        }
        if (!MessagingProofFormat.Binary(binding.Credential, 128).AsSpan().SequenceEqual(CredentialBytes(binding.UserId, binding.DeviceId)))
        {
            throw new ArgumentException("Credential не соответствует устройству");
        }
        if (MessagingProofFormat.Binary(binding.SignatureKey, 32).Length != 32)
        {
            throw new ArgumentException("Нужен открытый MLS Ed25519 ключ");
        }
        return "SELSAREX_MLS_BINDING_V1\n1\n" + binding.UserId + "\n" + binding.Username + "\n" + binding.DeviceId + "\n" + binding.Credential + "\n" + binding.SignatureKey;
    }
}

public static class PackageProof
{
    public static PublishedKeyPackage Create(ECDsa authKey, MlsDeviceBinding binding, string packageId, ReadOnlySpan<byte> keyPackage, long expiresAt)
    {
        MessagingProofFormat.P256(authKey);
        // The binding must verify against this key's own SPKI, so a package cannot pair a binding
        // with a different signing key.
        if (!MlsBindingProof.Verify(binding, Convert.ToBase64String(authKey.ExportSubjectPublicKeyInfo())))
        {
            throw new ArgumentException("Привязка подписана другим auth key");
        }
        var package = new PublishedKeyPackage(packageId, binding, Convert.ToBase64String(keyPackage), expiresAt, "");
        return package with { Signature = MessagingProofFormat.Sign(authKey, SigningText(package)) };
    }

    public static bool Verify(PublishedKeyPackage package, string authPublicKey)
    {
        try
        {
            if (package is null || !MlsBindingProof.Verify(package.Binding, authPublicKey))
            {
                return false;
            }
            using var key = MessagingProofFormat.Public(authPublicKey);
            return MessagingProofFormat.Verify(key, SigningText(package), package.Signature);
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Adds a time window to the signature check. With now = 1000 and lifetime L, ExpiresAt 1000
    /// fails, 1000 + L passes and 1001 + L fails.
    /// </summary>
    public static bool Verify(PublishedKeyPackage package, string authPublicKey, long now) => Verify(package, authPublicKey) && package.ExpiresAt > now && package.ExpiresAt - now <= MessagingLimits.MaximumLifetimeSeconds;

    public static string Digest(PublishedKeyPackage package) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(SigningText(package))));

    internal static string SigningText(PublishedKeyPackage package)
    {
        if (package is null || package.ExpiresAt <= 0)
        {
            throw new ArgumentException("Недействительный срок key package");
        }
        MessagingProofFormat.Id(package.PackageId);
        byte[] keyPackage = MessagingProofFormat.Binary(package.KeyPackage, MessagingLimits.MaximumPackageBytes);
        // The text embeds the binding digest and the SHA-256 hex of the key package bytes, not the
        // bytes themselves. ExpiresAt uses invariant culture so the digits match on every machine.
        return "SELSAREX_MLS_KEY_PACKAGE_V1\n" + package.PackageId + "\n" + MlsBindingProof.Digest(package.Binding) + "\n" + Convert.ToHexStringLower(SHA256.HashData(keyPackage)) + "\n" + package.ExpiresAt.ToString(CultureInfo.InvariantCulture);
    }
}

internal static class MessagingProofFormat
{
    internal static void Id(string? value)
    {
        // \A and \z anchor the whole string, so a trailing newline is rejected. Only lowercase hex
        // is accepted.
        if (value is null || !Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant))
        {
            throw new ArgumentException("Нужен идентификатор 32-hex");
        }
    }

    internal static byte[] Binary(string? value, int maximum)
    {
        // (maximum + 2) / 3 * 4 is the padded Base64 length of maximum bytes. For maximum 64 that
        // gives 66 / 3 * 4 = 88, so longer input is refused before decoding.
        if (value is null || value.Length == 0 || value.Length > (maximum + 2) / 3 * 4)
        {
            throw new ArgumentException("Неверный размер бинарного поля");
        }
        var data = Convert.FromBase64String(value);
        // Re-encoding and comparing rejects spare whitespace, missing padding and other
        // non-canonical spellings that FromBase64String would still accept.
        if (data.Length == 0 || data.Length > maximum || Convert.ToBase64String(data) != value)
        {
            throw new ArgumentException("Нужен канонический Base64");
        }
        return data;
    }

    internal static void P256(ECDsa key)
    {
        // Only public parameters are exported, which is enough to read the curve identifier.
        var parameters = key.ExportParameters(false);
        if (parameters.Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
        {
            throw new ArgumentException("Нужен auth key P-256");
        }
    }

    internal static ECDsa Public(string value)
    {
        var data = Binary(value, 256);
        var key = ECDsa.Create();
        try
        {
            // bytesRead must cover the whole buffer and a re-export must match the input. Together
            // these reject trailing data and other encodings of the same key.
            key.ImportSubjectPublicKeyInfo(data, out var bytesRead);
            P256(key);
            if (bytesRead != data.Length || Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()) != value)
            {
                throw new ArgumentException("Нужен канонический SPKI P-256");
            }
            return key;
        }
        catch
        {
            // Every failure disposes the new key before rethrowing, so only a returned key leaves
            // this method.
            key.Dispose();
            throw;
        }
    }

    /// <summary>
    /// The IEEE P1363 format gives a fixed 64-byte r‖s pair on P-256, which is why Verify requires
    /// exactly 64 bytes.
    /// </summary>
    internal static string Sign(ECDsa key, string text) => Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));

    internal static bool Verify(ECDsa key, string text, string signature)
    {
        var data = Binary(signature, 64);
        return data.Length == 64 && key.VerifyData(Encoding.UTF8.GetBytes(text), data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }
}

/// <summary>
/// Groups the inbox, the erasures and the key package pool status into one sync result.
/// </summary>
public sealed record MessagingSyncBatch(InboxBatch Inbox, ErasureBatch Erasures, KeyPackagePoolStatus KeyPackages);

/// <summary>The server's count of this device's unclaimed key packages and the pool size it asks for.</summary>
public sealed record KeyPackagePoolStatus(int Available, int Target);

/// <summary>
/// PreviewAsset is optional and defaults to null.
/// </summary>
public sealed record RichMediaItem(string Id, string Label, string Asset, string? PreviewAsset = null);
