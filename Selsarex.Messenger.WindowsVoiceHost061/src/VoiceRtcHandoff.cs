/*
 * Connects a Windows voice host to the messenger client and controls the hand-off of native call
 * resources to an RTC page. NativeVoiceBackend passes each voice operation to the device client,
 * the Windows voice session or the recorded-attachment helpers, and wraps sessions as
 * IVoiceOperation. VoiceRtcHandoff holds one Session at a time. Begin creates the session,
 * MarkGrantStarted records a grant and BeginStop arms teardown. DrainAsync then waits for native
 * operations and either confirms that no grant ever started or sends a teardown request and waits
 * for the acknowledgement, before it disposes the view and releases. All session state is guarded
 * by the owner's lock, and a failure quarantines the owner so that later Begin calls throw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsRecorded061;

namespace Selsarex.Messenger.WindowsVoiceHost061;

internal sealed class NativeVoiceBackend : IVoiceBackend
{
    public long CaptureVisibility(DeviceClient client) => client.CaptureUiVisibility();

    /// <summary>
    /// A conversation is current only if the UI may be published for the captured visibility and
    /// the client lists it as ready and not saved. The priority check runs after the visibility
    /// test and before the chat lookup.
    /// </summary>
    public bool Current(DeviceClient client, long visibility, string cid)
    {
        if (!client.CanPublishUi(visibility)) return false;
        client.EnsureAttachmentMediaPriorityAllowed();
        return client.ListChats().Any(c => c.ConversationId == cid && c.State == "ready" && !c.IsSaved);
    }

    public bool MessageCurrent(DeviceClient client, long visibility, string cid, string id) =>
        client.CanExportAttachment(id, cid, visibility);

    public IVoiceOperation Record(WindowsVoiceFiles files, Func<bool> current)
        => new Operation(WindowsVoiceSession.Record(files, current));

    public IVoiceOperation Play(VoicePreview preview, Func<bool> current)
        => new Operation(WindowsVoiceSession.Play(preview, current));

    public VoicePreview Copy(VoiceDraft draft, Func<bool> current) => DraftPreview.Copy(draft, current);

    public async Task Send(
        DeviceClient client,
        string cid,
        VoiceDraft draft,
        Func<bool> current,
        CancellationToken ct)
    {
        await WindowsRecordedAttachments.Send(client, cid, draft, current, null, ct).ConfigureAwait(false);
    }

    public Task<VoicePreview> Export(
        DeviceClient client,
        string cid,
        string id,
        WindowsVoiceFiles files,
        Func<bool> current,
        CancellationToken ct) =>
        WindowsRecordedAttachments.ExportForPreview(client, cid, id, files, current, null, ct);

    public void Discard(WindowsVoiceFiles files, VoiceDraft draft) => files.Discard(draft);

    public void Discard(WindowsVoiceFiles files, VoicePreview preview) => files.Discard(preview);

    /// <summary>
    /// Exposes a WindowsVoiceSession through IVoiceOperation by forwarding each member unchanged.
    /// </summary>
    private sealed class Operation(WindowsVoiceSession session) : IVoiceOperation
    {
        public Task Started => session.Started;
        public Task<VoiceCompletion> Completion => session.Completion;
        public void Finish() => session.Finish();
        public void Cancel() => session.Cancel();
    }
}

/// <summary>
/// Verified is true only together with SDK_RESOURCE_HANDOFF from ReleaseAfterViewDisposed. Failures
/// carry RTC_SDK_HANDOFF_TIMEOUT or RTC_SDK_HANDOFF_FAILED.
/// </summary>
public sealed record RtcSdkHandoffResult(bool Verified, string Code);

/// <summary>
/// Built by Session.Request with Type fixed to rtc.teardown, and passed to the send callback in
/// DrainCore.
/// </summary>
public sealed record RtcSdkTeardownRequest(
    string Type,
    string Nonce,
    string CallId,
    string ConversationId,
    long NativeEpoch,
    string SessionTicket,
    string TeardownTicket);

public sealed class VoiceRtcHandoff
{
    public const string Document = "https://selsarex-rtc.local/call.html";
    private readonly object sync = new();
    private Session? active;
    /// <summary>
    /// Only ever set to true in this class, so after one failure IsBlocked stays true and Begin
    /// throws.
    /// </summary>
    private bool quarantined;

    public bool IsBlocked { get { lock (sync) return active is not null || quarantined; } }
    public bool IsQuarantined { get { lock (sync) return quarantined; } }

    /// <summary>
    /// While a session is active or the owner is quarantined, the access is reported as if a call
    /// were active. Otherwise it is returned unchanged.
    /// </summary>
    public VoiceHostAccess Guard(VoiceHostAccess access) =>
        IsBlocked ? access with { CallActive = true } : access;

    /// <summary>
    /// Accepts only lowercase hex of the exact length. For example, "AB12" fails because it is
    /// uppercase, and null fails.
    /// </summary>
    private static bool IsHex(string? value, int length) =>
        value is not null && value.Length == length && value.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// 32 random bytes give a 64-character lowercase hex ticket, the same shape IsHex(value, 64)
    /// checks for page nonces.
    /// </summary>
    private static string Ticket() => Convert.ToHexStringLower(
        System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    public Session Begin(string callId, string conversationId, long nativeEpoch)
    {
        // Ids must be 32 lowercase hex characters and the epoch must lie between 0 and 2^53 − 1.
        // Validation runs before the lock, so bad input never reaches shared state.
        if (!IsHex(callId, 32) || !IsHex(conversationId, 32) || nativeEpoch is < 0 or > 9007199254740991L)
            throw new ArgumentException("Некорректный контекст передачи RTC.");
        lock (sync)
        {
            // A second Begin while a session is active, or after quarantine, throws
            // RTC_SDK_HANDOFF_PENDING.
            if (active is not null || quarantined)
                throw new InvalidOperationException("RTC_SDK_HANDOFF_PENDING");
            return active = new Session(this, callId, conversationId, nativeEpoch, Ticket());
        }
    }

    public sealed class Session
    {
        private readonly VoiceRtcHandoff owner;
        /// <summary>
        /// Resolves true once the handoff is acknowledged or verified as never granted, and false
        /// on failure. Continuations run asynchronously, so they never execute inline while the
        /// setter holds owner.sync.
        /// </summary>
        private readonly TaskCompletionSource<bool> sdkReturned = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly TaskCompletionSource<RtcSdkHandoffResult> completion =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        private string? nonce;
        private string? teardown;
        private bool stopping, nativeReturned, grantStarted, acknowledged, finished, failed;
        private Task<RtcSdkHandoffResult>? drain;
        private Task? actualNativeReturn;

        public string CallId { get; }
        public string ConversationId { get; }
        public long NativeEpoch { get; }
        public string SessionTicket { get; }

        internal Session(VoiceRtcHandoff owner, string callId, string conversationId, long epoch, string ticket)
        {
            this.owner = owner;
            CallId = callId;
            ConversationId = conversationId;
            NativeEpoch = epoch;
            SessionTicket = ticket;
        }

        /// <summary>
        /// Must be read under owner.sync, as every caller here does. A session stops being current
        /// once it fails, finishes or is no longer the owner's active session.
        /// </summary>
        private bool Current => owner.active == this && !failed && !finished;
        public Task<bool> SdkReturned => sdkReturned.Task;
        public Task<RtcSdkHandoffResult> Completion => completion.Task;
        /// <summary>
        /// Reflects the task DrainCore actually awaited rather than the nativeReturned flag, so it
        /// stays false until DrainAsync has started that task.
        /// </summary>
        public bool NativeOperationsHaveReturned { get { lock (owner.sync) return actualNativeReturn?.IsCompleted == true; } }

        public bool MarkGrantStarted()
        {
            lock (owner.sync)
            {
                // A grant cannot start once stopping has begun, so grantStarted is fixed when
                // teardown is armed.
                if (!Current || stopping) return false;
                grantStarted = true;
                return true;
            }
        }

        public void BeginStop(string? pageNonce)
        {
            lock (owner.sync)
            {
                if (!Current || stopping) return;
                // The nonce is checked before stopping is set, so a malformed nonce throws and
                // leaves the session running. A null nonce is accepted but later makes Request
                // throw.
                if (pageNonce is not null && !IsHex(pageNonce, 64)) throw new ArgumentException("Некорректный nonce RTC.");
                stopping = true;
                nonce = pageNonce;
                teardown = Ticket();
            }
        }

        public void NativeOperationsReturned()
        {
            lock (owner.sync)
            {
                // Ignored unless stopping, so native returns reported before BeginStop do not
                // count.
                if (Current && stopping) nativeReturned = true;
            }
        }

        public Task<RtcSdkHandoffResult> DrainAsync(
            Func<Task> nativeReturn,
            Func<RtcSdkTeardownRequest, Task<bool>> send,
            Action disposeView,
            TimeSpan? timeout = null)
        {
            // The first caller's callbacks and timeout win, and later calls get the same task. The
            // default deadline is eight seconds for the whole drain.
            lock (owner.sync)
                return drain ??= DrainCore(nativeReturn, send, disposeView, timeout ?? TimeSpan.FromSeconds(8));
        }

        private async Task<RtcSdkHandoffResult> DrainCore(
            Func<Task> nativeReturn,
            Func<RtcSdkTeardownRequest, Task<bool>> send,
            Action disposeView,
            TimeSpan timeout)
        {
            bool verified = false;
            try
            {
                // DrainCore starts inside the lock held by DrainAsync. Yielding first moves the
                // callbacks and awaits off that lock and lets DrainAsync return.
                await Task.Yield();
                using var deadline = new CancellationTokenSource(timeout);
                var nativeTask = nativeReturn();
                lock (owner.sync) actualNativeReturn = nativeTask;
                // One deadline covers native return, send and acknowledgement. When it fires,
                // WaitAsync throws OperationCanceledException, which maps to the timeout code.
                await nativeTask.WaitAsync(deadline.Token);
                NativeOperationsReturned();
                // If no grant ever started, the page has nothing to stop, so the teardown exchange
                // is skipped.
                if (!VerifyNeverGranted())
                {
                    var requested = await send(Request).WaitAsync(deadline.Token);
                    // A false from send, or a false SdkReturned set by Fail, becomes the generic
                    // failure code.
                    if (!requested || !await SdkReturned.WaitAsync(deadline.Token))
                        throw new InvalidOperationException();
                }
                verified = true;
            }
            catch (OperationCanceledException) { Fail("RTC_SDK_HANDOFF_TIMEOUT"); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { Fail("RTC_SDK_HANDOFF_FAILED"); }
            finally
            {
                // The view is disposed on every path, and a disposal error overrides an earlier
                // success.
                try { disposeView(); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    verified = false;
                    Fail("RTC_SDK_HANDOFF_FAILED");
                }
            }
            // Release happens only after disposal, and it returns false if the session failed in
            // the meantime.
            if (verified && !ReleaseAfterViewDisposed()) Fail("RTC_SDK_HANDOFF_FAILED");
            // Completion has been settled by ReleaseAfterViewDisposed or by Fail, so the caller
            // gets the same result as Completion.
            return await Completion;
        }

        public RtcSdkTeardownRequest Request
        {
            get
            {
                lock (owner.sync)
                {
                    // Throws unless stopping is set, native operations have returned and a page
                    // nonce was given. For example, a granted session stopped with BeginStop(null)
                    // fails the drain here.
                    if (!Current || !stopping || !nativeReturned || nonce is null)
                        throw new InvalidOperationException("RTC_SDK_HANDOFF_NOT_READY");
                    return new RtcSdkTeardownRequest(
                        "rtc.teardown", nonce, CallId, ConversationId, NativeEpoch, SessionTicket, teardown!);
                }
            }
        }

        public bool VerifyNeverGranted()
        {
            lock (owner.sync)
            {
                // Succeeds only when no grant ever started, and stands in for the page's
                // acknowledgement.
                if (!Current || !stopping || !nativeReturned || grantStarted) return false;
                acknowledged = true;
                sdkReturned.TrySetResult(true);
                return true;
            }
        }

        /// <summary>
        /// The page's answer to rtc.teardown: it echoes the page nonce and both tickets once its
        /// media is stopped. Only a granted session that is stopping, with native operations
        /// returned, accepts it.
        /// </summary>
        public bool AcknowledgeTeardown(string? pageNonce, string? sessionTicket, string? teardownTicket)
        {
            // IsHex rejects anything that is not 64 lowercase hex characters, so both byte arrays
            // are 64 bytes when they are compared in fixed time.
            static bool Same(string? value, string expected) => IsHex(value, 64) &&
                System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(value!), System.Text.Encoding.ASCII.GetBytes(expected));
            lock (owner.sync)
            {
                if (!Current || !stopping || !nativeReturned || !grantStarted || nonce is null ||
                    !Same(pageNonce, nonce) || !Same(sessionTicket, SessionTicket) || !Same(teardownTicket, teardown!))
                    return false;
                acknowledged = true;
                sdkReturned.TrySetResult(true);
                return true;
            }
        }

        public bool ReleaseAfterViewDisposed()
        {
            lock (owner.sync)
            {
                // Clearing active lets the next Begin proceed. This is the only path here that
                // frees the owner without quarantine.
                if (!Current || !nativeReturned || !acknowledged) return false;
                finished = true;
                owner.active = null;
                completion.TrySetResult(new RtcSdkHandoffResult(true, "SDK_RESOURCE_HANDOFF"));
                return true;
            }
        }

        private void FailLocked(string code)
        {
            if (!Current) return;
            failed = true;
            // Quarantine keeps the owner blocked, and active still points at this session.
            owner.quarantined = true;
            sdkReturned.TrySetResult(false);
            completion.TrySetResult(new RtcSdkHandoffResult(false, code));
        }

        public void Fail(string code = "RTC_SDK_HANDOFF_FAILED")
        {
            // Any code other than the timeout code becomes RTC_SDK_HANDOFF_FAILED. For example,
            // Fail("X") records RTC_SDK_HANDOFF_FAILED.
            lock (owner.sync)
                FailLocked(code == "RTC_SDK_HANDOFF_TIMEOUT" ? code : "RTC_SDK_HANDOFF_FAILED");
        }
    }
}

[JsonConverter(typeof(AttachmentCapabilityConverter<VoiceHostAccess>))]
public sealed record VoiceHostAccess(
    DeviceClient Client,
    long Epoch,
    bool Unlocked,
    bool Foreground,
    bool Focused,
    bool Closed,
    bool CallActive)
{
    /// <summary>
    /// Returns fixed text, so logging the record never prints the client or the flags.
    /// </summary>
    public override string ToString() => "VoiceHostAccess(<native snapshot>)";
}
