using Selsarex.Messenger.WindowsRecorded061;

namespace Selsarex.Messenger.Next.MediaOwnership060;

/// <summary>
/// Process-wide owner of the one physical microphone/speaker. A new claim replaces the current one;
/// a claim whose device could not be released latches the arbiter, and no claim is granted after.
/// </summary>
public static class PhysicalMediaOwnership {
    public sealed class Claim { internal readonly long Id; internal bool SdkDrained, ServiceDrained; internal Claim(long id) => Id = id; }
    static readonly object sync = new(); static long next; static Claim? current; static bool latched;
    public static long NextOperationId() => Interlocked.Increment(ref next);
    public static Claim Acquire(long id) { lock (sync) { if (latched) throw new VoiceFailure("MEDIA_DRAIN_UNCONFIRMED", true); return current = new Claim(id); } }
    public static bool IsCurrent(Claim claim) { lock (sync) return !latched && ReferenceEquals(current, claim); }
    public static void LatchUnsafe(Claim claim) { lock (sync) latched = true; }
    public static void ConfirmSdkDrain(Claim claim) { lock (sync) claim.SdkDrained = true; }
    public static void ConfirmServiceDrain(Claim claim) { lock (sync) claim.ServiceDrained = true; }
    /// <summary>
    /// Releases ownership only once both drains are confirmed and nothing is outstanding.
    /// </summary>
    public static bool AcknowledgeTeardown(Claim claim, int outstanding) {
        lock (sync) { if (latched || !claim.SdkDrained || !claim.ServiceDrained || outstanding != 0) return false; if (ReferenceEquals(current, claim)) current = null; return true; }
    }
}
