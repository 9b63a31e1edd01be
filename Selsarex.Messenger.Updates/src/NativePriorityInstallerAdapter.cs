namespace Selsarex.Messenger.Updates;

/// <summary>
/// Thread-safe native bridge with native activity admitted atomically at the
/// visible commit. Callers provide their real permit gate; this adapter does not create
/// a weaker, unbound permit for committed native handoff.
/// </summary>
public sealed class NativePriorityInstallerAdapter : IPriorityUpdateInstaller
{
    private readonly Func<VerifiedUpdate, CancellationToken, Task<bool>> prepareManual;
    private readonly Func<VerifiedUpdate, CancellationToken, Task<bool>> prepareAutomatic;
    private readonly Func<bool> nativeAllowed;
    private readonly Func<bool> automaticOptIn;
    private readonly Func<Action, CancellationToken, Task> dispatchNative;
    private readonly Action<VerifiedUpdate,bool> nativeHandoff;

    public NativePriorityInstallerAdapter(
        Func<VerifiedUpdate, CancellationToken, Task<bool>> prepareManual,
        Func<VerifiedUpdate, CancellationToken, Task<bool>> prepareAutomatic,
        Func<bool> nativeAllowed,
        Func<bool> automaticOptIn,
        Func<Action, CancellationToken, Task> dispatchNative,
        Action<VerifiedUpdate,bool> nativeHandoff)
    {
        this.prepareManual = prepareManual;
        this.prepareAutomatic = prepareAutomatic;
        this.nativeAllowed = nativeAllowed;
        this.automaticOptIn = automaticOptIn;
        this.dispatchNative = dispatchNative;
        this.nativeHandoff = nativeHandoff;
    }

    public async Task InstallAsync(VerifiedUpdate update, UpdateActivityPermit permit, CancellationToken ct)
    {
        // A handoff that did not commit is reported to manual callers as cancellation.
        if(!await Prepare(update,permit,false,ct).ConfigureAwait(false))throw new OperationCanceledException();
    }

    public async Task<AutomaticInstallResult> PrepareAutomaticInstallAsync(VerifiedUpdate update,UpdateActivityPermit permit,CancellationToken ct)=>await Prepare(update,permit,true,ct).ConfigureAwait(false)?AutomaticInstallResult.Prepared:AutomaticInstallResult.Deferred;

    /// <summary>
    /// Returns true only when the native handoff actually ran. The permit is rechecked after the
    /// async preparation because it may have been revoked meanwhile.
    /// </summary>
    private async Task<bool> Prepare(VerifiedUpdate update,UpdateActivityPermit permit,bool automatic,CancellationToken ct)
    {
        using var pending=CancellationTokenSource.CreateLinkedTokenSource(ct,permit.CancellationToken);
        permit.ThrowIfInvalid();if(!await (automatic?prepareAutomatic:prepareManual)(update,pending.Token).ConfigureAwait(false))return false;
        permit.ThrowIfInvalid();pending.Token.ThrowIfCancellationRequested();
        int committed=0;
        int active=1;
        int callbackUsed=0;
        object handoff=new();
        try
        {
            // The dispatched action runs at most once, and only while Prepare is still waiting;
            // all gates are re-read on the native thread immediately before the handoff.
            await dispatchNative(()=>
            {
                // The gates and the handoff hold one lock with the disarm below, so a callback
                // that passed the active check finishes before Prepare decides its result.
                lock(handoff)
                {
                    // Publication can be delayed even after this bounded request has
                    // already completed. A stale queued item must be inert;
                    // otherwise it would launch an installer after Prepare returned false.
                    if(Volatile.Read(ref active)==0 ||
                       Interlocked.CompareExchange(ref callbackUsed,1,0)!=0)return;
                    if(pending.IsCancellationRequested || !permit.IsCurrent || !nativeAllowed() ||
                       (automatic && !automaticOptIn()))return;
                    // The commit flag is set only after nativeHandoff returns without throwing, so a
                    // cancelled or failed handoff leaves the result false.
                    permit.TryNativeHandoff(()=>{pending.Token.ThrowIfCancellationRequested();nativeHandoff(update,automatic);Volatile.Write(ref committed,1);});
                }
            },pending.Token).ConfigureAwait(false);
        }
        catch(OperationCanceledException) when(Volatile.Read(ref committed)==1)
        {
            // The dispatcher can finish cancellation bookkeeping after the
            // visible commit; the committed handoff stands.
        }
        finally
        {
            // Waits for a callback already past the active check, then disarms any callback still
            // queued, so it cannot launch after this method returns.
            lock(handoff)Volatile.Write(ref active,0);
        }
        return Volatile.Read(ref committed)==1;
    }
}
