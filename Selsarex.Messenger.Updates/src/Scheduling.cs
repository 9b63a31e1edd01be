/*
 * Types for installs that coordinate with other activities: the priority installer takes an
 * UpdateActivityPermit for both direct and automatic installs, while the plain automatic installer
 * takes none, and automatic preparation reports either Deferred or Prepared.
 */
namespace Selsarex.Messenger.Updates;

public enum AutomaticInstallResult
{
    Deferred,
    Prepared
}

public enum UpdatePriorityActivity
{
    CallPreparation,
    CallMedia,
    AttachmentTransfer
}

public interface IPriorityUpdateInstaller
{
    Task InstallAsync(VerifiedUpdate update, UpdateActivityPermit permit, CancellationToken ct);

    Task<AutomaticInstallResult> PrepareAutomaticInstallAsync(
        VerifiedUpdate update,
        UpdateActivityPermit permit,
        CancellationToken ct);
}

public interface IAutomaticUpdateInstaller
{
    Task<AutomaticInstallResult> PrepareAutomaticInstallAsync(
        VerifiedUpdate update,
        CancellationToken cancellationToken);
}
