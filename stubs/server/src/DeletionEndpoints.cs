// Stands in for the messenger server: conversation erasure (ALARM and remote wipe) and message deletion for both
// devices, checking the signatures against the keys the devices enrolled with and queuing for offline peers.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Selsarex.Messenger;

namespace Selsarex.Stubs;

/// <summary>An accepted deletion command and the acknowledgements of the devices that applied it, by device.</summary>
public sealed record StubDeletion(MessageDeletionCommand Command, Dictionary<string, MessageDeletionAck> Applied);

public sealed partial class MessengerState
{
    /// <summary>Erasure commands by event id until their recipient acknowledges them.</summary>
    public Dictionary<string, ConversationErasure> ErasureQueue { get; } = [];
    /// <summary>The first erasure event of each erased conversation.</summary>
    public Dictionary<string, string> ErasedConversations { get; } = [];
    /// <summary>Each device's latest deletion capability; a device that never sent one does not support deletion.</summary>
    public Dictionary<string, MessageDeletionCapability> DeletionCapabilities { get; } = [];
    public Dictionary<string, StubDeletion> MessageDeletions { get; } = [];
    /// <summary>Deletion commands waiting for each device; its acknowledgement deletes the entry.</summary>
    public Dictionary<string, List<MessageDeletionCommand>> DeletionQueues { get; } = [];

    public List<MessageDeletionCommand> DeletionQueue(string deviceId) =>
        DeletionQueues.TryGetValue(deviceId, out var queue) ? queue : DeletionQueues[deviceId] = [];

    public ConversationErasure[] PendingErasures(string deviceId) =>
        [.. ErasureQueue.Values.Where(item => item.RecipientDeviceId == deviceId).Take(8)];

    partial void AddSyncExtras(StubDevice device, List<ConversationErasure> erasures, ref bool messageDeleteReady)
    {
        erasures.AddRange(PendingErasures(device.DeviceId));
        messageDeleteReady = true;
    }
}

public static class DeletionEndpoints
{
    /// <summary>How long a capability and a command stay usable, in seconds.</summary>
    const long Window = 120;

    public static void Map(RouteGroupBuilder api, RouteGroupBuilder authed, MessengerState state)
    {
        authed.MapPost("conversations/{cid}/erase", (HttpContext http, string cid, ConversationErasure command) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (Peer(state, cid, caller) is not { } peer) return NotFound();
                if (command.ConversationId != cid || command.SenderDeviceId != caller.DeviceId || command.RecipientDeviceId != peer ||
                    !ErasureProof.Verify(command, caller.PublicKey)) return MessengerState.Error("INVALID_PROOF");
                // A conversation is erased once; a repeat from either side gets the first event back.
                if (state.ErasedConversations.TryGetValue(cid, out var first)) return Results.Json(new ErasureReceipt(first, cid, true));
                state.ErasedConversations[cid] = command.EventId;
                state.ErasureQueue[command.EventId] = command;
                return Results.Json(new ErasureReceipt(command.EventId, cid, false));
            }
        });
        authed.MapGet("erasures", (HttpContext http) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync) return Results.Json(new ErasureBatch(state.PendingErasures(caller.DeviceId)));
        });
        authed.MapPost("erasures/ack", (HttpContext http, AckInboxRequest request) =>
        {
            var caller = MessengerState.Caller(http);
            if (request.Ids is null || request.Ids.Count > 8) return MessengerState.Error("INVALID_REQUEST");
            lock (state.Sync)
                return Results.Json(new InboxAckResult(request.Ids.Distinct().Count(id => state.ErasureQueue.TryGetValue(id, out var item) &&
                    item.RecipientDeviceId == caller.DeviceId && state.ErasureQueue.Remove(id))));
        });
        authed.MapPost("message-deletions/capability", (HttpContext http, MessageDeletionCapability capability) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (capability.DeviceId != caller.DeviceId || capability.ExpiresAt - capability.CreatedAt > Window ||
                    capability.ExpiresAt <= state.Now || capability.CreatedAt > state.Now + 300 ||
                    state.DeletionCapabilities.TryGetValue(caller.DeviceId, out var known) && known.CreatedAt > capability.CreatedAt ||
                    !MessageDeletionProof.Verify(capability, caller.PublicKey)) return MessengerState.Error("INVALID_PROOF");
                state.DeletionCapabilities[caller.DeviceId] = capability;
                return Results.Json(new MessageDeletionAvailability(1, true, capability.ExpiresAt));
            }
        });
        // Ready while the caller's capability lasts and the peer has ever declared support (it may be offline now).
        authed.MapGet("conversations/{cid}/message-deletions/availability", (HttpContext http, string cid) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (Peer(state, cid, caller) is not { } peer) return NotFound();
                var ready = Live(state, caller.DeviceId) is not null && state.DeletionCapabilities.ContainsKey(peer);
                return Results.Json(new MessageDeletionAvailability(1, ready, ready ? state.DeletionCapabilities[caller.DeviceId].ExpiresAt : 0));
            }
        });
        authed.MapPost("conversations/{cid}/message-deletions", (HttpContext http, string cid, MessageDeletionCommand command) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (Peer(state, cid, caller) is not { } peer) return NotFound();
                if (command.ConversationId != cid || command.ActorDeviceId != caller.DeviceId || command.OtherDeviceId != peer ||
                    !MessageDeletionProof.Verify(command, caller.PublicKey)) return MessengerState.Error("INVALID_MESSAGE_DELETE");
                // A resent event, or another event for a message already deleted, gets the first deletion back.
                var known = state.MessageDeletions.Values.FirstOrDefault(item => item.Command.EventId == command.EventId ||
                    item.Command.ConversationId == cid && item.Command.MessageId == command.MessageId);
                if (known is not null)
                    return known.Command.EventId != command.EventId || MessageDeletionProof.Digest(known.Command) == MessageDeletionProof.Digest(command)
                        ? Receipt(known, true) : MessengerState.Error("INVALID_MESSAGE_DELETE");
                // A command is accepted only inside the actor's availability window, and only when the peer supports deletion.
                if (Live(state, caller.DeviceId) is not { } capability || command.CreatedAt > capability.ExpiresAt || command.CreatedAt + Window < state.Now)
                    return MessengerState.Error("INVALID_MESSAGE_DELETE");
                if (!state.DeletionCapabilities.ContainsKey(peer)) return MessengerState.Error("MESSAGE_DELETE_PEER_UNSUPPORTED");
                var deletion = new StubDeletion(command, []);
                state.MessageDeletions[command.EventId] = deletion;
                state.DeletionQueue(peer).Add(command);
                // The message's envelope is not delivered any more if the peer has not fetched it yet.
                state.Inbox(peer).RemoveAll(item => item.MessageId == command.MessageId);
                return Receipt(deletion, false);
            }
        });
        authed.MapPost("message-deletions/poll", (HttpContext http, MessageDeletionPoll poll) =>
        {
            var caller = MessengerState.Caller(http);
            if (poll.ConversationIds is null || poll.ConversationIds.Count > 64) return MessengerState.Error("INVALID_REQUEST");
            lock (state.Sync)
                return Results.Json(new MessageDeletionBatch([.. state.DeletionQueue(caller.DeviceId)
                    .Where(item => poll.ConversationIds.Contains(item.ConversationId)).Take(8)]));
        });
        authed.MapPost("message-deletions/ack", (HttpContext http, MessageDeletionAck ack) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
            {
                if (ack.EventId is null || !state.MessageDeletions.TryGetValue(ack.EventId, out var deletion)) return NotFound();
                if (ack.DeviceId != caller.DeviceId || caller.DeviceId != deletion.Command.ActorDeviceId && caller.DeviceId != deletion.Command.OtherDeviceId ||
                    ack.EventDigest != MessageDeletionProof.Digest(deletion.Command) || !MessageDeletionProof.Verify(ack, caller.PublicKey))
                    return MessengerState.Error("INVALID_PROOF");
                deletion.Applied.TryAdd(caller.DeviceId, ack);
                state.DeletionQueue(caller.DeviceId).RemoveAll(item => item.EventId == ack.EventId);
                return Results.Json(new MessageDeletionAcknowledged(true));
            }
        });
        authed.MapGet("conversations/{cid}/message-deletions/{eventId}", (HttpContext http, string cid, string eventId) =>
        {
            var caller = MessengerState.Caller(http);
            lock (state.Sync)
                return Peer(state, cid, caller) is not null && state.MessageDeletions.TryGetValue(eventId, out var deletion) &&
                    deletion.Command.ConversationId == cid ? Receipt(deletion, false) : NotFound();
        });
    }

    /// <summary>The other device of conversation cid, when the caller is one of its two devices.</summary>
    static string? Peer(MessengerState state, string cid, StubDevice caller)
    {
        if (!state.Conversations.TryGetValue(cid, out var info)) return null;
        var (initiator, recipient) = (info.Initiator.Binding.DeviceId, info.Recipient.Binding.DeviceId);
        return caller.DeviceId == initiator ? recipient : caller.DeviceId == recipient ? initiator : null;
    }

    static MessageDeletionCapability? Live(MessengerState state, string deviceId) =>
        state.DeletionCapabilities.TryGetValue(deviceId, out var capability) && capability.ExpiresAt >= state.Now ? capability : null;

    static IResult Receipt(StubDeletion deletion, bool alreadyDeleted) =>
        Results.Json(new MessageDeletionReceipt(deletion.Command, alreadyDeleted, [.. deletion.Applied.Values]));

    static IResult NotFound() => MessengerState.Error("NOT_FOUND", StatusCodes.Status404NotFound);
}
