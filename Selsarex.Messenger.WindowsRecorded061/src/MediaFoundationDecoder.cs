using System.Security.Cryptography;
using NAudio.Wave;

namespace Selsarex.Messenger.WindowsRecorded061;

/// <summary>
/// Decodes any file Media Foundation can read to 16-bit PCM, at most 12582912 bytes; current() is
/// checked after every block and false cancels. The reader is released before Decode returns.
/// </summary>
internal sealed class MediaFoundationDecoder : IAudioDecoder {
    const int Max = 12_582_912;
    public DecodedAudio Decode(string ownedLocalPath, Func<bool> current) {
        using var reader = new MediaFoundationReader(ownedLocalPath);
        var f = reader.WaveFormat; var buffer = new byte[Max + 1]; int n = 0, read;
        try {
            while ((read = reader.Read(buffer, n, Math.Min(65536, buffer.Length - n))) > 0) { if (!current()) throw new OperationCanceledException(); n += read; if (n > Max) throw new VoiceFailure("DECODED_AUDIO_BOUND", false); }
            return new DecodedAudio(new PcmFormat(f.SampleRate, f.Channels, f.BitsPerSample), buffer.AsSpan(0, n).ToArray());
        } finally { CryptographicOperations.ZeroMemory(buffer); }
    }
    public void Dispose() { }
}
