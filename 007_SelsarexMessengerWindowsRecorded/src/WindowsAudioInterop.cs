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
