/*
 * Runs the Windows update path end to end: an UpdateManager built by WindowsUpdates.Create, driven
 * either through NativeBridge JSON calls or directly. Updates are gated by a NativeUpdateSession
 * whose dispatcher runs actions inline and whose shell activity comes from a field the tests can
 * change. The installer launcher and the shutdown callback are only recorded, in launched and
 * shutdowns. RunInstallerTicket is called directly with a delegate that captures the package it is
 * handed. Across the tests, a download proceeds only after the session has published activity and
 * while no attachment transfer or startCall RPC is under way. A Reset cancels pending work and
 * defers updates again.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.NativeUpdates;
using Selsarex.Messenger.Updates;

namespace Selsarex.Tests;

/// <summary>The shell's update jobs through WindowsUpdates and NativeUpdateSession, with a test-key profile and the in-test download host.</summary>
public sealed class UpdateSessionTests : IDisposable
{
    private static readonly byte[] Installer = RandomNumberGenerator.GetBytes(100_000);
    private readonly TestSigner signer = new();
    private readonly string directory = Directory.CreateTempSubdirectory("selsarex-shell-updates-").FullName;
    private readonly Peer peer = new(new Uri("http://127.0.0.1:9/"));
    private readonly List<string> launched = [];
    private readonly NativeUpdateSession session;
    private NativeUpdateActivity activity = NativeUpdateActivity.Idle;
    private int shutdowns;

    private sealed class FixedClock : TimeProvider { public override DateTimeOffset GetUtcNow() => TestSigner.Now; }

    /// <summary>
    /// The dispatcher runs each action synchronously and reports it done. The activity source reads
    /// the activity field on every call, so a later assignment is seen by the next check.
    /// </summary>
    public UpdateSessionTests() => session = new((action, _) => { action(); return Task.CompletedTask; }, () => activity);

    public void Dispose() { session.Dispose(); peer.Dispose(); Directory.Delete(directory, true); }

    /// <summary>
    /// launched.Add records each path handed to the launcher, and shutdowns counts shutdown
    /// requests. The host serves the signed manifest and the installer for version code 19.
    /// </summary>
    private UpdateManager Create(NativeUpdateSession? with = null) => WindowsUpdates.Create(signer.Profile, directory, with ?? session, (with ?? session).CanInstallOnUiThread, launched.Add, () => shutdowns++,
        new UpdateHost(new() { [signer.Profile.ManifestUri] = signer.Sign(signer.Payload(Installer)), [signer.Profile.ArtifactUri(19)] = Installer }), new FixedClock());

    private async Task<JsonElement> Call(UpdateManager manager, string action, object? payload = null)
    {
        // Each call goes through a new NativeBridge with request id 1, using an empty object when
        // no payload is given. A failed reply fails the test and shows the action name and error.
        var reply = await new NativeBridge(peer.Client, false, manager).Handle(JsonSerializer.Serialize(new { id = 1, action, payload = payload ?? new { } }));
        Assert.True(reply.Ok, $"{action}: {reply.Error}");
        // Web defaults give camelCase names, which is why properties are read as phase or
        // availableVersion.
        return JsonSerializer.SerializeToElement(reply.Data, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    [Fact]
    public async Task CheckThroughTheBridgeFindsTheSignedNewerVersionAndPreferencesOutliveTheManager()
    {
        using (var manager = Create())
        {
            Assert.Equal("idle", (await Call(manager, "updateStatus")).GetProperty("phase").GetString());
            var found = await Call(manager, "checkUpdate");
            // The profile is at 0.6.3 (code 18) and the manifest offers 0.6.4 (code 19), so the
            // check reports an available update.
            Assert.Equal(("available", "0.6.4"), (found.GetProperty("phase").GetString(), found.GetProperty("availableVersion").GetString()));
            await Call(manager, "setUpdatePreferences", new { autoDownload = false, autoInstall = true, allowMeteredDownload = true });
        }
        // A new manager on the same directory reads back the preferences stored by the first.
        using var restarted = Create();
        var kept = await Call(restarted, "getUpdatePreferences");
        Assert.Equal((false, true), (kept.GetProperty("autoDownload").GetBoolean(), kept.GetProperty("autoInstall").GetBoolean()));
    }

    [Theory]
    [InlineData(null, 7)]
    [InlineData("installer", 1)]
    [InlineData("ticket", 1)]
    public async Task InstallHandsTheVerifiedFileToTheApplyProcessWhichVerifiesItAgain(string? change, int exitCode)
    {
        using var manager = Create();
        // Activity must be published before the session lets the download and install run.
        await session.PublishAsync();
        await Call(manager, "checkUpdate");
        Assert.Equal("ready", (await Call(manager, "downloadUpdate")).GetProperty("phase").GetString());
        Assert.Equal("installing", (await Call(manager, "installUpdate")).GetProperty("phase").GetString());
        // The launcher receives the ticket path, and one shutdown is requested. The installer sits
        // beside the ticket under the same name without the .ticket suffix.
        var ticket = Assert.Single(launched);
        Assert.Equal(1, shutdowns);
        var installer = ticket[..^".ticket".Length];
        // Keeps the length at 100,000 bytes but sets the last byte to zero, so only the hash check
        // can tell.
        if (change == "installer") File.WriteAllBytes(installer, [.. Installer.Take(Installer.Length - 1), 0]);
        // The same payload signed with a new key, so the ticket no longer verifies against the
        // profile.
        if (change == "ticket") File.WriteAllBytes(ticket, signer.Sign(signer.Payload(Installer), ECDsa.Create(ECCurve.NamedCurves.nistP256)));
        byte[]? handed = null;
        // When both checks pass, the delegate runs and its 7 is returned. Otherwise the exit code
        // is 1 and the delegate never runs, leaving handed null.
        Assert.Equal(exitCode, WindowsUpdates.RunInstallerTicket(ticket, signer.Profile, directory, new FixedClock(), package =>
        {
            using var copy = new MemoryStream();
            package.CopyTo(copy);
            handed = copy.ToArray();
            return 7;
        }));
        Assert.Equal(change is null ? Installer : null, handed);
    }

    [Theory]
    [InlineData(true, "installing", 1)]
    [InlineData(false, "ready", 0)]
    public async Task OnExitADownloadedUpdateGoesToTheApplyProcessOnlyWithAutomaticInstall(bool autoInstall, string phase, int launches)
    {
        using var manager = Create();
        await session.PublishAsync();
        await manager.SetPreferencesAsync(new(true, autoInstall, false));
        await manager.CheckAsync();
        await manager.DownloadAsync();
        await WindowsUpdates.PrepareOnExitAsync(manager, CancellationToken.None);
        // The exit path requests no shutdown in either case. Without automatic install, the update
        // stays ready and nothing is launched.
        Assert.Equal((phase, launches, 0), (manager.Status.Phase, launched.Count, shutdowns));
    }

    [Fact]
    public async Task AHandoffPastItsGatesWhenTheDispatchReturnsDecidesTheInstallResult()
    {
        // The install's dispatch returns once its action, on its own thread, reads the shell state
        // right before the handoff; that read lasts until the install has returned, or one second.
        using var reading = new SemaphoreSlim(0);
        using var returned = new ManualResetEventSlim();
        Task? native = null;
        var installing = false;
        using var racing = new NativeUpdateSession((action, _) =>
        {
            // Outside the install, the dispatcher behaves like the default one.
            if (!installing) { action(); return Task.CompletedTask; }
            // The install's action runs on a pool thread. The dispatcher returns only once that
            // action has entered the activity read, which then blocks until returned is set or a
            // second passes.
            native = Task.Run(action);
            reading.Wait();
            return Task.CompletedTask;
        }, () =>
        {
            if (installing) { reading.Release(); returned.Wait(1000); }
            return activity;
        });
        using var manager = Create(racing);
        await racing.PublishAsync();
        await manager.CheckAsync();
        await manager.DownloadAsync();
        installing = true;
        var phase = (await manager.InstallAsync()).Phase;
        // Setting returned lets the pending read finish. Awaiting native surfaces any exception
        // from the action before launched is checked.
        returned.Set();
        await native!;
        Assert.Equal(("installing", 1), (phase, launched.Count));
    }

    [Fact]
    public async Task AutomaticChecksDownloadOnAnUnmeteredNetworkOnceActivityIsPublished()
    {
        using var manager = Create();
        using var stop = new CancellationTokenSource();
        var loop = WindowsUpdates.RunChecksAsync(manager, session, () => UpdateNetworkState.Unmetered, stop.Token);
        // Polls every 20 ms for up to about ten seconds, then cancels the loop and awaits it so it
        // has ended before the assertion.
        for (var waited = 0; manager.Status.Phase != "ready" && waited < 10_000; waited += 20) await Task.Delay(20);
        await stop.CancelAsync();
        await loop;
        Assert.Equal("ready", manager.Status.Phase);
    }

    [Fact]
    public async Task UpdateWorkWaitsForCallsAndTransfersButCoreRpcHoldsNoLease()
    {
        using var manager = Create();
        await session.PublishAsync();
        await manager.CheckAsync();
        // Inside an attachment transfer or a startCall RPC, the download is deferred and the phase
        // stays available.
        Assert.Equal("available", await session.AttachmentAsync(async _ => (await manager.DownloadAsync()).Phase));
        Assert.Equal("available", await session.CoreRpcAsync("startCall", async _ => (await manager.DownloadAsync()).Phase));
        await session.PublishAsync();
        // Once activity is published again, an RPC named downloadUpdate does not block the
        // download it runs.
        Assert.Equal("ready", (await session.CoreRpcAsync("downloadUpdate", manager.DownloadAsync)).Phase);
        // A call the shell reports right before the handoff stops the install although the gate was idle.
        activity = new(true, 1, 0);
        // The install reads shell activity just before the handoff, sees the call and leaves the
        // update ready without launching anything.
        Assert.Equal("ready", (await manager.InstallAsync()).Phase);
        Assert.Empty(launched);
    }

    [Fact]
    public async Task ResetCancelsTheSessionsWorkAndDefersUpdatesUntilActivityIsPublishedAgain()
    {
        using var manager = Create();
        await session.PublishAsync();
        await manager.CheckAsync();
        var transfer = session.AttachmentAsync(async ct => { await Task.Delay(Timeout.Infinite, ct); return 0; });
        var rpc = session.CoreRpcAsync("waitInbox", async ct => { await Task.Delay(Timeout.Infinite, ct); return 0; });
        // Reset cancels both pending tasks, which end with OperationCanceledException within five
        // seconds. Downloads then stay deferred until PublishAsync runs again.
        session.Reset();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => transfer.WaitAsync(TimeSpan.FromSeconds(5)));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rpc.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("available", (await manager.DownloadAsync()).Phase);
        await session.PublishAsync();
        Assert.Equal("ready", (await manager.DownloadAsync()).Phase);
    }
}
