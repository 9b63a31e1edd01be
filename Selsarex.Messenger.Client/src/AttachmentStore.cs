/*
 * Immutable records describe attachments: the file metadata tied to a message, a transfer's
 * identity and state, byte progress within a named stage, and the outcome of an export.
 */
namespace Selsarex.Messenger.Client;

public sealed record AttachmentInfo(
    string MessageId,
    string FileName,
    long OriginalLength,
    string MimeType);

public sealed record AttachmentTransferView(
    string TransferId,
    string ConversationId,
    string FileName,
    long OriginalLength,
    string MimeType,
    string State);

public sealed record AttachmentTransferProgress(
    string TransferId,
    string Stage,
    long BytesProcessed,
    long TotalBytes);

public sealed record AttachmentExportResult(string MessageId, long OriginalLength);
