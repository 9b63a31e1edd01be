namespace Selsarex.Messenger.Updates;

/// <summary>
/// Publishes native activity to the update gate and runs native operations
/// as transient activity under a gate lease.
/// </summary>
public sealed class NativeUpdateActivityAdapter
{
    private readonly UpdateActivityGate activity;
    public NativeUpdateActivityAdapter(UpdateActivityGate activity)=>this.activity=activity;

    /// <summary>
    /// Resets the native activity state for the given native generation.
    /// </summary>
    public bool Reset(long nativeGeneration)=>activity.ResetNative(nativeGeneration);

    /// <summary>
    /// Publishes a native activity snapshot for the given native generation.
    /// </summary>
    public bool Publish(long nativeGeneration,NativeUpdateActivity snapshot)=>activity.PublishNative(nativeGeneration,snapshot);

    /// <summary>
    /// The operation counts as priority activity for as long as the lease is held.
    /// </summary>
    public Task<T> CallOperationAsync<T>(long nativeGeneration,Func<CancellationToken,Task<T>> operation,Func<NativeUpdateActivity> readNativeSnapshot,CancellationToken ct=default)=>Run(nativeGeneration,UpdatePriorityActivity.CallPreparation,operation,readNativeSnapshot,ct);
    public Task<T> AttachmentOperationAsync<T>(long nativeGeneration,Func<CancellationToken,Task<T>> operation,Func<NativeUpdateActivity> readNativeSnapshot,CancellationToken ct=default)=>Run(nativeGeneration,UpdatePriorityActivity.AttachmentTransfer,operation,readNativeSnapshot,ct);

    private async Task<T> Run<T>(long nativeGeneration,UpdatePriorityActivity kind,Func<CancellationToken,Task<T>> operation,Func<NativeUpdateActivity> readNativeSnapshot,CancellationToken ct)
    {
        using UpdateActivityGate.NativeOperationLease lease=activity.EnterNative(nativeGeneration,kind);
        // Cancels the operation when either the caller cancels or the gate revokes the lease.
        using var scope=CancellationTokenSource.CreateLinkedTokenSource(ct,lease.Token);
        try
        {
            scope.Token.ThrowIfCancellationRequested();
            var result=await operation(scope.Token).ConfigureAwait(false);
            // A result that arrives after cancellation is discarded rather than returned.
            scope.Token.ThrowIfCancellationRequested();
            return result;
        }
        finally
        {
            // Completion/cancellation always gives native a final chance to publish
            // its snapshot before the lease disposal drops only this transient unit.
            if(activity.IsNativeCurrent(nativeGeneration))
            {
                NativeUpdateActivity snapshot;
                // The default snapshot has Known false, so an unreadable reporter blocks updates
                // instead of reporting idle.
                try{snapshot=readNativeSnapshot();}
                catch(Exception error) when(error is not OutOfMemoryException)
                {
                    // A failing reporter publishes an explicit unknown state.
                    snapshot=default;
                }
                // Skipped when the generation is stale, so a replaced native host cannot overwrite
                // current state.
                Publish(nativeGeneration,snapshot);
            }
        }
    }
}
