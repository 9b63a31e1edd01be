/*
 * Data records returned by directory search and used to page through owner member listings, with a
 * request carrying an After cursor and a Limit that defaults to 50.
 */
namespace Selsarex.Messenger;

public sealed record DirectorySearchUser(
    string UserId,
    string Username,
    bool MessagingReady,
    bool IsSelf);
public sealed record DirectorySearchResult(
    IReadOnlyList<DirectorySearchUser> Users,
    bool HasMore);

public sealed record OwnerMembersRequest(
    string? After = null,
    int Limit = 50);
public sealed record OwnerMember(
    string UserId,
    string Username,
    long? CreatedAt,
    int ActiveDeviceCount);
public sealed record OwnerMembersResult(
    IReadOnlyList<OwnerMember> Members,
    string? NextCursor);
