namespace Selsarex.Messenger.NativeRtc;

/// <summary>Deterministic parent-side projection of peer RTC signals onto connection-scoped native actions.</summary>
internal enum RtcHostAction { Ignore, Bootstrap, Accept, Hangup, Reject }
