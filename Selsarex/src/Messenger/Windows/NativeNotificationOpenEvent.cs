namespace Selsarex.Messenger.Windows;

/// <summary>
/// The per-logon-session named auto-reset event that a notification-opened second process sets to
/// make the primary restore its window. Windows only.
/// </summary>
public sealed class NativeNotificationOpenEvent : INotificationOpenEvent
{
    private const string Name = @"Local\SELSAREX-Messenger-v03-notification-open";
    private readonly EventWaitHandle handle;

    private NativeNotificationOpenEvent(EventWaitHandle handle) => this.handle = handle;

    /// <summary>Creates the event for the mutex owner; throws if it cannot or the name already exists.</summary>
    public static NativeNotificationOpenEvent CreatePrimary()
    {
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, Name, out var createdNew);
        if (createdNew) return new(handle);
        handle.Dispose();
        throw new InvalidOperationException("NOTIFICATION_OPEN_EVENT_EXISTS");
    }

    /// <summary>Sets the running primary's event; false when there is none or on any failure.</summary>
    public static bool SignalExisting()
    {
        try
        {
            if (!EventWaitHandle.TryOpenExisting(Name, out var handle)) return false;
            using (handle) return handle.Set();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return false; }
    }

    public bool Wait(int milliseconds) => handle.WaitOne(milliseconds);

    public void Dispose() => handle.Dispose();
}
