using System.Text.Json;

namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    /// <summary>Creates the long-poll client: no redirects, no cookies, its own clock.</summary>
    private void ConfigureMessagingWait(Uri endpoint, HttpMessageHandler? handler, TimeProvider? clock)
    {
        handler ??= new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
        waitHttp = new HttpClient(handler) { BaseAddress = endpoint, Timeout = Timeout.InfiniteTimeSpan };
        waitClock = clock ?? TimeProvider.System;
    }

    /// <summary>Cancels the running long-poll; resetCursor also forgets where the wait stood.</summary>
    private void CancelMessagingWait(bool resetCursor)
    {
        WaitOperation? running;
        lock (stateSync)
        {
            running = messagingWaitOperation;
            messagingWaitOperation = null!;
            messagingWaitEpoch++;
            if (resetCursor)
            {
                messagingWaitCursor = null;
                messagingWaitBacklog = false;
            }
        }
        try { running?.Cancellation.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    public void InterruptMessagingWait() => CancelMessagingWait(false);

    public void SetMessagingWaitChatVisible(bool visible)
    {
        lock (stateSync) waitChatVisible = visible;
    }

    public void SetMessagingWaitNativeForeground(bool foreground)
    {
        lock (stateSync) waitNativeForeground = foreground;
    }

    public Task<MessagingWaitView> WaitForMessagingChange(int milliseconds, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public Task<MessagingOverview> PrepareMessaging(CancellationToken ct) => throw new NotImplementedException("issue 5");

    public IReadOnlyList<MessagingChatSummary> ListChats() => throw new NotImplementedException("issue 5");

    public Task<MessagingChatSummary> OpenSavedMessages(CancellationToken ct) => throw new NotImplementedException("issue 5");

    public IReadOnlyList<LocalMessageView> LocalMessages(string conversationId) => throw new NotImplementedException("issue 5");

    public Task<MessagingContactPreview> LookupPreview(string username, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public Task<MessagingChatSummary> StartConversation(string username, string fingerprint, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public Task<MessagingSendResult> SendText(string conversationId, string text, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public static object GetEmojiCatalog() => throw new NotImplementedException("issue 5");

    public static RichMediaPack GetRichMediaCatalog() => throw new NotImplementedException("issue 5");

    public IReadOnlyList<MessageReactionView> GetReactions(string conversationId) => throw new NotImplementedException("issue 5");

    public Task<IReadOnlyList<MessageReactionView>> SetReaction(string conversationId, string targetMessageId, string? emoji, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public Task<MessagingSendResult> SendSticker(string conversationId, string pack, string item, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public Task<MessagingSendResult> SendAnimation(string conversationId, string pack, string item, CancellationToken ct) => throw new NotImplementedException("issue 5");

    public Task<MessagingSyncResult> SyncInbox(CancellationToken ct = default) => throw new NotImplementedException("issue 5");

    private Snapshot QueueContentCore(Snapshot snapshot, string messageId, string conversationId, string kind, JsonElement payload,
        Func<MessagingState, MessagingState>? extra) => throw new NotImplementedException("issue 5");

    private Task<Snapshot> FlushOutbox(Snapshot snapshot, CancellationToken ct) => throw new NotImplementedException("issue 5");

    private Task<Snapshot> FlushAcks(Snapshot snapshot, CancellationToken ct) => throw new NotImplementedException("issue 5");

    private static JsonElement UiPayload(MessagingLocalMessage message) => throw new NotImplementedException("issue 5");
}
