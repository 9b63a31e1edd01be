using Selsarex.Messenger.Client;

namespace Selsarex.Messenger.WindowsRecorded061;

/// <summary>
/// Voice messages travel as ordinary attachments: a draft is sent through the client's attachment path,
/// and a received one is exported into a private preview file that playback deletes when done.
/// </summary>
public static class WindowsRecordedAttachments {
    public static async Task Send(DeviceClient client, string cid, VoiceDraft draft, Func<bool> current, IProgress<AttachmentTransferProgress>? progress, CancellationToken ct) {
        if (!current()) throw new OperationCanceledException();
        var length = draft.Store.Validate(draft.File);
        using var source = new AttachmentSource(draft.Store.OpenRead(draft.File), length, draft.Metadata.FileName, draft.Metadata.MimeType);
        await client.SendAttachment(cid, source, progress, ct).ConfigureAwait(false);
    }
    /// <summary>
    /// Only a WAV voice message within the draft size cap is exported; the preview file is deleted on any failure.
    /// </summary>
    public static async Task<VoicePreview> ExportForPreview(DeviceClient client, string cid, string id, WindowsVoiceFiles files, Func<bool> current, IProgress<AttachmentTransferProgress>? progress, CancellationToken ct) {
        var info = client.GetAttachmentInfo(id);
        if (info.MimeType != "audio/wav" || info.OriginalLength is <= 44 or > WindowsVoiceFiles.MaxDraftBytes) throw new VoiceFailure("VOICE_ATTACHMENT_INVALID", false);
        var file = files.Reserve(true, "wav");
        try {
            if (!current()) throw new OperationCanceledException();
            await client.ExportAttachment(id, new AttachmentExportDestination(file.Path), progress, ct).ConfigureAwait(false);
            if (!current()) throw new OperationCanceledException();
            return new VoicePreview(files, file);
        } catch { files.Delete(file); throw; }
    }
}
