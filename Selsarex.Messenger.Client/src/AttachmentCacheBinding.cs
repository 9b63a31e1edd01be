/*
 * Immutable positional record of nine strings and longs; record equality compares every field by
 * value.
 */
namespace Selsarex.Messenger.Client;

internal sealed record AttachmentCacheBinding(
    string UserId,
    string DeviceId,
    string ConversationId,
    string MessageId,
    string UploadId,
    string DescriptorSha256,
    string CiphertextSha256,
    long CiphertextLength,
    long ExpiresAt);
