/*
 * Serves the page's voice-message actions by forwarding them to a WindowsVoiceHost, which exists
 * only when startup provided files. HandleAsync checks that the payload has exactly the expected
 * properties and that its ids are well formed. It then checks the native access state through
 * RequireNative or RequireUserAction, calls the host, and shapes the host status with PageStatus.
 * The RTC handoff is shared with calls: BeginRtc starts it, and while it is blocked native actions
 * are refused and the page sees Stopping or Faulted. Access is read through the handoff guard and
 * republished to the host on Refresh.
 */
using System.Text.Json;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsRecorded061;
using Selsarex.Messenger.WindowsVoiceHost061;

namespace Selsarex.Messenger.Windows;

internal sealed class WindowsVoiceUiBridge : IAsyncDisposable
{
    private readonly VoiceRtcHandoff rtcHandoff = new();
    private readonly bool ownerMode;
    private readonly System.Windows.Window window;
    private readonly Func<VoiceHostAccess> readNative;
    private readonly WindowsVoiceHost? host;
    private readonly WindowsVoiceStartup startup;
    public WindowsVoiceUiBridge(bool ownerMode, WindowsVoiceStartup startup, System.Windows.Window window, Func<VoiceHostAccess> readNative)
    {
        this.ownerMode = ownerMode; this.window = window; this.readNative = readNative; this.startup = startup;
        // ownerMode must be true exactly when startup is OwnerDisabled; any other combination
        // throws.
        if (ownerMode != (startup.State == VoiceStartupState.OwnerDisabled)) throw new ArgumentException("VOICE_STARTUP_MODE");
        var files = startup.Files;
        // Without files host stays null, and only capabilities and a Faulted status can be
        // answered.
        if (files is not null)
            host = new WindowsVoiceHost(ownerMode, files);
        Refresh();
    }
    internal static bool Handles(string action) => action is "voiceCapabilities" or "voiceStatus" or "voiceFinish" or "voiceCancel"
        or "voiceStart" or "voicePreview" or "voiceStop" or "voiceSend" or "voicePlay";
    private VoiceHostAccess Access()
    {
        return rtcHandoff.Guard(readNative());
    }

    public bool Busy
    {
        get
        {
            // && binds tighter than ||, so a blocked handoff makes the bridge busy even with no
            // host.
            return host is not null
                && host.Status().Phase is not "Idle" and not "Closed"
                || rtcHandoff.IsBlocked;
        }
    }

    public void Refresh() => host?.Publish(Access());

    public VoiceRtcHandoff.Session BeginRtc(
        string callId,
        string conversationId,
        long epoch)
    {
        var access = readNative();
        // Unlike RequireNative, a call does not need Focused or CallActive false, but it must
        // match the caller's epoch.
        if (ownerMode || access.Client is null || !access.Unlocked ||
            !access.Foreground || access.Closed || access.Epoch != epoch)
        {
            throw new InvalidOperationException("Откройте SELSAREX перед звонком.");
        }
        var session = rtcHandoff.Begin(
            callId,
            conversationId,
            epoch);
        // Republishes the access state so the host sees it after the handoff has begun.
        Refresh();
        return session;
    }

    public void Revoke()
    {
        var access = Access();
        // Publishes a locked, unfocused copy; the native state that readNative returns is
        // unchanged.
        host?.Publish(access with { Unlocked = false, Focused = false });
    }

    public Task CancelAsync() => host?.DrainAsync() ?? Task.CompletedTask;

    public async Task CancelForCallAsync()
    {
        if (host is null)
            return;
        await host.DrainAsync();
        // After draining, the host must be Idle, so a call does not start while a voice action
        // still holds resources.
        if (host.Status().Phase != "Idle")
            throw new InvalidOperationException("Возврат ресурсов голосового сообщения не подтверждён.");
    }

    public ValueTask DisposeAsync()
    {
        Revoke();
        return host?.DisposeAsync() ?? ValueTask.CompletedTask;
    }

    private static void Fields(JsonElement payload, params string[] fields)
    {
        // The property names must equal the listed fields exactly, in any order and compared
        // ordinally. For example, fields "conversationId" accepts {"conversationId":…} but rejects
        // an extra or a repeated property, and no fields means only {} passes.
        if (payload.ValueKind != JsonValueKind.Object || !payload.EnumerateObject().Select(p => p.Name)
                .Order(StringComparer.Ordinal).SequenceEqual(fields.Order(StringComparer.Ordinal)))
            throw new InvalidOperationException("Некорректный запрос голосового сообщения.");
    }

    private static string Id(JsonElement payload, string name)
    {
        // Fields has already ensured the property exists, so GetProperty does not fail here.
        var value = payload.GetProperty(name).ValueKind == JsonValueKind.String ? payload.GetProperty(name).GetString() : null;
        // Exactly 32 lowercase hex characters; an uppercase letter or any other length is
        // rejected.
        if (value is null || value.Length != 32 || value.Any(c => c is not (>= '0' and <= '9' or >= 'a' and <= 'f')))
            throw new InvalidOperationException("Некорректное сообщение или чат.");
        return value;
    }

    private VoiceHostAccess RequireNative()
    {
        // The handoff is checked first, so during a pending or failed call handoff nothing else is
        // evaluated.
        if (rtcHandoff.IsBlocked)
        {
            throw new InvalidOperationException(rtcHandoff.IsQuarantined
                ? "Возврат ресурсов звонка не подтверждён. Закройте предварительную версию."
                : "Дождитесь возврата ресурсов завершённого звонка.");
        }
        Refresh();
        var access = Access();
        // Stricter than BeginRtc: the window must also be focused and no call may be active.
        if (ownerMode || access.Client is null || !access.Unlocked || !access.Foreground || !access.Focused || access.Closed || access.CallActive)
            throw new InvalidOperationException("Откройте SELSAREX для переписки и завершите звонок.");
        access.Client.EnsureAttachmentMediaPriorityAllowed();
        return access;
    }

    /// <summary>
    /// Takes a UI visibility snapshot, confirms exactly one ready, unsaved chat with this id
    /// (SingleOrDefault throws on duplicates), then re-reads access. If the epoch, client or
    /// publishable visibility changed in between, or the window lost activation, it throws
    /// OperationCanceledException. It only ever returns true, which callers pass to the host.
    /// </summary>
    private bool RequireUserAction(string cid)
    {
        var native = RequireNative();
        var client = native.Client!;
        var visibility = client.CaptureUiVisibility();
        if (!window.IsActive)
            throw new InvalidOperationException("Откройте активное окно SELSAREX.");
        if (client.ListChats().SingleOrDefault(c => c.ConversationId == cid && c.State == "ready" && !c.IsSaved) is null)
            throw new InvalidOperationException("Чат больше недоступен для голосового сообщения.");
        var current = RequireNative();
        if (native.Epoch != current.Epoch || !ReferenceEquals(native.Client, current.Client) ||
            !client.CanPublishUi(visibility) || !window.IsActive)
        {
            throw new OperationCanceledException();
        }
        return true;
    }

    /// <summary>
    /// While the handoff is blocked, the host's phase and failure code are replaced; quarantine
    /// shows Faulted, otherwise Stopping.
    /// </summary>
    private object PageStatus(VoiceHostStatus value) => new
    {
        phase = rtcHandoff.IsQuarantined ? "Faulted"
            : rtcHandoff.IsBlocked ? "Stopping"
            : value.Phase,
        cid = value.Cid,
        durationMs = value.DurationMs,
        bytes = value.Bytes,
        canStart = value.CanStart,
        canFinish = value.CanFinish,
        canCancel = value.CanCancel,
        canPreview = value.CanPreview,
        canSend = value.CanSend,
        canPlay = value.CanPlay,
        canStop = value.CanStop,
        failureCode = rtcHandoff.IsBlocked
            ? rtcHandoff.IsQuarantined ? "RTC_SDK_HANDOFF_FAILED" : "RTC_SDK_HANDOFF_PENDING"
            : value.FailureCode
    };

    public async Task<object> HandleAsync(string action, JsonElement payload)
    {
        if (action == "voiceCapabilities")
        {
            Fields(payload);
            // Answered before the owner-mode and host checks, so capabilities are reported in
            // every mode.
            return new { schema = 1, voiceAvailable = host is not null, container = "audio/wav", maxSeconds = 120, maxBytes = WindowsVoiceFiles.MaxDraftBytes };
        }
        if (ownerMode) throw new InvalidOperationException("Голосовые сообщения доступны в SELSAREX для переписки.");
        if (host is null)
        {
            if (action == "voiceStatus")
            {
                Fields(payload);
                // With no host, the page gets a Faulted status that carries the startup failure
                // code.
                return PageStatus(new VoiceHostStatus(
                    "Faulted",
                    null,
                    0,
                    0,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    false,
                    startup.FailureCode));
            }
            throw new InvalidOperationException("Голосовые сообщения недоступны в этом запуске.");
        }
        Refresh();
        VoiceHostStatus result;
        switch (action)
        {
            case "voiceStatus":
                Fields(payload);
                return PageStatus(host.Status());
            case "voiceStart":
            {
                Fields(payload, "conversationId");
                var cid = Id(payload, "conversationId");
                // RequireUserAction runs as the argument, before StartAsync begins.
                result = await host.StartAsync(cid, RequireUserAction(cid));
                break;
            }
            case "voiceFinish":
                Fields(payload, "conversationId");
                // Finish needs only native access; no chat or window check is made.
                RequireNative();
                result = await host.FinishAsync(Id(payload, "conversationId"));
                break;
            case "voiceCancel":
                // Cancel and Stop run without any access check, so a draft can be stopped even
                // when locked or during a handoff.
                Fields(payload);
                result = await host.CancelAsync();
                break;
            case "voicePreview":
            {
                Fields(payload, "conversationId");
                var cid = Id(payload, "conversationId");
                result = await host.PreviewDraftAsync(cid, RequireUserAction(cid));
                break;
            }
            case "voiceStop":
                Fields(payload);
                result = await host.StopAsync();
                break;
            case "voiceSend":
            {
                Fields(payload, "conversationId");
                var cid = Id(payload, "conversationId");
                // The checks run before sending; their return value is not used here.
                RequireUserAction(cid);
                result = await host.SendAsync(cid);
                break;
            }
            case "voicePlay":
            {
                Fields(payload, "conversationId", "messageId");
                var cid = Id(payload, "conversationId");
                var id = Id(payload, "messageId");
                result = await host.PlayAsync(cid, id, RequireUserAction(cid));
                break;
            }
            default:
                throw new InvalidOperationException("Неизвестное действие голосового сообщения.");
        }
        return PageStatus(result);
    }
}
