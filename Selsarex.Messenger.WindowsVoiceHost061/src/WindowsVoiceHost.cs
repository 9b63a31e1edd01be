/*
 * Coordinates one voice media job at a time: recording a draft, previewing that draft, playing an
 * incoming message, or sending the draft. Every job is gated by the latest published access
 * snapshot and by a generation counter that each revocation bumps; jobs capture that counter at
 * admission, so any later revoke makes their Current checks fail. Public entry points admit a Job
 * under the lock, run its body on the thread pool, and await either its Started signal or its
 * whole Work before returning a status snapshot. A finished recording becomes the single Ready
 * draft, which a send takes over and a preview only copies. Detached drafts are discarded on a
 * chained cleanup task, and unsafe failures latch a Faulted state.
 */
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsRecorded061;
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Selsarex.Messenger.WindowsVoiceHost061;

public sealed class WindowsVoiceHost : IAsyncDisposable
{
    private readonly WindowsVoiceFiles files;
    private readonly IVoiceBackend backend;
    private readonly bool ownerMode;
    private readonly object sync = new();
    /// <summary>
    /// Starts with a null client, so Eligible is false and nothing can be admitted until Publish
    /// supplies a real snapshot.
    /// </summary>
    private VoiceHostAccess access = new(null, 0, false, false, false, false, false);
    /// <summary>
    /// Bumped by every RevokeLocked; jobs and the ready draft store the value seen at admission and
    /// stop being current once it moves.
    /// </summary>
    private long generation;
    private Job? active;
    /// <summary>
    /// The one finished recording waiting to be sent or previewed; while it is set, Start and Play
    /// are refused with DRAFT_PENDING.
    /// </summary>
    private Ready? ready;
    /// <summary>
    /// Tail of a chain of discard tasks; each new cleanup awaits this one first, so discards run in
    /// order.
    /// </summary>
    private Task cleanup = Task.CompletedTask;
    private string? failure;
    private string phase = "Idle";
    /// <summary>
    /// Set only by Fault and never cleared, so after any fault Eligible-based admission fails for
    /// the rest of this instance's life.
    /// </summary>
    private bool unsafeState;
    private bool disposed;

    public WindowsVoiceHost(bool ownerMode, WindowsVoiceFiles files)
        : this(ownerMode, files, new NativeVoiceBackend())
    {
    }

    /// <summary>
    /// Lets the media backend be supplied instead of the native one.
    /// </summary>
    internal WindowsVoiceHost(bool ownerMode, WindowsVoiceFiles files, IVoiceBackend backend)
    {
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(backend);
        this.ownerMode = ownerMode;
        this.files = files;
        this.backend = backend;
    }

    private bool Eligible(VoiceHostAccess a) => !ownerMode && !disposed && a.Client is not null && a.Unlocked &&
        a.Foreground && a.Focused && !a.Closed && !a.CallActive;

    /// <summary>
    /// The client is compared by reference and every flag by value, so any difference counts as a
    /// change, for example Focused going from false to true.
    /// </summary>
    private static bool Same(VoiceHostAccess a, VoiceHostAccess b) => ReferenceEquals(a.Client, b.Client) && a.Epoch == b.Epoch &&
        a.Unlocked == b.Unlocked && a.Foreground == b.Foreground && a.Focused == b.Focused && a.Closed == b.Closed && a.CallActive == b.CallActive;

    /// <summary>
    /// Revokes whenever the snapshot differs from the previous one, even when the new one is still
    /// eligible, so a job never outlives the access state it was admitted under.
    /// </summary>
    public void Publish(VoiceHostAccess value)
    {
        ArgumentNullException.ThrowIfNull(value);
        lock (sync)
        {
            var previous = Volatile.Read(ref access);
            Volatile.Write(ref access, value);
            if (!Same(previous, value) || !Eligible(value)) RevokeLocked();
        }
    }

    /// <summary>
    /// A job is current only while the shared checks pass, it has not been revoked or cancelled,
    /// and, for Incoming playback, the backend still reports the message as current; a throwing
    /// backend counts as not current.
    /// </summary>
    private bool Current(Job job)
    {
        if (!Current(job.Client, job.Epoch, job.Generation, job.Visibility, job.Cid) || Volatile.Read(ref job.Revoked) != 0 || job.Cancel.IsCancellationRequested) return false;
        try { return job.Kind != Kind.Incoming || (job.MessageId is not null && backend.MessageCurrent(job.Client, job.Visibility, job.Cid, job.MessageId)); }
        catch { return false; }
    }

    /// <summary>
    /// The ticket is the generation captured at admission, so after any RevokeLocked this returns
    /// false before the backend is consulted.
    /// </summary>
    private bool Current(DeviceClient client, long epoch, long ticket, long visibility, string cid)
    {
        var a = Volatile.Read(ref access);
        if (Volatile.Read(ref generation) != ticket || !Eligible(a) || !ReferenceEquals(client, a.Client) || epoch != a.Epoch) return false;
        try { return backend.Current(client, visibility, cid); } catch { return false; }
    }

    /// <summary>
    /// Must be called while holding sync. Revokes the active job and detaches the ready draft; its
    /// discard waits for earlier cleanups and for the active job's work, so the file is not removed
    /// while a preview may still be copying it.
    /// </summary>
    private void RevokeLocked()
    {
        Interlocked.Increment(ref generation);
        active?.Revoke();
        var orphan = ready;
        ready = null;
        if (orphan is not null)
        {
            var previous = cleanup;
            var drain = active?.Work ?? Task.CompletedTask;
            cleanup = Task.Run(async () =>
            {
                try
                {
                    await previous.ConfigureAwait(false);
                    await drain.ConfigureAwait(false);
                    backend.Discard(files, orphan.Draft);
                }
                catch { Fault("PRIVATE_CLEANUP_FAILED"); }
                finally { lock (sync) SetRestingLocked(); }
            });
        }
        // The cleanup task's finally recomputes the resting phase once the discard is done.
        if (active is not null || !cleanup.IsCompleted) phase = "Stopping";
        else SetRestingLocked();
    }

    /// <summary>
    /// Does nothing while a job is active; otherwise Faulted wins over Closed, which wins over
    /// Ready or Idle.
    /// </summary>
    private void SetRestingLocked()
    {
        if (active is null) phase = unsafeState ? "Faulted" : disposed || Volatile.Read(ref access).Closed ? "Closed" : ready is null ? "Idle" : "Ready";
    }

    private void Fault(string code)
    {
        lock (sync)
        {
            unsafeState = true;
            failure = code;
            phase = "Faulted";
        }
    }

    /// <summary>
    /// Accepts exactly 32 lowercase hex characters; \A and \z reject anything more, including a
    /// trailing newline that $ would allow.
    /// </summary>
    private static bool IsHexId(string? value) => value is not null && Regex.IsMatch(value, "\\A[0-9a-f]{32}\\z");

    private static string Code(Exception error)
    {
        // Backend codes pass through only if they are 1 to 64 uppercase letters, digits or
        // underscores; anything else becomes a generic code.
        if (error is VoiceFailure failure && Regex.IsMatch(failure.Code, "\\A[A-Z0-9_]{1,64}\\z")) return failure.Code;
        return error is OperationCanceledException ? "REVOKED" : error is Client.AttachmentMediaPriorityException ? "CALL_PRIORITY" : "VOICE_OPERATION_FAILED";
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure sets the failure code and returns null:
    /// owner mode, conversation id, eligibility, consent, busy, then draft state. On success the
    /// job is stored as active before returning.
    /// </summary>
    private Job? AdmitLocked(Kind kind, string? cid, bool consent, bool needsDraft, string? messageId = null)
    {
        // Clears the previous code so a successful admission does not report an old failure.
        failure = null;
        if (ownerMode)
        {
            failure = "OWNER_MEDIA_DISABLED";
            return null;
        }
        if (!IsHexId(cid))
        {
            failure = "INVALID_CONVERSATION";
            return null;
        }
        var id = cid!;
        var a = Volatile.Read(ref access);
        if (!Eligible(a) || unsafeState)
        {
            // An active call is reported as CALL_PRIORITY even if another eligibility flag or a
            // fault also applies.
            failure = a.CallActive ? "CALL_PRIORITY" : "ACCESS_REVOKED";
            return null;
        }
        if (!consent)
        {
            failure = "NATIVE_CONSENT_REQUIRED";
            return null;
        }
        if (active is not null || !cleanup.IsCompleted)
        {
            failure = "MEDIA_BUSY";
            return null;
        }
        if (needsDraft)
        {
            // A draft is usable only for the conversation it was recorded in and only while its
            // captured generation and visibility still hold; otherwise it is revoked, which
            // schedules its discard.
            if (ready is null || ready.Cid != id || !Current(ready.Client, ready.Epoch, ready.Generation, ready.Visibility, id))
            {
                RevokeLocked();
                failure = "DRAFT_STALE";
                return null;
            }
        }
        if (!needsDraft && ready is not null)
        {
            failure = "DRAFT_PENDING";
            return null;
        }
        long visibility;
        try
        {
            // Draft jobs reuse the visibility captured when recording started instead of capturing
            // a new one.
            visibility = needsDraft ? ready!.Visibility : backend.CaptureVisibility(a.Client!);
            if (!backend.Current(a.Client!, visibility, id))
            {
                if (needsDraft) RevokeLocked();
                failure = needsDraft ? "DRAFT_STALE" : "CHAT_NOT_READY";
                return null;
            }
        }
        catch
        {
            if (needsDraft) RevokeLocked();
            failure = needsDraft ? "DRAFT_STALE" : "CHAT_NOT_READY";
            return null;
        }
        try
        {
            // Incoming playback also requires the backend to confirm the message id is current in
            // that conversation.
            if (kind == Kind.Incoming && (messageId is null || !backend.MessageCurrent(a.Client!, visibility, id, messageId))) { failure = "MESSAGE_STALE"; return null; }
        }
        catch { failure = "MESSAGE_STALE"; return null; }
        var job = new Job(kind, a.Client!, a.Epoch, Volatile.Read(ref generation), visibility, id, messageId);
        active = job;
        return job;
    }

    /// <summary>
    /// Returns once the recording has started or failed, not when it ends; End also resolves
    /// Started, so this cannot hang on an early failure.
    /// </summary>
    public async Task<VoiceHostStatus> StartAsync(string? cid, bool nativeConsent)
    {
        Job? job;
        lock (sync)
        {
            job = AdmitLocked(Kind.Record, cid, nativeConsent, false);
            if (job is null) return StatusLocked();
            phase = "Starting";
            job.Work = Task.Run(() => Record(job));
        }
        await job.Started.Task.ConfigureAwait(false);
        return Status();
    }

    private async Task Record(Job job)
    {
        // Holds a draft the backend produced until it is either handed to ready or discarded in
        // the finally block.
        VoiceDraft? orphan = null;
        bool drain = false;
        try
        {
            try
            {
                if (!Current(job)) throw new OperationCanceledException();
                var operation = backend.Record(files, () => Current(job));
                // Session is stored before the second check, so a revoke landing in between is
                // caught either by Revoke cancelling the stored session or by this check.
                Volatile.Write(ref job.Session, operation);
                if (!Current(job)) operation.Cancel();
                // A failed start is ignored here; the outcome is read from Completion below.
                try
                {
                    await operation.Started.ConfigureAwait(false);
                    job.Began = Stopwatch.GetTimestamp();
                    lock (sync) if (ReferenceEquals(active, job) && Current(job)) phase = "Recording";
                }
                catch { }
                job.Started.TrySetResult();
                var completion = await operation.Completion.ConfigureAwait(false);
                drain = completion.DrainConfirmed;
                orphan = completion.Draft;
                // Without confirmed drain the draft reference is dropped, so the finally block
                // does not try to discard it.
                if (!completion.DrainConfirmed) { Fault("MEDIA_DRAIN_UNCONFIRMED"); orphan = null; return; }
                lock (sync)
                {
                    // The draft is kept only if the job is still current; otherwise orphan stays
                    // set and is discarded below. Failure codes from a revoked job are not
                    // surfaced.
                    if (completion.Ready && orphan is not null && Current(job))
                    {
                        ready = new Ready(orphan, job.Client, job.Epoch, job.Generation, job.Visibility, job.Cid);
                        orphan = null;
                    }
                    else if (completion.FailureCode is not null && Volatile.Read(ref job.Revoked) == 0) failure = Code(new VoiceFailure(completion.FailureCode, false));
                }
            }
            catch (Exception error)
            {
                // An existing session without confirmed drain faults first; otherwise only
                // VoiceFailures flagged unsafe fault, and other errors just set a code.
                if (job.Session is not null && !drain) Fault("MEDIA_DRAIN_UNCONFIRMED");
                else if (error is VoiceFailure voice && voice.UnsafeState) Fault(Code(error));
                else lock (sync) failure = Code(error);
            }
        }
        finally
        {
            if (orphan is not null)
            {
                try { backend.Discard(files, orphan); } catch { Fault("PRIVATE_CLEANUP_FAILED"); }
            }
            await End(job).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Requires the active job to be a recording for the same conversation. Finish is called again
    /// after Started because Session may still be null at the first call.
    /// </summary>
    public async Task<VoiceHostStatus> FinishAsync(string? cid)
    {
        Job? job;
        lock (sync)
        {
            job = active;
            if (job is null || job.Kind != Kind.Record || job.Cid != cid || !Current(job)) { failure = "RECORDING_STALE"; return StatusLocked(); }
            failure = null;
            phase = "Finishing";
            job.Session?.Finish();
        }
        await job.Started.Task.ConfigureAwait(false);
        lock (sync) { if (ReferenceEquals(active, job) && Current(job)) job.Session?.Finish(); }
        // Awaits the whole recording so the returned status already shows the Ready draft or the
        // failure.
        await job.Work.ConfigureAwait(false);
        return Status();
    }

    public async Task<VoiceHostStatus> SendAsync(string? cid)
    {
        Job? job;
        lock (sync)
        {
            job = AdmitLocked(Kind.Send, cid, true, true);
            if (job is null) return StatusLocked();
            // The draft moves from ready into the job, so a revoke during sending does not
            // schedule a second discard; Send's finally discards it either way.
            job.Draft = ready!.Draft;
            ready = null;
            phase = "Sending";
            job.Work = Task.Run(() => Send(job));
        }
        await job.Work.ConfigureAwait(false);
        return Status();
    }

    private async Task Send(Job job)
    {
        try
        {
            if (!Current(job)) throw new OperationCanceledException();
            await backend.Send(job.Client, job.Cid, job.Draft!, () => Current(job), job.Cancel.Token).ConfigureAwait(false);
            // If access was revoked while the backend call ran, REVOKED is reported even though
            // that call returned normally.
            if (!Current(job)) throw new OperationCanceledException();
        }
        catch (Exception error)
        {
            if (error is VoiceFailure voice && voice.UnsafeState) Fault(Code(error));
            else lock (sync) failure = Code(error);
        }
        finally
        {
            if (job.Draft is not null)
            {
                try { backend.Discard(files, job.Draft); } catch { Fault("PRIVATE_CLEANUP_FAILED"); }
            }
            job.Draft = null;
            await End(job).ConfigureAwait(false);
        }
    }

    public Task<VoiceHostStatus> PreviewDraftAsync(string? cid, bool nativeConsent) => BeginPlay(cid, null, nativeConsent);

    /// <summary>
    /// BeginPlay treats a null id as draft preview, so a null or malformed id is rejected here
    /// first.
    /// </summary>
    public Task<VoiceHostStatus> PlayAsync(string? cid, string? id, bool nativeConsent)
    {
        if (IsHexId(id)) return BeginPlay(cid, id, nativeConsent);
        lock (sync)
        {
            failure = "INVALID_MESSAGE";
            return Task.FromResult(StatusLocked());
        }
    }

    private async Task<VoiceHostStatus> BeginPlay(string? cid, string? id, bool nativeConsent)
    {
        Job? job;
        lock (sync)
        {
            if (id is not null && !IsHexId(id)) { failure = "INVALID_MESSAGE"; return StatusLocked(); }
            // Preview requires the ready draft (needsDraft); incoming playback requires a message
            // id. The draft is only referenced, so ready stays set.
            job = AdmitLocked(id is null ? Kind.DraftPreview : Kind.Incoming, cid, nativeConsent, id is null, id);
            if (job is null) return StatusLocked();
            job.Draft = id is null ? ready!.Draft : null;
            phase = id is null ? "Starting" : "Exporting";
            job.Work = Task.Run(() => Play(job, id));
        }
        await job.Started.Task.ConfigureAwait(false);
        return Status();
    }

    private async Task Play(Job job, string? id)
    {
        VoicePreview? preview = null;
        // Starts true because nothing needs draining until a play operation exists; it is set
        // false once one is created and restored only by a confirmed Completion.
        bool drain = true;
        try
        {
            try
            {
                if (!Current(job)) throw new OperationCanceledException();
                // A preview plays a copy made from the draft, and incoming playback plays an
                // exported file; either way the played file is discarded at the end, not the
                // draft.
                if (id is null) preview = backend.Copy(job.Draft!, () => Current(job));
                else preview = await backend.Export(job.Client, job.Cid, id, files, () => Current(job), job.Cancel.Token).ConfigureAwait(false);
                if (!Current(job)) throw new OperationCanceledException();
                var operation = backend.Play(preview, () => Current(job));
                drain = false;
                Volatile.Write(ref job.Session, operation);
                if (!Current(job)) operation.Cancel();
                try { await operation.Started.ConfigureAwait(false); job.Began = Stopwatch.GetTimestamp(); lock (sync) if (ReferenceEquals(active, job) && Current(job)) phase = "Playing"; } catch { }
                job.Started.TrySetResult();
                var completion = await operation.Completion.ConfigureAwait(false);
                drain = completion.DrainConfirmed;
                // Returning with drain false leaves the preview file in place.
                if (!completion.DrainConfirmed) { Fault("MEDIA_DRAIN_UNCONFIRMED"); return; }
                if (completion.FailureCode is not null && Volatile.Read(ref job.Revoked) == 0) lock (sync) failure = Code(new VoiceFailure(completion.FailureCode, false));
            }
            catch (Exception error)
            {
                if (!drain) Fault("MEDIA_DRAIN_UNCONFIRMED");
                else if (error is VoiceFailure voice && voice.UnsafeState) Fault(Code(error));
                else lock (sync) failure = Code(error);
            }
        }
        finally
        {
            if (preview is not null && drain)
            {
                try { backend.Discard(files, preview); } catch { Fault("PRIVATE_CLEANUP_FAILED"); }
            }
            job.Draft = null;
            await End(job).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Ending stops later Revoke calls from starting a new cancellation. Cancel callbacks are
    /// awaited before the token source is disposed, and active is cleared only if it still refers
    /// to this job.
    /// </summary>
    private async Task End(Job job)
    {
        Task callbacks;
        lock (sync) { job.Ending = true; callbacks = job.CancelCallbacks; }
        try { await callbacks.ConfigureAwait(false); } catch { Fault("CANCEL_CALLBACK_FAILED"); }
        // Resolving Started here unblocks callers whose job failed before its operation started.
        lock (sync) { if (ReferenceEquals(active, job)) { active = null; SetRestingLocked(); } job.Started.TrySetResult(); }
        job.Cancel.Dispose();
    }

    /// <summary>
    /// Only playback can be stopped; it revokes the job without bumping the generation, so the
    /// ready draft survives.
    /// </summary>
    public async Task<VoiceHostStatus> StopAsync()
    {
        Job? job;
        lock (sync)
        {
            job = active;
            if (job is null) return StatusLocked();
            if (job.Kind is not (Kind.DraftPreview or Kind.Incoming)) { failure = "PLAYBACK_NOT_ACTIVE"; return StatusLocked(); }
            job.Revoke();
            phase = "Stopping";
        }
        await job.Work.ConfigureAwait(false);
        return Status();
    }

    /// <summary>
    /// Revokes everything, including the ready draft, then waits for the running job and every
    /// pending discard before recomputing the phase.
    /// </summary>
    public async Task<VoiceHostStatus> CancelAsync()
    {
        Task work;
        Task pending;
        lock (sync)
        {
            RevokeLocked();
            work = active?.Work ?? Task.CompletedTask;
            pending = cleanup;
        }
        await work.ConfigureAwait(false);
        await pending.ConfigureAwait(false);
        lock (sync) { SetRestingLocked(); return StatusLocked(); }
    }

    public async Task DrainAsync()
    {
        var status = await CancelAsync().ConfigureAwait(false);
        // Throws whenever a fault has latched, including one raised by an earlier job.
        lock (sync) if (unsafeState || status.Phase == "Faulted") throw new VoiceFailure("MEDIA_DRAIN_UNCONFIRMED", true);
    }

    /// <summary>
    /// All three capabilities are false in owner mode.
    /// </summary>
    public VoiceHostCapabilities Capabilities() => new(!ownerMode, !ownerMode, !ownerMode);
    /// <summary>
    /// A stale ready draft is revoked here as a side effect, which also schedules its discard.
    /// </summary>
    public VoiceHostStatus Status() { lock (sync) { if (ready is not null && !Current(ready.Client, ready.Epoch, ready.Generation, ready.Visibility, ready.Cid)) RevokeLocked(); return StatusLocked(); } }

    private VoiceHostStatus StatusLocked()
    {
        var eligible = Eligible(Volatile.Read(ref access)) && !unsafeState;
        var idle = active is null && cleanup.IsCompleted;
        var snapshot = ready;
        var running = active;
        // Uses the draft's recorded duration, or the running job's elapsed time capped at 120000
        // ms; a job still at 130 s shows 120000, and one not yet started shows 0.
        long duration = snapshot?.Draft.Metadata.DurationMs ?? (running is not null && running.Began > 0 ? Math.Min(120_000, (long)Stopwatch.GetElapsedTime(running.Began).TotalMilliseconds) : 0);
        // A running job reports the stored phase; otherwise the phase is recomputed like
        // SetRestingLocked, plus Stopping while a discard is pending.
        var current = running is not null ? phase : unsafeState ? "Faulted" : disposed || Volatile.Read(ref access).Closed ? "Closed" : !cleanup.IsCompleted ? "Stopping" : snapshot is null ? "Idle" : "Ready";
        var cid = snapshot?.Cid ?? running?.Cid;
        long bytes = snapshot?.Draft.Metadata.Bytes ?? 0;
        // Cancel does not require eligibility, so work can still be cancelled after access is
        // lost.
        bool canStart = eligible && idle && snapshot is null, canFinish = eligible && running?.Kind == Kind.Record,
            canCancel = running is not null || snapshot is not null || !cleanup.IsCompleted, canPreview = eligible && idle && snapshot is not null,
            canSend = eligible && idle && snapshot is not null, canPlay = eligible && idle && snapshot is null,
            canStop = running?.Kind is Kind.DraftPreview or Kind.Incoming;
        return new VoiceHostStatus(current, cid, duration, bytes, canStart, canFinish, canCancel, canPreview,
            canSend, canPlay, canStop, failure);
    }

    public async ValueTask DisposeAsync()
    {
        // Marks the snapshot closed and sets disposed, so Eligible fails for any later admission,
        // then drains; this can throw if a fault has latched.
        lock (sync) { disposed = true; Volatile.Write(ref access, Volatile.Read(ref access) with { Closed = true }); }
        await DrainAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Binds a draft to the client, epoch, generation, visibility and conversation that were
    /// current when it was recorded.
    /// </summary>
    private sealed record Ready(VoiceDraft Draft, DeviceClient Client, long Epoch, long Generation, long Visibility, string Cid);

    private enum Kind { Record, DraftPreview, Incoming, Send }

    /// <summary>
    /// Holds everything captured at admission, plus the mutable state shared between the job's work
    /// and the host.
    /// </summary>
    private sealed class Job(Kind kind, DeviceClient client, long epoch, long generation, long visibility, string cid, string? messageId)
    {
        internal readonly Kind Kind = kind;
        internal readonly DeviceClient Client = client;
        internal readonly long Epoch = epoch, Generation = generation, Visibility = visibility;
        internal readonly string Cid = cid;
        internal readonly string? MessageId = messageId;
        internal readonly CancellationTokenSource Cancel = new();
        /// <summary>
        /// Runs continuations asynchronously, so callers awaiting Started do not resume inline
        /// inside TrySetResult calls made under the lock.
        /// </summary>
        internal readonly TaskCompletionSource Started = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// CancelCallbacks holds the task returned by CancelAsync, which End awaits before
        /// disposing Cancel.
        /// </summary>
        internal Task Work = Task.CompletedTask, CancelCallbacks = Task.CompletedTask;
        internal IVoiceOperation? Session;
        internal VoiceDraft? Draft;
        internal int Revoked;
        /// <summary>
        /// Stopwatch timestamp taken once the operation started; 0 means not started.
        /// </summary>
        internal long Began;
        internal bool Ending;
        /// <summary>
        /// Only the first call proceeds; a disposed token source is tolerated, and the session, if
        /// any, is cancelled directly.
        /// </summary>
        internal void Revoke()
        {
            if (Interlocked.Exchange(ref Revoked, 1) != 0 || Ending) return;
            try { this.CancelCallbacks = Cancel.CancelAsync(); } catch (ObjectDisposedException) { }
            Volatile.Read(ref Session)?.Cancel();
        }
    }
}
