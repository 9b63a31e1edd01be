/*
 * Drives UpdateManager against an in-memory HTTP handler that serves a manifest signed by
 * TestSigner along with an installer. The clock is fixed at TestSigner.Now so the manifest's issue
 * and expiry times hold. Each test gets a fresh temp directory, deleted on Dispose, for the state
 * ledger, the preferences and any downloaded installer. The tests check that only an installer
 * matching the signed size and SHA-256 is kept. They also check that preferences are bound to the
 * profile key and that downloads wait on UpdateActivityGate.
 */
using System.Net;
using System.Security.Cryptography;
using Selsarex.Messenger.Updates;

namespace Selsarex.Tests;

/// <summary>Stands in for the download host: serves the signed manifest and the installer at their profile URLs.</summary>
internal sealed class UpdateHost(Dictionary<Uri, byte[]> files) : HttpMessageHandler
{
    /// <summary>
    /// Records every requested URI in order, including ones answered with 404, so tests can count
    /// fetches.
    /// </summary>
    public readonly List<Uri> Requests = [];

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests.Add(request.RequestUri!);
        // Known URIs get 200 with the stored bytes; anything else gets 404 with no body.
        return Task.FromResult(files.TryGetValue(request.RequestUri!, out var body)
            ? new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body), RequestMessage = request }
            : new HttpResponseMessage(HttpStatusCode.NotFound));
    }
}

public sealed class UpdateManagerTests : IDisposable
{
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(200_000);
    private readonly TestSigner signer = new();
    private readonly string directory = Directory.CreateTempSubdirectory("selsarex-updates-").FullName;
    /// <summary>
    /// Replaced on each Manager call, so it refers to the most recently built manager's host.
    /// </summary>
    private UpdateHost host = null!;

    private sealed class FixedClock : TimeProvider { public override DateTimeOffset GetUtcNow() => TestSigner.Now; }

    private UpdateManager Manager(UpdateActivityGate gate, byte[]? served = null, IUpdatePreferencesStore? preferences = null)
    {
        // The manifest always describes the true Installer, while the artifact URL may serve
        // altered bytes, so any mismatch is what DownloadAsync must catch.
        host = new(new() { [signer.Profile.ManifestUri] = signer.Sign(signer.Payload(Installer)), [signer.Profile.ArtifactUri(19)] = served ?? Installer });
        return new(signer.Profile, new FileUpdateStateStore(Path.Combine(directory, "ledger.json")), null!, directory, gate, host, new FixedClock(), preferences);
    }

    public void Dispose() => Directory.Delete(directory, true);

    [Theory]
    [InlineData(0, 0, "ready")]
    [InlineData(0, 1, "error")]
    [InlineData(-1, 0, "error")]
    [InlineData(1, 0, "error")]
    public async Task DownloadKeepsOnlyTheInstallerWithTheSignedSizeAndHash(int lengthChange, int flip, string phase)
    {
        // Builds the served bytes. A change of -1 keeps the first 199,999 bytes, +1 appends one
        // zero byte for 200,001, and 0 keeps the length. A flip of 1 then XORs the last byte with
        // 1, giving the same size but a different hash.
        var served = Installer.Take(Installer.Length + Math.Min(lengthChange, 0)).Concat(new byte[Math.Max(lengthChange, 0)]).ToArray();
        served[^1] ^= (byte)flip;
        using var gate = new UpdateActivityGate(initialized: true);
        using (var manager = Manager(gate, served))
        {
            Assert.Equal("available", (await manager.CheckAsync()).Phase);
            Assert.Equal(phase, (await manager.DownloadAsync()).Phase);
        }
        var kept = Directory.GetFiles(directory, "selsarex-update-*");
        // A failed download leaves no file behind; a good one leaves exactly one.
        Assert.Equal(phase == "ready" ? 1 : 0, kept.Length);
        if (phase != "ready") return;
        Assert.Equal(Installer, File.ReadAllBytes(kept[0]));
        // A later start finds the downloaded file again through the verified open.
        using var restarted = Manager(gate);
        Assert.Equal("ready", (await restarted.CheckAsync()).Phase);
    }

    [Fact]
    public async Task PreferencesSurviveANewStoreButNotAnotherKey()
    {
        var path = Path.Combine(directory, "preferences.json");
        using var gate = new UpdateActivityGate(initialized: true);
        using (var first = Manager(gate, preferences: new FileUpdatePreferencesStore(signer.Profile, path)))
            await first.SetPreferencesAsync(new(false, true, true));
        using var second = Manager(gate, preferences: new FileUpdatePreferencesStore(signer.Profile, path));
        Assert.Equal(new UpdatePreferences(false, true, true), second.Preferences);
        // A store whose profile carries another TestSigner's key refuses the same file with
        // UpdateFailure.
        Assert.Throws<UpdateFailure>(new FileUpdatePreferencesStore(new TestSigner().Profile, path).Read);
    }

    [Fact]
    public async Task DownloadWaitsWhileActivityIsUnknownOrACallIsBeingPrepared()
    {
        using var gate = new UpdateActivityGate();
        using var manager = Manager(gate);
        Assert.Equal("available", (await manager.CheckAsync()).Phase);
        // A gate created without initialized has no known activity yet, so the download stays
        // deferred.
        Assert.Equal("available", (await manager.DownloadAsync()).Phase);
        gate.PublishNativeSnapshot(NativeUpdateActivity.Idle);
        using (gate.Enter(UpdatePriorityActivity.CallPreparation))
        {
            Assert.Equal("available", (await manager.DownloadAsync()).Phase);
            Assert.Equal("Обновление отложено до завершения звонка.", manager.Priority.DeferredReason);
        }
        // Only the manifest request reached the host; neither deferred download asked for the
        // installer.
        Assert.Single(host.Requests);
        Assert.Equal("ready", (await manager.DownloadAsync()).Phase);
    }
}
