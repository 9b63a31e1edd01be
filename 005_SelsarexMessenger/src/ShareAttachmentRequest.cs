namespace Selsarex.Messenger;

// Host-to-Selsarex-desktop request for one already-uploaded native attachment.
public sealed record ShareAttachmentRequest(string UploadId);
