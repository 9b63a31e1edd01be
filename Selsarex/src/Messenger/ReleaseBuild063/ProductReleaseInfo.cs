/*
 * Compile-time version constants: numeric, display with a prerelease suffix, and an integer code.
 */
namespace Selsarex.Messenger.ReleaseBuild063;

/// <summary>Public version baseline.</summary>
public static class ProductReleaseInfo
{
    public const string NumericVersion = "0.6.3";
    public const string DisplayVersion = "0.6.3-beta";
    public const long VersionCode = 18;
}
