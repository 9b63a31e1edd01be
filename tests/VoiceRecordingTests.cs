/*
 * Runs a voice recording session against a simulated winmm device and checks the WAV file it
 * leaves. TestMicrophone keeps the buffers it is given in a queue. A background thread started by
 * Start fills them with the running sample k*31, marks them done and sets the endpoint's
 * notification, all under the queue lock. Stop and Reset take that same lock, so no buffer is
 * filled once stopped is set. The tests read the finished file and compare its header fields and
 * samples byte by byte, or hand Validate a draft that is too large.
 */
using System.Runtime.InteropServices;
using System.Text;
using Selsarex.Messenger.WindowsRecorded061;

namespace Selsarex.Tests;

/// <summary>
/// A plain microphone behind IWaveApi: every tick it fills the oldest queued buffer (all of them when
/// fast) with the running sample k*31 until limit samples are out, marks it done and signals the
/// endpoint, as winmm does. It runs on its own thread, like the driver, so a busy pool cannot slow it.
/// Opened for playback it is a speaker instead: it keeps the bytes of each queued buffer in Played.
/// </summary>
internal sealed class TestMicrophone(bool fast, int limit = int.MaxValue) : IWaveApi
{
    public readonly ManualResetEventSlim Delivered = new();
    public readonly MemoryStream Played = new();
    private readonly Queue<WaveBuffer> queue = new();
    private bool stopped;
    private int sample;
    /// <summary>
    /// Reads the header from unmanaged memory, changes it and writes it back, since the session
    /// reads the flags from that memory.
    /// </summary>
    private static void Mark(WaveBuffer b, uint flags, uint recorded) { var h = b.Read(); h.Flags = flags; h.Recorded = recorded; Marshal.StructureToPtr(h, b.Header, false); }
    public void Open(WaveEndpoint e, PcmFormat format) => e.Handle = 1;
    public void Prepare(WaveEndpoint e, WaveBuffer b) => Mark(b, 0x02, 0);
    public void Queue(WaveEndpoint e, WaveBuffer b) { lock (queue) { Mark(b, 0x12, 0); queue.Enqueue(b); } }
    /// <summary>
    /// The thread sleeps 1 ms per tick when fast and 100 ms otherwise, and it ends once Stop sets
    /// stopped.
    /// </summary>
    public void Start(WaveEndpoint e) => new Thread(() => { while (!Volatile.Read(ref stopped)) { Thread.Sleep(fast ? 1 : 100); Tick(e); } }) { IsBackground = true }.Start();
    private void Tick(WaveEndpoint e)
    {
        lock (queue)
        {
            if (stopped) return;
            // When fast, every queued buffer is filled in one tick, otherwise at most one. Nothing
            // more is filled once sample reaches limit, but the last buffer is filled whole, so it
            // can go past limit.
            for (var n = fast ? queue.Count : Math.Min(1, queue.Count); n > 0 && sample < limit; n--)
            {
                var b = queue.Dequeue();
                if (!e.Capture) { var played = new byte[b.Read().Length]; Marshal.Copy(b.Data, played, 0, played.Length); Played.Write(played); Mark(b, 0x03, 0); continue; }
                var pcm = new short[b.Capacity / 2];
                // The count carries on across buffers and the product wraps when cast to short, so
                // the whole stream is k*31 for k counted from zero.
                for (var i = 0; i < pcm.Length; i++) pcm[i] = (short)(sample++ * 31);
                Marshal.Copy(pcm, 0, b.Data, pcm.Length); Mark(b, 0x03, (uint)b.Capacity);
            }
            // This is set on every tick, even when no buffer was filled.
            e.Notification.Set();
            if (sample >= limit) Delivered.Set();
        }
    }
    public void Stop(WaveEndpoint e) { lock (queue) stopped = true; }
    /// <summary>
    /// Each queued buffer comes back marked done with zero recorded bytes, and the endpoint is
    /// signalled so the session sees them.
    /// </summary>
    public void Reset(WaveEndpoint e) { lock (queue) while (queue.Count > 0) Mark(queue.Dequeue(), 0x03, 0); e.Notification.Set(); }
    public void Unprepare(WaveEndpoint e, WaveBuffer b) => Mark(b, 0x01, 0);
    public void Close(WaveEndpoint e) => e.Handle = 0;
}

/// <summary>
/// xUnit runs the tests of one collection one after another.
/// </summary>
[Collection("voice")]
public sealed class VoiceRecordingTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh folder, and Dispose removes it with everything in it.
    /// </summary>
    private readonly string dir = Path.Combine(Path.GetTempPath(), "selsarex-voice-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => Directory.Delete(dir, true);

    private WindowsVoiceSession Record(TestMicrophone mic) =>
        new(new WindowsVoiceFiles(dir), () => true, mic, () => throw new InvalidOperationException(), null, TimeSpan.FromSeconds(5));

    [Fact]
    public async Task RecordOneSecondAndFinishGivesWav24kMono16WithTheSamples()
    {
        var mic = new TestMicrophone(fast: false, limit: 24_000);
        var session = Record(mic);
        await session.Started;
        Assert.Equal("Recording", session.State);
        Assert.True(mic.Delivered.Wait(TimeSpan.FromSeconds(10)));
        session.Finish();
        var done = await session.Completion.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(done.Ready && done.DrainConfirmed, done.FailureCode);
        var wav = File.ReadAllBytes(done.Draft!.File.Path);
        // 24,000 samples at 2 bytes each make 48,000 data bytes, plus the 44-byte header gives
        // 48,044. At 48,000 bytes a second, that is 1000 ms.
        Assert.Equal((48_044L, 1000L, 48_044), (done.Draft.Metadata.Bytes, done.Draft.Metadata.DurationMs, wav.Length));
        Assert.Equal("RIFFWAVEfmt data", Encoding.ASCII.GetString(wav, 0, 4) + Encoding.ASCII.GetString(wav, 8, 8) + Encoding.ASCII.GetString(wav, 36, 4));
        Assert.Equal((1, 1, 24000, 48000, 2, 16, wav.Length - 44), (BitConverter.ToInt16(wav, 20), BitConverter.ToInt16(wav, 22), BitConverter.ToInt32(wav, 24), BitConverter.ToInt32(wav, 28), BitConverter.ToInt16(wav, 32), BitConverter.ToInt16(wav, 34), BitConverter.ToInt32(wav, 40)));
        // Each sample must equal the microphone's k*31 cast to short.
        for (var k = 0; k < (wav.Length - 44) / 2; k++) Assert.Equal((short)(k * 31), BitConverter.ToInt16(wav, 44 + 2 * k));
    }

    [Fact]
    public async Task RecordingEndsByItselfAt120Seconds()
    {
        var done = await Record(new TestMicrophone(fast: true)).Completion.WaitAsync(TimeSpan.FromSeconds(60));
        Assert.True(done.Ready, done.FailureCode);
        // 120 s at 48,000 bytes a second is 5,760,000 data bytes, plus 44 header bytes gives
        // 5,760,044.
        Assert.Equal((5_760_044L, 120_000L), (done.Draft!.Metadata.Bytes, done.Draft.Metadata.DurationMs));
        Assert.Equal(5_760_044, new FileInfo(done.Draft.File.Path).Length);
    }

    [Fact]
    public void DraftPastTheSizeCapIsRefused()
    {
        var files = new WindowsVoiceFiles(dir);
        var file = files.Reserve(false, "wav");
        // This writes two data bytes more than the 5,760,000 that 120 seconds hold.
        using (var s = files.Create(file)) { WavePcm.Header(s, PcmFormat.Recording, 5_760_002); s.Write(new byte[5_760_002]); }
        Assert.Equal("DRAFT_INVALID", Assert.Throws<VoiceFailure>(() => files.Validate(file)).Code);
    }
}
