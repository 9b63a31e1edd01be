/*
 * A disposable event that a caller can wait on for a bounded number of milliseconds.
 */
namespace Selsarex.Messenger.Windows;

public interface INotificationOpenEvent : IDisposable
{
    bool Wait(int milliseconds);
}
