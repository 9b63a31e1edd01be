/*
 * Sends, resumes and exports encrypted file attachments for a chat. SendAttachment encrypts the
 * source into a staging ciphertext file. Under the gate it records a pending transfer that holds
 * the descriptor bytes, then hands off to DeliverAttachment. ResumeAttachment goes straight to
 * DeliverAttachment for a transfer that is already recorded. DeliverAttachment reuses or creates a
 * server upload and uploads the staged file. It then completes the upload, checks the access
 * grant, and queues a "file" message in the same commit that drops the transfer. Every state
 * change happens under the gate semaphore, and AttachmentGuard re-checks the captured anchor
 * snapshot after each awaited step.
 */
using System.Buffers;
using System.Security.Cryptography;
using Selsarex.Messenger.Crypto;
using Selsarex.Messenger.FileCrypto;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    /// <summary>
    /// The plaintext length must be known up front because the ciphertext length is derived from it
    /// to reserve staging space. The result comes from DeliverAttachment once the transfer has been
    /// recorded.
    /// </summary>
    public async Task<MessagingSendResult> SendAttachment(
        string conversationId,
        AttachmentSource source,
        IProgress<AttachmentTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(source);
        RequireId(conversationId);
        EnsureAttachmentMediaPriorityAllowed();
        if (!source.Length.HasValue)
            throw new FileCryptoFailure("KNOWN_LENGTH_REQUIRED");
        // The deadline joins the operation timeout, the caller's token and the erasure token;
        // reassigning ct makes every later wait observe all three.
        using var budget = new AttachmentDeadline(
            AttachmentTimeouts.Operation, attachmentClock, ct, erasure.Token);
        ct = budget.Token;
        // The exact ciphertext size is fixed before encryption so the staging reservation can be
        // made for it.
        long cipherLength = AttachmentFileCrypto.GetCiphertextLength(source.Length.Value);
        string id = MessagingId();
        Snapshot anchor;
        await gate.WaitAsync(ct);
        try
        {
            anchor = Capture(allowLocked: false);
            ValidateAttachmentIdentity(anchor, conversationId);
            // The queue limit is checked here to fail before any encryption work, and checked
            // again after encryption because other sends may have filled the queue meanwhile.
            if (Transfers(Prepared(anchor)).Length >= MaxAttachmentTransfers)
                throw new InvalidOperationException("Очередь файлов заполнена");
            AttachmentStorage();
        }
        finally { gate.Release(); }
        // The operation scope supplies its own token, which again replaces ct for the rest of the
        // send.
        using var operation = StartAttachmentOperation(id, anchor, conversationId, ct);
        ct = operation.Token;
        string stage = StagePath(id, ".cipher");
        // The persisted flag and the secret reference decide what the finally block has to clean
        // up.
        bool persisted = false;
        byte[]? secret = null;
        try
        {
            ReserveAttachmentStage(id, cipherLength);
            // Each read through the wrapper re-runs AttachmentGuard and reports "encrypting"
            // progress as bytes read out of the known plaintext length.
            using var guarded = new AttachmentGuardedStream(
                source.Stream,
                () => AttachmentGuard(anchor, conversationId),
                bytes => ReportAttachment(
                    anchor, conversationId, progress,
                    new(id, "encrypting", bytes, source.Length.Value)),
                enableReadCoalescing: true);
            using var descriptor = await AttachmentFileCrypto.EncryptToStagingAsync(
                guarded, stage, source.Length, SafeFileName(source.Name),
                SafeMime(source.Mime), ct);
            // The descriptor is disposed at the end of the using scope, so a copy of its bytes is
            // kept to be stored in the transfer record.
            secret = descriptor.CopySensitiveBytes();
            await gate.WaitAsync(ct);
            try
            {
                // The anchor is re-checked after the gate is reacquired because encryption ran
                // without holding it.
                AttachmentGuard(anchor, conversationId);
                var current = Capture(allowLocked: false);
                var state = Prepared(current);
                if (Transfers(state).Length >= MaxAttachmentTransfers)
                    throw new InvalidOperationException("Очередь файлов заполнена");
                // The send id serves as both transfer id and stage id, and the null UploadId makes
                // DeliverAttachment initialize a fresh upload.
                var transfer = new PendingAttachmentTransfer(
                    1, id, conversationId, id, secret,
                    UploadId: null, MessagingNow);
                CommitMessaging(current, state with
                {
                    AttachmentTransfers = Transfers(state).Append(transfer).ToArray()
                });
                persisted = true;
                // After the commit the secret array belongs to the stored transfer, so clearing
                // the local reference keeps the finally block from zeroing it.
                secret = null;
            }
            finally { gate.Release(); }
            // The stage reservation is released before the long delivery; the same call in finally
            // covers paths that throw earlier.
            ReleaseAttachmentStage(id);
            return await DeliverAttachment(id, anchor, progress, ct);
        }
        catch (OperationCanceledException) when (AttachmentPausedByMedia(anchor))
        {
            throw new AttachmentMediaPriorityException();
        }
        finally
        {
            ReleaseAttachmentStage(id);
            if (secret != null) CryptographicOperations.ZeroMemory(secret);
            // The ciphertext file is deleted only when no transfer was committed; after a commit
            // it stays on disk for ResumeAttachment.
            if (!persisted && File.Exists(stage)) File.Delete(stage);
        }
    }

    /// <summary>
    /// Delivery replaces the transfer with a "file" history message under the same id, so when no
    /// transfer exists the method returns that message's status and uploads nothing. If neither
    /// exists it throws.
    /// </summary>
    public async Task<MessagingSendResult> ResumeAttachment(
        string transferId,
        IProgress<AttachmentTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        RequireId(transferId);
        EnsureAttachmentMediaPriorityAllowed();
        using var budget = new AttachmentDeadline(
            AttachmentTimeouts.Operation, attachmentClock, ct, erasure.Token);
        ct = budget.Token;
        await gate.WaitAsync(ct);
        Snapshot anchor;
        PendingAttachmentTransfer transfer;
        try
        {
            anchor = Capture(allowLocked: false);
            RequireMessaging(anchor);
            var state = Prepared(anchor);
            var existing = Transfers(state).SingleOrDefault(x => x.TransferId == transferId);
            if (existing is null)
            {
                var message = state.History
                    .SingleOrDefault(x => x.MessageId == transferId && x.Kind == "file")
                    ?? throw new InvalidOperationException("Загрузка не найдена");
                return new(transferId, message.Status);
            }
            ValidateAttachmentIdentity(anchor, existing.ConversationId);
            AttachmentStorage();
            transfer = existing;
        }
        finally { gate.Release(); }
        using var operation = StartAttachmentOperation(
            transferId, anchor, transfer.ConversationId, ct);
        try { return await DeliverAttachment(transferId, anchor, progress, operation.Token); }
        catch (OperationCanceledException) when (AttachmentPausedByMedia(anchor))
        {
            throw new AttachmentMediaPriorityException();
        }
    }

    /// <summary>
    /// Under stateSync this confirms the anchor is still current and returns the freshly stored
    /// transfer. It throws if the transfer has since been removed.
    /// </summary>
    private PendingAttachmentTransfer AttachmentPending(Snapshot anchor, string id)
    {
        lock (stateSync)
        {
            CheckSnapshot(anchor, false);
            var current = Capture(false);
            var existing = Transfers(Prepared(current)).SingleOrDefault(x => x.TransferId == id)
                ?? throw new InvalidOperationException("Загрузка удалена");
            RequireAttachmentChat(current, existing.ConversationId);
            return existing;
        }
    }

    /// <summary>
    /// Delivery runs in this order: check the staged file, get a valid upload, upload, complete,
    /// check the grant, queue the message and flush. A stored UploadId lets a resumed call continue
    /// the same server upload.
    /// </summary>
    private async Task<MessagingSendResult> DeliverAttachment(
        string id,
        Snapshot anchor,
        IProgress<AttachmentTransferProgress>? progress,
        CancellationToken ct)
    {
        var transfer = AttachmentPending(anchor, id);
        string cid = transfer.ConversationId;
        var (transport, _) = AttachmentStorage();
        string stage = StagePath(transfer.StageId, ".cipher");
        using var descriptor = SensitiveDescriptor.ImportSensitiveBytes(transfer.Descriptor);
        // The staged file must exist with exactly the ciphertext length recorded in the
        // descriptor, otherwise nothing is sent.
        if (!File.Exists(stage) ||
            new FileInfo(stage).Length != descriptor.CiphertextLength)
            throw new IOException("Зашифрованный staging отсутствует или изменён");
        AttachmentHttpTransport.Status? status = null;
        string? expectedUploadId = transfer.UploadId;
        // For a known upload its server status is fetched. A NOT_FOUND answer or an expired status
        // leaves status null, which starts a new upload below.
        if (transfer.UploadId != null)
        {
            try
            {
                status = await transport.GetStatus(
                    () => AttachmentSession(anchor), () => AttachmentGuard(anchor, cid),
                    transfer.UploadId, ct);
                AttachmentGuard(anchor, cid);
            }
            catch (AttachmentHttpTransport.Failure failure) when (failure.Code == "NOT_FOUND")
            {
                AttachmentGuard(anchor, cid);
            }
            // A status for a different upload id is treated as tampering rather than as a missing
            // upload.
            if (status != null && status.UploadId != transfer.UploadId)
                throw new IOException("Изменился идентификатор загрузки");
            if (status?.ExpiresAt <= DateTimeOffset.UtcNow) status = null;
        }
        if (status == null)
        {
            // The new upload is declared with both lengths and the ciphertext hash, and its status
            // is validated with no expected id yet.
            status = await transport.Initialize(
                () => AttachmentSession(anchor), () => AttachmentGuard(anchor, cid),
                descriptor.OriginalLength, descriptor.CiphertextLength,
                descriptor.CiphertextSha256, ct);
            AttachmentGuard(anchor, cid);
            AttachmentHttpTransport.ValidateStatus(
                status, null, descriptor.CiphertextLength, descriptor.CiphertextSha256);
            expectedUploadId = status.UploadId;
            await gate.WaitAsync(ct);
            try
            {
                AttachmentGuard(anchor, cid);
                var current = Capture(false);
                var state = Prepared(current);
                var saved = Transfers(state).Single(x => x.TransferId == id);
                // If the stored UploadId changed since the transfer was read, another delivery
                // touched it, so this one stops instead of overwriting.
                if (saved.UploadId != transfer.UploadId)
                    throw new IOException("Изменилась загрузка файла");
                // The new UploadId is persisted before uploading so a later resume queries the
                // same upload rather than creating another.
                CommitMessaging(current, state with
                {
                    AttachmentTransfers = Transfers(state).Select(
                        x => x.TransferId == saved.TransferId ? x with
                        {
                            UploadId = status.UploadId
                        } : x).ToArray()
                });
            }
            finally { gate.Release(); }
        }
        AttachmentGuard(anchor, cid);
        // The expected id is either the stored UploadId or the one just created, so both paths are
        // validated the same way.
        AttachmentHttpTransport.ValidateStatus(
            status, expectedUploadId, descriptor.CiphertextLength, descriptor.CiphertextSha256);
        await transport.Upload(
            stage, status, () => AttachmentSession(anchor), () => AttachmentGuard(anchor, cid),
            bytes => ReportAttachment(anchor, cid, progress,
                new(id, "uploading", bytes, descriptor.CiphertextLength)),
            ct);
        // The upload is completed only when the server does not already report "complete", and it
        // must report "complete" afterwards.
        if (status.State != "complete")
        {
            string uploadIdForComplete = status.UploadId;
            status = await transport.Complete(
                () => AttachmentSession(anchor), () => AttachmentGuard(anchor, cid),
                uploadIdForComplete, ct);
            AttachmentGuard(anchor, cid);
            AttachmentHttpTransport.ValidateStatus(
                status, uploadIdForComplete, descriptor.CiphertextLength,
                descriptor.CiphertextSha256);
            if (status.State != "complete") throw new IOException("Файл ещё не завершён");
        }
        var grant = await transport.Grant(
            () => AttachmentSession(anchor), () => AttachmentGuard(anchor, cid),
            cid, status.UploadId, ct);
        AttachmentGuard(anchor, cid);
        // The grant must name this upload and chat, must not yet be expired, and must expire at
        // the same Unix second as the upload status.
        if (grant.UploadId != status.UploadId || grant.ConversationId != cid ||
            grant.ExpiresAt <= MessagingNow ||
            grant.ExpiresAt != status.ExpiresAt.ToUnixTimeSeconds())
            throw new IOException("Подтверждение доступа к файлу не совпадает");
        await gate.WaitAsync(ct);
        try
        {
            AttachmentGuard(anchor, cid);
            var current = Capture(false);
            var saved = Transfers(Prepared(current)).Single(x => x.TransferId == id);
            // The message payload carries the upload id and the Base64 descriptor, so the
            // recipient gets the key material inside the message content.
            var payload = System.Text.Json.JsonSerializer.SerializeToElement(
                new MessagingAttachmentWire(1, status.UploadId,
                    Convert.ToBase64String(saved.Descriptor)), json);
            // The file message is queued under the transfer id in the same commit that removes the
            // transfer, which is what ResumeAttachment relies on.
            current = QueueContentCore(current, id, cid, "file", payload,
                state => state with { AttachmentTransfers = Transfers(state).Where(
                    x => x.TransferId != saved.TransferId).ToArray() });
            // The descriptor bytes are already copied into the Base64 payload, so the stored array
            // can be wiped.
            CryptographicOperations.ZeroMemory(saved.Descriptor);
            try { File.Delete(stage); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
            using var timeout = MessagingTimeout(ct);
            // Network, IO and cancellation failures during the flush leave the message queued. The
            // snapshot is recaptured and the returned status reflects the queued message.
            try { current = await FlushOutbox(current, timeout.Token); }
            catch (Exception exception) when (
                exception is HttpRequestException or IOException or OperationCanceledException)
            {
                CheckSnapshot(current, false);
                current = Capture(false);
            }
            CheckSnapshot(current, false);
            var message = Prepared(current).History.Single(x => x.MessageId == id && x.Kind == "file");
            return new(id, message.Status);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// The attachment is decrypted to a ".clear" stage file and then written to the destination
    /// through an ".export" stage. Both files are removed in every case.
    /// </summary>
    public async Task<AttachmentExportResult> ExportAttachment(
        string messageId,
        AttachmentExportDestination destination,
        IProgress<AttachmentTransferProgress>? progress = null,
        CancellationToken ct = default)
    {
        string clear = StagePath(messageId, ".clear");
        string export = StagePath(messageId, ".export");
        try
        {
            var local = await DecryptMessageToFile(messageId, clear, progress, ct);
            AttachmentGuard(local.Session, local.Conversation);
            return await ExportToDestination(destination, local.Message.FileName!, clear,
                local.Message.ContentLength!.Value, local.Message.ContentSha256!,
                export, progress, ct);
        }
        finally
        {
            CleanupAttachmentExport(clear, export);
        }
    }

    /// <summary>
    /// The nested finally means the export stage is still attempted when deleting the clear one
    /// throws an exception other than the two that are caught.
    /// </summary>
    private static void CleanupAttachmentExport(string clear, string export)
    {
        try { if (File.Exists(clear)) File.Delete(clear); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        finally
        {
            try { if (File.Exists(export)) File.Delete(export); }
            catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
