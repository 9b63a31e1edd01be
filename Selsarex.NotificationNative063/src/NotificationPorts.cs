/*
 * Declares the ports around sync notifications: a native source that captures access, snapshots
 * message identities and runs an inbox sync, and a sink whose prepared notification is published
 * in a separate step and then disposed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Selsarex.NotificationNative063;

/// <summary>Narrow authenticated native operations for sync notifications.</summary>
public interface INativeSyncNotificationSource
{
    NotificationAccess CaptureAccess();
    IReadOnlyList<NativeMessageIdentity> Snapshot();
    Task<NativeSyncCompletion> SyncInboxAsync(CancellationToken cancellationToken);
}

/// <summary>Native-to-app message sink.</summary>
public interface INotificationSink
{
    ValueTask<IPreparedNotification> PrepareAsync(
        GenericNotice notice,
        CancellationToken cancellationToken
    );
}

public interface IPreparedNotification : IDisposable
{
    void Publish();
}
