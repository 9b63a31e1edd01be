/*
 * Contract for checking, downloading and installing updates, each returning an UpdateStatus, plus
 * reading and setting UpdatePreferences, all cancellable.
 */
namespace Selsarex.Messenger.Updates;

public interface IUpdateActions
{
    UpdateStatus Status { get; }
    UpdatePreferences Preferences { get; }

    Task<UpdatePreferences> SetPreferencesAsync(
        UpdatePreferences value,
        CancellationToken cancellationToken = default);

    Task<UpdateStatus> CheckAsync(CancellationToken cancellationToken = default);
    Task<UpdateStatus> DownloadAsync(CancellationToken cancellationToken = default);
    Task<UpdateStatus> InstallAsync(CancellationToken cancellationToken = default);
}
