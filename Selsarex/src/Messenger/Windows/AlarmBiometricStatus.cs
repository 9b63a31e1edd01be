/*
 * Outcomes a biometric alarm check can report, from a match to busy.
 */
namespace Selsarex.Messenger.Windows;

public enum AlarmBiometricStatus
{
    Matched, NoMatch, Unavailable, Cancelled, TimedOut, FocusLost, Stale, Busy
}
