namespace Selsarex.Messenger;

// Host-to-Selsarex-desktop request for one already-uploaded native attachment.
public sealed record ShareAttachmentRequest(string UploadId);

// MLS content of a file message: the upload and the serialized file descriptor (Base64).
public sealed record MessagingAttachmentWire(int Version, string UploadId, string Descriptor);
