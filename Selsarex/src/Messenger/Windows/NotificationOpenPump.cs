namespace Selsarex.Messenger.Windows;

/// <summary>
/// Waits on the primary's notification-open event on a background thread and posts activate for
/// each signal. Dispose stops the loop before returning and leaves the event to its owner.
/// </summary>
public sealed class NotificationOpenPump : IDisposable
{
    private readonly Thread thread;
    private volatile bool disposed;

    public NotificationOpenPump(INotificationOpenEvent openEvent, Action<Action> post, Action activate)
    {
        thread = new Thread(() =>
        {
            while (!disposed)
                if (openEvent.Wait(100) && !disposed)
                    // A dispatcher that is shutting down may refuse the post; the signal is dropped.
                    try { post(activate); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }) { IsBackground = true, Name = "SELSAREX notification open" };
        thread.Start();
    }

    public void Dispose()
    {
        disposed = true;
        if (Thread.CurrentThread != thread) thread.Join();
    }
}
