/*
 * Runs attachment work at most two at a time through one shared semaphore. Each run checks
 * cancellation and calls the guard before and after the work, and the slot is released even when
 * the work throws.
 */
namespace Selsarex.Messenger.Client;

internal sealed class AttachmentWorkerPool
{
    readonly SemaphoreSlim slots=new(2,2);
    internal async Task Run(Func<CancellationToken,Task>work,Action guard,CancellationToken ct)
    {await slots.WaitAsync(ct);try{ct.ThrowIfCancellationRequested();guard();await work(ct);ct.ThrowIfCancellationRequested();guard();}finally{slots.Release();}}
    /// <summary>
    /// Same sequence as above, but it hands back the work's result once the closing checks pass.
    /// </summary>
    internal async Task<T>Run<T>(Func<CancellationToken,Task<T>>work,Action guard,CancellationToken ct)
    {await slots.WaitAsync(ct);try{ct.ThrowIfCancellationRequested();guard();var value=await work(ct);ct.ThrowIfCancellationRequested();guard();return value;}finally{slots.Release();}}
}
