/*
 * Covers the notification path around the device client: WindowsNotificationSession runs syncs
 * through the bridge and hands notices to WindowsGenericNotificationSink. It also covers the
 * start-up argument checks, NotificationOpenPump turning an open signal into window activation,
 * DeviceClientNotificationSource capturing access, and the session's generation and retirement
 * rules. Toasts counts the notices submitted to it, and OpenEvent is an in-process event that the
 * pump waits on.
 */
using System.Text.Json;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.Windows;
using Selsarex.Messenger.WindowsNotifications063;
using Selsarex.NotificationNative063;
using Selsarex.NotificationNative063.Windows;

namespace Selsarex.Tests;

/// <summary>Notification jobs: toasts through the session and sink, the start-up argument gate and the open pump.</summary>
public sealed class NotificationSessionTests
{
    /// <summary>Counts the notices the sink hands over to Windows.</summary>
    sealed class Toasts : IWindowsGenericToastPort
    {
        public int Shown;
        /// <summary>
        /// Interlocked keeps the count correct if Submit is called from another thread.
        /// </summary>
        public void Submit(GenericNotice notice) => Interlocked.Increment(ref Shown);
    }

    sealed class OpenEvent : INotificationOpenEvent
    {
        /// <summary>
        /// An AutoResetEvent stays set until one wait consumes it, and the pump test relies on
        /// this.
        /// </summary>
        public readonly AutoResetEvent Signal = new(false);
        public bool Wait(int milliseconds) => Signal.WaitOne(milliseconds);
        public void Dispose() => Signal.Dispose();
    }

    [Fact]
    public async Task BobsMessageReachesAlicesSinkOnlyOutsideTheOpenChatAndNotOnceRevoked()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        var saved = (await alice.Call("openSavedMessages")).GetProperty("conversationId").GetString();
        var toasts = new Toasts();
        var session = new WindowsNotificationSession(alice.Client, 1, new WindowsGenericNotificationSink(toasts));
        // Alice's page requests go through the bridge the program builds with the session.
        var bridge = new NotificationNativeBridge(alice.Client, false, null, session);
        var id = 0;
        async Task Call(string action, object payload) =>
            Assert.True((await bridge.Handle(JsonSerializer.Serialize(new { id = ++id, action, payload }))).Ok, action);
        // As Program publishes it once unlocked with the window active.
        session.PublishUi(true, true, false, true);
        // Arrives optionally opens a chat by reading its messages through the bridge. Then bob
        // sends and alice syncs, and the running toast count is returned.
        async Task<int> Arrives(string? opened)
        {
            if (opened is not null) await Call("localMessages", new { conversationId = opened });
            await bob.Call("sendText", new { conversationId = cid, text = "привет" });
            await Call("syncInbox", new { });
            return toasts.Shown;
        }
        // With the bob chat open, his message shows no toast.
        Assert.Equal(0, await Arrives(cid));
        // Opening saved messages moves the bob chat to the background, so the count rises to 1.
        Assert.Equal(1, await Arrives(saved));
        // A session lock revokes; reactivating the window alone does not bring the open chat back.
        session.Revoke();
        // After Revoke, publishing the UI state again without the last argument leaves
        // notifications off, and the count stays at 1.
        session.PublishUi(true, true, false);
        Assert.Equal(1, await Arrives(null));
    }

    [Fact]
    public void OnlyANormalStartOrExactlyTheOpenArgumentIsAccepted()
    {
        // A start with no arguments is normal. Only the open argument on its own is exact; an
        // extra argument fails, and the open argument is not a normal start.
        Assert.True(NotificationOpen.IsNormal([]));
        Assert.True(NotificationOpen.IsExact([GenericToastCatalog.OpenArgument]));
        Assert.False(NotificationOpen.IsExact([GenericToastCatalog.OpenArgument, "x"]));
        Assert.False(NotificationOpen.IsNormal([GenericToastCatalog.OpenArgument]));
    }

    [Fact]
    public void ASignalFromASecondStartActivatesTheWindowUntilThePumpIsDisposed()
    {
        using var open = new OpenEvent();
        using var activated = new SemaphoreSlim(0);
        // A signal sent before the pump exists stays pending.
        open.Signal.Set();
        // The dispatcher runs actions inline, and activation releases the semaphore. The signal
        // set earlier activates the window within 5 s.
        var pump = new NotificationOpenPump(open, action => action(), () => activated.Release());
        Assert.True(activated.Wait(5000));
        // A second Dispose is allowed, and afterwards a signal no longer activates the window.
        pump.Dispose();
        pump.Dispose();
        open.Signal.Set();
        Assert.False(activated.Wait(300));
    }

    [Fact]
    public async Task SourceEpochOnlyRisesAndARetiredSourceNoLongerReachesTheClient()
    {
        await using var world = await World.Start();
        var alice = await world.Enrolled("alice");
        DeviceClient? current = alice.Client;
        // current is a variable, so setting it to null later detaches the source from the client.
        var source = new DeviceClientNotificationSource(alice.Client, () => current, () => new(1, false, true, false, null));
        var open = source.CaptureAccess();
        Assert.True(open is { Unlocked: true, Foreground: true, Closed: false });
        alice.Client.Lock();
        var locked = source.CaptureAccess();
        // Locking the client clears Unlocked and raises the epoch.
        Assert.True(!locked.Unlocked && locked.Epoch > open.Epoch);
        current = null;
        // With no current client, access is the locked state marked closed at the same epoch, and
        // Snapshot throws.
        Assert.Equal(locked with { Closed = true }, source.CaptureAccess());
        Assert.ThrowsAny<InvalidOperationException>(() => source.Snapshot());
    }

    [Fact]
    public async Task SessionRefusesGenerationZeroAndRetiresAfterLockCycles()
    {
        await using var world = await World.Start();
        var alice = await world.Enrolled("alice");
        var sink = new WindowsGenericNotificationSink(new Toasts());
        // Generation 0 is refused.
        Assert.Throws<ArgumentException>(() => new WindowsNotificationSession(alice.Client, 0, sink));
        var session = new WindowsNotificationSession(alice.Client, 1, sink);
        session.PublishUi(true, true, false, true);
        alice.Client.Lock();
        session.Revoke();
        // A fresh ticket unlocks the client again, so the session sees a full lock cycle before it
        // retires.
        alice.Client.UnlockIfCurrent(alice.Client.CaptureUnlockTicket());
        session.PublishUi(true, true, false, true);
        session.Suspend();
        // Retirement publishes a closed access that must not go back in epoch, then refuses new passes.
        await session.RetireAsync();
        // A retired session refuses new syncs, and a later Revoke does not throw.
        await Assert.ThrowsAsync<OperationCanceledException>(() => session.SyncInboxAsync(default));
        session.Revoke();
    }

    [Fact]
    public async Task WithoutTheToastApiTheSinkFailsAndNothingIsShown()
    {
        var policy = new NotificationForeground();
        policy.PublishAccess(new(1, 1, true, true, false, null));
        var row = new NativeMessageIdentity(1.ToString("x32"), 2.ToString("x32"), true, true);
        // Without a toast API the sink fails, the delivery reports SINK_FAILED, and nothing is
        // shown.
        Assert.Equal(new NotificationDelivery(0, 1, "SINK_FAILED"),
            await policy.CompleteSyncAsync(policy.BeginSync([]), [row], 1, 1, new WindowsGenericNotificationSink(null)));
    }
}
