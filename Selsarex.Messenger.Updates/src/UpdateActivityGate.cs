/*
 * Counts ongoing call preparation, call media and transfer activity, both counted locally and
 * taken from native snapshots, to decide whether an update may run. Every change bumps generation
 * and swaps the epoch source, so permits from TryAcquireIdle are invalidated as soon as anything
 * changes, and the old token is cancelled after the lock is released. Native reporting is tied to
 * nativeGeneration: ResetNative starts a newer one, clears the snapshot and cancels the token held
 * by native leases. A permit finishes through Commit, which runs its handoff only if the gate is
 * still idle at the same generation.
 */
using System.Runtime.CompilerServices;

namespace Selsarex.Messenger.Updates;

public sealed class UpdateActivityGate : IDisposable {
    private readonly object sync=new();
    private NativeUpdateActivity native;
    private int preparing,calls,transfers;
    private long generation,nativeGeneration;
    private CancellationTokenSource epoch=new();
    private CancellationTokenSource nativeEpoch=new();
    private bool disposed;
    public event Action? Changed;
    /// <summary>
    /// Unless initialized selects NativeUpdateActivity.Idle, native starts as default until a
    /// snapshot is published.
    /// </summary>
    public UpdateActivityGate(bool initialized=false)=>native=initialized?NativeUpdateActivity.Idle:default;
    /// <summary>
    /// Local and native counts are summed, so either side being busy blocks the update.
    /// </summary>
    private bool Idle=>!disposed&&native.Known&&preparing==0&&calls+native.Calls==0&&transfers+native.Transfers==0;
    /// <summary>
    /// Messages are chosen in order: unknown or disposed first, then any call preparation or call,
    /// then transfers, and null when idle; for example, calls 0 with native.Transfers 1 gives the
    /// transfer message.
    /// </summary>
    public UpdatePriorityStatus Status{get{lock(sync)return new(native.Known&&!disposed,!Idle,preparing,calls+native.Calls,transfers+native.Transfers,generation,!native.Known||disposed?"Обновление отложено до проверки активности приложения.":preparing+calls+native.Calls>0?"Обновление отложено до завершения звонка.":transfers+native.Transfers>0?"Обновление отложено до завершения передачи файла.":null);}}
    public IDisposable Enter(UpdatePriorityActivity activity)=>EnterCore(activity,null);
    private IDisposable EnterCore(UpdatePriorityActivity activity,long? expectedNativeGeneration) {
        if(!Enum.IsDefined(activity))throw new ArgumentOutOfRangeException(nameof(activity));
        CancellationTokenSource? previous;
        lock(sync){
            ObjectDisposedException.ThrowIf(disposed,this);
            if(expectedNativeGeneration is {} expected&&expected!=nativeGeneration)throw new OperationCanceledException();
            // The cap counts only local entries, so the 129th open scope throws.
            if(preparing+calls+transfers>=128)throw new InvalidOperationException("UPDATE_ACTIVITY_CAPACITY");
            switch(activity){case UpdatePriorityActivity.CallPreparation:preparing++;break;case UpdatePriorityActivity.CallMedia:calls++;break;default:transfers++;break;}
            previous=Advance();
        }
        Notify(previous);return new Scope(this,activity);
    }
    internal NativeOperationLease EnterNative(long expectedGeneration,UpdatePriorityActivity kind) {
        var scope=EnterCore(kind,expectedGeneration);CancellationToken token;bool valid;
        // This is rechecked because ResetNative may run between EnterCore's lock and this one; on
        // mismatch the scope is released so the counts return.
        lock(sync){valid=nativeGeneration==expectedGeneration&&!disposed;token=nativeEpoch.Token;}
        if(!valid){scope.Dispose();throw new OperationCanceledException();}return new(scope,token);
    }
    internal bool ResetNative(long value){
        CancellationTokenSource? previous,stale;
        lock(sync){
            ObjectDisposedException.ThrowIf(disposed,this);
            // Only a strictly larger generation is accepted; an equal or older value returns
            // false.
            if(value<=nativeGeneration)return false;
            // Clearing the snapshot keeps the gate non-idle until PublishNative supplies one for
            // the new generation.
            nativeGeneration=value;native=default;
            previous=Advance();stale=nativeEpoch;nativeEpoch=new CancellationTokenSource();
        }
        try{stale.Cancel();}catch(AggregateException){}
        Notify(previous);return true;
    }
    internal bool IsNativeCurrent(long value){lock(sync)return !disposed&&value==nativeGeneration;}
    internal bool PublishNative(long value,NativeUpdateActivity snapshot) {
        // Out-of-range counts are replaced by the default snapshot rather than rejected.
        if(snapshot.Calls is<0 or>128||snapshot.Transfers is<0 or>128)snapshot=default;
        CancellationTokenSource previous;
        lock(sync){
            if(disposed||value!=nativeGeneration)return false;
            // An unchanged snapshot returns true without advancing, so existing permits stay
            // valid.
            if(native==snapshot)return true;
            native=snapshot;
            previous=Advance();
        }
        Notify(previous);return true;
    }
    public void PublishNativeSnapshot(NativeUpdateActivity value){
        if(value.Calls is<0 or>128||value.Transfers is<0 or>128)value=default;
        CancellationTokenSource previous;
        lock(sync){
            ObjectDisposedException.ThrowIf(disposed,this);
            if(value==native)return;
            native=value;previous=Advance();
        }
        Notify(previous);
    }
    /// <summary>
    /// Callers run this under sync and pass the returned source to Notify after leaving the lock.
    /// </summary>
    private CancellationTokenSource Advance(){generation++;var previous=epoch;epoch=new CancellationTokenSource();return previous;}
    internal void InvalidateUpdatePermits(){CancellationTokenSource previous;lock(sync){if(disposed)return;previous=Advance();}Notify(previous);}
    private void Leave(UpdatePriorityActivity activity){
        CancellationTokenSource? previous;
        lock(sync){
            if(disposed)return;
            switch(activity){case UpdatePriorityActivity.CallPreparation:preparing--;break;case UpdatePriorityActivity.CallMedia:calls--;break;default:transfers--;break;}
            previous=Advance();
        }Notify(previous);
    }
    /// <summary>
    /// Handler exceptions other than OutOfMemoryException are swallowed, so a throwing subscriber
    /// cannot leave counts half-updated for callers.
    /// </summary>
    private void Notify(CancellationTokenSource previous){try{previous.Cancel();}catch(AggregateException){}try{Changed?.Invoke();}catch(Exception error)when(error is not OutOfMemoryException){}}
    /// <summary>
    /// The permit captures the current generation and epoch token; null means not idle.
    /// </summary>
    public UpdateActivityPermit TryAcquireIdle() {lock(sync)return Idle?new(this,generation,epoch.Token):null;}
    internal bool Current(long value){lock(sync)return Idle&&generation==value;}
    internal bool Commit(long value,Action nativeHandoff){
        lock(sync){
            if(!Idle||generation!=value)return false;
            // The handoff runs inside the lock, so no Enter or publish can slip between the idle
            // check and the action.
            nativeHandoff();return true;
        }
    }
    /// <summary>
    /// Setting disposed makes Leave return early without decrementing, and cancelling nativeEpoch
    /// stops outstanding native leases.
    /// </summary>
    public void Dispose(){CancellationTokenSource? previous;lock(sync){if(disposed)return;disposed=true;previous=Advance();}Notify(previous);try{nativeEpoch.Cancel();}catch(AggregateException){}}
    private sealed class Scope(UpdateActivityGate owner,UpdatePriorityActivity activity):IDisposable {
        private int released;
        /// <summary>
        /// Interlocked ensures repeated Dispose calls decrement the count only once.
        /// </summary>
        public void Dispose(){if(Interlocked.Exchange(ref released,1)==0)owner.Leave(activity);}
    }
    internal sealed class NativeOperationLease(IDisposable scope,CancellationToken token):IDisposable {
        internal CancellationToken Token=>token;
        public void Dispose()=>scope.Dispose();
    }
}

public sealed class UpdateActivityPermit {
    private readonly UpdateActivityGate owner;private readonly long generation;
    public CancellationToken CancellationToken{get;}
    internal UpdateActivityPermit(UpdateActivityGate owner,long generation,CancellationToken token){this.owner=owner;this.generation=generation;CancellationToken=token;}
    /// <summary>
    /// Both the token and a fresh generation check are required.
    /// </summary>
    public bool IsCurrent=>!CancellationToken.IsCancellationRequested&&owner.Current(generation);
    public void ThrowIfInvalid(){if(!IsCurrent)throw new OperationCanceledException(CancellationToken);}
    public bool TryNativeHandoff(Action action){ArgumentNullException.ThrowIfNull(action);return owner.Commit(generation,action);}
}
