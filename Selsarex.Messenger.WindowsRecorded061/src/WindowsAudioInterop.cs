using System.Runtime.InteropServices;

namespace Selsarex.Messenger.WindowsRecorded061;

/// <summary>
/// One shared contract for capture and playback so callers drive both through the same open,
/// prepare, queue, start, stop, reset, unprepare and close steps.
/// </summary>
internal interface IWaveApi { void Open(WaveEndpoint endpoint, PcmFormat format); void Prepare(WaveEndpoint endpoint, WaveBuffer buffer); void Queue(WaveEndpoint endpoint, WaveBuffer buffer); void Start(WaveEndpoint endpoint); void Stop(WaveEndpoint endpoint); void Reset(WaveEndpoint endpoint); void Unprepare(WaveEndpoint endpoint, WaveBuffer buffer); void Close(WaveEndpoint endpoint); }

/// <summary>
/// Sequential layout with pointer-sized fields mirrors the native header on both 32- and 64-bit
/// processes.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct WaveHeader {
    internal nint Data;
    internal uint Length;
    internal uint Recorded;
    internal nuint User;
    internal uint Flags;
    internal uint Loops;
    internal nint Next;
    internal nuint Reserved;
}

/// <summary>
/// Native WAVEFORMATEX (18 bytes) for plain PCM.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WaveFormat {
    internal ushort FormatTag, Channels; internal uint SamplesPerSec, AvgBytesPerSec; internal ushort BlockAlign, BitsPerSample, Size;
    internal static WaveFormat From(PcmFormat f) => new() { FormatTag = 1, Channels = (ushort)f.Channels, SamplesPerSec = (uint)f.SampleRate, AvgBytesPerSec = (uint)f.BytesPerSecond, BlockAlign = (ushort)f.BlockAlign, BitsPerSample = (ushort)f.BitsPerSample };
}

/// <summary>
/// One open device: Capture picks waveIn over waveOut, Handle is zero while closed and Notification
/// is the event the driver signals for every returned buffer.
/// </summary>
internal sealed class WaveEndpoint(bool capture) {
    internal readonly bool Capture = capture; internal nint Handle; internal readonly AutoResetEvent Notification = new(false); internal readonly List<WaveBuffer> Buffers = new();
    internal void FreeAfterClose() { foreach (var b in Buffers) b.FreeAfterClose(); Notification.Dispose(); }
}
