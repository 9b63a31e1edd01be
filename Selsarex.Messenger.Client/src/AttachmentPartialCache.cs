using System.Security.Cryptography;
using System.Text.Json;

namespace Selsarex.Messenger.Client;

/// <summary>
/// Resumable download cache on disk: verified ciphertext ranges in &lt;id&gt;.resume-cipher, bound to
/// an AttachmentCacheBinding in &lt;id&gt;.resume-meta.
/// </summary>
internal sealed class AttachmentPartialCache(string directory, string id, AttachmentCacheBinding binding)
{
    // A partial download lives a day past its last stored range and a week past its first.
    private const long IdleLifetime = 24 * 3600, LocalLifetime = 7 * 24 * 3600;

    private sealed record Metadata(AttachmentCacheBinding Binding, long FirstReceiptAt, long LocalNotAfter, int[] Chunks);

    private readonly string cipherPath = Path.Combine(directory, id + ".resume-cipher");
    private readonly string metaPath = Path.Combine(directory, id + ".resume-meta");
    private readonly SemaphoreSlim sync = new(1, 1);
    private readonly HashSet<int> stored = [];
    private long firstReceiptAt;
    private volatile bool invalidated;

    private static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    internal static void Purge(string directory, string id)
    {
        File.Delete(Path.Combine(directory, id + ".resume-cipher"));
        File.Delete(Path.Combine(directory, id + ".resume-meta"));
    }

    internal static byte[] ReadMetadata(string path)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (file.Length > 64 * 1024) throw new IOException("Некорректные метаданные загрузки");
        var bytes = new byte[file.Length];
        file.ReadExactly(bytes);
        return bytes;
    }

    internal static bool LocalLifetimeCurrent(long firstReceiptAt, long localNotAfter, long bindingExpiresAt)
    {
        var now = Now;
        return firstReceiptAt > 0 && firstReceiptAt <= now + 300 && now < localNotAfter &&
            localNotAfter <= firstReceiptAt + LocalLifetime && now < bindingExpiresAt;
    }

    /// <summary>
    /// Keeps the cached ranges only while the saved binding equals this one and is still current,
    /// and only those whose bytes still hash to the server's digest; returns their total length.
    /// </summary>
    internal async Task<long> Revalidate(IReadOnlyList<AttachmentHttpTransport.Chunk> chunks, Action guard, CancellationToken ct)
    {
        await sync.WaitAsync(ct);
        try
        {
            Live();
            guard();
            Metadata? saved = null;
            try
            {
                var bytes = ReadMetadata(metaPath);
                try { saved = JsonSerializer.Deserialize<Metadata>(bytes); }
                finally { CryptographicOperations.ZeroMemory(bytes); }
            }
            catch (Exception ex) when (ex is IOException or JsonException) { }
            if (saved is null || saved.Binding != binding || !File.Exists(cipherPath) ||
                !LocalLifetimeCurrent(saved.FirstReceiptAt, saved.LocalNotAfter, saved.Binding.ExpiresAt))
            {
                Purge(directory, id);
                saved = new(binding, Now, 0, []);
            }
            firstReceiptAt = saved.FirstReceiptAt;
            stored.Clear();
            long verified = 0;
            var buffer = new byte[AttachmentHttpTransport.ChunkSize];
            try
            {
                using var handle = File.OpenHandle(cipherPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous);
                foreach (var chunk in chunks.Where(x => saved.Chunks.Contains(x.Index)))
                {
                    var read = await RandomAccess.ReadAsync(handle, buffer.AsMemory(0, chunk.Length), (long)chunk.Index * AttachmentHttpTransport.ChunkSize, ct);
                    guard();
                    if (read != chunk.Length || Convert.ToHexStringLower(SHA256.HashData(buffer.AsSpan(0, read))) != chunk.Sha256Hex) continue;
                    stored.Add(chunk.Index);
                    verified += chunk.Length;
                }
            }
            finally { CryptographicOperations.ZeroMemory(buffer); }
            WriteMetadata();
            return verified;
        }
        finally { sync.Release(); }
    }

    internal bool Has(int index)
    {
        lock (stored) return stored.Contains(index);
    }

    /// <summary>Writes one verified range at its offset, then records it in the metadata.</summary>
    internal async Task Store(AttachmentHttpTransport.Chunk chunk, ReadOnlyMemory<byte> data, Action guard, CancellationToken ct)
    {
        await sync.WaitAsync(ct);
        try
        {
            Live();
            guard();
            using (var handle = File.OpenHandle(cipherPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, FileOptions.Asynchronous))
            {
                await RandomAccess.WriteAsync(handle, data, (long)chunk.Index * AttachmentHttpTransport.ChunkSize, ct);
                RandomAccess.FlushToDisk(handle);
            }
            lock (stored) stored.Add(chunk.Index);
            WriteMetadata();
        }
        finally { sync.Release(); }
    }

    /// <summary>The assembled file must have the bound length and SHA-256; otherwise the cache is dropped.</summary>
    internal async Task VerifyWhole(Action guard, CancellationToken ct)
    {
        await sync.WaitAsync(ct);
        try
        {
            Live();
            guard();
            bool whole;
            await using (var file = new FileStream(cipherPath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, FileOptions.Asynchronous))
                whole = file.Length == binding.CiphertextLength &&
                    Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)) == binding.CiphertextSha256;
            guard();
            if (!whole)
            {
                Purge(directory, id);
                throw new CryptographicException("Загруженный файл не совпадает с вложением");
            }
        }
        finally { sync.Release(); }
    }

    /// <summary>Marks the cache dropped; its owner's next step deletes the files and stops.</summary>
    internal void Invalidate() => invalidated = true;

    private void Live()
    {
        if (!invalidated) return;
        Purge(directory, id);
        throw new AccessChangedException("Вложение удалено");
    }

    private void WriteMetadata()
    {
        // Written to a fresh temporary name and moved over, so a crash never leaves half a file.
        var temporary = metaPath + "." + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) + ".tmp";
        int[] chunks;
        lock (stored) chunks = [.. stored.Order()];
        File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(
            new Metadata(binding, firstReceiptAt, Math.Min(Now + IdleLifetime, firstReceiptAt + LocalLifetime), chunks)));
        File.Move(temporary, metaPath, true);
    }
}
