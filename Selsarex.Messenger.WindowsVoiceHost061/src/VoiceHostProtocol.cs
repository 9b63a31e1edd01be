/*
 * Two immutable records describe a voice host: a status snapshot with phase, duration, byte count,
 * per-action flags and a failure code, plus its capabilities.
 */
namespace Selsarex.Messenger.WindowsVoiceHost061;

public sealed record VoiceHostStatus(
    string? Phase,
    string? Cid,
    long DurationMs,
    long Bytes,
    bool CanStart,
    bool CanFinish,
    bool CanCancel,
    bool CanPreview,
    bool CanSend,
    bool CanPlay,
    bool CanStop,
    string? FailureCode);

public sealed record VoiceHostCapabilities(
    bool CanRecord,
    bool CanPreview,
    bool CanPlay);
