/*
 * Immutable notification UI state: lock, foreground, closed, and selected conversation.
 */
namespace Selsarex.Messenger.WindowsNotifications063;
public sealed record NotificationUiSnapshot(bool Unlocked, bool Foreground, bool Closed, bool SelectionKnown, string SelectedConversationId);
