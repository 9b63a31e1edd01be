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
