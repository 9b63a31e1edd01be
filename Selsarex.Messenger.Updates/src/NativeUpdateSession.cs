using Selsarex.Messenger.Updates;
namespace Selsarex.Messenger.NativeUpdates;
/// <summary>
/// The shell's side of the update gate. It owns the gate and a native generation that starts at 1 on
/// the first Reset, publishes the shell's activity through the UI dispatcher, and runs calls and
/// transfers under leases so update work waits for them. Other core RPC, update actions included,
/// runs without a lease and is never held up by updates.
/// </summary>
public sealed class NativeUpdateSession:IDisposable{
 readonly Func<NativeUpdateActivity> read;readonly NativeUpdateActivityAdapter adapter;readonly int uiThread=Environment.CurrentManagedThreadId;
 long generation;CancellationTokenSource rpc=new();volatile bool disposed;
 public UpdateActivityGate Gate{get;}=new();
 public Func<Action,CancellationToken,Task> Dispatch{get;}
 public NativeUpdateSession(Func<Action,CancellationToken,Task> dispatch,Func<NativeUpdateActivity> read){Dispatch=dispatch;this.read=read;adapter=new(Gate);}
 // An unreadable shell state counts as unknown, which keeps updates deferred.
 NativeUpdateActivity Read(){try{return read();}catch(Exception error)when(error is not OutOfMemoryException){return default;}}
 // A lease can end off the UI thread, where the shell state must not be read; it then reports
 // unknown until the next PublishAsync.
 NativeUpdateActivity ReadOnUiThread()=>Environment.CurrentManagedThreadId==uiThread?Read():default;
 /// <summary>
 /// Starts the next native generation: activity is unknown again, and the leases and core RPC of
 /// the previous one are cancelled.
 /// </summary>
 public void Reset(){if(disposed)return;Interlocked.Exchange(ref rpc,new()).Cancel();adapter.Reset(Interlocked.Increment(ref generation));}
 /// <summary>
 /// Read again on the UI thread right before an installer handoff.
 /// </summary>
 public bool CanInstallOnUiThread()=>!disposed&&Read()==NativeUpdateActivity.Idle;
 public Task PublishAsync()=>disposed?Task.CompletedTask:Dispatch(()=>adapter.Publish(Interlocked.Read(ref generation),Read()),CancellationToken.None);
 public Task<T> CallAsync<T>(Func<CancellationToken,Task<T>> operation,CancellationToken ct=default)=>adapter.CallOperationAsync(Interlocked.Read(ref generation),operation,ReadOnUiThread,ct);
 public Task<T> AttachmentAsync<T>(Func<CancellationToken,Task<T>> operation,CancellationToken ct=default)=>adapter.AttachmentOperationAsync(Interlocked.Read(ref generation),operation,ReadOnUiThread,ct);
 /// <summary>
 /// Starting or accepting a call counts as call preparation; everything else runs directly with a
 /// token that Reset and Dispose cancel.
 /// </summary>
 public Task<T> CoreRpcAsync<T>(string action,Func<CancellationToken,Task<T>> operation)=>action is "startCall" or "acceptCall"?CallAsync(operation,rpc.Token):operation(rpc.Token);
 public void Dispose(){disposed=true;rpc.Cancel();Gate.Dispose();}
}
