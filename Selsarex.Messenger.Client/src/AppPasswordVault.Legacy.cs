using System.Security.Cryptography;
using System.Text.Json;

namespace Selsarex.Messenger.Client;

public sealed partial class AppPasswordVault
{
    /// <summary>
    /// Unsealed data from before the password: it must be a device identity as DeviceClient stores it
    /// (a JSON object holding the device key), within the size cap; anything else is refused.
    /// </summary>
    static void ValidateLegacy(byte[] saved)
    {
        if (saved.Length is 0 or > MaximumBytes) throw new CryptographicException("Некорректное хранилище устройства");
        try {
            using var document = JsonDocument.Parse(saved);
            if (document.RootElement.ValueKind != JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("privateKey", out var key) || key.ValueKind != JsonValueKind.String)
                throw new CryptographicException("Некорректное хранилище устройства");
        } catch (JsonException) {
            throw new CryptographicException("Некорректное хранилище устройства");
        }
    }
}
