namespace Selsarex.Messenger.Client;

public sealed partial class DeviceClient
{
    /// <summary>
    /// Deletes a message on both devices: the command is signed with this device's key and queued
    /// in the deletions outbox, then sent at once; the server's receipt hides the message here and
    /// the peer applies the same command on its next sync.
    /// </summary>
    public async Task<MessageDeletionView> DeleteMessageForBoth(string conversationId, string messageId, CancellationToken ct)
    {
        RequireId(conversationId);
        RequireId(messageId);
        using var timeout = MessagingTimeout(ct);
        await gate.WaitAsync(timeout.Token);
        try
        {
            var snapshot = Capture(false);
            RequireMessaging(snapshot);
            var state = Prepared(snapshot);
            var chat = DeletionChat(state, conversationId);
            var message = state.History.SingleOrDefault(x => x.ConversationId == conversationId && x.MessageId == messageId)
                ?? throw new InvalidOperationException("Сообщение не найдено.");
            if (!ReplyKind(message.Kind)) throw new InvalidOperationException("Удаление этого сообщения у обоих недоступно.");
            var local = Deletions(state);
            // A command still queued for this message is sent again rather than signed twice.
            var command = local.Outbox.FirstOrDefault(x => x.ConversationId == conversationId && x.MessageId == messageId);
            if (command is null)
            {
                if (local.Outbox.Length >= 64) throw new InvalidOperationException("Очередь удаления сообщений заполнена.");
                var own = state.OwnDevice.Binding.DeviceId;
                var peer = chat.Peer.Binding.DeviceId;
                using (var key = ImportKey(snapshot.Identity.PrivateKey))
                    command = MessageDeletionProof.Create(key, MessagingId(), conversationId, messageId, own, peer,
                        message.Direction == "outgoing" ? own : peer, MessagingNow);
                snapshot = CommitMessaging(snapshot, state with { MessageDeletions = local with { Outbox = [.. local.Outbox, command] } });
            }
            snapshot = await RegisterMessageDeletion(snapshot, timeout.Token);
            // Strict: a refused command is dropped and the refusal reaches the caller.
            await FlushMessageDeletions(snapshot, timeout.Token, true, command.EventId);
            return new MessageDeletionView(command.EventId, conversationId, messageId, "pending-peer", true, false, true);
        }
        finally { gate.Release(); }
    }
}
