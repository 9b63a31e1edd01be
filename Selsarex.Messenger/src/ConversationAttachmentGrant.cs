namespace Selsarex.Messenger;

/// <summary>
/// Grant that binds one uploaded attachment to a conversation until it expires.
/// </summary>
public sealed record ConversationAttachmentGrant(
    string UploadId,
    string ConversationId,
    long ExpiresAt);
