namespace Selsarex.Messenger.WindowsNotifications063;

/// <summary>
/// The session's window state as the notification source reads it; OwnerMode windows never
/// notify.
/// </summary>
public sealed record NativeWindowNotificationState(
    long Generation,
    bool OwnerMode,
    bool Foreground,
    bool Closed,
    string? SelectedConversationId);
