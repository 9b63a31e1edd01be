namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    private sealed record DecryptedAttachment(Snapshot Session, string Conversation, DecryptedAttachmentMessage Message);

    private sealed record DecryptedAttachmentMessage(string? FileName, long? ContentLength, string? ContentSha256);

    /// <summary>Downloads, verifies and decrypts a received file message into clearPath.</summary>
    private Task<DecryptedAttachment> DecryptMessageToFile(string messageId, string clearPath,
        IProgress<AttachmentTransferProgress>? progress, CancellationToken ct) => throw new NotImplementedException("issue 7");

    /// <summary>Moves the decrypted file to the user's chosen path.</summary>
    private Task<AttachmentExportResult> ExportToDestination(AttachmentExportDestination destination, string fileName, string clearPath,
        long contentLength, string contentSha256, string exportPath, IProgress<AttachmentTransferProgress>? progress,
        CancellationToken ct) => throw new NotImplementedException("issue 7");
}
