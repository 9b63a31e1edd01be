namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    /// <summary>
    /// The whole local message history in one read, for the notification source's before/after
    /// snapshots. Fails with InvalidOperationException while locked, erased, disposed or unprepared.
    /// </summary>
    public IReadOnlyList<MessagingLocalMessage> MessageHistory() => Prepared(Capture(false)).History;
}
