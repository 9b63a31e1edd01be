using System.Security.Cryptography;

namespace Selsarex.Messenger.Client;

/// <summary>A refused server call: Code is the server's error code, Message the Russian text for the user.</summary>
public sealed class ApiFailure(string code, string message) : IOException(message)
{
    public string Code { get; } = code;
}

/// <summary>Local state changed (lock, erase, another identity) while an operation was running.</summary>
public sealed class AccessChangedException(string message) : InvalidOperationException(message);

internal sealed record ClipboardText(string Text, long Visibility);

public sealed partial class DeviceClient
{
    /// <summary>Identity, lock generation and visibility captured together, so CheckSnapshot can tell when they changed.</summary>
    private sealed record Snapshot(LocalIdentity Identity, long Generation, long Visibility);

    /// <summary>The running long-poll: its cancellation and the wait epoch it was started in.</summary>
    private sealed record WaitOperation(CancellationTokenSource Cancellation, long Epoch);

    /// <summary>What one attachment export works on: the client, the message and the progress sink.</summary>
    private sealed class AttachmentExportRequest
    {
        public DeviceClient owner = null!;
        public string messageId = "";
        public IProgress<AttachmentTransferProgress>? progress;
    }

    private sealed class MediaPreparation(DeviceClient owner, long generation, long visibility) : IDisposable
    {
        private int disposed;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            lock (owner.stateSync)
                if (owner.mediaPreparationGeneration == generation && owner.mediaPreparationVisibility == visibility &&
                    owner.mediaPreparations > 0)
                    owner.mediaPreparations--;
        }
    }

    private sealed class AttachmentOperation(DeviceClient owner, string id, Snapshot anchor, string cid, AttachmentDeadline scope) : IDisposable
    {
        public CancellationToken Token => scope.Token;

        public void Dispose()
        {
            lock (owner.attachmentSync)
            {
                if (owner.activeAttachments.TryGetValue(id, out var source) && ReferenceEquals(source, scope.Source))
                    owner.activeAttachments.Remove(id);
                owner.purgedAttachmentCaches.Remove(id);
            }
            scope.Dispose();
        }
    }

    private sealed class AttachmentMetadataReservation(DeviceClient owner, string id) : IDisposable
    {
        public void Dispose() => owner.ReleaseAttachmentStage(id);
    }
}
