/*
 * Holds update download and install choices, with auto-install and metered downloads off by
 * default, and a connectivity and metering snapshot.
 */
namespace Selsarex.Messenger.Updates;

public sealed record UpdatePreferences(
    bool AutoDownload = true,
    bool AutoInstall = false,
    bool AllowMeteredDownload = false);

public readonly record struct UpdateNetworkState(bool Connected, bool Metered)
{
    /// <summary>
    /// Assumes the most restrictive case: offline and metered.
    /// </summary>
    public static UpdateNetworkState Unknown => new(Connected: false, Metered: true);
    public static UpdateNetworkState Unmetered => new(Connected: true, Metered: false);
}
