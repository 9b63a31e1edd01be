using System.Security.Cryptography;
using System.Text;
using Selsarex.Messenger.Client;

namespace Selsarex.Messenger.Windows;

/// <summary>Auto-lock settings in the app folder, protected with DPAPI for the current user.</summary>
public static class WindowsAutoLock
{
    public static AutoLockSettingsStore Create(string folder, string context)
        => new(new FileStorage(Path.Combine(folder, "autolock-settings-v1.bin")), new DpapiProtector(Encoding.UTF8.GetBytes(context)), context);

    private sealed class FileStorage(string path) : IAutoLockSettingsStorage
    {
        /// <summary>A file over the cap reads as no saved settings.</summary>
        public byte[]? Read(int maximumBytes)
        {
            if (!File.Exists(path)) return null;
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length > maximumBytes) return null;
            var bytes = new byte[file.Length];
            file.ReadExactly(bytes);
            return bytes;
        }

        /// <summary>The bytes are on disk before this returns; the temp file is moved over the old one.</summary>
        public void Write(byte[] protectedBytes)
        {
            var temp = path + ".tmp";
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                file.Write(protectedBytes);
                file.Flush(true);
            }
            File.Move(temp, path, overwrite: true);
        }
    }

    /// <summary>The context is the DPAPI entropy, so Owner and Messenger settings do not open each other.</summary>
    private sealed class DpapiProtector(byte[] entropy) : IAutoLockSettingsProtector
    {
        public byte[] Protect(byte[] plaintext) => ProtectedData.Protect(plaintext, entropy, DataProtectionScope.CurrentUser);

        public byte[]? Unprotect(byte[] protectedBytes)
        {
            try { return ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser); }
            catch (CryptographicException) { return null; }
        }
    }
}
