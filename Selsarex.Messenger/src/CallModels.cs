namespace Selsarex.Messenger;

// Host-to-Selsarex-messaging-desktop request for one native 1:1 call.
public sealed record CreateCallRequest(string CallId, string ConversationId, bool Video);

// MLS content that invites the peer device to a call.
public sealed record CallInviteWire(int Version, string CallId, string ConversationId, string CallerDeviceId, string CalleeDeviceId, bool Video, ulong Epoch, long CreatedAt, long RingExpiresAt);

// MLS content that tells the peer device a call ended.
public sealed record CallEndWire(int Version, string CallId, string ConversationId, string CallerDeviceId, string CalleeDeviceId, ulong Epoch, string Reason);

// State of one call between a caller device and a callee device.
public sealed record CallInfo(
    string CallId,
    string ConversationId,
    string CallerDeviceId,
    string CalleeDeviceId,
    bool Video,
    string State,
    long CreatedAt,
    long RingExpiresAt,
    long ExpiresAt,
    long? AcceptedAt = null,
    long? EndedAt = null,
    string? EndReason = null);

/// <summary>
/// Join details for one device on one call: the room, client URL and token it needs, paired by
/// CallId and DeviceId, and valid until ExpiresAt.
/// </summary>
public sealed record CallJoinLease(
    string CallId,
    string DeviceId,
    string Room,
    string ClientUrl,
    string Token,
    long ExpiresAt);

/// <summary>
/// A call scoped to one device for the time between its issue and expiry.
/// </summary>
public sealed record CallLeaseScope(
    CallInfo Call,
    string DeviceId,
    long IssuedAt,
    long ExpiresAt);
