/*
 * Sends attachments between two clients through the stub server, covering a full round trip,
 * resuming and discarding an interrupted upload, and the refusals. Sink adapts a lambda to
 * IProgress so a test can watch stages or cancel from inside a report. Rewrite is a
 * DelegatingHandler that alters each outgoing request before the real HttpClientHandler sends it;
 * here it corrupts upload bodies. Storage gives each peer a fresh temporary directory and an
 * optional handler. Interrupted cancels a send at its first upload report and returns the id of
 * the paused transfer, which the resume and discard tests reuse.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.DependencyInjection;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Stubs;

namespace Selsarex.Tests;

/// <summary>Attachments between two clients through the stub server: send, resume, discard, save, and the refusals.</summary>
public sealed class AttachmentTests
{
    /// <summary>
    /// Calls the delegate directly on the reporting thread, so a cancel issued inside a report
    /// takes effect during that same transfer.
    /// </summary>
    sealed class Sink(Action<AttachmentTransferProgress> report) : IProgress<AttachmentTransferProgress>
    {
        public void Report(AttachmentTransferProgress value) => report(value);
    }

    /// <summary>Changes each request before it leaves the client's attachment transport.</summary>
    sealed class Rewrite(Func<HttpRequestMessage, Task> change) : DelegatingHandler(new HttpClientHandler())
    {
        /// <summary>
        /// The change is awaited before base.SendAsync, so any replaced Content is what actually
        /// goes out.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            await change(request);
            return await base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Each call makes a new directory with the "selsarex-attachments-" prefix; a null handler
    /// leaves the client's default transport in place.
    /// </summary>
    static void Storage(Peer peer, HttpMessageHandler? handler = null) =>
        peer.Client.ConfigureAttachmentStorage(Directory.CreateTempSubdirectory("selsarex-attachments-").FullName, handler);

    /// <summary>
    /// A new MemoryStream is made on each call, so every send reads from position zero. The file
    /// name and type are fixed, and the name is checked after receipt.
    /// </summary>
    static AttachmentSource Source(byte[] data) => new(new MemoryStream(data), data.Length, "отчёт.pdf", "application/pdf");

    /// <summary>Starts alice's send and cancels it once the first upload chunk is in.</summary>
    static async Task<string> Interrupted(Peer alice, string cid, byte[] data)
    {
        // Cancel is called on every "uploading" report, starting with the first. ThrowsAnyAsync
        // also accepts derived exceptions such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => alice.Client.SendAttachment(cid, Source(data),
            new Sink(p => { if (p.Stage == "uploading") alice.Client.CancelAttachmentTransfer(p.TransferId); })));
        // The cancelled send leaves exactly one transfer, in the paused state.
        var transfer = Assert.Single((await alice.Call("attachmentTransfers")).EnumerateArray());
        Assert.Equal("paused", transfer.GetProperty("state").GetString());
        return transfer.GetProperty("transferId").GetString()!;
    }

    [Fact]
    public async Task A_file_alice_sends_is_saved_by_bob_byte_for_byte()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        Storage(alice);
        Storage(bob);
        // Two upload chunks, so the upload and the ranged download both run in parts.
        var data = RandomNumberGenerator.GetBytes(AttachmentHttpTransport.ChunkSize + 1000);
        // A set records each stage once, however many progress reports carry it.
        var stages = new HashSet<string>();
        var sent = await alice.Client.SendAttachment(cid, Source(data), new Sink(p => stages.Add(p.Stage)));
        Assert.Contains("uploading", stages);
        // bob syncs first, so the message is known before its attachment info is read.
        await bob.Call("syncInbox");
        var info = await bob.Call("attachmentInfo", new { messageId = sent.MessageId });
        Assert.Equal("отчёт.pdf", info.GetProperty("fileName").GetString());
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.pdf");
        await bob.Client.ExportAttachment(sent.MessageId, new AttachmentExportDestination(path));
        // The export is acknowledged with a visibility value captured just after it completes.
        bob.Client.AcknowledgeAttachmentExport(sent.MessageId, bob.Client.CaptureUiVisibility());
        Assert.Equal(data, File.ReadAllBytes(path));
    }

    [Fact]
    public async Task An_upload_cut_off_midway_resumes_and_completes()
    {
        await using var world = await World.Start();
        var (alice, _, cid) = await world.Connected("alice", "bob");
        Storage(alice);
        // One full chunk plus 1000 bytes means the cancel lands with the second chunk still
        // unsent.
        var id = await Interrupted(alice, cid, RandomNumberGenerator.GetBytes(AttachmentHttpTransport.ChunkSize + 1000));
        Assert.Equal("sent", (await alice.Call("resumeAttachment", new { transferId = id })).GetProperty("status").GetString());
        // A completed resume leaves no pending transfers.
        Assert.Empty((await alice.Call("attachmentTransfers")).EnumerateArray());
    }

    [Fact]
    public async Task A_cancelled_transfer_can_be_discarded()
    {
        await using var world = await World.Start();
        var (alice, _, cid) = await world.Connected("alice", "bob");
        Storage(alice);
        // 1000 bytes fit in one chunk, and the transfer still pauses on the upload cancel.
        var id = await Interrupted(alice, cid, RandomNumberGenerator.GetBytes(1000));
        await alice.Call("discardAttachment", new { transferId = id });
        Assert.Empty((await alice.Call("attachmentTransfers")).EnumerateArray());
    }

    [Fact]
    public async Task Tampered_chunks_and_ciphertext_oversized_files_and_outsiders_are_refused()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        var carol = await world.Enrolled("carol");
        var server = world.Server.Services.GetRequiredService<MessengerState>();
        // A chunk changed on the way does not hash to its X-Chunk-SHA256 and the server refuses it.
        var tamper = true;
        Storage(alice, new Rewrite(async request =>
        {
            // Only PUT bodies are changed; other requests pass through untouched.
            if (request.Method != HttpMethod.Put || !tamper) return;
            var body = await request.Content!.ReadAsByteArrayAsync();
            // Flips the lowest bit of the last byte, which is enough to change the SHA-256 digest.
            body[^1] ^= 1;
            request.Content = new ByteArrayContent(body);
        }));
        Storage(bob);
        var data = RandomNumberGenerator.GetBytes(1000);
        var refused = await Assert.ThrowsAsync<AttachmentHttpTransport.Failure>(() => alice.Client.SendAttachment(cid, Source(data)));
        Assert.Equal("CHUNK_DIGEST_MISMATCH", refused.Code);
        tamper = false;
        // The refused send leaves a transfer behind; it is resumed once tampering stops.
        var id = Assert.Single((await alice.Call("attachmentTransfers")).EnumerateArray()).GetProperty("transferId").GetString();
        await alice.Call("resumeAttachment", new { transferId = id });
        // Ciphertext changed on the server no longer matches the chunk digest bob checks.
        var upload = server.Uploads.Values.Single();
        // Flips one bit of the first stored chunk on the server, after the upload has passed its
        // digest check.
        upload.Chunks[0].Data[10] ^= 1;
        await bob.Call("syncInbox");
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "saved.pdf");
        await Assert.ThrowsAnyAsync<CryptographicException>(() => bob.Client.ExportAttachment(id!, new AttachmentExportDestination(path)));
        // No partial file is left behind when decryption fails.
        Assert.False(File.Exists(path));
        // Over the 1 GB limit nothing is read or sent.
        var large = await Assert.ThrowsAsync<FileCryptoFailure>(() =>
            alice.Client.SendAttachment(cid, new AttachmentSource(Stream.Null, 1_000_000_001, "big.bin", "application/octet-stream")));
        Assert.Equal("FILE_TOO_LARGE", large.Code);
        // carol is not in the conversation the upload was granted to.
        var token = server.Sessions.First(s => server.Users[server.Devices[s.Value.DeviceId].UserId].Username == "carol").Key;
        using var transport = new AttachmentHttpTransport(world.Endpoint);
        // The transport is used without a client, with carol's token supplied by the first lambda
        // and an empty second callback. The outsider gets NOT_FOUND for an upload it has no grant
        // for.
        var outsider = await Assert.ThrowsAsync<AttachmentHttpTransport.Failure>(() => transport.GetStatus(() => token, () => { }, upload.UploadId, default));
        Assert.Equal("NOT_FOUND", outsider.Code);
    }
}
