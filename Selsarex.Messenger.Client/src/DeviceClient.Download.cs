/*
 * Handles the receiving side of file messages. DecryptMessageToFile resolves the message and its
 * key descriptor under the state lock, fetches missing ciphertext ranges through a resumable
 * cache, renames the complete ciphertext to a .verified stage, and decrypts it into a clear file.
 * ExportToDestination then moves that clear file to an .export name, rechecks its length and hash
 * against what decryption reported, and only then replaces the user's destination. An attachment
 * purged while decryption ran causes the verified copy to be deleted before any result is
 * returned.
 */
using System.Security.Cryptography;
using Selsarex.Messenger.FileCrypto;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    private sealed record DecryptedAttachment(Snapshot Session, string Conversation, DecryptedAttachmentMessage Message);

    private sealed record DecryptedAttachmentMessage(string? FileName, long? ContentLength, string? ContentSha256);

    /// <summary>
    /// Downloads, verifies and decrypts a received file message into clearPath. The ciphertext is
    /// fetched in ranges through the resumable cache and kept as &lt;id&gt;.verified until the export
    /// is acknowledged, so saving it again needs no download.
    /// </summary>
    private async Task<DecryptedAttachment> DecryptMessageToFile(string messageId, string clearPath,
        IProgress<AttachmentTransferProgress>? progress, CancellationToken ct)
    {
        RequireId(messageId);
        // The scope carries the anchor snapshot, message and descriptor through the steps below.
        // Its EnsureAttachmentPresent check runs before the download, is handed to the transport,
        // and runs again before returning.
        var scope = new AttachmentExportScope { request = new AttachmentExportRequest { owner = this, messageId = messageId, progress = progress } };
        lock (stateSync)
        {
            scope.anchor = Capture(false);
            RequireMessaging(scope.anchor);
            // Only a history row with this id and kind "file" qualifies; any other kind with the
            // same id does not match.
            scope.message = Prepared(scope.anchor).History.SingleOrDefault(x => x.MessageId == messageId && x.Kind == "file")
                ?? throw new InvalidOperationException("Вложение не найдено");
            scope.content = FileContent(scope.message.Payload);
            scope.descriptor = scope.content.Descriptor;
        }
        // The descriptor holds sensitive bytes; disposing it here covers every exit path,
        // including exceptions.
        using var descriptor = scope.descriptor;
        var cid = scope.message.ConversationId;
        var (transport, directory) = AttachmentStorage();
        using var operation = StartAttachmentOperation(messageId, scope.anchor, cid, ct, requireMessage: true);
        // From here on, ct is the operation's token, so cancelling this attachment's operation
        // stops both the download and the decryption.
        ct = operation.Token;
        scope.EnsureAttachmentPresent();
        var verified = StagePath(messageId, ".verified");
        if (!File.Exists(verified))
        {
            var status = await transport.GetStatus(scope.Authorization, scope.EnsureAttachmentPresent, scope.content.UploadId, ct);
            AttachmentHttpTransport.ValidateStatus(status, scope.content.UploadId, descriptor.CiphertextLength, descriptor.CiphertextSha256);
            // The raw descriptor bytes are hashed into the binding and wiped straight after. A
            // saved partial download is therefore reused only for this exact descriptor, since
            // Revalidate drops it when the binding differs.
            var encoded = descriptor.CopySensitiveBytes();
            AttachmentCacheBinding binding;
            try
            {
                // The binding ties the cache to user, device, conversation, message, upload,
                // descriptor hash, ciphertext hash and length, and the upload's expiry in Unix
                // seconds.
                binding = new(scope.anchor.Identity.UserId ?? "", scope.anchor.Identity.DeviceId, cid, messageId, status.UploadId,
                    Convert.ToHexStringLower(SHA256.HashData(encoded)), descriptor.CiphertextSha256, descriptor.CiphertextLength,
                    status.ExpiresAt.ToUnixTimeSeconds());
            }
            finally { CryptographicOperations.ZeroMemory(encoded); }
            var partial = Path.Combine(directory, messageId + ".resume-cipher");
            // Space for the full ciphertext length is reserved before any range is written. It is
            // released in the finally whether or not the download completed.
            ReserveAttachmentStage(messageId, descriptor.CiphertextLength, partial);
            try
            {
                using var metadata = ReserveAttachmentMetadata(Path.Combine(directory, messageId + ".resume-meta"), 64 * 1024);
                var cache = new AttachmentPartialCache(directory, messageId, binding);
                // The cache is registered under the message id only while DownloadRanges runs, and
                // is removed again in the finally.
                lock (attachmentSync) partialAttachmentCaches.Add(messageId, cache);
                await transport.DownloadRanges(status, cache, scope.Authorization, scope.EnsureAttachmentPresent,
                    bytes => ReserveAttachmentMissing(messageId, bytes), scope.ReportDownloading, ct);
                // The complete ciphertext becomes the verified stage by rename, under the guard,
                // and the resume files are purged afterwards. An interruption before the rename
                // leaves the partial cache for a resumed attempt.
                scope.RunGuarded(() => File.Move(partial, verified));
                AttachmentPartialCache.Purge(directory, messageId);
            }
            finally
            {
                lock (attachmentSync) partialAttachmentCaches.Remove(messageId);
                ReleaseAttachmentStage(messageId);
            }
        }
        (long Length, string Sha256) clear;
        try { clear = await AttachmentFileCrypto.DecryptToFileAsync(verified, descriptor, clearPath, scope.ReportDecrypting, ct); }
        catch (FileCryptoFailure)
        {
            // A verified copy that no longer decrypts is dropped, so the next attempt downloads again.
            File.Delete(verified);
            throw;
        }
        // If the attachment was purged while decryption ran, the verified copy is removed and the
        // decrypted result is not returned.
        if (ConsumePurgedAttachmentCache(messageId))
        {
            File.Delete(verified);
            throw new AccessChangedException("Вложение удалено");
        }
        scope.EnsureAttachmentPresent();
        // The name passes through SafeFileName. Length and hash are the values measured during
        // decryption, which ExportToDestination checks again.
        return new(scope.anchor, cid, new(SafeFileName(descriptor.FileName), clear.Length, clear.Sha256));
    }

    /// <summary>
    /// Moves the decrypted file to the user's chosen path: the clear stage becomes the .export file,
    /// is checked once more against what decryption produced, then replaces the destination.
    /// </summary>
    private async Task<AttachmentExportResult> ExportToDestination(AttachmentExportDestination destination, string fileName, string clearPath,
        long contentLength, string contentSha256, string exportPath, IProgress<AttachmentTransferProgress>? progress,
        CancellationToken ct)
    {
        // Any earlier .export file is overwritten. The FileShare.None open below keeps other
        // writers out while the hash is computed.
        File.Move(clearPath, exportPath, true);
        await using (var file = new FileStream(exportPath, FileMode.Open, FileAccess.Read, FileShare.None, 64 * 1024, FileOptions.Asynchronous))
            if (file.Length != contentLength || Convert.ToHexStringLower(await SHA256.HashDataAsync(file, ct)) != contentSha256)
                throw new CryptographicException("Расшифрованный файл изменён");
        // The destination is replaced only after length and SHA-256 match. On a mismatch the
        // exception leaves the .export file in place and the destination untouched.
        File.Move(exportPath, destination.Path, true);
        // The returned id is the clear stage's file name without its extension.
        return new(Path.GetFileNameWithoutExtension(clearPath), contentLength);
    }
}
