namespace Selsarex.Messenger.Updates;

/// <summary>
/// Automatic update scheduler. The native host supplies its connectivity sample.
/// </summary>
public static class NativeUpdateLoop
{
    /// <summary>
    /// Runs automatic cycles until cancellation, waiting for the manager's
    /// next-cycle delay between them.
    /// </summary>
    public static async Task RunAsync(
        UpdateManager manager,
        Func<UpdateNetworkState> network,
        CancellationToken ct,
        Func<UpdateStatus,Task>? nativeAfterCycle=null)
    {
        try
        {
            // The delay between cycles comes from the manager; cancellation ends the loop between
            // or during cycles.
            while(!ct.IsCancellationRequested)
            {
                var status=await manager
                    .RunAutomaticCycleAsync(network,ct)
                    .ConfigureAwait(false);
                if(nativeAfterCycle!=null)
                    await nativeAfterCycle(status).ConfigureAwait(false);
                await manager.WaitForNextAutomaticCycleAsync(ct).ConfigureAwait(false);
            }
        }
        catch(OperationCanceledException) when(ct.IsCancellationRequested)
        {
            // Owner shutdown.
        }
        catch(ObjectDisposedException)
        {
            // Owner shutdown.
        }
    }
}
