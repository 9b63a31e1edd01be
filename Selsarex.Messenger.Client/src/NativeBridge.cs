/*
 * Turns JSON action requests from the app's native side into DeviceClient calls and wraps each
 * outcome in a NativeReply. Handle caps and parses the request, lets messaging actions interrupt a
 * pending wait, and dispatches by action name through guards that split owner-mode actions from
 * messaging actions. It then withholds results when the UI visibility captured at entry no longer
 * allows publishing. Any exception except OutOfMemoryException becomes a failed reply with a
 * localized message and a failure code.
 */
using System.Text.Json;
using Selsarex.Messenger.Updates;

namespace Selsarex.Messenger.Client;

/// <summary>
/// ownerMode decides, for this instance's lifetime, which of the two guarded action groups can run;
/// with updates null, updateStatus falls back to an unconfigured status and the other update
/// actions fail.
/// </summary>
public sealed class NativeBridge(DeviceClient client, bool ownerMode, IUpdateActions? updates = null)
{
    public async Task<NativeReply> Handle(string value, CancellationToken ct = default)
    {
        // Declared outside the try so the catch can still echo the request id; it stays null when
        // parsing fails, and the reply then uses id 0.
        NativeRequest? request = null;
        // Captured before any work, so RequireUnlockedUi and the gate after dispatch both judge
        // the action against the UI state at entry rather than after it ran.
        var visibility = client.CaptureUiVisibility();
        try
        {
            // Length counts UTF-16 chars, so the limit is 16384 chars; larger input is rejected
            // before parsing and reports its message through the InvalidOperationException branch.
            if (value.Length > 16 * 1024)
                throw new InvalidOperationException("Слишком большой запрос");
            // Web defaults match camelCase property names case-insensitively; a literal JSON null
            // deserializes to null and becomes a JsonException, so it reports as a malformed
            // request.
            request = JsonSerializer.Deserialize<NativeRequest>(value, new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new JsonException();
            // These actions interrupt the pending messaging wait, the same call cancelSyncWait
            // makes; it happens before the owner-mode guard, so it runs even when the action
            // itself is then refused.
            if (request.Action is "sendText" or "deleteMessageForBoth" or "messageDeleteAvailability" or "sendReply"
                or "startCall" or "deleteLocalMessage" or "setContactFolders" or "startConversation" or "confirmContact"
                or "acceptCall" or "rejectCall" or "endCall" or "resumeAttachment" or "setReaction" or "sendSticker"
                or "sendAnimation")
                client.InterruptMessagingWait();
            // Each arm runs its action to completion before the visibility gate below; a missing
            // payload property throws KeyNotFoundException, which falls to the generic failure
            // message.
            object data = request.Action switch
            {
                "ready" => new { owner = ownerMode, version = ProductReleaseInfo.DisplayVersion, nativeCrypto = client.NativeCryptoAvailable, state = client.LocalState(false, true), update = updates?.Status },
                "updateStatus" => updates?.Status ?? new UpdateStatus("unconfigured", ProductReleaseInfo.NumericVersion, ProductReleaseInfo.VersionCode, null, null, 0, 0, null, false),
                "getUpdatePreferences" => OpenNativeUpdates().Preferences,
                "setUpdatePreferences" => await SetNativeUpdatePreferences(),
                "checkUpdate" => await NativeUpdates().CheckAsync(ct),
                "downloadUpdate" => await NativeUpdates().DownloadAsync(ct),
                "installUpdate" => await NativeUpdates().InstallAsync(ct),
                "refreshState" => await client.State(ct),
                "waitInbox" => await DenyNativeOwner(() => client.WaitForMessagingChange(20000, ct)),
                "setSyncWaitVisible" => DenyNativeOwner(() => { client.SetMessagingWaitChatVisible(request.Payload.GetProperty("visible").GetBoolean()); return new { ok = true }; }),
                "cancelSyncWait" => DenyNativeOwner(() => { client.InterruptMessagingWait(); return new { ok = true }; }),
                "prepareMessaging" => await DenyNativeOwner(() => client.PrepareMessaging(ct)),
                "listChats" => DenyNativeOwner(() => client.ListChats()),
                "openSavedMessages" => await DenyNativeOwner(() => client.OpenSavedMessages(ct)),
                "searchContacts" => await DenyNativeOwner(() => client.SearchContacts(Text("query"), request.Payload.TryGetProperty("limit", out var limit) ? limit.GetInt32() : 20, ct)),
                "localMessages" => DenyNativeOwner(() => client.LocalMessages(Text("conversationId"))),
                "lookupContact" => await DenyNativeOwner(() => client.LookupPreview(Text("username"), ct)),
                "startConversation" => await DenyNativeOwner(() => client.StartConversation(Text("username"), Text("fingerprint"), ct)),
                "confirmContact" => await DenyNativeOwner(() => client.AcceptInvitationAsync(Text("conversationId"), Text("fingerprint"), ct)),
                "sendText" => await DenyNativeOwner(() => client.SendText(Text("conversationId"), Text("text"), ct)),
                "messageActionCapabilities" => DenyNativeOwner(() => client.MessageActionCapabilities(false)),
                "sendReply" => await DenyNativeOwner(() => client.SendReply(Text("conversationId"), Text("targetMessageId"), Text("text"), request.Payload.TryGetProperty("quote", out var replyQuote) && replyQuote.ValueKind is not JsonValueKind.Null ? replyQuote.GetString() : null, ct)),
                "messageDeleteAvailability" => await DenyNativeOwner(() => client.MessageDeleteAvailability(Text("conversationId"), ct)),
                "deleteMessageForBoth" => await DenyNativeOwner(() => client.DeleteMessageForBoth(Text("conversationId"), Text("messageId"), ct)),
                "messageDeletionStatus" => await DenyNativeOwner(() => client.MessageDeletionStatus(Text("conversationId"), Text("eventId"), ct)),
                "deleteLocalMessage" => await DenyNativeOwner(() => client.DeleteLocalMessage(Text("conversationId"), Text("messageId"), ct)),
                "listContactFolders" => DenyNativeOwner(() => client.ListContactFolders()),
                "setContactFolders" => await DenyNativeOwner(() => client.SetContactFolders(JsonSerializer.Deserialize<ContactFolder[]>(request.Payload.GetProperty("folders"), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? throw new JsonException(), ct)),
                "emojiCatalog" => DenyNativeOwner(() => DeviceClient.GetEmojiCatalog()),
                "getReactions" => DenyNativeOwner(() => client.GetReactions(Text("conversationId"))),
                "setReaction" => await DenyNativeOwner(() => client.SetReaction(Text("conversationId"), Text("targetMessageId"), request.Payload.GetProperty("emoji").ValueKind is JsonValueKind.Null ? null : Text("emoji"), ct)),
                "richMediaCatalog" => DenyNativeOwner(() => DeviceClient.GetRichMediaCatalog()),
                "sendSticker" => await DenyNativeOwner(() => client.SendSticker(Text("conversationId"), Text("pack"), Text("item"), ct)),
                "sendAnimation" => await DenyNativeOwner(() => client.SendAnimation(Text("conversationId"), Text("pack"), Text("item"), ct)),
                "attachmentInfo" => DenyNativeOwner(() => client.GetAttachmentInfo(Text("messageId"))),
                "attachmentTransfers" => DenyNativeOwner(() => client.ListAttachmentTransfers()),
                "resumeAttachment" => await DenyNativeOwner(() => client.ResumeAttachment(Text("transferId"), null, ct)),
                "cancelAttachment" => DenyNativeOwner(() => { client.CancelAttachmentTransfer(Text("transferId")); return new { ok = true }; }),
                "discardAttachment" => await DenyNativeOwner(async () => new { ok = await client.DiscardAttachmentTransfer(Text("transferId"), ct) }),
                "syncInbox" => await DenyNativeOwner(async () =>
                {
                    // Snapshot of the data revision, so a change made during the sync or the call
                    // sync below still marks the result changed.
                    var before = client.DataRevision;
                    var result = await client.SyncInbox(ct);
                    // Calls are synced only when includeCalls is literally true; false, a string
                    // or an absent property all skip it and leave calls null.
                    var syncCalls = request.Payload.TryGetProperty("includeCalls", out var includeCalls) && includeCalls.ValueKind == JsonValueKind.True;
                    // The inbox was just synced, so the call sync skips its own inbox pass.
                    var calls = syncCalls ? await client.SyncCalls(ct, syncInbox: false) : null;
                    // Example: the sync reports Changed false, but DataRevision moves from 5 to 6
                    // during the call sync, so changed is still true.
                    return new { received = result.Received, pendingContacts = result.PendingContacts, pendingSend = result.PendingSend, skippedUnsupported = result.SkippedUnsupported, changed = result.Changed || client.DataRevision != before, calls };
                }),
                "listCalls" => DenyNativeOwner(() => client.ListCalls()),
                "syncCalls" => await DenyNativeOwner(() => client.SyncCalls(ct, syncInbox: true)),
                "startCall" => await DenyNativeOwner(() => client.StartCall(Text("conversationId"), request.Payload.GetProperty("video").GetBoolean(), ct)),
                "acceptCall" => await DenyNativeOwner(() => client.AcceptCall(Text("callId"), ct)),
                "rejectCall" => await DenyNativeOwner(() => client.RejectCall(Text("callId"), ct)),
                "endCall" => await DenyNativeOwner(() => client.EndCall(Text("callId"), ct)),
                "alarmStatus" => DenyNativeOwner(() => new { chats = client.ListAlarmChats() }),
                "setAlarmChats" => DenyNativeOwner(() => { client.SetAlarmChats(request.Payload.GetProperty("conversationIds").EnumerateArray().Select(x => x.GetString() ?? "").ToArray()); return new { chats = client.ListAlarmChats() }; }),
                "enroll" => ownerMode ? throw new InvalidOperationException("Владелец подключает устройство отдельным подтверждением.") : await Action(async () => { await client.Enroll(request.Payload.GetProperty("username").GetString() ?? "", request.Payload.GetProperty("invite").GetString() ?? "", ct); return client.LocalState(connected: true); }),
                "login" => await Action(async () => { await client.Login(ct); return client.LocalState(connected: true); }),
                "recoverDevice" => await Action(async () => { await client.RecoverDevice(ct); return client.LocalState(connected: true); }),
                "lock" => Action(() => { client.Lock(); return new { ok = true }; }),
                "unlock" => throw new InvalidOperationException("Введите пароль в локальном окне приложения."),
                "logout" => await Action(async () => { await client.Logout(ct); return new { ok = true }; }),
                "ownerStatus" => await OwnerAction(() => client.OwnerStatus(ct)),
                "ownerInvites" => await OwnerAction(() => client.OwnerInvites(ct)),
                "ownerMembers" => await OwnerAction(() => client.OwnerMembers(request.Payload.TryGetProperty("after", out var after) ? after.GetString() : null, request.Payload.TryGetProperty("limit", out var memberLimit) ? memberLimit.GetInt32() : 50, ct)),
                "issueInvite" => await OwnerAction(() => client.IssueInvite(request.Payload.GetProperty("uses").GetInt32(), request.Payload.GetProperty("hours").GetInt32(), ct)),
                "pairOwner" => await OwnerAction(() => client.PairOwner(ct)),
                "checkOwnerPairing" => await OwnerAction(() => client.CheckOwnerPairing(ct)),
                "resetOwnerPairing" => OwnerAction(() => { client.ResetOwnerPairing(); return client.LocalState(false, false); }),
                "approveOwnerDevice" => await OwnerAction(() => client.ApproveOwnerDevice(request.Payload.GetProperty("code").GetString() ?? "", ct)),
                "revokeInvite" => await OwnerAction(() => client.RevokeInvite(request.Payload.GetProperty("id").GetString() ?? "", ct)),
                _ => throw new InvalidOperationException("Неизвестное действие приложения"),
            };
            // These actions skip the lock gate and carry no visibility token, so locking, logging
            // out and update handling answer even while the UI is locked.
            var immediate = request.Action is "lock" or "logout" or "updateStatus" or "checkUpdate" or "downloadUpdate" or "installUpdate";
            // The action has already run at this point; when the captured visibility no longer
            // permits publishing, only its data is dropped.
            if (!immediate && !client.CanPublishUi(visibility))
            {
                // While locked, ready still succeeds but reveals only owner mode, version and a
                // locked flag, without native crypto, state or update status.
                if (request.Action == "ready")
                    return new(request.Id, true, new { owner = ownerMode, version = ProductReleaseInfo.DisplayVersion, state = new { locked = true } }, null);
                return new(request.Id, false, null, "Приложение заблокировано.");
            }
            return new(request.Id, true, data, null, immediate ? null : visibility);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // An AttachmentMediaPriorityException keeps its own text for any action; other
            // failures of attachment actions get transfer wording, with cancellation reported as a
            // pause; everything else maps by type, and HttpClient timeouts, thrown as
            // TaskCanceledException (an OperationCanceledException), get the
            // cancelled-or-timed-out text.
            var message = ex is AttachmentMediaPriorityException ? ex.Message
                : request?.Action is "attachmentInfo" or "attachmentTransfers" or "resumeAttachment" or "cancelAttachment" or "discardAttachment"
                    ? ex is OperationCanceledException ? "Передача файла приостановлена." : "Не удалось обработать вложение. Проверьте сеть и свободное место; незавершённую передачу можно повторить."
                    : ex switch
                {
                    HttpRequestException => "Не удалось подключиться к SELSAREX. Проверьте сеть.",
                    OperationCanceledException => "Операция отменена или сервер не ответил вовремя.",
                    JsonException => "Некорректный запрос приложения.",
                    InvalidOperationException or IOException => ex.Message,
                    ArgumentException => "Проверьте введённые данные.",
                    _ => "Не удалось выполнить действие.",
                };
            // The failure reply has no data and no visibility, plus a code that
            // DeviceClient.NativeFailureCode derives from the same exception.
            return new(request?.Id ?? 0, false, null, message, null, DeviceClient.NativeFailureCode(ex));
        }
        // Called only after request is parsed; a JSON null value yields an empty string, while a
        // missing property or a non-string value throws.
        string Text(string name) => request!.Payload.GetProperty(name).GetString() ?? "";
        // Checks the entry snapshot, so preference actions are refused up front while locked
        // instead of only having their result withheld.
        void RequireUnlockedUi()
        {
            if (!client.CanPublishUi(visibility))
                throw new InvalidOperationException("Сначала войдите в приложение.");
        }
        IUpdateActions NativeUpdates() => updates ?? throw new InvalidOperationException("Служба обновлений не настроена.");
        // getUpdatePreferences needs an unlocked UI, unlike checkUpdate and the other immediate
        // update actions.
        IUpdateActions OpenNativeUpdates()
        {
            RequireUnlockedUi();
            return NativeUpdates();
        }
        async Task<object> SetNativeUpdatePreferences()
        {
            RequireUnlockedUi();
            // The payload must hold exactly the three preference names, compared ordinally after
            // sorting, so a missing, extra, misspelled or differently cased name fails, as does a
            // duplicate: autoDownload twice plus autoInstall gives three names that sort to a
            // different sequence.
            var names = request!.Payload.EnumerateObject().Select(x => x.Name).ToArray();
            if (names.Length != 3 || !names.Order(StringComparer.Ordinal).SequenceEqual(new[] { "allowMeteredDownload", "autoDownload", "autoInstall" }))
                throw new InvalidOperationException("Некорректные настройки обновления.");
            var actions = NativeUpdates();
            return await actions.SetPreferencesAsync(new UpdatePreferences(
                request.Payload.GetProperty("autoDownload").GetBoolean(),
                request.Payload.GetProperty("autoInstall").GetBoolean(),
                request.Payload.GetProperty("allowMeteredDownload").GetBoolean()), ct);
        }
    }

    /// <summary>
    /// Pass-through wrappers with no mode check, used for actions open in both modes, such as
    /// login, lock and logout.
    /// </summary>
    private static Task<T> Action<T>(Func<Task<T>> action) => action();
    private static T Action<T>(Func<T> action) => action();
    /// <summary>
    /// Throws before invoking the delegate, so no client call happens outside owner mode; the throw
    /// is synchronous and lands in Handle's catch.
    /// </summary>
    private Task<T> OwnerAction<T>(Func<Task<T>> action)
    {
        if (!ownerMode)
            throw new InvalidOperationException("Откройте SELSAREX Owner");
        return action();
    }
    private T OwnerAction<T>(Func<T> action)
    {
        if (!ownerMode)
            throw new InvalidOperationException("Откройте SELSAREX Owner");
        return action();
    }
    /// <summary>
    /// Mirror of OwnerAction: messaging actions are refused in owner mode before the client is
    /// touched.
    /// </summary>
    private Task<T> DenyNativeOwner<T>(Func<Task<T>> action)
    {
        if (ownerMode)
            throw new InvalidOperationException("Откройте SELSAREX для переписки.");
        return action();
    }
    private T DenyNativeOwner<T>(Func<T> action)
    {
        if (ownerMode)
            throw new InvalidOperationException("Откройте SELSAREX для переписки.");
        return action();
    }
}
