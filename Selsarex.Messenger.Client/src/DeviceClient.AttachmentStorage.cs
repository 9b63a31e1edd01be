/*
 * Keeps encrypted attachment files in a private staging directory and connects attachment
 * transfers to the client's messaging state. ConfigureAttachmentStorage must run first: it creates
 * the directory and sets the HTTP transport and clock that the later helpers read under
 * attachmentSync. Transfers are checked against the current state snapshot under stateSync. Where
 * both locks are taken, stateSync is taken first and attachmentSync inside it. At most four
 * operations can be registered in activeAttachments at once. Byte and disk-space reservations are
 * kept in dictionaries keyed by id. Cleanup sweeps delete recognised stage files that the current
 * state no longer refers to.
 */
using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Selsarex.Messenger.FileCrypto;
using Selsarex.Messenger;
using Microsoft.Win32.SafeHandles;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient : IDisposable
{
    /// <summary>
    /// Can be called more than once: a later call with the same root and no handler returns without
    /// change. A different root, or any transport handler, throws once a transport exists.
    /// </summary>
    public void ConfigureAttachmentStorage(
        string nativePrivateRoot,
        HttpMessageHandler? transportHandler = null,
        TimeProvider? timeProvider = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(nativePrivateRoot);
        lock (stateSync)
        {
            // If Capture throws here, nothing has been created on disk yet.
            Capture(false);
        }
        var root = Path.GetFullPath(nativePrivateRoot);
        // The path is checked before creation so the directory is not created through a link. It
        // is checked again afterwards so a link placed between the check and the creation is still
        // found.
        CheckNoLinks(root);
        Directory.CreateDirectory(root);
        CheckNoLinks(root);
        var directory = Path.Combine(root, "attachment-staging-v1");
        Directory.CreateDirectory(directory);
        CheckNoLinks(directory);
        // On Unix the staging directory gets mode 0700, giving the owning user read, write and
        // traverse access only.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(
                directory,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        lock (attachmentSync)
        {
            if (attachmentTransport is not null)
            {
                if (attachmentDirectory != directory)
                    throw new InvalidOperationException("Хранилище файлов уже настроено");
                if (transportHandler is not null)
                    throw new InvalidOperationException("Транспорт файлов уже настроен");
                return;
            }
            attachmentClock = timeProvider ?? TimeProvider.System;
            attachmentDirectory = directory;
            // The transport takes its base address from the main HTTP client, so that client must
            // already have a BaseAddress.
            attachmentTransport = new AttachmentHttpTransport(http.BaseAddress!, transportHandler, attachmentClock, attachmentWorkers);
        }
        // Runs outside attachmentSync. The cleanup takes the lock itself and returns early while
        // any operation is active.
        CleanupAttachmentStages(Capture(false).Identity.MessagingState);
    }
    /// <summary>
    /// Walks from the full path up to the filesystem root, because GetDirectoryName returns null at
    /// the root. For /a/b/file it checks /a/b/file, /a/b, /a and /. Parts that do not exist pass
    /// the check, because they have no link target and Path.Exists is false for them.
    /// </summary>
    private static void CheckNoLinks(string path)
    {
        for (var current = Path.GetFullPath(path); current is not null; current = Path.GetDirectoryName(current))
        {
            if (new FileInfo(current).LinkTarget is not null ||
                (Path.Exists(current) && File.GetAttributes(current).HasFlag(FileAttributes.ReparsePoint)))
                throw new IOException("Для файлового хранилища запрещены ссылки и junction");
        }
    }
    /// <summary>
    /// Returns the transport and the directory as one pair taken under a single lock, and checks
    /// for links again on every call, because the directory can change after configuration.
    /// </summary>
    private (AttachmentHttpTransport Transport, string Directory) AttachmentStorage()
    {
        lock (attachmentSync)
        {
            if (attachmentTransport is null || attachmentDirectory is null)
                throw new InvalidOperationException("Native хранилище вложений ещё не настроено");
            CheckNoLinks(attachmentDirectory);
            return (attachmentTransport, attachmentDirectory);
        }
    }
    /// <summary>
    /// The final file path is checked for links as well, not only its directory.
    /// </summary>
    private string StagePath(string id, string suffix = ".cipher")
    {
        RequireId(id);
        var path = Path.Combine(AttachmentStorage().Directory, id + suffix);
        CheckNoLinks(path);
        return path;
    }
    /// <summary>
    /// Replaces control, format and surrogate runes and the Windows-reserved characters with '_'.
    /// Copying stops once the builder holds 200 UTF-16 units, or 201 if the last rune was a
    /// surrogate pair. Example: " con.txt." trims to "con.txt", its part before the first dot
    /// matches CON, and the result is "_con.txt".
    /// </summary>
    private static string SafeFileName(string? value)
    {
        var result = new StringBuilder(Math.Min((value ?? "").Length, 256));
        foreach (var rune in (value ?? "").EnumerateRunes())
        {
            if (result.Length >= 200) break;
            var category = Rune.GetUnicodeCategory(rune);
            if (category is UnicodeCategory.Control or
                    UnicodeCategory.Format or
                    UnicodeCategory.Surrogate ||
                rune.Value is '"' or '*' or '/' or ':' or '<' or '>' or '?' or '\\' or '|')
                result.Append('_');
            else
                result.Append(rune.ToString());
        }
        var name = result.ToString().Trim(' ', '.');
        // A name that is empty after sanitising, such as "...", becomes "attachment.bin".
        if (string.IsNullOrWhiteSpace(name)) name = "attachment.bin";
        if (System.Text.RegularExpressions.Regex.IsMatch(
                name.Split('.', 2)[0],
                "\\A(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])\\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant |
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)) name = "_" + name;
        return name;
    }
    /// <summary>
    /// Accepts only a bare type/subtype made of token characters, with its length capped by
    /// MaxErasureOutbox. "text/plain; charset=utf-8" has a space and ';', so it falls back to
    /// application/octet-stream.
    /// </summary>
    private static string SafeMime(string? mime) =>
        mime is not null && mime.Length <= MaxErasureOutbox &&
        System.Text.RegularExpressions.Regex.IsMatch(
            mime,
            "\\A[A-Za-z0-9!#$&^_.+-]+/[A-Za-z0-9!#$&^_.+-]+\\z",
            System.Text.RegularExpressions.RegexOptions.CultureInvariant)
            ? mime
            : "application/octet-stream";
    private static AttachmentInfo Info(string id, SensitiveDescriptor descriptor) => new(
        id,
        SafeFileName(descriptor.FileName),
        descriptor.OriginalLength,
        SafeMime(descriptor.MimeType));
    /// <summary>
    /// The payload must be an object with exactly three properties: version 1, uploadId and
    /// descriptor. The descriptor is decoded with the MaxApplication limit. The decoded bytes are
    /// zeroed whether the import succeeds or fails.
    /// </summary>
    private static (string UploadId, SensitiveDescriptor Descriptor) FileContent(JsonElement payload)
    {
        try
        {
            if (payload.ValueKind != JsonValueKind.Object || payload.EnumerateObject().Count() != 3 ||
                payload.GetProperty("version").GetInt32() != 1)
                throw new CryptographicException("Некорректное вложение");
            var id = payload.GetProperty("uploadId").GetString()!;
            RequireId(id);
            var bytes = Decode(payload.GetProperty("descriptor").GetString(), MaxApplication);
            try
            {
                return (id, SensitiveDescriptor.ImportSensitiveBytes(bytes));
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException
            or KeyNotFoundException or ArgumentException or FormatException)
        {
            throw new CryptographicException("Некорректное зашифрованное вложение");
        }
    }
    /// <summary>
    /// A missing chat and a chat that is not ready, or has no Conversation, give the same error.
    /// Two chats with the same id make SingleOrDefault throw InvalidOperationException.
    /// </summary>
    private MessagingChat RequireAttachmentChat(Snapshot snapshot, string conversationId)
    {
        RequireMessaging(snapshot);
        var chat = Prepared(snapshot).Chats.SingleOrDefault(x => x.ConversationId == conversationId)
            ?? throw new InvalidOperationException("Сначала подтвердите ключи переписки");
        if (chat.State != "ready" || chat.Conversation is null)
            throw new InvalidOperationException("Сначала подтвердите ключи переписки");
        return chat;
    }
    /// <summary>
    /// Fails with AccessChangedException when the device or user differs from the anchor snapshot,
    /// so a transfer started under one identity cannot continue under another.
    /// </summary>
    private void AttachmentContextGuard(Snapshot anchor, string cid)
    {
        lock (stateSync)
        {
            CheckSnapshot(anchor, false);
            var current = Capture(false);
            if (current.Identity.DeviceId != anchor.Identity.DeviceId || current.Identity.UserId != anchor.Identity.UserId)
                throw new AccessChangedException("Изменился владелец передачи");
            RequireAttachmentChat(current, cid);
        }
    }
    /// <summary>
    /// The inner lock on stateSync is re-entrant, so calling AttachmentContextGuard here does not
    /// deadlock.
    /// </summary>
    private void AttachmentGuard(Snapshot anchor, string cid)
    {
        lock (stateSync)
        {
            AttachmentContextGuard(anchor, cid);
            RequireAttachmentMediaPriorityLocked();
        }
    }
    /// <summary>
    /// Returns the token from the current snapshot rather than the anchor, after the chat and
    /// media-priority checks pass.
    /// </summary>
    private string AttachmentAuth(Snapshot anchor, string cid)
    {
        lock (stateSync)
        {
            CheckSnapshot(anchor, false);
            var current = Capture(false);
            RequireAttachmentChat(current, cid);
            RequireAttachmentMediaPriorityLocked();
            return current.Identity.AccessToken;
        }
    }
    /// <summary>
    /// Progress is reported only while the guard still passes. The callback runs while stateSync is
    /// held.
    /// </summary>
    private void ReportAttachment(
        Snapshot anchor,
        string cid,
        IProgress<AttachmentTransferProgress>? progress,
        AttachmentTransferProgress value)
    {
        if (progress is null) return;
        lock (stateSync)
        {
            AttachmentGuard(anchor, cid);
            progress.Report(value);
        }
    }
    /// <summary>
    /// The deadline combines the operation timeout with the caller's token and erasure.Token. With
    /// requireMessage set, the message must still be a file entry in the chat's history and must
    /// have no pending deletion. If any check fails, the scope is disposed here. On success the
    /// scope belongs to the returned AttachmentOperation.
    /// </summary>
    private AttachmentOperation StartAttachmentOperation(
        string id,
        Snapshot anchor,
        string cid,
        CancellationToken ct,
        bool requireMessage = false)
    {
        var scope = new AttachmentDeadline(
            AttachmentTimeouts.Operation,
            attachmentClock,
            ct,
            erasure.Token);
        try
        {
            lock (stateSync)
            {
                AttachmentGuard(anchor, cid);
                if (requireMessage && HasPendingMessageDeletion(Prepared(Capture(false)), cid, id))
                    throw new AccessChangedException("Для вложения запрошено удаление.");
                if (requireMessage && !Prepared(Capture(false)).History.Any(x =>
                        x.MessageId == id && x.ConversationId == cid && x.Kind == "file"))
                    throw new AccessChangedException("Вложение удалено.");
                lock (attachmentSync)
                {
                    // A fifth concurrent operation is rejected, and so is a second operation with
                    // the same id, because TryAdd fails.
                    if (activeAttachments.Count >= 4 || !activeAttachments.TryAdd(id, scope.Source))
                        throw new InvalidOperationException("Файловая операция уже выполняется или очередь занята");
                }
            }
        }
        catch
        {
            scope.Dispose();
            throw;
        }
        return new AttachmentOperation(this, id, anchor, cid, scope);
    }
    /// <summary>
    /// An unknown id does nothing. Cancel is called outside the lock. ObjectDisposedException is
    /// ignored because the operation may dispose its source as it finishes.
    /// </summary>
    public void CancelAttachmentTransfer(string transferId)
    {
        RequireId(transferId);
        CancellationTokenSource? cancellation;
        lock (attachmentSync) activeAttachments.TryGetValue(transferId, out cancellation);
        try { cancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }
    /// <summary>
    /// Returns false when no stored transfer has this id. The removal is committed to state before
    /// the stage file is deleted. If the deletion fails, the orphaned .cipher file no longer
    /// appears in any transfer, so CleanupAttachmentStages removes it later.
    /// </summary>
    public async Task<bool> DiscardAttachmentTransfer(string transferId, CancellationToken ct = default)
    {
        RequireId(transferId);
        CancelAttachmentTransfer(transferId);
        // gate is acquired before the try block, so a cancelled wait never reaches the Release.
        await gate.WaitAsync(ct);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var prepared = Prepared(snapshot);
            var transfer = Transfers(prepared).SingleOrDefault(x => x.TransferId == transferId);
            if (transfer is null) return false;
            CommitMessaging(snapshot, prepared with
            {
                AttachmentTransfers = Transfers(prepared).Where(x => x.TransferId != transferId).ToArray()
            });
            CryptographicOperations.ZeroMemory(transfer.Descriptor);
            try
            {
                var stage = StagePath(transfer.StageId);
                if (File.Exists(stage)) File.Delete(stage);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
            return true;
        }
        finally
        {
            gate.Release();
        }
    }
    /// <summary>
    /// The transport is set to null under the lock and disposed outside it. After this,
    /// AttachmentStorage throws until storage is configured again.
    /// </summary>
    private void DisposeAttachmentTransport()
    {
        CancelAttachmentOperations();
        AttachmentHttpTransport? transport;
        lock (attachmentSync)
        {
            transport = attachmentTransport;
            attachmentTransport = null;
        }
        transport?.Dispose();
    }
    /// <summary>
    /// Enumerates at most 257 files, enough to detect more than 256 without listing everything.
    /// Files belonging to a reservation, including the reused artifact, are not counted twice
    /// because their reserved bytes already cover them. Disk check example: a new 10 MiB stage with
    /// 20 MiB reserved elsewhere needs at least 46 MiB free, including the 16 MiB headroom. A
    /// reused artifact that already exists needs no new disk bytes.
    /// </summary>
    private void ReserveAttachmentStage(string id, long bytes, string? reusedArtifact = null)
    {
        lock (attachmentSync)
        {
            var directory = attachmentDirectory
                ?? throw new InvalidOperationException("Хранилище файлов не настроено");
            var files = new DirectoryInfo(directory).EnumerateFiles().Take(257).ToArray();
            if (bytes < 0 || bytes > MaxAttachmentStagedBytes) throw new IOException("Некорректная квота передачи");
            foreach (var file in files) CheckNoLinks(file.FullName);
            if (reusedArtifact is not null)
            {
                CheckNoLinks(reusedArtifact);
                // The reused artifact must sit directly in the staging directory and must not be
                // larger than the new quota.
                if (Path.GetDirectoryName(reusedArtifact) != directory ||
                    (new FileInfo(reusedArtifact).Exists &&
                        new FileInfo(reusedArtifact).Length > bytes))
                    throw new IOException("Изменился закрытый staging");
            }
            var owned = attachmentReservationArtifacts.Values.Append(reusedArtifact)
                .Where(x => x is not null)
                .ToHashSet(StringComparer.Ordinal);
            if (files.Length > 256 || files.Where(x => !owned.Contains(x.FullName)).Sum(x => x.Length) +
                attachmentReservations.Values.Sum() + bytes > MaxAttachmentStagedBytes)
                throw new IOException("Недостаточно места в закрытой очереди файлов");
            var diskBytes = reusedArtifact is not null && File.Exists(reusedArtifact)
                ? 0
                : bytes;
            if (attachmentFreeSpace(directory) <
                diskBytes + attachmentDiskReservations.Values.Sum() + 16L * 1024 * 1024)
                throw new IOException("Недостаточно свободного места для возобновляемой передачи");
            attachmentReservations.Add(id, bytes);
            attachmentDiskReservations.Add(id, diskBytes);
            if (reusedArtifact is not null) attachmentReservationArtifacts.Add(id, reusedArtifact);
        }
    }
    /// <summary>
    /// Removes the id from all three reservation maps, so the quota and free-space checks stop
    /// counting it.
    /// </summary>
    private void ReleaseAttachmentStage(string id)
    {
        lock (attachmentSync)
        {
            attachmentReservations.Remove(id);
            attachmentReservationArtifacts.Remove(id);
            attachmentDiskReservations.Remove(id);
        }
    }
    /// <summary>
    /// Sets the disk reservation for an existing id to a new value. Free space is checked only when
    /// the value grows. Example: growing from 8 MiB to 12 MiB with 4 MiB reserved by others needs
    /// 32 MiB free.
    /// </summary>
    private void ReserveAttachmentMissing(string id, long bytes)
    {
        lock (attachmentSync)
        {
            if (bytes < 0 || !attachmentDiskReservations.TryGetValue(id, out var current))
                throw new IOException("Нет резерва частей");
            if (bytes > current)
            {
                if (attachmentFreeSpace(attachmentDirectory!) <
                    bytes + attachmentDiskReservations.Where(x => x.Key != id).Sum(x => x.Value) +
                    16L * 1024 * 1024)
                    throw new IOException("Недостаточно места для недостающих частей");
            }
            attachmentDiskReservations[id] = bytes;
        }
    }
    /// <summary>
    /// The reservation is keyed by a new MessagingId. The path is passed as the reused artifact, so
    /// a file already on disk is not counted against the quota twice.
    /// </summary>
    private IDisposable ReserveAttachmentMetadata(string path, long bytes)
    {
        var id = MessagingId();
        ReserveAttachmentStage(id, bytes, path);
        return new AttachmentMetadataReservation(this, id);
    }
    /// <summary>
    /// Skips entirely while any operation is active, so files in use are not deleted. Only the
    /// first 257 directory entries are visited per call. Files with unrecognised names are never
    /// touched. Errors are swallowed per file, so one failure does not stop the sweep.
    /// </summary>
    private void CleanupAttachmentStages(MessagingState? state)
    {
        string? directory;
        lock (attachmentSync)
        {
            if (activeAttachments.Count != 0)
                return;
            directory = attachmentDirectory;
        }
        if (directory is null) return;

        // Kept files are the .cipher stage of each stored transfer and the .verified file of each
        // file message in a ready chat. With no state, nothing is kept.
        var retainedArtifacts = state is null
            ? Array.Empty<string>()
            : Transfers(state)
                .Select(x => x.StageId + ".cipher")
                .Concat(state.History.Where(x => x.Kind == "file" &&
                        state.Chats.Any(c => c.ConversationId == x.ConversationId && c.State == "ready"))
                    .Select(x => x.MessageId + ".verified"));
        var retainedArtifactSet = retainedArtifacts.ToHashSet(StringComparer.Ordinal);
        foreach (var path in Directory.EnumerateFiles(directory).Take(257))
        {
            var name = Path.GetFileName(path);
            if (retainedArtifactSet.Contains(name))
                continue;
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    name,
                    "\\A[0-9a-f]{32}\\.resume-(cipher|meta)\\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                var id = name[..32];
                // Resume parts are kept only for a file message in a ready chat whose metadata
                // lifetime is still current. Otherwise all parts for the id are purged.
                if (state is null
                    || !state.History.Any(x => x.MessageId == id && x.Kind == "file" &&
                        state.Chats.Any(c => c.ConversationId == x.ConversationId && c.State == "ready"))
                    || !AttachmentPartMetadataCurrent(directory, id))
                {
                    try { AttachmentPartialCache.Purge(directory, id); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
                continue;
            }
            // Temporary resume-metadata files are always deleted.
            if (System.Text.RegularExpressions.Regex.IsMatch(
                    name,
                    "\\A[0-9a-f]{32}\\.resume-meta\\.[0-9a-f]{32}\\.tmp\\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            {
                try { CheckNoLinks(path); File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                continue;
            }
            // Of the remaining files, only 32-hex stage names and .selsarex partial files are
            // deleted.
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    name,
                    "\\A[0-9a-f]{32}\\.(cipher|download|verified|clear|export)\\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant) &&
                !System.Text.RegularExpressions.Regex.IsMatch(
                    name,
                    "\\A\\.selsarex-[0-9a-f]{32}\\.partial\\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant))
                continue;
            try
            {
                CheckNoLinks(path);
                File.Delete(path);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Every transfer present in previous but missing from remaining is cancelled, has its
    /// descriptor zeroed and has its stage file deleted. A null remaining state counts every
    /// previous transfer as removed.
    /// </summary>
    private void CleanupPurgedAttachments(MessagingState? previous, MessagingState? remaining)
    {
        if (previous is null) return;
        CleanupPurgedDownloadCache(previous, remaining);
        var retained = (remaining is null ? [] : Transfers(remaining))
            .Select(x => x.TransferId)
            .ToHashSet(StringComparer.Ordinal);
        foreach (var removed in Transfers(previous).Where(x => !retained.Contains(x.TransferId)).ToArray())
        {
            CancelAttachmentTransfer(removed.TransferId);
            CryptographicOperations.ZeroMemory(removed.Descriptor);
            try
            {
                var stage = StagePath(removed.StageId);
                if (File.Exists(stage)) File.Delete(stage);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
        }
    }
    /// <summary>
    /// For each file message no longer in history, the cache is marked purged, its parts are purged
    /// and its .verified file is deleted. Each message has its own try block, so one failure does
    /// not stop the rest.
    /// </summary>
    private void CleanupPurgedDownloadCache(MessagingState previous, MessagingState? remaining)
    {
        var retained = (remaining?.History ?? [])
            .Where(x => x.Kind == "file").Select(x => x.MessageId).ToHashSet(StringComparer.Ordinal);
        foreach (var old in previous.History.Where(x => x.Kind == "file" && !retained.Contains(x.MessageId)).ToArray())
        {
            try
            {
                MarkPurgedAttachmentCache(old.MessageId);
                PurgeAttachmentParts(old.MessageId);
                var verified = StagePath(old.MessageId, ".verified");
                if (File.Exists(verified)) File.Delete(verified);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
            }
        }
    }
    /// <summary>
    /// Any read or parse failure returns false, which makes the cleanup sweep purge the parts. The
    /// metadata bytes are zeroed after parsing.
    /// </summary>
    private static bool AttachmentPartMetadataCurrent(string directory, string id)
    {
        try
        {
            var path = Path.Combine(directory, id + ".resume-meta");
            if (!File.Exists(path)) return false;
            var bytes = AttachmentPartialCache.ReadMetadata(path);
            try
            {
                using var document = JsonDocument.Parse(bytes);
                var root = document.RootElement;
                var first = root.GetProperty("FirstReceiptAt").GetInt64();
                var notAfter = root.GetProperty("LocalNotAfter").GetInt64();
                var binding = root.GetProperty("Binding");
                return AttachmentPartialCache.LocalLifetimeCurrent(
                    first,
                    notAfter,
                    binding.GetProperty("ExpiresAt").GetInt64());
            }
            finally
            {
                CryptographicOperations.ZeroMemory(bytes);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException or KeyNotFoundException)
        {
            return false;
        }
    }
    /// <summary>
    /// Files are purged directly only when no cache object is registered for the id. A registered
    /// cache is only invalidated here.
    /// </summary>
    private void PurgeAttachmentParts(string id)
    {
        string? directory;
        AttachmentPartialCache? partial;
        lock (attachmentSync)
        {
            directory = attachmentDirectory;
            partialAttachmentCaches.TryGetValue(id, out partial);
            partial?.Invalidate();
        }
        if (directory is not null && partial is null) AttachmentPartialCache.Purge(directory, id);
    }
    /// <summary>
    /// Every registered cache is invalidated and every active id is added to purgedAttachmentCaches
    /// before the files are scanned. Ids are then taken from up to 257 files named &lt;32
    /// hex&gt;.resume-meta.
    /// </summary>
    private void PurgeAllAttachmentParts()
    {
        string? directory;
        lock (attachmentSync)
        {
            directory = attachmentDirectory;
            foreach (var partial in partialAttachmentCaches.Values.ToArray()) partial.Invalidate();
            foreach (var id in activeAttachments.Keys) purgedAttachmentCaches.Add(id);
        }
        if (directory is null) return;
        foreach (var path in Directory.EnumerateFiles(directory, "*.resume-meta").Take(257))
        {
            var name = Path.GetFileName(path);
            if (!System.Text.RegularExpressions.Regex.IsMatch(
                    name,
                    "\\A[0-9a-f]{32}\\.resume-meta\\z",
                    System.Text.RegularExpressions.RegexOptions.CultureInvariant)) continue;
            var id = name[..32];
            try { PurgeAttachmentParts(id); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
    /// <summary>
    /// Shows "uploading" while an operation is registered under the transfer id. Otherwise it shows
    /// "paused-call" when media priority is active, else "paused". Each descriptor is imported only
    /// to read its sanitised fields and is disposed straight after.
    /// </summary>
    public IReadOnlyList<AttachmentTransferView> ListAttachmentTransfers()
    {
        lock (stateSync)
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            return Transfers(Prepared(snapshot))
                .Select(x =>
                {
                    using var descriptor = SensitiveDescriptor.ImportSensitiveBytes(x.Descriptor);
                    bool uploading;
                    lock (attachmentSync) uploading = activeAttachments.ContainsKey(x.TransferId);
                    return new AttachmentTransferView(
                        x.TransferId,
                        x.ConversationId,
                        SafeFileName(descriptor.FileName),
                        descriptor.OriginalLength,
                        SafeMime(descriptor.MimeType),
                        uploading ? "uploading" : AttachmentMediaPriorityLocked() ? "paused-call" : "paused");
                })
                .ToArray();
        }
    }
    /// <summary>
    /// The message must be a file entry in a ready chat. The descriptor is disposed once Info has
    /// copied its sanitised name, length and MIME type.
    /// </summary>
    public AttachmentInfo GetAttachmentInfo(string messageId)
    {
        RequireId(messageId);
        lock (stateSync)
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var message = Prepared(snapshot).History.SingleOrDefault(x => x.MessageId == messageId && x.Kind == "file")
                ?? throw new InvalidOperationException("Вложение не найдено");
            RequireAttachmentChat(snapshot, message.ConversationId);
            var content = FileContent(message.Payload);
            using var descriptor = content.Descriptor;
            return Info(messageId, descriptor);
        }
    }
}
