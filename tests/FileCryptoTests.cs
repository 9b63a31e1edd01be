/*
 * Encrypts a 200,000-byte random buffer to a staging file, then checks that decryption round-trips
 * through the exported descriptor bytes. It also checks that tampered or truncated ciphertext and
 * malformed descriptors are refused. Each test instance gets its own temporary directory, which
 * Dispose deletes with everything in it.
 */
using System.Text;
using Selsarex.Messenger.FileCrypto;

namespace Selsarex.Tests;

public sealed class FileCryptoTests : IDisposable
{
    private readonly string dir = Directory.CreateTempSubdirectory("filecrypto").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private async Task<(byte[] Plain, SensitiveDescriptor Descriptor, string Cipher)> Encrypt()
    {
        var plain = new byte[200_000];
        Random.Shared.NextBytes(plain);
        var cipher = Path.Combine(dir, "f.cipher");
        var descriptor = await AttachmentFileCrypto.EncryptToStagingAsync(new MemoryStream(plain), cipher, plain.Length, "a.bin", "application/octet-stream", default);
        return (plain, descriptor, cipher);
    }

    [Fact]
    public async Task MultiChunkFileRoundTripsThroughDescriptorBytes()
    {
        var (plain, sent, cipher) = await Encrypt();
        // The descriptor's CiphertextLength matches the staging file's size on disk.
        Assert.Equal(sent.CiphertextLength, new FileInfo(cipher).Length);
        // The descriptor goes out as bytes and comes back through import; the sender's copy is
        // disposed first, so decryption uses only the imported one.
        using var received = SensitiveDescriptor.ImportSensitiveBytes(sent.CopySensitiveBytes());
        sent.Dispose();
        var clear = Path.Combine(dir, "f.clear");
        var (length, sha) = await AttachmentFileCrypto.DecryptToFileAsync(cipher, received, clear, null, default);
        Assert.Equal(plain, File.ReadAllBytes(clear));
        // Decryption returns the plaintext length and its lowercase hex SHA-256.
        Assert.Equal((plain.LongLength, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(plain))), (length, sha));
    }

    [Fact]
    public async Task TamperedOrTruncatedCiphertextIsRefused()
    {
        var (_, descriptor, cipher) = await Encrypt();
        using var _d = descriptor;
        var clear = Path.Combine(dir, "f.clear");
        var bytes = File.ReadAllBytes(cipher);
        // Flips one bit in the middle of the ciphertext; the refusal leaves no clear file.
        bytes[100_000] ^= 1;
        File.WriteAllBytes(cipher, bytes);
        await Assert.ThrowsAsync<FileCryptoFailure>(() => AttachmentFileCrypto.DecryptToFileAsync(cipher, descriptor, clear, null, default));
        Assert.False(File.Exists(clear));
        // Restores the flipped bit, then drops the last 17 bytes, so only truncation is under
        // test.
        bytes[100_000] ^= 1;
        File.WriteAllBytes(cipher, bytes[..^17]);
        await Assert.ThrowsAsync<FileCryptoFailure>(() => AttachmentFileCrypto.DecryptToFileAsync(cipher, descriptor, clear, null, default));
    }

    [Fact]
    public async Task MalformedDescriptorIsRefused()
    {
        var (_, descriptor, _) = await Encrypt();
        var good = Encoding.UTF8.GetString(descriptor.CopySensitiveBytes());
        descriptor.Dispose();
        Assert.ThrowsAny<Exception>(() => SensitiveDescriptor.ImportSensitiveBytes("not json"u8.ToArray()));
        // Raises originalLength by one in the descriptor JSON; NotEqual confirms the text actually
        // changed before import is tried.
        var longer = good.Replace("\"originalLength\":200000", "\"originalLength\":200001");
        Assert.NotEqual(good, longer);
        Assert.Throws<FileCryptoFailure>(() => SensitiveDescriptor.ImportSensitiveBytes(Encoding.UTF8.GetBytes(longer)));
    }
}
