/*
 * Checks NotificationForeground, which turns newly synced messages into notifications. BeginSync
 * records the rows already known under the access last published, and CompleteSyncAsync compares
 * them with the rows afterwards and publishes through a sink. Sink counts its Publish calls, so
 * each test can see how many notifications actually went out.
 */
using Selsarex.NotificationNative063;

namespace Selsarex.Tests;

public class NotificationPolicyTests
{
    /// <summary>
    /// These are two 32-character conversation ids, and Open is the chat that Visible marks as
    /// selected.
    /// </summary>
    private const string Open = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", Other = "bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb";
    /// <summary>
    /// This access is unlocked, in the foreground and not closed, with Open selected.
    /// </summary>
    private static readonly NotificationAccess Visible = new(1, 1, true, true, false, Open);

    private sealed class Sink : INotificationSink, IPreparedNotification
    {
        public int Published;
        public ValueTask<IPreparedNotification> PrepareAsync(GenericNotice notice, CancellationToken cancellationToken) => ValueTask.FromResult<IPreparedNotification>(this);
        public void Publish() => Published++;
        public void Dispose() { }
    }

    /// <summary>
    /// Each row id is n written as 32 hex digits.
    /// </summary>
    private static NativeMessageIdentity Row(int n, string chat, bool incoming = true, bool user = true) => new(n.ToString("x32"), chat, incoming, user);

    [Fact]
    public async Task NewIncomingMessageOutsideTheOpenChatIsShownOnceAndTheOpenChatIsSuppressed()
    {
        var policy = new NotificationForeground();
        var sink = new Sink();
        policy.PublishAccess(Visible);
        NativeMessageIdentity[] before = [Row(1, Other)];
        // Of the four new rows, only row 2 qualifies: row 3 is in the open chat, row 4 is
        // outgoing, and row 5 is not from a user.
        NativeMessageIdentity[] after = [.. before, Row(2, Other), Row(3, Open), Row(4, Other, incoming: false), Row(5, Other, user: false)];
        Assert.Equal(new NotificationDelivery(1, 1), await policy.CompleteSyncAsync(policy.BeginSync(before), after, 2, 1, sink));
        // The same rows seen again by the next sync are not announced a second time.
        Assert.Equal(new NotificationDelivery(0, 0), await policy.CompleteSyncAsync(policy.BeginSync(before), after, 2, 2, sink));
        Assert.Equal(1, sink.Published);
    }

    [Theory]
    [InlineData(false, true, false, false)]
    [InlineData(true, false, false, false)]
    [InlineData(true, true, true, false)]
    [InlineData(true, true, false, true)]
    public void NothingIsObservedUnlessUnlockedInTheForegroundAndNotOwner(bool unlocked, bool foreground, bool closed, bool owner)
    {
        // Each case breaks exactly one condition: locked, in the background, closed, or owner. In
        // every case BeginSync returns null.
        var policy = new NotificationForeground(owner);
        policy.PublishAccess(new(1, 1, unlocked, foreground, closed, null));
        Assert.Null(policy.BeginSync([]));
    }

    [Fact]
    public async Task AccessChangeDuringSyncOrAnOlderSnapshotSuppressesEverything()
    {
        var policy = new NotificationForeground();
        var sink = new Sink();
        policy.PublishAccess(Visible);
        var observation = policy.BeginSync([]);
        policy.PublishAccess(Visible with { SelectedConversationId = Other });
        // Publishing new access after BeginSync makes the completion fail with STALE_ACCESS.
        Assert.Equal("STALE_ACCESS", (await policy.CompleteSyncAsync(observation, [Row(1, Open)], 1, 1, sink)).FailureCode);
        // The row in Open now counts as new because the selected chat moved to Other.
        Assert.Equal(new NotificationDelivery(1, 0), await policy.CompleteSyncAsync(policy.BeginSync([]), [Row(1, Open)], 1, 5, sink));
        // Snapshot 4 is older than the accepted 5, so the completion is refused with
        // STALE_SNAPSHOT.
        Assert.Equal("STALE_SNAPSHOT", (await policy.CompleteSyncAsync(policy.BeginSync([]), [Row(2, Open)], 1, 4, sink)).FailureCode);
        // An access with epoch 0 is rejected.
        Assert.Throws<ArgumentException>(() => policy.PublishAccess(Visible with { Epoch = 0 }));
        Assert.Equal(1, sink.Published);
    }
}
