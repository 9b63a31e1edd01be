namespace Selsarex.Messenger.Updates;

/// <summary>
/// DeferredReason explains why an update is held back while Busy.
/// </summary>
public sealed record UpdatePriorityStatus(bool Known, bool Busy, int PreparingCalls, int Calls, int Transfers, long Generation, string DeferredReason);
/// <summary>
/// Activity snapshot supplied by the native host.
/// Unknown is always explicit.
/// </summary>
public readonly record struct NativeUpdateActivity(bool Known,int Calls,int Transfers)
{ public static NativeUpdateActivity Idle=>new(true,0,0); }
