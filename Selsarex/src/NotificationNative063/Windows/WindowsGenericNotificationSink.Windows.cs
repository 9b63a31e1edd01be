namespace Selsarex.NotificationNative063.Windows;

public sealed partial class WindowsGenericNotificationSink
{
    /// <summary>Shows notices as Windows toasts for the catalog entry; before Windows 10 every notice fails as PlatformUnsupported.</summary>
    public WindowsGenericNotificationSink(WindowsNotificationApplication application)
        : this(OperatingSystem.IsWindowsVersionAtLeast(10, 0, 10240) ? new WindowsToastPort(application) : null)
    {
    }
}
