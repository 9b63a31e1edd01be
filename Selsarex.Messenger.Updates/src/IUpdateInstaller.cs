/*
 * Installs an update asynchronously, accepting only a VerifiedUpdate rather than unverified update
 * data.
 */
namespace Selsarex.Messenger.Updates;

public interface IUpdateInstaller
{
    Task InstallAsync(VerifiedUpdate update, CancellationToken cancellationToken);
}
