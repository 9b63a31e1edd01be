/*
 * Runs the Windows voice host against a live test world. Alice records through a TestMicrophone
 * and previews or sends the draft, and bob plays the received message. TestVoiceBackend routes
 * recording and playback to test devices and everything else to NativeVoiceBackend. Host publishes
 * access for one peer, Recorded records until the microphone reports delivery and then finishes,
 * and Settled polls the host's phase. The samples heard on the speaker are compared with Samples.
 * The host's draft folder is checked to be empty after a send or a revoked draft.
 */
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsRecorded061;
using Selsarex.Messenger.WindowsVoiceHost061;

namespace Selsarex.Tests;

/// <summary>
/// The product's backend with the test audio device in place of winmm and a plain RIFF reader in place
/// of Media Foundation; everything else (chat checks, copies, send and export) is NativeVoiceBackend's.
/// </summary>
internal sealed class TestVoiceBackend(TestMicrophone mic, TestMicrophone speaker) : IVoiceBackend
{
    private readonly NativeVoiceBackend native = new();
    public long CaptureVisibility(DeviceClient client) => native.CaptureVisibility(client);
    public bool Current(DeviceClient client, long visibility, string cid) => native.Current(client, visibility, cid);
    public bool MessageCurrent(DeviceClient client, long visibility, string cid, string id) => native.MessageCurrent(client, visibility, cid, id);
    /// <summary>
    /// Record has no preview and reads from the microphone. Play reads the preview's store and
    /// writes to the speaker. Both decode with a new WavReader.
    /// </summary>
    public IVoiceOperation Record(WindowsVoiceFiles files, Func<bool> current) => new Operation(new(files, current, mic, () => new WavReader(), null, TimeSpan.FromSeconds(5)));
    public IVoiceOperation Play(VoicePreview preview, Func<bool> current) => new Operation(new(preview.Store, current, speaker, () => new WavReader(), preview, TimeSpan.FromSeconds(5)));
    public VoicePreview Copy(VoiceDraft draft, Func<bool> current) => native.Copy(draft, current);
    public Task Send(DeviceClient client, string cid, VoiceDraft draft, Func<bool> current, CancellationToken ct) => native.Send(client, cid, draft, current, ct);
    public Task<VoicePreview> Export(DeviceClient client, string cid, string id, WindowsVoiceFiles files, Func<bool> current, CancellationToken ct) => native.Export(client, cid, id, files, current, ct);
    public void Discard(WindowsVoiceFiles files, VoiceDraft draft) => native.Discard(files, draft);
    public void Discard(WindowsVoiceFiles files, VoicePreview preview) => native.Discard(files, preview);

    /// <summary>
    /// Passes the WindowsVoiceSession's tasks and controls through unchanged.
    /// </summary>
    private sealed class Operation(WindowsVoiceSession session) : IVoiceOperation
    {
        public Task Started => session.Started;
        public Task<VoiceCompletion> Completion => session.Completion;
        public void Finish() => session.Finish();
        public void Cancel() => session.Cancel();
    }

    private sealed class WavReader : IAudioDecoder
    {
        public DecodedAudio Decode(string path, Func<bool> current)
        {
            var wav = File.ReadAllBytes(path);
            // Reads the canonical 44-byte WAVE header: the sample rate at offset 24, the channel
            // count at 22 and bits per sample at 34. Everything from byte 44 on is taken as PCM
            // data, so it expects the samples to start right there.
            return new(new PcmFormat(BitConverter.ToInt32(wav, 24), BitConverter.ToInt16(wav, 22), BitConverter.ToInt16(wav, 34)), wav[44..]);
        }
        public void Dispose() { }
    }
}

/// <summary>
/// xUnit runs test classes in the voice collection one at a time rather than in parallel with each
/// other.
/// </summary>
[Collection("voice")]
public sealed class VoiceHostTests : IDisposable
{
    private readonly string dir = Path.Combine(Path.GetTempPath(), "selsarex-voice-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { if (Directory.Exists(dir)) Directory.Delete(dir, true); }

    /// <summary>A host for one device, published as the unlocked, focused window with no call.</summary>
    private (WindowsVoiceHost Host, TestMicrophone Speaker, VoiceHostAccess Access) Host(Peer peer, TestMicrophone mic, string name)
    {
        // Each host gets its own fast speaker, returned so the test can read what was played.
        var speaker = new TestMicrophone(fast: true);
        var host = new WindowsVoiceHost(false, new WindowsVoiceFiles(Path.Combine(dir, name)), new TestVoiceBackend(mic, speaker));
        var access = new VoiceHostAccess(peer.Client, 1, true, true, true, false, false);
        host.Publish(access);
        return (host, speaker, access);
    }

    private static async Task<VoiceHostStatus> Settled(WindowsVoiceHost host, string phase)
    {
        // Checks up to 500 times, 20 ms apart, which is about ten seconds. The last status is
        // returned even if the phase never arrived, so the caller's assert shows what it was.
        for (var i = 0; i < 500 && host.Status().Phase != phase; i++) await Task.Delay(20);
        return host.Status();
    }

    private static async Task<VoiceHostStatus> Recorded(WindowsVoiceHost host, TestMicrophone mic, string cid)
    {
        Assert.Equal("Recording", (await host.StartAsync(cid, true)).Phase);
        // Waits up to ten seconds for Delivered, so finishing happens only after the microphone's
        // samples have been delivered.
        Assert.True(mic.Delivered.Wait(TimeSpan.FromSeconds(10)));
        return await host.FinishAsync(cid);
    }

    /// <summary>Alice and bob with a ready conversation and attachment storage, as Program configures each client.</summary>
    private static async Task<(Peer Alice, Peer Bob, string Cid)> Connected(World world)
    {
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        // Each peer gets its own new temporary attachment folder.
        foreach (var peer in new[] { alice, bob }) peer.Client.ConfigureAttachmentStorage(Directory.CreateTempSubdirectory("selsarex-attachments-").FullName);
        return (alice, bob, cid);
    }

    /// <summary>
    /// Sample k is (short)(k*31) in BitConverter's platform byte order; for k = 1058 the product
    /// 32,798 wraps to -32,738.
    /// </summary>
    private static byte[] Samples(int count) => Enumerable.Range(0, count).SelectMany(k => BitConverter.GetBytes((short)(k * 31))).ToArray();

    [Fact]
    public async Task RecordOneSecondFinishAndPreviewPlaysTheSameSamples()
    {
        await using var world = await World.Start();
        var (alice, _, cid) = await Connected(world);
        var mic = new TestMicrophone(fast: false, limit: 24_000);
        var (host, speaker, _) = Host(alice, mic, "alice");
        var draft = await Recorded(host, mic, cid);
        // 24,000 two-byte samples make 48,000 bytes, plus the 44-byte header gives 48,044, and the
        // host reports them as 1000 ms.
        Assert.Equal(("Ready", 1000L, 48_044L, true, true), (draft.Phase, draft.DurationMs, draft.Bytes, draft.CanPreview, draft.CanSend));
        await host.PreviewDraftAsync(cid, true);
        Assert.Equal(("Ready", null), ((await Settled(host, "Ready")).Phase, host.Status().FailureCode));
        // The preview plays back exactly the samples that were recorded.
        Assert.Equal(Samples(24_000), speaker.Played.ToArray());
    }

    [Fact]
    public async Task SentVoiceMessageReachesBobWhoPlaysItBack()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await Connected(world);
        var mic = new TestMicrophone(fast: true, limit: 24_000);
        var (host, _, _) = Host(alice, mic, "alice");
        await Recorded(host, mic, cid);
        var sent = await host.SendAsync(cid);
        Assert.Equal(("Idle", null), (sent.Phase, sent.FailureCode));
        // After a successful send, the draft files are gone from alice's folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "alice")));
        await bob.Call("syncInbox");
        // The synced conversation must hold exactly one file message, whose id bob's own host then
        // plays.
        var messageId = (await bob.Call("localMessages", new { conversationId = cid })).EnumerateArray().Single(m => m.GetProperty("kind").GetString() == "file").GetProperty("messageId").GetString();
        var (bobHost, speaker, _) = Host(bob, new TestMicrophone(fast: true), "bob");
        await bobHost.PlayAsync(cid, messageId, true);
        Assert.Equal(("Idle", null), ((await Settled(bobHost, "Idle")).Phase, bobHost.Status().FailureCode));
        Assert.Equal(Samples(24_000), speaker.Played.ToArray());
    }

    [Fact]
    public async Task DraftIsRevokedByLockAndTheDeviceIsRefusedWhileACallHoldsIt()
    {
        await using var world = await World.Start();
        var (alice, _, cid) = await Connected(world);
        var mic = new TestMicrophone(fast: true, limit: 2_400);
        var (host, _, access) = Host(alice, mic, "alice");
        Assert.Equal("Ready", (await Recorded(host, mic, cid)).Phase);
        // Locking revokes the draft and returns the host to Idle.
        host.Publish(access with { Unlocked = false });
        Assert.Equal("Idle", (await Settled(host, "Idle")).Phase);
        host.Publish(access);
        // Unlocking again does not bring the draft back: sending fails as stale, and no files
        // remain.
        Assert.Equal("DRAFT_STALE", (await host.SendAsync(cid)).FailureCode);
        Assert.Empty(Directory.GetFiles(Path.Combine(dir, "alice")));
        host.Publish(access with { CallActive = true });
        // A call holds the device, so StartAsync reports a failure instead of moving to Recording.
        Assert.Equal("CALL_PRIORITY", (await host.StartAsync(cid, true)).FailureCode);
    }
}
