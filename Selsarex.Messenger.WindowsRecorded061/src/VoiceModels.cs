using System.Security.Cryptography;

namespace Selsarex.Messenger.WindowsRecorded061;

/// <summary>
/// A failure with a machine code; UnsafeState means device memory or a handle could not be released.
/// </summary>
public sealed class VoiceFailure(string code, bool unsafeState) : Exception(code) { public string Code { get; } = code; public bool UnsafeState { get; } = unsafeState; }

/// <summary>
/// Interleaved PCM; recordings are 24 kHz mono 16-bit, so 48000 bytes per second.
/// </summary>
public sealed record PcmFormat(int SampleRate, int Channels, int BitsPerSample) {
    public static PcmFormat Recording { get; } = new(24000, 1, 16);
    public int BlockAlign => Channels * BitsPerSample / 8;
    public int BytesPerSecond => SampleRate * BlockAlign;
    /// <summary>
    /// Buffers carry 16-bit samples and hold a tenth of a second, so the rate must divide by ten.
    /// </summary>
    public void Validate() { if (BitsPerSample != 16 || Channels is < 1 or > 2 || SampleRate is < 8000 or > 48000 || SampleRate % 10 != 0) throw new VoiceFailure("DECODED_AUDIO_BOUND", false); }
}

/// <summary>
/// Decoded PCM; Dispose wipes the samples.
/// </summary>
internal sealed class DecodedAudio(PcmFormat format, byte[] pcm) : IDisposable { public PcmFormat Format { get; } = format; public byte[] Pcm { get; } = pcm; public void Dispose() => CryptographicOperations.ZeroMemory(Pcm); }

/// <summary>
/// A file name issued by a WindowsVoiceFiles store; it cannot be made from an arbitrary path.
/// </summary>
public sealed class OwnedVoiceFile { internal OwnedVoiceFile(string path, bool preview) { Path = path; Preview = preview; } public string Path { get; } internal bool Preview { get; } }

public sealed record VoiceMetadata(string MimeType, string FileName, PcmFormat Format, long Bytes, long DurationMs);

public sealed class VoiceDraft { internal VoiceDraft(WindowsVoiceFiles store, OwnedVoiceFile file, VoiceMetadata metadata) { Store = store; File = file; Metadata = metadata; } public WindowsVoiceFiles Store { get; } public OwnedVoiceFile File { get; } public VoiceMetadata Metadata { get; } }

/// <summary>
/// A private copy played once and then discarded, so the draft itself is never handed to playback.
/// </summary>
public sealed class VoicePreview { internal VoicePreview(WindowsVoiceFiles store, OwnedVoiceFile file) { Store = store; File = file; } public WindowsVoiceFiles Store { get; } public OwnedVoiceFile File { get; } }

public sealed record VoiceCompletion(bool Ready, bool DrainConfirmed, string State, string? FailureCode, VoiceDraft? Draft);
