using Selsarex.NotificationNative063.Windows;

namespace Selsarex.Messenger.Windows;

/// <summary>The start-up argument shapes: a normal start, or exactly the toast's open argument.</summary>
public static class NotificationOpen
{
    public static bool IsExact(string[] args) => args is [GenericToastCatalog.OpenArgument];

    public static bool IsNormal(string[] args) => args.Length == 0;
}
