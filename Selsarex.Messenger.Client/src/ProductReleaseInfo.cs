/*
 * Holds the app's version constants, which the native bridge reports in ready and update status
 * replies.
 */
namespace Selsarex.Messenger.Client;

public static class ProductReleaseInfo
{
    public const string NumericVersion = "0.6.2";
    public const string DisplayVersion = "0.6.2-beta";
    public const long VersionCode = 17;
}
