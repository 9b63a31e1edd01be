namespace Selsarex.NotificationNative063.Windows;

/// <summary>Exact native notification targets; no runtime parameter selects these strings.</summary>
public enum WindowsNotificationApplication { Messenger = 1 }

/// <summary>
/// A normal return from Submit hands the notice over and does not confirm it was shown.
/// </summary>
public interface IWindowsGenericToastPort
{
    /// <summary>Treat normal return as ownership transfer only, never proof that Windows displayed it.</summary>
    void Submit(GenericNotice notice);
}

/// <summary>
/// The fixed toast targets per application: the AppUserModelID the toast is shown under and the
/// protocol whose activation starts the program with OpenArgument alone.
/// </summary>
public static class GenericToastCatalog
{
    public const string OpenArgument = "--notification-open";

    public static (string AppUserModelId, string OpenProtocol) Target(WindowsNotificationApplication application) => application switch
    {
        WindowsNotificationApplication.Messenger => ("SELSAREX.Messenger", "selsarex-notification-open"),
        _ => throw new ArgumentOutOfRangeException(nameof(application)),
    };
}
