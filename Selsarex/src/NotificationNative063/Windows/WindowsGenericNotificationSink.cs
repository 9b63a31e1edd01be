namespace Selsarex.NotificationNative063.Windows;

/// <summary>
/// Hands one generic notice at a time to a toast port. Failures are thrown with the
/// WindowsNotificationFailureCode name as message; the policy counts them as sink failures.
/// </summary>
public sealed partial class WindowsGenericNotificationSink : INotificationSink
{
    private readonly IWindowsGenericToastPort? port;
    private int outstanding;

    /// <summary>A null port means the platform has no toast API.</summary>
    internal WindowsGenericNotificationSink(IWindowsGenericToastPort? port) => this.port = port;

    public ValueTask<IPreparedNotification> PrepareAsync(GenericNotice notice, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(notice);
        cancellationToken.ThrowIfCancellationRequested();
        if (port is null) throw new PlatformNotSupportedException(nameof(WindowsNotificationFailureCode.PlatformUnsupported));
        // One generic notice already says everything; a second one in flight is refused.
        if (Interlocked.CompareExchange(ref outstanding, 1, 0) != 0)
            throw new InvalidOperationException(nameof(WindowsNotificationFailureCode.SinkBusy));
        return ValueTask.FromResult<IPreparedNotification>(new Prepared(this, notice));
    }

    private sealed class Prepared(WindowsGenericNotificationSink sink, GenericNotice notice) : IPreparedNotification
    {
        // 0 prepared, 1 published, 2 disposed.
        private int state;

        public void Publish()
        {
            if (Interlocked.CompareExchange(ref state, 1, 0) != 0)
                throw new InvalidOperationException(nameof(WindowsNotificationFailureCode.PreparedConsumed));
            try { sink.port!.Submit(notice); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                throw new InvalidOperationException(nameof(WindowsNotificationFailureCode.OsSubmissionFailed), ex);
            }
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref state, 2) != 2) Volatile.Write(ref sink.outstanding, 0);
        }
    }
}
