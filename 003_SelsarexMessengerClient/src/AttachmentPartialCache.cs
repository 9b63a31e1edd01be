namespace Selsarex.Messenger.Client;

/// <summary>
/// Resumable download cache on disk: verified ciphertext ranges in &lt;id&gt;.resume-cipher, bound to
/// an AttachmentCacheBinding in &lt;id&gt;.resume-meta.
/// </summary>
internal sealed class AttachmentPartialCache
{
    internal static void Purge(string directory, string id)
    {
        File.Delete(Path.Combine(directory, id + ".resume-cipher"));
        File.Delete(Path.Combine(directory, id + ".resume-meta"));
    }

    internal static byte[] ReadMetadata(string path) => throw new NotImplementedException("issue 7");

    internal static bool LocalLifetimeCurrent(long firstReceiptAt, long localNotAfter, long bindingExpiresAt) => throw new NotImplementedException("issue 7");

    internal Task<long> Revalidate(IReadOnlyList<AttachmentHttpTransport.Chunk> chunks, Action guard, CancellationToken ct) => throw new NotImplementedException("issue 7");

    internal bool Has(int index) => throw new NotImplementedException("issue 7");

    internal Task Store(AttachmentHttpTransport.Chunk chunk, ReadOnlyMemory<byte> data, Action guard, CancellationToken ct) => throw new NotImplementedException("issue 7");

    internal Task VerifyWhole(Action guard, CancellationToken ct) => throw new NotImplementedException("issue 7");

    internal void Invalidate() => throw new NotImplementedException("issue 7");
}
