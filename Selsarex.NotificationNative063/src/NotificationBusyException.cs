/*
 * Signals busy observations; ForegroundSyncHook maps it to NOTIFICATION_OBSERVATIONS_BUSY.
 */
namespace Selsarex.NotificationNative063;

public sealed class NotificationBusyException : InvalidOperationException
{
    public NotificationBusyException(string code) : base(code) { }
}
