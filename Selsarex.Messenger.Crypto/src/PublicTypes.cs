/*
 * Public types of the MLS crypto layer: an exception carrying an error code, immutable records for
 * identities, added-member output and group status, and three disposable holders of sensitive
 * bytes. Each holder takes the array given to its internal constructor without copying it, zeroes
 * it on Dispose and then refuses further reads. The snapshot and secret guard their array with a
 * lock and refuse JSON in both directions through their converters. The received message clears
 * its plaintext with an atomic swap and is only hidden from JSON.
 */
namespace Selsarex.Messenger.Crypto;

/// <summary>Ошибка MLS с кодом Rust.</summary>
public sealed class MlsException : Exception
{
    /// <summary>
    /// The message embeds the enum's string form of the code, and Code keeps the value for callers
    /// to branch on.
    /// </summary>
    public MlsException(MlsErrorCode code) : base($"Ошибка MLS: {code}.") => Code = code;

    /// <summary>Код ошибки.</summary>
    public MlsErrorCode Code { get; }
}

/// <summary>Публичная credential-информация MLS-участника.</summary>
public sealed record MlsPublicIdentity(byte[] Credential, byte[] SignatureKey);

/// <summary>Результат добавления участника сервером.</summary>
public sealed record MlsAddedMember(byte[] Commit, byte[] Welcome);

/// <summary>Публичный статус MLS-группы.</summary>
public sealed record MlsGroupStatus(
    ulong Epoch,
    bool Active,
    IReadOnlyList<MlsPublicIdentity> Members);

/// <summary>Закрытый снимок; память затирается при освобождении, JSON-сериализация запрещена.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(SensitiveSnapshotConverter))]
public sealed class SensitiveSnapshot : IDisposable
{
    /// <summary>
    /// Null means disposed, and every member checks this before touching the array.
    /// </summary>
    private byte[]? bytes;
    /// <summary>
    /// Length, CopySensitiveBytes and Dispose all take this lock, so a copy cannot run while
    /// Dispose is zeroing the array.
    /// </summary>
    private readonly object sync = new();

    /// <summary>
    /// The array is stored as is, so the caller must not keep using it: Dispose zeroes that same
    /// array in place.
    /// </summary>
    internal SensitiveSnapshot(byte[] ownedBytes)
    {
        bytes = ownedBytes;
    }

    /// <summary>Размер ещё открытого снимка без вывода содержимого.</summary>
    public int Length
    {
        get
        {
            lock (sync)
            {
                return (bytes ?? throw new ObjectDisposedException(nameof(SensitiveSnapshot))).Length;
            }
        }
    }

    /// <summary>Явно просит копию байтов.</summary>
    public byte[] CopySensitiveBytes()
    {
        lock (sync)
        {
            // ToArray returns a separate copy that Dispose does not clear, so the caller must
            // clear it.
            return (bytes ?? throw new ObjectDisposedException(nameof(SensitiveSnapshot))).ToArray();
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (bytes is null)
            {
                return;
            }
            // ZeroMemory clears the buffer in a way the JIT cannot optimise out, and only then is
            // the reference dropped. A repeated Dispose returns early.
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            bytes = null;
        }
    }

    public override string ToString()
    {
        return "SensitiveSnapshot(<redacted>)";
    }
}

/// <summary>Явный запрет случайной JSON-сериализации опасного типа.</summary>
public sealed class SensitiveSnapshotConverter : System.Text.Json.Serialization.JsonConverter<SensitiveSnapshot>
{
    public override SensitiveSnapshot Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type type,
        System.Text.Json.JsonSerializerOptions options)
    {
        // Both Read and Write throw, so the attribute on the class makes any System.Text.Json
        // round trip fail instead of sending the bytes.
        throw new NotSupportedException("Секретный снимок не передаётся через JSON");
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        SensitiveSnapshot value,
        System.Text.Json.JsonSerializerOptions options)
    {
        throw new NotSupportedException("Секретный снимок не передаётся через JSON");
    }
}

/// <summary>Секретный экспорт; память затирается при освобождении.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(SensitiveSecretConverter))]
public sealed class SensitiveSecret : IDisposable
{
    private byte[]? bytes;
    private readonly object sync = new();

    /// <summary>
    /// Ownership works as in the snapshot: the array is not copied and is zeroed in place on
    /// Dispose.
    /// </summary>
    internal SensitiveSecret(byte[] ownedBytes)
    {
        bytes = ownedBytes;
    }

    /// <summary>Размер секрета.</summary>
    public int Length
    {
        get
        {
            lock (sync)
            {
                return (bytes ?? throw new ObjectDisposedException(nameof(SensitiveSecret))).Length;
            }
        }
    }

    /// <summary>Копирует сырые байты секрета.</summary>
    public byte[] CopySensitiveBytes()
    {
        lock (sync)
        {
            return (bytes ?? throw new ObjectDisposedException(nameof(SensitiveSecret))).ToArray();
        }
    }

    public void Dispose()
    {
        lock (sync)
        {
            if (bytes is null)
            {
                return;
            }
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes);
            bytes = null;
        }
    }

    public override string ToString()
    {
        return "SensitiveSecret(<redacted>)";
    }
}

/// <summary>JSON-конвертер, намеренно запрещающий чтение и запись секретов.</summary>
public sealed class SensitiveSecretConverter : System.Text.Json.Serialization.JsonConverter<SensitiveSecret>
{
    public override SensitiveSecret Read(
        ref System.Text.Json.Utf8JsonReader reader,
        Type type,
        System.Text.Json.JsonSerializerOptions options)
    {
        // The same two-way refusal applies here as in the snapshot converter.
        throw new NotSupportedException("Секрет exporter не передаётся через JSON");
    }

    public override void Write(
        System.Text.Json.Utf8JsonWriter writer,
        SensitiveSecret value,
        System.Text.Json.JsonSerializerOptions options)
    {
        throw new NotSupportedException("Секрет exporter не передаётся через JSON");
    }
}

/// <summary>Результат обработки входящего сообщения; открытое содержимое затирается при освобождении.</summary>
public sealed class MlsReceivedMessage : IDisposable
{
    /// <summary>
    /// Null when no plaintext was given or after Dispose; both cases make Plaintext throw.
    /// </summary>
    private byte[]? plaintext;

    /// <summary>
    /// Sender and plaintext may both be null, and the plaintext array is taken over without a copy.
    /// </summary>
    internal MlsReceivedMessage(MlsReceiveKind kind, byte[]? sender, byte[]? ownedPlaintext)
    {
        Kind = kind;
        SenderCredential = sender;
        plaintext = ownedPlaintext;
    }

    public MlsReceiveKind Kind { get; }
    public byte[]? SenderCredential { get; }

    /// <summary>
    /// The getter throws when the plaintext is null, so without JsonIgnore serialising a disposed
    /// message would throw. Kind and SenderCredential are still written.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public ReadOnlyMemory<byte> Plaintext =>
        plaintext ?? throw new InvalidOperationException("Открытое содержимое отсутствует или уже закрыто");

    public void Dispose()
    {
        // Exchange hands the array to one caller only, so concurrent or repeated Dispose calls
        // zero it once.
        byte[]? closing = Interlocked.Exchange(ref plaintext, null);
        if (closing is not null)
        {
            System.Security.Cryptography.CryptographicOperations.ZeroMemory(closing);
        }
    }

    /// <summary>
    /// Redacted like the other holders, so logging the object never prints its contents.
    /// </summary>
    public override string ToString()
    {
        return "MlsReceivedMessage(<redacted>)";
    }
}
