using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;

namespace Selsarex.Messenger.FileCrypto;

/// <summary>Ошибка шифрования файла с машинным кодом.</summary>
public sealed class FileCryptoFailure : CryptographicException
{
    /// <summary>
    /// Code stays machine-readable; the message only embeds it.
    /// </summary>
    public FileCryptoFailure(string code) : base($"Ошибка шифрования файла: {code}.") => Code = code;

    /// <summary>Код ошибки.</summary>
    public string Code { get; }
}

/// <summary>Закрытый дескриптор вложения; ключ затирается при освобождении, JSON-сериализация запрещена.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(SensitiveDescriptorConverter))]
public sealed class SensitiveDescriptor : IDisposable
{
    private const string Algorithm = "SXFILE-AES256GCM-64K-V1";
    private const int MaxEncoded = 16384;
    private byte[]? key;
    private byte[]? noncePrefix;
    private byte[]? encoded;
    private readonly object sync = new();

    private SensitiveDescriptor(byte[] ownedKey, byte[] ownedPrefix, long originalLength, string sha256, string fileName, string mimeType)
    {
        key = ownedKey;
        noncePrefix = ownedPrefix;
        OriginalLength = originalLength;
        CiphertextLength = AttachmentFileCrypto.GetCiphertextLength(originalLength);
        CiphertextSha256 = sha256;
        FileName = fileName;
        MimeType = mimeType;
        encoded = Encode();
    }

    public string? FileName { get; }
    public string? MimeType { get; }
    public long OriginalLength { get; }
    public long CiphertextLength { get; }

    /// <summary>SHA-256 всего файла шифротекста, 64 строчных hex-символа.</summary>
    public string CiphertextSha256 { get; }

    internal static SensitiveDescriptor Create(byte[] ownedKey, byte[] ownedPrefix, long originalLength, string sha256, string fileName, string mimeType)
    {
        return new SensitiveDescriptor(ownedKey, ownedPrefix, originalLength, sha256, fileName, mimeType);
    }

    /// <summary>Разбирает и проверяет дескриптор; входной массив копируется и остаётся у вызывающего.</summary>
    public static SensitiveDescriptor ImportSensitiveBytes(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        // This is the same bound that Encode enforces, so any output of CopySensitiveBytes is
        // within import's length limit.
        if (bytes.Length is < 1 or > MaxEncoded)
        {
            throw new FileCryptoFailure("DESCRIPTOR_INVALID");
        }
        using var document = JsonDocument.Parse(bytes);
        var root = document.RootElement;
        var sha = root.GetProperty("ciphertextSha256").GetString() ?? "";
        if (root.GetProperty("version").GetInt32() != 1 || root.GetProperty("algorithm").GetString() != Algorithm ||
            root.GetProperty("chunkSize").GetInt32() != AttachmentFileCrypto.ChunkSize ||
            sha.Length != 64 || !sha.All(char.IsAsciiHexDigitLower))
        {
            throw new FileCryptoFailure("DESCRIPTOR_INVALID");
        }
        // The constructor runs GetCiphertextLength, so an out-of-range originalLength throws
        // FILE_TOO_LARGE here.
        var descriptor = new SensitiveDescriptor(
            root.GetProperty("key").GetBytesFromBase64(),
            root.GetProperty("noncePrefix").GetBytesFromBase64(),
            root.GetProperty("originalLength").GetInt64(),
            sha,
            root.GetProperty("fileName").GetString()!,
            root.GetProperty("mimeType").GetString()!);
        // Re-encoding must give back the input byte for byte. This one comparison refuses extra,
        // missing or reordered fields, a wrong ciphertextLength and key or prefix of the wrong size.
        if (descriptor.key!.Length != 32 || descriptor.noncePrefix!.Length != 8 ||
            !CryptographicOperations.FixedTimeEquals(descriptor.encoded, bytes))
        {
            descriptor.Dispose();
            throw new FileCryptoFailure("DESCRIPTOR_INVALID");
        }
        return descriptor;
    }

    /// <summary>Явно просит копию канонических байтов дескриптора.</summary>
    public byte[] CopySensitiveBytes()
    {
        lock (sync)
        {
            // The returned copy belongs to the caller; Dispose does not zero it.
            return (encoded ?? throw new ObjectDisposedException(nameof(SensitiveDescriptor))).ToArray();
        }
    }

    internal (byte[] Key, byte[] NoncePrefix) Secrets()
    {
        lock (sync)
        {
            // Copies, so a concurrent Dispose cannot zero a key in the middle of a decryption.
            return ((key ?? throw new ObjectDisposedException(nameof(SensitiveDescriptor))).ToArray(), noncePrefix!.ToArray());
        }
    }

    private byte[] Encode()
    {
        // Fixed key order, so the same descriptor always encodes to the same bytes.
        var buffer = new System.Buffers.ArrayBufferWriter<byte>(512);
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteString("algorithm", Algorithm);
            writer.WriteBase64String("key", key);
            writer.WriteBase64String("noncePrefix", noncePrefix);
            writer.WriteNumber("chunkSize", AttachmentFileCrypto.ChunkSize);
            writer.WriteNumber("originalLength", OriginalLength);
            writer.WriteNumber("ciphertextLength", CiphertextLength);
            writer.WriteString("ciphertextSha256", CiphertextSha256);
            writer.WriteString("fileName", FileName);
            writer.WriteString("mimeType", MimeType);
            writer.WriteEndObject();
        }
        var result = buffer.WrittenSpan.ToArray();
        // ArrayBufferWriter.Clear zeroes what was written, which includes the Base64 key.
        buffer.Clear();
        // Long file names or MIME types can push the encoding past the size limit that import
        // accepts. The copy is zeroed before throwing.
        if (result.Length > MaxEncoded)
        {
            CryptographicOperations.ZeroMemory(result);
            throw new FileCryptoFailure("DESCRIPTOR_TOO_LARGE");
        }
        return result;
    }

    public void Dispose()
    {
        lock (sync)
        {
            // A null key marks the descriptor as disposed, so a second Dispose does nothing.
            // Afterwards CopySensitiveBytes and Secrets throw ObjectDisposedException.
            if (key is null)
            {
                return;
            }
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(noncePrefix);
            CryptographicOperations.ZeroMemory(encoded);
            key = noncePrefix = encoded = null;
        }
    }

    /// <summary>
    /// Redacted so that logging or debugging output never shows the key.
    /// </summary>
    public override string ToString()
    {
        return "SensitiveDescriptor(<redacted>)";
    }
}

/// <summary>Явный запрет случайной JSON-сериализации дескриптора.</summary>
public sealed class SensitiveDescriptorConverter : System.Text.Json.Serialization.JsonConverter<SensitiveDescriptor>
{
    /// <summary>
    /// The attribute on SensitiveDescriptor routes every JsonSerializer call here, so both
    /// directions throw.
    /// </summary>
    public override SensitiveDescriptor Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options)
    {
        throw new NotSupportedException("Дескриптор файла не передаётся через JSON");
    }

    public override void Write(Utf8JsonWriter writer, SensitiveDescriptor value, JsonSerializerOptions options)
    {
        throw new NotSupportedException("Дескриптор файла не передаётся через JSON");
    }
}

/// <summary>
/// Chunked AES-256-GCM file encryption. Layout: a 32-byte header ("SXFILE01", u32be chunk size,
/// u64be plaintext length, 8-byte nonce prefix, 4 zero bytes), then per 64 KiB plaintext chunk its
/// ciphertext and 16-byte tag. Nonce = prefix ‖ u32be(index); AAD = header ‖ u8(isLast), so
/// reordered, dropped or appended chunks fail authentication. An empty file is one empty chunk.
/// </summary>
public static class AttachmentFileCrypto
{
    internal const int ChunkSize = 65536;
    private const int HeaderSize = 32;
    private const int TagSize = 16;
    private const long MaxPlaintextLength = 1_000_000_000;

    /// <summary>Точная длина шифротекста для открытого файла этой длины.</summary>
    public static long GetCiphertextLength(long plaintextLength)
    {
        if (plaintextLength is < 0 or > MaxPlaintextLength)
        {
            throw new FileCryptoFailure("FILE_TOO_LARGE");
        }
        return HeaderSize + plaintextLength + TagSize * Chunks(plaintextLength);
    }

    /// <summary>Шифрует поток в новый staging-файл и возвращает дескриптор с ключом.</summary>
    public static async Task<SensitiveDescriptor> EncryptToStagingAsync(
        Stream source, string stagePath, long? plaintextLength, string fileName, string mimeType, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(source);
        long length = plaintextLength ?? throw new FileCryptoFailure("KNOWN_LENGTH_REQUIRED");
        long chunks = Chunks(length);
        // Called only for its range check. It throws FILE_TOO_LARGE for a negative length or one
        // above 1,000,000,000 before any key is made.
        GetCiphertextLength(length);
        var key = RandomNumberGenerator.GetBytes(32);
        var prefix = RandomNumberGenerator.GetBytes(8);
        var header = Header(length, prefix);
        var plain = new byte[ChunkSize];
        // The tag is written directly after the chunk ciphertext. The buffer is also reused for
        // the one-byte probe after the last chunk.
        var cipher = new byte[ChunkSize + TagSize + 1];
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var aes = new AesGcm(key, TagSize);
            // CreateNew fails if stagePath already exists, so an existing file is never
            // overwritten.
            await using (var output = new FileStream(stagePath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 0, FileOptions.Asynchronous))
            {
                await output.WriteAsync(header, ct);
                hash.AppendData(header);
                for (long i = 0; i < chunks; i++)
                {
                    // Only the last chunk can be short. For 150000 bytes, the chunks are 65536,
                    // 65536 and 18928.
                    int size = (int)Math.Min(ChunkSize, length - i * ChunkSize);
                    // With throwOnEndOfStream false, a source shorter than announced returns fewer
                    // bytes and maps to LENGTH_MISMATCH.
                    if (await source.ReadAtLeastAsync(plain.AsMemory(0, size), size, false, ct) != size)
                    {
                        throw new FileCryptoFailure("LENGTH_MISMATCH");
                    }
                    // The last chunk carries isLast = 1 in its AAD. A file cut at a chunk boundary
                    // therefore fails, because the new final chunk was sealed with 0.
                    Seal(aes, prefix, header, i, i == chunks - 1, plain.AsSpan(0, size), cipher.AsSpan(0, size + TagSize));
                    await output.WriteAsync(cipher.AsMemory(0, size + TagSize), ct);
                    hash.AppendData(cipher, 0, size + TagSize);
                }
                // A source longer than announced would leave plaintext out of the file.
                if (await source.ReadAsync(cipher.AsMemory(0, 1), ct) != 0)
                {
                    throw new FileCryptoFailure("LENGTH_MISMATCH");
                }
                await output.FlushAsync(ct);
                // Flush(true) also asks the OS to write the file through to disk before the
                // descriptor is returned.
                output.Flush(true);
            }
            // The key and prefix arrays become owned by the descriptor. Nulling them stops the
            // finally block from zeroing the descriptor's own key.
            var descriptor = SensitiveDescriptor.Create(key, prefix, length, Convert.ToHexStringLower(hash.GetHashAndReset()), fileName, mimeType);
            key = prefix = null;
            return descriptor;
        }
        finally
        {
            // plain still holds the last plaintext chunk.
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(prefix);
        }
    }

    /// <summary>
    /// Расшифровывает файл шифротекста в открытый файл. Проверяет длину, тег каждого блока и
    /// SHA-256 всего шифротекста; при ошибке открытый файл удаляется. Прогресс — в байтах шифротекста.
    /// </summary>
    public static async Task<(long Length, string Sha256)> DecryptToFileAsync(
        string cipherPath, SensitiveDescriptor descriptor, string clearPath, Action<long>? progress, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        var (key, prefix) = descriptor.Secrets();
        long length = descriptor.OriginalLength;
        long chunks = Chunks(length);
        var header = Header(length, prefix);
        var plain = new byte[ChunkSize];
        var cipher = new byte[ChunkSize + TagSize];
        bool done = false;
        try
        {
            using var cipherHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var plainHash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            using var aes = new AesGcm(key, TagSize);
            await using var input = new FileStream(cipherPath, FileMode.Open, FileAccess.Read, FileShare.Read, 0, FileOptions.Asynchronous);
            // Checked before the output file is opened, so a ciphertext of the wrong size fails
            // without decrypting anything. Example: 150000 plaintext bytes must give 32 + 150000 +
            // 3 × 16 = 150080 bytes.
            if (input.Length != descriptor.CiphertextLength)
            {
                throw new FileCryptoFailure("CIPHERTEXT_INVALID");
            }
            await using var output = new FileStream(clearPath, FileMode.Create, FileAccess.Write, FileShare.None, 0, FileOptions.Asynchronous);
            await input.ReadExactlyAsync(cipher.AsMemory(0, HeaderSize), ct);
            cipherHash.AppendData(cipher, 0, HeaderSize);
            // The header is rebuilt from the descriptor. A file whose length or prefix differs
            // from the descriptor fails here, even though it is hashed first.
            if (!cipher.AsSpan(0, HeaderSize).SequenceEqual(header))
            {
                throw new FileCryptoFailure("CIPHERTEXT_INVALID");
            }
            long processed = HeaderSize;
            // Progress is counted in ciphertext bytes. It starts at the header size and ends at
            // CiphertextLength.
            progress?.Invoke(processed);
            for (long i = 0; i < chunks; i++)
            {
                int size = (int)Math.Min(ChunkSize, length - i * ChunkSize);
                // Because the length was checked above, every chunk read is complete.
                await input.ReadExactlyAsync(cipher.AsMemory(0, size + TagSize), ct);
                cipherHash.AppendData(cipher, 0, size + TagSize);
                try
                {
                    aes.Decrypt(Nonce(prefix, i), cipher.AsSpan(0, size), cipher.AsSpan(size, TagSize), plain.AsSpan(0, size), Aad(header, i == chunks - 1));
                }
                catch (AuthenticationTagMismatchException)
                {
                    throw new FileCryptoFailure("CIPHERTEXT_INVALID");
                }
                plainHash.AppendData(plain, 0, size);
                await output.WriteAsync(plain.AsMemory(0, size), ct);
                processed += size + TagSize;
                progress?.Invoke(processed);
            }
            // Each chunk's tag is already checked, but plaintext has been written before this
            // whole-file hash is compared. On mismatch the finally block deletes the output, so
            // callers must not read clearPath until this method returns.
            if (Convert.ToHexStringLower(cipherHash.GetHashAndReset()) != descriptor.CiphertextSha256)
            {
                throw new FileCryptoFailure("CIPHERTEXT_INVALID");
            }
            await output.FlushAsync(ct);
            done = true;
            // This is the SHA-256 of the decrypted plaintext, as lowercase hex.
            return (length, Convert.ToHexStringLower(plainHash.GetHashAndReset()));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(prefix);
            // Delete after the output stream is closed: `await using` above has disposed it by now.
            if (!done && File.Exists(clearPath))
            {
                File.Delete(clearPath);
            }
        }
    }

    private static long Chunks(long length)
    {
        // This is ceiling division with a minimum of 1, so an empty file still gets one empty,
        // tagged chunk. 0 → 1, 65536 → 1, 65537 → 2.
        return Math.Max(1, (length + ChunkSize - 1) / ChunkSize);
    }

    /// <summary>
    /// Bytes 0–7 are the magic, 8–11 the chunk size, 12–19 the length and 20–27 the prefix. Bytes
    /// 28–31 stay zero from the array allocation.
    /// </summary>
    private static byte[] Header(long length, byte[] prefix)
    {
        var header = new byte[HeaderSize];
        "SXFILE01"u8.CopyTo(header);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(8), ChunkSize);
        BinaryPrimitives.WriteInt64BigEndian(header.AsSpan(12), length);
        prefix.CopyTo(header.AsSpan(20));
        return header;
    }

    private static byte[] Nonce(byte[] prefix, long index)
    {
        var nonce = new byte[12];
        prefix.CopyTo(nonce, 0);
        // The index never exceeds 15259 because plaintext is capped at 1,000,000,000 bytes. The
        // checked cast only guards against nonce reuse past uint range.
        BinaryPrimitives.WriteUInt32BigEndian(nonce.AsSpan(8), checked((uint)index));
        return nonce;
    }

    private static byte[] Aad(byte[] header, bool last)
    {
        var aad = new byte[HeaderSize + 1];
        header.CopyTo(aad, 0);
        aad[HeaderSize] = last ? (byte)1 : (byte)0;
        return aad;
    }

    private static void Seal(AesGcm aes, byte[] prefix, byte[] header, long index, bool last, ReadOnlySpan<byte> plain, Span<byte> output)
    {
        aes.Encrypt(Nonce(prefix, index), plain, output[..plain.Length], output[plain.Length..], Aad(header, last));
    }
}
