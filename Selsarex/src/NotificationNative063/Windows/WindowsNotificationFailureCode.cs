namespace Selsarex.NotificationNative063.Windows;

/// <summary>Fixed native failure classes, with no result or message data retained.</summary>
public enum WindowsNotificationFailureCode
{
    /// <summary>
    /// Zero is the consumed, non-failure case; the other values are the failure classes.
    /// </summary>
    PreparedConsumed = 0,
    SinkBusy = 1,
    PlatformUnsupported = 2,
    OsSubmissionFailed = 3,
}
