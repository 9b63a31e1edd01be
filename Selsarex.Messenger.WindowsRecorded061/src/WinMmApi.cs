/*
 * Binds the IWaveApi operations to the winmm waveIn and waveOut functions. Every method picks the
 * capture or playback call from the endpoint's Capture flag and passes the endpoint's Handle and
 * the buffer's native header. Check turns any nonzero result into a VoiceFailure. Devices are
 * opened with the endpoint's Notification event as the callback, so buffer completion is seen by
 * waiting on that event rather than through a callback function.
 */
using System.Runtime.InteropServices;

namespace Selsarex.Messenger.WindowsRecorded061;

internal sealed class WinMmApi : IWaveApi {
    /// <summary>
    /// Tells the open call that the callback argument is an event handle, which the driver signals
    /// as buffers complete.
    /// </summary>
    private const uint CallbackEvent = 0x00050000;
    /// <summary>
    /// Asks the driver to take the given format directly instead of converting it, so an
    /// unsupported format makes Open fail.
    /// </summary>
    private const uint Direct = 0x00000008;
    /// <summary>
    /// Computed once from the sequential WaveHeader layout, so it differs between 32-bit and 64-bit
    /// processes because of the pointer-sized fields; every header call passes it.
    /// </summary>
    private static readonly uint HeaderSize = (uint)Marshal.SizeOf<WaveHeader>();
    /// <summary>
    /// The System32 search path makes winmm load from the system directory rather than the
    /// application directory.
    /// </summary>
    [DllImport("winmm.dll", CharSet=CharSet.Ansi)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint waveInOpen(out nint handle, uint id, ref WaveFormat format, nint callback, nuint instance, uint flags);
    [DllImport("winmm.dll", CharSet=CharSet.Ansi)] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static extern uint waveOutOpen(out nint handle, uint id, ref WaveFormat format, nint callback, nuint instance, uint flags);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInPrepareHeader(nint h, nint header, uint size);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutPrepareHeader(nint h, nint header, uint size);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInAddBuffer(nint h, nint header, uint size);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutWrite(nint h, nint header, uint size);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInStart(nint h);
    [DllImport("winmm.dll", EntryPoint="waveOutRestart")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutRestart(nint h);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInStop(nint h);
    [DllImport("winmm.dll", EntryPoint="waveOutPause")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutPause(nint h);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInReset(nint h);
    [DllImport("winmm.dll", EntryPoint="waveOutReset")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutReset(nint h);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInUnprepareHeader(nint h, nint header, uint size);
    [DllImport("winmm.dll", EntryPoint="waveOutUnprepareHeader")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutUnprepareHeader(nint h, nint header, uint size);
    [DllImport("winmm.dll")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveInClose(nint h);
    [DllImport("winmm.dll", EntryPoint="waveOutClose")] [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] private static extern uint waveOutClose(nint h);
    /// <summary>
    /// Zero means success; any other result becomes a VoiceFailure whose code embeds the number in
    /// invariant culture, so 11 gives WINMM_11 whatever the user's locale.
    /// </summary>
    private static void Check(uint value) { if (value != 0) throw new VoiceFailure("WINMM_" + value.ToString(System.Globalization.CultureInfo.InvariantCulture), false); }

    public void Open(WaveEndpoint e, PcmFormat format) {
        // The raw event handle is borrowed without taking a reference, so Notification must
        // outlive the open device; WaveEndpoint.FreeAfterClose disposes it only after close.
        var native=WaveFormat.From(format); var notification=e.Notification.SafeWaitHandle.DangerousGetHandle();
        // uint.MaxValue selects the wave mapper as the device, and the new handle is written
        // straight into the endpoint's Handle field.
        Check(e.Capture ? waveInOpen(out e.Handle, uint.MaxValue, ref native, notification, 0, CallbackEvent|Direct) : waveOutOpen(out e.Handle, uint.MaxValue, ref native, notification, 0, CallbackEvent|Direct));
        // Playback starts paused, so writes queued before Start wait instead of playing at once;
        // Start resumes output with waveOutRestart.
        if(!e.Capture) Check(waveOutPause(e.Handle));
    }
    /// <summary>
    /// The flag is set before the native call, so it stays true even when preparation fails and
    /// Check throws.
    /// </summary>
    public void Prepare(WaveEndpoint e, WaveBuffer b) { b.PrepareAttempted=true; Check(e.Capture ? waveInPrepareHeader(e.Handle,b.Header,HeaderSize) : waveOutPrepareHeader(e.Handle,b.Header,HeaderSize)); }
    /// <summary>
    /// The header must already be prepared; capture hands over an empty buffer to fill, and
    /// playback hands over filled data to play.
    /// </summary>
    public void Queue(WaveEndpoint e, WaveBuffer b)=>Check(e.Capture ? waveInAddBuffer(e.Handle,b.Header,HeaderSize) : waveOutWrite(e.Handle,b.Header,HeaderSize));
    public void Start(WaveEndpoint e)=>Check(e.Capture ? waveInStart(e.Handle) : waveOutRestart(e.Handle));
    /// <summary>
    /// Output has no stop call, so Stop pauses playback and keeps the queued buffers.
    /// </summary>
    public void Stop(WaveEndpoint e)=>Check(e.Capture ? waveInStop(e.Handle) : waveOutPause(e.Handle));
    /// <summary>
    /// Reset halts the device and returns every pending buffer as done, which allows those buffers
    /// to be unprepared.
    /// </summary>
    public void Reset(WaveEndpoint e)=>Check(e.Capture ? waveInReset(e.Handle) : waveOutReset(e.Handle));
    public void Unprepare(WaveEndpoint e, WaveBuffer b)=>Check(e.Capture ? waveInUnprepareHeader(e.Handle,b.Header,HeaderSize) : waveOutUnprepareHeader(e.Handle,b.Header,HeaderSize));
    /// <summary>
    /// Handle is cleared only after a successful close; if Check throws, the endpoint keeps its old
    /// handle.
    /// </summary>
    public void Close(WaveEndpoint e) { Check(e.Capture ? waveInClose(e.Handle) : waveOutClose(e.Handle)); e.Handle=0; }
}
