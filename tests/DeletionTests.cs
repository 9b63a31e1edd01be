/*
 * Covers deleting a message for both sides or only locally, the alarm purge of marked chats,
 * erasing local data, and the refusal of forged, replayed and late delete commands. Delivered
 * sends a text and syncs the recipient; Ids reads messageId, or else conversationId, from any list
 * action; Messages lists one conversation. The forgery test reaches into the server's
 * MessengerState under its Sync lock to plant commands in bob's deletion queue.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selsarex.Messenger;
using Selsarex.Messenger.Client;
using Selsarex.Stubs;

namespace Selsarex.Tests;

/// <summary>Deleting messages, the ALARM purge and erasing local data, between clients through the stub server.</summary>
public sealed class DeletionTests
{
    /// <summary>
    /// Real time from the base provider plus By, which starts at zero.
    /// </summary>
    sealed class ShiftedClock : TimeProvider
    {
        public TimeSpan By;
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + By;
    }

    static async Task<string> Delivered(Peer from, Peer to, string cid, string text)
    {
        var id = (await from.Call("sendText", new { conversationId = cid, text })).GetProperty("messageId").GetString()!;
        await to.Call("syncInbox");
        return id;
    }

    /// <summary>
    /// Takes messageId when an entry has one and otherwise conversationId. GetProperty throws
    /// KeyNotFoundException on an entry with neither.
    /// </summary>
    static async Task<string?[]> Ids(Peer peer, string action, object? payload = null) =>
        [.. (await peer.Call(action, payload)).EnumerateArray().Select(x => (x.TryGetProperty("messageId", out var m) ? m : x.GetProperty("conversationId")).GetString())];

    static Task<string?[]> Messages(Peer peer, string cid) => Ids(peer, "localMessages", new { conversationId = cid });

    [Fact]
    public async Task Deleting_for_both_removes_the_message_on_both_sides()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        var id = await Delivered(alice, bob, cid, "удалить у обоих");
        Assert.Contains(id, await Messages(bob, cid));
        Assert.True((await alice.Call("messageDeleteAvailability", new { conversationId = cid })).GetProperty("ready").GetBoolean());
        // The event id is kept to read the deletion status after both sides have synced.
        var eventId = (await alice.Call("deleteMessageForBoth", new { conversationId = cid, messageId = id })).GetProperty("eventId").GetString();
        Assert.DoesNotContain(id, await Messages(alice, cid));
        await bob.Call("syncInbox");
        Assert.DoesNotContain(id, await Messages(bob, cid));
        await alice.Call("syncInbox");
        // "both-applied" appears only after bob's sync has applied the deletion and alice has
        // synced again.
        Assert.Equal("both-applied", (await alice.Call("messageDeletionStatus", new { conversationId = cid, eventId })).GetProperty("state").GetString());
    }

    [Fact]
    public async Task Deleting_locally_hides_the_message_on_this_side_only()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        var id = await Delivered(alice, bob, cid, "только у меня");
        Assert.True((await bob.Call("deleteLocalMessage", new { conversationId = cid, messageId = id })).GetProperty("deleted").GetBoolean());
        Assert.DoesNotContain(id, await Messages(bob, cid));
        Assert.Contains(id, await Messages(alice, cid));
    }

    [Fact]
    public async Task Alarm_purge_erases_the_marked_chat_on_both_sides_keeps_the_other_and_locks()
    {
        await using var world = await World.Start();
        var (alice, bob, marked) = await world.Connected("alice", "bob");
        var carol = await world.Enrolled("carol");
        // carol prepares messaging before alice looks her up; each side then checks the other's
        // fingerprint, so the second chat is fully confirmed.
        await carol.Call("prepareMessaging");
        var fingerprint = (await alice.Call("lookupContact", new { username = "carol" })).GetProperty("fingerprint").GetString();
        var kept = (await alice.Call("startConversation", new { username = "carol", fingerprint })).GetProperty("conversationId").GetString();
        await carol.Call("syncInbox");
        fingerprint = (await carol.Call("lookupContact", new { username = "alice" })).GetProperty("fingerprint").GetString();
        await carol.Call("confirmContact", new { conversationId = kept, fingerprint });
        // Only the chat with bob is marked; the chat with carol is left unmarked.
        await alice.Call("setAlarmChats", new { conversationIds = new[] { marked } });

        // As Program runs it once the fingerprint has confirmed the hold.
        var result = await alice.Client.PurgeForAlarmAsync(alice.Client.CaptureAlarmTicket(), null, default);
        Assert.Equal(new AlarmPurgeResult(1, 0, true), result);
        Assert.True(alice.Client.IsLocked);
        await bob.Call("syncInbox");
        Assert.DoesNotContain(marked, await Ids(bob, "listChats"));
        // alice's chat list can only be read again after unlocking, and it then holds only the
        // unmarked chat.
        alice.Client.Unlock();
        Assert.Equal(new[] { kept }, await Ids(alice, "listChats"));
        Assert.Contains(kept, await Ids(carol, "listChats"));
    }

    [Fact]
    public async Task Erasing_local_data_deletes_the_vault_data()
    {
        await using var world = await World.Start();
        var alice = await world.Enrolled("alice");
        // Erasing empties the vault, so Read returns null and later jobs fail.
        alice.Client.EraseLocal();
        Assert.Null(alice.Vault.Read());
        Assert.False((await alice.Send("refreshState")).Ok);
    }

    [Fact]
    public async Task Forged_replayed_and_late_deletions_are_refused_and_the_message_stays()
    {
        var clock = new ShiftedClock();
        await using var world = await World.Start(clock);
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        var server = world.Server.Services.GetRequiredService<MessengerState>();
        var first = await Delivered(alice, bob, cid, "первое");
        var kept = await Delivered(alice, bob, cid, "второе");
        var eventId = (await alice.Call("deleteMessageForBoth", new { conversationId = cid, messageId = first })).GetProperty("eventId").GetString()!;
        await bob.Call("syncInbox");
        string a, b;
        // a and b are the initiator and recipient device ids, read under the server's lock.
        lock (server.Sync) (a, b) = (server.Conversations[cid].Initiator.Binding.DeviceId, server.Conversations[cid].Recipient.Binding.DeviceId);
        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var key = ECDsa.Create();
        // alice's real key, imported from the PKCS#8 base64 stored in her vault.
        key.ImportPkcs8PrivateKey(Convert.FromBase64String(JsonDocument.Parse(alice.Vault.Read()!).RootElement.GetProperty("privateKey").GetString()!), out _);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Signed by a key that is not alice's; then alice's own signature over a known event id with another target.
        foreach (var command in new[] { MessageDeletionProof.Create(forger, MessengerState.NewId(), cid, kept, a, b, a, now),
                     MessageDeletionProof.Create(key, eventId, cid, kept, a, b, a, now) })
        {
            // Each command is planted alone and cleared after bob's failed sync, so one refusal
            // cannot hide the other.
            lock (server.Sync) server.DeletionQueue(b).Add(command);
            Assert.False((await bob.Send("syncInbox")).Ok);
            lock (server.Sync) server.DeletionQueue(b).Clear();
            Assert.Contains(kept, await Messages(bob, cid));
        }
        // Past alice's availability window the server refuses the command, and nothing is deleted.
        clock.By = TimeSpan.FromSeconds(200);
        Assert.False((await alice.Send("deleteMessageForBoth", new { conversationId = cid, messageId = kept })).Ok);
        Assert.Contains(kept, await Messages(alice, cid));
    }

    [Fact]
    public async Task Alarm_purge_with_a_ticket_older_than_the_marks_is_cancelled_and_keeps_the_data()
    {
        await using var world = await World.Start();
        var (alice, _, cid) = await world.Connected("alice", "bob");
        await alice.Call("setAlarmChats", new { conversationIds = new[] { cid } });
        // The ticket is taken while the chat is marked; clearing the marks afterwards makes it
        // stale.
        var ticket = alice.Client.CaptureAlarmTicket();
        await alice.Call("setAlarmChats", new { conversationIds = Array.Empty<string>() });
        // A stale ticket makes the purge throw AccessChangedException. The client stays unlocked
        // and the chat remains.
        await Assert.ThrowsAsync<AccessChangedException>(() => alice.Client.PurgeForAlarmAsync(ticket, null, default));
        Assert.False(alice.Client.IsLocked);
        Assert.Contains(cid, await Ids(alice, "listChats"));
    }
}
