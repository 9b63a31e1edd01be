using System.Security.Cryptography;
using Selsarex.Messenger.Client;

namespace Selsarex.Messenger.Windows;

/// <summary>
/// Platform store under the application password: one file in the app folder, wrapped with DPAPI
/// for the current Windows user.
/// </summary>
public sealed class WindowsVault : IDeviceVault
{
    // Envelope: 63-byte header + up to 32 MiB + 16-byte tag, plus the DPAPI wrapping.
    private const long MaximumFileBytes = 33L * 1024 * 1024;
    private static readonly byte[] Entropy = "SELSAREX-Messenger-device-vault-v1"u8.ToArray();
    private readonly object sync = new();
    private readonly string path;

    public WindowsVault(string folder) => path = Path.Combine(folder, "device-vault-v1.bin");

    /// <summary>Every call returns a new array, so the caller may zero it.</summary>
    public byte[]? Read()
    {
        lock (sync)
        {
            if (!File.Exists(path)) return null;
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length > MaximumFileBytes) throw new CryptographicException("Превышен размер локального хранилища.");
            var wrapped = new byte[file.Length];
            file.ReadExactly(wrapped);
            return wrapped.Length == 0 ? null : ProtectedData.Unprotect(wrapped, Entropy, DataProtectionScope.CurrentUser);
        }
    }

    /// <summary>
    /// The caller's array is wrapped at once and not kept. The temp file is flushed and then moved
    /// over the old one, so a crash leaves either the old or the new value, never a torn one.
    /// </summary>
    public void Write(byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var wrapped = ProtectedData.Protect(value, Entropy, DataProtectionScope.CurrentUser);
        lock (sync)
        {
            var temp = path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(wrapped);
                file.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
    }

    public void Delete()
    {
        lock (sync)
        {
            File.Delete(path + ".tmp");
            File.Delete(path);
        }
    }
}
