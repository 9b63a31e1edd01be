/*
 * Keeps a single byte value in an underlying IDeviceVault, sealed with AES-256-GCM under a key
 * derived from an app password with PBKDF2-SHA256, and tracks whether a password exists and
 * whether its key is held in memory. A sealed record is a header (magic, iteration count, salt,
 * nonce, plaintext length), then the ciphertext, then a 16-byte tag; the header plus the context
 * name serve as associated data. Each public operation takes one lock, re-reads the platform bytes
 * and compares them with the SHA-256 digest recorded at construction or at the last write.
 * SetPassword must run first on an unconfigured store; after that, Unlock, biometric unlock or
 * ChangePassword install the key that Read and Write require. Temporary keys, salts and plaintexts
 * are zeroed in finally blocks, and a buffer moves into a field by nulling or emptying its local
 * before that cleanup runs.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Selsarex.Messenger.Client;

/// <summary>
/// Separate application password over the platform store.
///
/// The stored value is sealed with AES-GCM under a key derived from the password
/// with PBKDF2. The derived key lives in process memory only while this object is
/// unlocked. Changing the password re-seals the stored value under a new salt.
/// </summary>
public sealed partial class AppPasswordVault : IDeviceVault, IDisposable
{
    static readonly byte[] Magic = "SELSAREX-PASSWORD-VAULT-V1\n"u8.ToArray();
    const int Iterations = 600_000;
    const int MaximumBytes = 32 * 1024 * 1024;
    static readonly UTF8Encoding Utf8 = new(false, true);
    /// <summary>
    /// Header layout: Magic, then a 4-byte little-endian iteration count at Magic.Length, a 16-byte
    /// salt at Magic.Length + 4, a 12-byte nonce at Magic.Length + 20, and a 4-byte plaintext
    /// length in the last four header bytes.
    /// </summary>
    static int HeaderLength => Magic.Length + 4 + 16 + 12 + 4;
    readonly IDeviceVault platform;
    readonly byte[] context;
    readonly object sync = new();
    /// <summary>
    /// key and salt are set together when the vault unlocks and cleared together by ClearKey.
    /// currentDigest is the SHA-256 of the platform bytes as last seen or written, and is null when
    /// the store was empty.
    /// </summary>
    byte[]? key, salt, currentDigest;
    /// <summary>
    /// configured is true once the stored bytes are a valid envelope. Legacy or missing data leaves
    /// it false until SetPassword runs.
    /// </summary>
    bool configured, disposed, deleted;

    /// <summary>
    /// Throws once the vault is disposed or deleted. IsUnlocked below just reports false in those
    /// states.
    /// </summary>
    public bool HasPassword { get { lock (sync) { Available(); return configured; } } }
    public bool IsUnlocked { get { lock (sync) return !disposed && !deleted && key is not null; } }

    public AppPasswordVault(IDeviceVault platformVault, string context)
    {
        platform = platformVault ?? throw new ArgumentNullException(nameof(platformVault));
        if (context is not ("SELSAREX-Owner" or "SELSAREX-Messenger"))
            throw new ArgumentException("Неизвестное приложение", nameof(context));
        // The context bytes go into both the AES-GCM associated data and the biometric binding, so
        // an envelope sealed under one of the two allowed contexts fails to open under the other.
        this.context = Utf8.GetBytes(context);

        var saved = platform.Read();
        try {
            if (saved is null)
                return;
            if (saved.AsSpan().StartsWith(Magic)) {
                // A malformed envelope throws here and the vault is never constructed.
                // Non-envelope bytes take the legacy path and leave configured false.
                ValidateEnvelope(saved);
                configured = true;
            } else {
                // Existing install: no hidden automatic migration, no fallback.
                ValidateLegacy(saved);
            }
            // The digest is recorded whether the data is an envelope or legacy, so later Unchanged
            // checks compare against exactly these bytes.
            currentDigest = SHA256.HashData(saved);
        } finally { if (saved is not null) CryptographicOperations.ZeroMemory(saved); }
    }

    void Available()
    {
        if (disposed) throw new ObjectDisposedException(nameof(AppPasswordVault));
        if (deleted) throw new InvalidOperationException("Локальные данные удалены. Перезапустите приложение.");
    }

    void RequireUnlocked()
    {
        Available();
        // Being unlocked means key is non-null. Every path that sets key first verifies it against
        // the stored envelope.
        if (key is null) throw new InvalidOperationException("Введите пароль приложения.");
    }

    static void PasswordFormat(string password)
    {
        // Length counts UTF-16 code units, not bytes. Utf8 throws on invalid input, so
        // GetByteCount rejects a string with an unpaired surrogate before any derivation starts.
        if (password is null or { Length: < 10 } or { Length: > 256 })
            throw new InvalidOperationException("Пароль приложения должен содержать от 10 до 256 символов.");
        Utf8.GetByteCount(password);
    }

    static byte[] Derive(string password, ReadOnlySpan<byte> salt)
    {
        PasswordFormat(password);
        var value = Utf8.GetBytes(password);
        try {
            // Yields 32 bytes, which is the AES-256 key length AesGcm is given everywhere else.
            return Rfc2898DeriveBytes.Pbkdf2(value, salt, Iterations, HashAlgorithmName.SHA256, 32);
        } finally { CryptographicOperations.ZeroMemory(value); }
    }

    static int ValidateEnvelope(byte[] saved)
    {
        // The minimum accepted size is HeaderLength + 16, the envelope of an empty plaintext. A
        // stored iteration count other than Iterations is refused rather than used.
        if (saved.Length < HeaderLength + 16 || !saved.AsSpan().StartsWith(Magic) ||
            BinaryPrimitives.ReadInt32LittleEndian(saved.AsSpan(Magic.Length, 4)) != Iterations)
            throw new CryptographicException("Неподдерживаемый формат защищённого хранилища.");
        var length = BinaryPrimitives.ReadInt32LittleEndian(saved.AsSpan(HeaderLength - 4, 4));
        // The declared length must make the total exact. For example, a 100-byte plaintext
        // requires HeaderLength + 100 + 16 bytes, with nothing trailing.
        if (length < 0 || length > MaximumBytes || saved.Length != HeaderLength + length + 16)
            throw new CryptographicException("Повреждено защищённое хранилище. Данные сохранены.");
        return length;
    }

    byte[] Aad(ReadOnlySpan<byte> header)
    {
        // Binding the whole header means any change to the iteration count, salt, nonce or length
        // makes Decrypt fail its tag check.
        var aad = new byte[header.Length + context.Length];
        header.CopyTo(aad);
        context.CopyTo(aad, header.Length);
        return aad;
    }

    byte[] Seal(ReadOnlySpan<byte> plaintext, byte[] withKey, byte[] withSalt)
    {
        if (plaintext.Length > MaximumBytes)
            throw new IOException("Превышен размер локального хранилища.");
        // Output is filled in place: header, then ciphertext of the same length as the plaintext,
        // then the tag.
        var output = new byte[HeaderLength + plaintext.Length + 16];
        Magic.CopyTo(output, 0);
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(Magic.Length, 4), Iterations);
        withSalt.CopyTo(output, Magic.Length + 4);
        // A fresh random nonce is drawn on every seal, including rewrites under the same key.
        RandomNumberGenerator.Fill(output.AsSpan(Magic.Length + 20, 12));
        BinaryPrimitives.WriteInt32LittleEndian(output.AsSpan(HeaderLength - 4, 4), plaintext.Length);
        var aad = Aad(output.AsSpan(0, HeaderLength));
        try {
            using var aes = new AesGcm(withKey, 16);
            aes.Encrypt(output.AsSpan(Magic.Length + 20, 12), plaintext,
                        output.AsSpan(HeaderLength, plaintext.Length),
                        output.AsSpan(HeaderLength + plaintext.Length, 16), aad);
            return output;
        } catch { CryptographicOperations.ZeroMemory(output); throw; }
        finally { CryptographicOperations.ZeroMemory(aad); }
    }

    byte[] Open(byte[] saved, byte[] withKey)
    {
        var length = ValidateEnvelope(saved);
        var plaintext = new byte[length];
        var aad = Aad(saved.AsSpan(0, HeaderLength));
        try {
            using var aes = new AesGcm(withKey, 16);
            // A wrong key or any altered byte throws AuthenticationTagMismatchException. Callers
            // catch that to report a failed attempt.
            aes.Decrypt(saved.AsSpan(Magic.Length + 20, 12), saved.AsSpan(HeaderLength, length),
                        saved.AsSpan(HeaderLength + length, 16), plaintext, aad);
            return plaintext;
        } catch { CryptographicOperations.ZeroMemory(plaintext); throw; }
        finally { CryptographicOperations.ZeroMemory(aad); }
    }

    void Unchanged(byte[]? saved)
    {
        var digest = saved is null ? null : SHA256.HashData(saved);
        try {
            // Missing data and present data never match each other. For example, if the
            // constructor saw an empty store and bytes have since appeared, this throws.
            if ((digest is null) != (currentDigest is null) ||
                (digest is not null && !CryptographicOperations.FixedTimeEquals(digest, currentDigest!)))
                throw new IOException("Хранилище изменилось вне приложения. Перезапустите SELSAREX.");
        } finally { if (digest is not null) CryptographicOperations.ZeroMemory(digest); }
    }

    void Save(byte[] plaintext, byte[] withKey, byte[] withSalt)
    {
        var output = Seal(plaintext, withKey, withSalt);
        try {
            // The recorded digest moves forward only after the platform write succeeds. If Write
            // throws, later checks still expect the old bytes.
            platform.Write(output);
            if (currentDigest is not null) CryptographicOperations.ZeroMemory(currentDigest);
            currentDigest = SHA256.HashData(output);
        } finally { CryptographicOperations.ZeroMemory(output); }
    }

    public void SetPassword(string password)
    {
        lock (sync) {
            Available();
            // On an already configured store, SetPassword is refused so that existing data cannot
            // be resealed without proving the current password.
            if (configured) throw new InvalidOperationException("Пароль уже установлен. Используйте изменение пароля.");
            PasswordFormat(password);
            var saved = platform.Read();
            byte[]? derived = null;
            var newSalt = RandomNumberGenerator.GetBytes(16);
            try {
                Unchanged(saved);
                // Existing legacy bytes are checked again and then sealed unchanged as the first
                // envelope. An empty store seals an empty plaintext, which Read reports as null.
                if (saved is not null) ValidateLegacy(saved);
                derived = Derive(password, newSalt);
                Save(saved ?? [], derived, newSalt);
                // Ownership moves to the fields here. Nulling derived and replacing newSalt with
                // an empty array keep the finally block from wiping the live key and salt.
                key = derived; derived = null; salt = newSalt; newSalt = [];
                configured = true;
            } finally {
                if (saved is not null) CryptographicOperations.ZeroMemory(saved);
                if (derived is not null) CryptographicOperations.ZeroMemory(derived);
                CryptographicOperations.ZeroMemory(newSalt);
            }
        }
    }

    public bool Unlock(string password)
    {
        lock (sync) {
            // The key is cleared before verification, so a failed or throwing attempt leaves the
            // vault locked.
            Available(); ClearKey();
            if (!configured) throw new InvalidOperationException("Сначала создайте пароль приложения.");
            PasswordFormat(password);
            var saved = platform.Read() ?? throw new CryptographicException("Хранилище устройства отсутствует.");
            byte[]? derived = null, plaintext = null;
            try {
                Unchanged(saved);
                // Validation runs before the salt is sliced out, which guarantees the offsets fall
                // inside the buffer.
                ValidateEnvelope(saved);
                var savedSalt = saved.AsSpan(Magic.Length + 4, 16).ToArray();
                try {
                    derived = Derive(password, savedSalt);
                    try { plaintext = Open(saved, derived); }
                    catch (AuthenticationTagMismatchException) { return false; }
                    // The decrypted plaintext serves only as proof of the key and is wiped in the
                    // outer finally block.
                    ClearKey(); key = derived; derived = null; salt = savedSalt; savedSalt = [];
                    return true;
                } finally { CryptographicOperations.ZeroMemory(savedSalt); }
            } finally {
                CryptographicOperations.ZeroMemory(saved);
                if (derived is not null) CryptographicOperations.ZeroMemory(derived);
                if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
            }
        }
    }


    public byte[] ExportBiometricKey()
    {
        // The caller receives a copy of the key and owns that array. Locking or clearing the vault
        // does not wipe it.
        lock (sync) { RequireUnlocked(); return key!.ToArray(); }
    }

    byte[] BiometricBinding(byte[] saved)
    {
        ValidateEnvelope(saved);
        var prefix = Utf8.GetBytes("SELSAREX-BIOMETRIC-BINDING-V1\n");
        // The preimage is prefix, context, a newline, then 20 bytes taken from the envelope.
        var preimage = new byte[prefix.Length + context.Length + 1 + 4 + 16];
        prefix.CopyTo(preimage, 0);
        context.CopyTo(preimage, prefix.Length);
        preimage[prefix.Length + context.Length] = (byte)'\n';
        // Iterations and KDF salt only. The ciphertext is excluded so ordinary
        // writes do not invalidate the binding.
        saved.AsSpan(Magic.Length, 20).CopyTo(preimage.AsSpan(prefix.Length + context.Length + 1));
        try { return SHA256.HashData(preimage); }
        finally { CryptographicOperations.ZeroMemory(preimage); }
    }

    public byte[] ExportBiometricBinding()
    {
        lock (sync) {
            Available();
            if (!configured) throw new InvalidOperationException("Сначала создайте пароль приложения.");
            var saved = platform.Read() ?? throw new CryptographicException("Хранилище устройства отсутствует.");
            // Because the data passed the Unchanged check, the binding describes the envelope this
            // instance last saw or wrote.
            try { Unchanged(saved); return BiometricBinding(saved); }
            finally { CryptographicOperations.ZeroMemory(saved); }
        }
    }

    /// <summary>
    /// Unlocks with a key released by a biometric gesture. The candidate key must
    /// match the stored binding and authenticate the stored envelope.
    /// </summary>
    public bool UnlockWithBiometricKey(byte[] candidateKey, byte[] expectedBinding)
    {
        lock (sync) {
            Available(); ClearKey();
            if (!configured) throw new InvalidOperationException("Сначала создайте пароль приложения.");
            // A null or wrongly sized input counts as a failed attempt, not an exception.
            if (candidateKey is null || candidateKey.Length != 32 || expectedBinding is null || expectedBinding.Length != 32)
                return false;
            var saved = platform.Read() ?? throw new CryptographicException("Хранилище устройства отсутствует.");
            byte[]? candidate = null, plaintext = null, actual = null, recoveredSalt = null;
            try {
                Unchanged(saved);
                actual = BiometricBinding(saved);
                // The binding is compared in fixed time before the key is tried, so a key exported
                // before a password change is rejected even if it were to decrypt.
                if (!CryptographicOperations.FixedTimeEquals(actual, expectedBinding)) return false;
                // Working on a copy keeps the installed key independent of the caller's array.
                candidate = candidateKey.ToArray();
                // AES-GCM authentication is the key-commitment proof.
                try { plaintext = Open(saved, candidate); } catch (AuthenticationTagMismatchException) { return false; }
                recoveredSalt = saved.AsSpan(Magic.Length + 4, 16).ToArray();
                // Key and salt come from the verified envelope. The locals are cleared so the
                // finally block does not wipe the fields.
                key = candidate; candidate = null; salt = recoveredSalt; recoveredSalt = null;
                return true;
            } finally {
                CryptographicOperations.ZeroMemory(saved);
                if (candidate is not null) CryptographicOperations.ZeroMemory(candidate);
                if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
                if (actual is not null) CryptographicOperations.ZeroMemory(actual);
                if (recoveredSalt is not null) CryptographicOperations.ZeroMemory(recoveredSalt);
            }
        }
    }

    /// <summary>
    /// Checks a biometric candidate key while the app is already unlocked, without
    /// changing the active key.
    /// </summary>
    public bool ConfirmBiometricKey(byte[] candidateKey, byte[] expectedBinding)
    {
        lock (sync) {
            RequireUnlocked();
            // Unlike UnlockWithBiometricKey, this path requires the vault to be already unlocked
            // and never touches key or salt.
            if (candidateKey is null || candidateKey.Length != 32 || expectedBinding is null || expectedBinding.Length != 32)
                return false;
            var saved = platform.Read() ?? throw new CryptographicException("Хранилище устройства отсутствует.");
            byte[]? candidate = null, plaintext = null, actual = null;
            try {
                Unchanged(saved);
                actual = BiometricBinding(saved);
                if (!CryptographicOperations.FixedTimeEquals(actual, expectedBinding)) return false;
                candidate = candidateKey.ToArray();
                try { plaintext = Open(saved, candidate); } catch (AuthenticationTagMismatchException) { return false; }
                return true;
            } finally {
                CryptographicOperations.ZeroMemory(saved);
                if (candidate is not null) CryptographicOperations.ZeroMemory(candidate);
                if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
                if (actual is not null) CryptographicOperations.ZeroMemory(actual);
            }
        }
    }

    public byte[]? Read()
    {
        lock (sync) {
            RequireUnlocked();
            var saved = platform.Read() ?? throw new CryptographicException("Хранилище устройства отсутствует.");
            // Each read decrypts the stored bytes again under the in-memory key. An empty
            // plaintext is reported as null, and a non-empty result belongs to the caller.
            try { Unchanged(saved); var plaintext = Open(saved, key!); return plaintext.Length == 0 ? null : plaintext; }
            finally { CryptographicOperations.ZeroMemory(saved); }
        }
    }

    public void Write(byte[] value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (sync) {
            RequireUnlocked();
            // A missing store is allowed here and passes Unchanged only when the recorded digest
            // is also null.
            var saved = platform.Read();
            // Resealing with the current key and salt keeps the biometric binding valid. The nonce
            // is new for each write.
            try { Unchanged(saved); Save(value, key!, salt!); }
            finally { if (saved is not null) CryptographicOperations.ZeroMemory(saved); }
        }
    }

    public void ChangePassword(string current, string next)
    {
        lock (sync) {
            RequireUnlocked();
            PasswordFormat(next);
            var saved = platform.Read() ?? throw new CryptographicException("Хранилище устройства отсутствует.");
            byte[]? currentKey = null, plaintext = null, nextKey = null;
            var newSalt = RandomNumberGenerator.GetBytes(16);
            try {
                Unchanged(saved);
                ValidateEnvelope(saved);
                // The current password is re-derived from the stored salt, so knowing it is proven
                // again even though the vault is already unlocked.
                currentKey = Derive(current, saved.AsSpan(Magic.Length + 4, 16));
                try { plaintext = Open(saved, currentKey); } catch (AuthenticationTagMismatchException) {
                    // A wrong current password throws here rather than returning false, and the
                    // stored data and active key stay untouched.
                    throw new InvalidOperationException("Неверный текущий пароль приложения.");
                }
                nextKey = Derive(next, newSalt);
                // The new envelope is written before the in-memory key is replaced. If the write
                // throws, the old key remains active and the new key is wiped in the finally
                // block.
                Save(plaintext, nextKey, newSalt);
                ClearKey(); key = nextKey; nextKey = null; salt = newSalt; newSalt = [];
            } finally {
                CryptographicOperations.ZeroMemory(saved);
                CryptographicOperations.ZeroMemory(newSalt);
                if (plaintext is not null) CryptographicOperations.ZeroMemory(plaintext);
                if (currentKey is not null) CryptographicOperations.ZeroMemory(currentKey);
                if (nextKey is not null) CryptographicOperations.ZeroMemory(nextKey);
            }
        }
    }

    void ClearKey()
    {
        // Both buffers are zeroed before the references are dropped, so no copy lingers in the
        // arrays that were handed out to the fields.
        if (key is not null) CryptographicOperations.ZeroMemory(key);
        if (salt is not null) CryptographicOperations.ZeroMemory(salt);
        key = salt = null;
    }
    /// <summary>
    /// Lock does not check for disposal or deletion and is harmless in either state.
    /// </summary>
    public void Lock() { lock (sync) ClearKey(); }
    public void Delete()
    {
        lock (sync) {
            // If platform.Delete throws, none of the local state changes. Once deleted is set,
            // every operation that calls Available throws until a new instance is created.
            Available(); platform.Delete(); ClearKey(); configured = false; deleted = true;
            if (currentDigest is not null) CryptographicOperations.ZeroMemory(currentDigest); currentDigest = null;
        }
    }
    public void Dispose()
    {
        lock (sync) {
            // Calling Dispose again returns early. After the first call, Available throws
            // ObjectDisposedException and IsUnlocked reports false.
            if (disposed) return; ClearKey(); disposed = true;
            if (currentDigest is not null) CryptographicOperations.ZeroMemory(currentDigest); currentDigest = null;
        }
    }
}
