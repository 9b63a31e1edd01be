/*
 * Serializes update preferences as UTF-8 JSON tied to an update profile, and parses them back.
 * Encode writes a schema version, the profile's identity fields, a SHA-256 pin of its public key
 * and the three preference flags. Decode deserializes the bytes, then re-encodes the result and
 * accepts it only on a byte-for-byte match.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selsarex.Messenger.Updates;

public static class UpdatePreferencesCodec
{
    private const int MaximumBytes = 2048;

    /// <summary>
    /// Lowercase hex SHA-256 of the key's UTF-8 text, so changing the key alters the encoded bytes
    /// even when KeyId stays the same.
    /// </summary>
    private static string Pin(UpdateProfile profile) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(profile.PublicKeySpkiBase64)));

    public static byte[] Encode(UpdateProfile profile, UpdatePreferences value)
    {
        profile.Validate();
        ArgumentNullException.ThrowIfNull(value);
        return JsonSerializer.SerializeToUtf8Bytes(
            new
            {
                schemaVersion = 1,
                profile.Product,
                profile.Platform,
                profile.Channel,
                profile.KeyId,
                keyPin = Pin(profile),
                value.AutoDownload,
                value.AutoInstall,
                value.AllowMeteredDownload
            });
    }

    public static UpdatePreferences Decode(UpdateProfile profile, byte[] bytes)
    {
        // Input longer than MaximumBytes is rejected before any JSON parsing happens.
        if (bytes.Length > MaximumBytes)
            throw new UpdateFailure("UPDATE_PREFERENCES_INVALID");
        var value = JsonSerializer.Deserialize<UpdatePreferences>(bytes)
            ?? throw new UpdateFailure("UPDATE_PREFERENCES_INVALID");
        // Only the exact bytes this profile would write are accepted, so preferences saved under
        // another product, channel or key never carry over.
        if (!Encode(profile, value).AsSpan().SequenceEqual(bytes))
            throw new UpdateFailure("UPDATE_PREFERENCES_INVALID");
        return value;
    }
}
