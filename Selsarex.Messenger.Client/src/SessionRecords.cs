/*
 * Records for the locally stored identity, a sign-in challenge and the session the server returns.
 */
namespace Selsarex.Messenger.Client;

public sealed record LocalIdentity(
    string PrivateKey,
    string DeviceId,
    string AccessToken,
    string Username,
    long? SessionExpiresAt = null,
    string? UserId = null,
    MessagingState? MessagingState = null,
    PendingOwnerPair? PendingOwnerPair = null,
    SavedMessagesState? SavedMessages = null,
    ContactFolder[]? ContactFolders = null)
{
    /// <summary>
    /// Replaces the record's generated ToString, which would otherwise print the private key and
    /// access token.
    /// </summary>
    public override string ToString()=>"LocalIdentity(<redacted>)";
}

public sealed record Challenge(string ChallengeId, string SigningText, long ExpiresAt);

public sealed record ServerSession(string UserId, string Username, string DeviceId, string AccessToken, long ExpiresAt);
