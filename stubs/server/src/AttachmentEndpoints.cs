// Stands in for the messenger server: encrypted attachment uploads in 4 MiB chunks, completion, grants to a
// conversation and ranged download of the stored ciphertext.
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Net.Http.Headers;
using Selsarex.Messenger;

namespace Selsarex.Stubs;

public sealed record CreateAttachmentRequest(long OriginalCiphertextLength, long CiphertextLength, string? Sha256Hex);

/// <summary>One upload: the ciphertext its owner declared, the chunks stored so far and the conversations granted.</summary>
public sealed class StubUpload(string uploadId, string ownerDeviceId, long length, string sha256Hex, long expiresAt)
{
    public string UploadId => uploadId;
    public string OwnerDeviceId => ownerDeviceId;
    public long Length => length;
    public string Sha256Hex => sha256Hex;
    public long ExpiresAt => expiresAt;
    public bool Complete { get; set; }
    public SortedDictionary<int, (byte[] Data, string Sha256Hex)> Chunks { get; } = [];
    public HashSet<string> Grants { get; } = [];
}

public sealed partial class MessengerState
{
    public Dictionary<string, StubUpload> Uploads { get; } = [];
}

public static class AttachmentEndpoints
{
    const int ChunkSize = 4 * 1024 * 1024;
    // The ciphertext of a file at the client's 1 GB limit: 32-byte header plus a 16-byte tag per 64 KiB.
    const long MaxCiphertextLength = 1_000_244_176;
    const long UploadSeconds = 24 * 3600;

    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed, MessengerState state)
    {
        authed.MapPost("attachments", (HttpContext http, CreateAttachmentRequest request) =>
        {
            if (request.CiphertextLength > MaxCiphertextLength) return MessengerState.Error("ATTACHMENT_TOO_LARGE", StatusCodes.Status413PayloadTooLarge);
            if (request.CiphertextLength <= request.OriginalCiphertextLength || request.OriginalCiphertextLength < 0 || !Digest(request.Sha256Hex))
                return MessengerState.Error("INVALID_REQUEST");
            lock (state.Sync)
            {
                var upload = new StubUpload(MessengerState.NewId(), MessengerState.Caller(http).DeviceId, request.CiphertextLength, request.Sha256Hex!, state.Now + UploadSeconds);
                state.Uploads[upload.UploadId] = upload;
                return Results.Json(Status(upload));
            }
        });
        authed.MapGet("attachments/{id}", (HttpContext http, string id) =>
        {
            lock (state.Sync) return Readable(state, http, id) is { } upload ? Results.Json(Status(upload)) : NotFound();
        });
        authed.MapPut("attachments/{id}/chunks/{index:int}", async (HttpContext http, string id, int index) =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body);
            var data = body.ToArray();
            var digest = Convert.ToHexStringLower(SHA256.HashData(data));
            lock (state.Sync)
            {
                if (Owned(state, http, id) is not { Complete: false } upload || index < 0 || index >= Expected(upload.Length)) return NotFound();
                if (data.Length != Math.Min(ChunkSize, upload.Length - (long)index * ChunkSize)) return MessengerState.Error("CHUNK_LENGTH_MISMATCH");
                // The chunk is stored only when its bytes hash to the digest the client sent with them.
                if (http.Request.Headers["X-Chunk-SHA256"].ToString() != digest) return MessengerState.Error("CHUNK_DIGEST_MISMATCH");
                upload.Chunks[index] = (data, digest);
                return Results.Json(new { chunk = new { index, length = data.Length, sha256Hex = digest } });
            }
        });
        authed.MapPost("attachments/{id}/complete", (HttpContext http, string id) =>
        {
            lock (state.Sync)
            {
                if (Owned(state, http, id) is not { } upload) return NotFound();
                if (upload.Chunks.Count != Expected(upload.Length)) return MessengerState.Error("UPLOAD_INCOMPLETE", StatusCodes.Status409Conflict);
                if (Convert.ToHexStringLower(SHA256.HashData(Content(upload))) != upload.Sha256Hex) return MessengerState.Error("DIGEST_MISMATCH", StatusCodes.Status409Conflict);
                upload.Complete = true;
                return Results.Json(Status(upload));
            }
        });
        authed.MapPost("conversations/{cid}/attachments", (HttpContext http, string cid, ShareAttachmentRequest request) =>
        {
            lock (state.Sync)
            {
                // Only the owner may grant, only a complete upload, and only to a conversation the owner is in.
                if (Owned(state, http, request.UploadId) is not { Complete: true } upload || !Member(state, cid, MessengerState.Caller(http))) return NotFound();
                upload.Grants.Add(cid);
                return Results.Json(new ConversationAttachmentGrant(upload.UploadId, cid, upload.ExpiresAt));
            }
        });
        authed.MapGet("attachments/{id}/content", (HttpContext http, string id) =>
        {
            lock (state.Sync)
            {
                if (Readable(state, http, id) is not { Complete: true } upload) return NotFound();
                // Range, If-Match, 206, Content-Range and the strong ETag come from the framework's range processing.
                return Results.Bytes(Content(upload), "application/octet-stream", enableRangeProcessing: true, entityTag: new EntityTagHeaderValue("\"" + upload.Sha256Hex + "\""));
            }
        });
    }

    static IResult NotFound() => MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);

    static bool Digest(string? value) => value is { Length: 64 } && value.All(c => char.IsAsciiHexDigitLower(c) || char.IsAsciiDigit(c));

    static int Expected(long length) => (int)((length + ChunkSize - 1) / ChunkSize);

    static byte[] Content(StubUpload upload) => [.. upload.Chunks.Values.SelectMany(c => c.Data)];

    static bool Member(MessengerState state, string cid, StubDevice device) =>
        state.Conversations.TryGetValue(cid, out var info) &&
        (info.Initiator.Binding.DeviceId == device.DeviceId || info.Recipient.Binding.DeviceId == device.DeviceId);

    static StubUpload? Owned(MessengerState state, HttpContext http, string? id) =>
        id is not null && state.Uploads.TryGetValue(id, out var upload) && upload.ExpiresAt > state.Now &&
        upload.OwnerDeviceId == MessengerState.Caller(http).DeviceId ? upload : null;

    /// <summary>The owner, or a device of a conversation the upload was granted to.</summary>
    static StubUpload? Readable(MessengerState state, HttpContext http, string id) =>
        state.Uploads.TryGetValue(id, out var upload) && upload.ExpiresAt > state.Now &&
        (upload.OwnerDeviceId == MessengerState.Caller(http).DeviceId || upload.Grants.Any(cid => Member(state, cid, MessengerState.Caller(http)))) ? upload : null;

    static object Status(StubUpload upload) => new
    {
        uploadId = upload.UploadId,
        state = upload.Complete ? "complete" : "uploading",
        ciphertextLength = upload.Length,
        chunkSize = ChunkSize,
        expectedChunks = Expected(upload.Length),
        receivedBytes = upload.Chunks.Values.Sum(c => (long)c.Data.Length),
        sha256Hex = upload.Sha256Hex,
        expiresAt = DateTimeOffset.FromUnixTimeSeconds(upload.ExpiresAt),
        chunks = upload.Chunks.Select(c => new { index = c.Key, length = c.Value.Data.Length, sha256Hex = c.Value.Sha256Hex })
    };
}
