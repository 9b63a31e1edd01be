/*
 * Record pairing a call and its room with a lease deadline value.
 */
namespace Selsarex.Messenger;

public sealed record CallCleanupWork(string CallId, string Room, long LeaseUntil);
