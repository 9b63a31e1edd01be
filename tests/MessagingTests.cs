/*
 * Drives two enrolled peers through page-style bridge requests against the stub server, checking
 * messaging end to end: text, replies, reactions, stickers and animations, saved messages, contact
 * folders, clipboard copy, long-poll waiting, fingerprint confirmation, redelivery, and size and
 * queue limits. Each test starts its own World, so server state and invites never carry over
 * between tests. World.Connected gives most tests a conversation both sides have confirmed.
 * Assertions read the JSON data that each Call returns after it has checked the reply succeeded.
 */
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selsarex.Messenger.Client;
using Selsarex.Stubs;

namespace Selsarex.Tests;

/// <summary>Messaging jobs between two clients through the bridge, the stub server and the MLS stand-in.</summary>
public sealed class MessagingTests
{
    [Fact]
    public async Task ConversationCarriesTextReplyReactionAndRichMedia()
    {
        await using var world = await World.Start();
        // Connected leaves both sides confirmed, so listChats reports the conversation as ready
        // straight away.
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        Assert.Equal("ready", (await alice.Call("listChats"))[0].GetProperty("state").GetString());

        // Alice's message id is kept because bob's reply and reaction both target it.
        var hello = (await alice.Call("sendText", new { conversationId = cid, text = "привет" })).GetProperty("messageId").GetString();
        await alice.Call("sendAnimation", new { conversationId = cid, pack = "selsarex-original-v1", item = "wave" });
        // Bob's sync receives exactly the two items alice sent: the text and the animation.
        Assert.Equal(2, (await bob.Call("syncInbox")).GetProperty("received").GetInt32());
        // The emoji and sticker come from the catalogs, since the limits test shows that items
        // outside the set are refused.
        var emoji = (await bob.Call("emojiCatalog")).GetProperty("items")[0].GetString();
        var sticker = (await bob.Call("richMediaCatalog")).GetProperty("stickers")[0].GetProperty("id").GetString();
        await bob.Call("sendReply", new { conversationId = cid, targetMessageId = hello, text = "и тебе", quote = (string?)null });
        await bob.Call("setReaction", new { conversationId = cid, targetMessageId = hello, emoji });
        await bob.Call("sendSticker", new { conversationId = cid, pack = "selsarex-original-v1", item = sticker });
        // Alice receives three items: the reply, the reaction and the sticker. The reaction does
        // not become a message, as the four-kind list below shows.
        Assert.Equal(3, (await alice.Call("syncInbox")).GetProperty("received").GetInt32());

        // Both devices must end with the same history, so each sender also keeps its own messages
        // locally.
        foreach (var peer in new[] { alice, bob })
        {
            var messages = (await peer.Call("localMessages", new { conversationId = cid })).EnumerateArray().ToArray();
            Assert.Equal(["text", "animation", "text", "sticker"], messages.Select(m => m.GetProperty("kind").GetString()));
            // Index 2 is bob's reply, and its payload points back to hello.
            Assert.Equal(hello, messages[2].GetProperty("payload").GetProperty("replyTo").GetProperty("id").GetString());
            var reactions = await peer.Call("getReactions", new { conversationId = cid });
            Assert.Equal(emoji, reactions[0].GetProperty("reactions")[0].GetProperty("emoji").GetString());
        }
        // A null emoji clears the reaction, and once alice syncs that change her reaction list is
        // empty.
        await bob.Call("setReaction", new { conversationId = cid, targetMessageId = hello, emoji = (string?)null });
        await alice.Call("syncInbox");
        Assert.Equal(0, (await alice.Call("getReactions", new { conversationId = cid })).GetArrayLength());
    }

    [Fact]
    public async Task ContactsSavedMessagesFoldersAndCopy()
    {
        await using var world = await World.Start();
        var (alice, _, cid) = await world.Connected("alice", "bob");
        // The prefix "bo" finds bob, and he is messagingReady because he prepared messaging in
        // Connected.
        var found = (await alice.Call("searchContacts", new { query = "bo" })).GetProperty("users")[0];
        Assert.Equal("bob", found.GetProperty("username").GetString());
        Assert.True(found.GetProperty("messagingReady").GetBoolean());
        var preview = await alice.Call("lookupContact", new { username = "bob" });
        // Alice pinned bob's fingerprint when she started the conversation, so the preview reports
        // it as pinned and unchanged.
        Assert.True(preview.GetProperty("previouslyPinned").GetBoolean());
        Assert.False(preview.GetProperty("keyChanged").GetBoolean());

        // Sending into the saved-messages conversation reports the status "saved", and the note
        // can be read back from localMessages.
        var saved = (await alice.Call("openSavedMessages")).GetProperty("conversationId").GetString();
        var note = await alice.Call("sendText", new { conversationId = saved, text = "заметка" });
        Assert.Equal("saved", note.GetProperty("status").GetString());
        // The saved chat is listed first, with isSaved set.
        Assert.True((await alice.Call("listChats"))[0].GetProperty("isSaved").GetBoolean());
        Assert.Equal("заметка", (await alice.Call("localMessages", new { conversationId = saved }))[0].GetProperty("payload").GetProperty("text").GetString());
        Assert.True((await alice.Call("messageActionCapabilities")).GetProperty("selectText").GetBoolean());
        // The last argument captures the copied text, so the test sees exactly what Copy would put
        // on the clipboard. Only the selected substring of the note is copied.
        string? copied = null;
        NativeMessageClipboard.Copy(alice.Client, false, JsonSerializer.SerializeToElement(new
        { conversationId = saved, messageId = note.GetProperty("messageId").GetString(), selection = "метк" }), () => true, text => copied = text);
        Assert.Equal("метк", copied);

        // The folder id is a GUID in "N" format, 32 hex digits with no dashes. Listing the folders
        // returns the bob conversation it was given.
        var folder = new { id = Guid.NewGuid().ToString("N"), name = "Работа", conversationIds = new[] { cid } };
        await alice.Call("setContactFolders", new { folders = new[] { folder } });
        Assert.Equal(cid, (await alice.Call("listContactFolders"))[0].GetProperty("conversationIds")[0].GetString());
    }

    [Fact]
    public async Task WaitInboxWakesOnNewMessageAndCancels()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        // Waiting is enabled first. The first waitInbox runs to completion, so the next wait is
        // the one that alice's message must wake.
        await bob.Call("setSyncWaitVisible", new { visible = true });
        await bob.Call("waitInbox");
        // This call is not awaited: the wait stays pending while alice sends, then reports
        // changed.
        var wait = bob.Call("waitInbox");
        await alice.Call("sendText", new { conversationId = cid, text = "есть кто?" });
        Assert.True((await wait).GetProperty("changed").GetBoolean());

        // cancelSyncWait ends a pending wait, which then reports cancelled.
        var pending = bob.Call("waitInbox");
        await bob.Call("cancelSyncWait");
        Assert.True((await pending).GetProperty("cancelled").GetBoolean());
    }

    [Fact]
    public async Task WrongFingerprintRefusedAndUnconfirmedChatHoldsMessages()
    {
        await using var world = await World.Start();
        // The peers are set up by hand instead of through Connected, so the test can stop before
        // bob confirms.
        var alice = await world.Enrolled("alice");
        var bob = await world.Enrolled("bob");
        await alice.Call("prepareMessaging");
        await bob.Call("prepareMessaging");
        var bobKey = (await alice.Call("lookupContact", new { username = "bob" })).GetProperty("fingerprint").GetString();
        // A fingerprint other than the one lookupContact showed is refused, and no conversation
        // starts.
        Assert.False((await alice.Send("startConversation", new { username = "bob", fingerprint = new string('0', 64) })).Ok);
        var cid = (await alice.Call("startConversation", new { username = "bob", fingerprint = bobKey })).GetProperty("conversationId").GetString();
        // Alice can send before bob confirms, and her message is held for him.
        await alice.Call("sendText", new { conversationId = cid, text = "до подтверждения" });

        // Bob's sync reports one contact awaiting his confirmation.
        Assert.Equal(1, (await bob.Call("syncInbox")).GetProperty("pendingContacts").GetInt32());
        Assert.Equal("Переписка ещё не готова: дождитесь подтверждения собеседника.", (await bob.Send("sendText", new { conversationId = cid, text = "рано" })).Error);
        // Confirming with bob's own fingerprint fails, because confirmation needs alice's
        // fingerprint.
        Assert.False((await bob.Send("confirmContact", new { conversationId = cid, fingerprint = bobKey })).Ok);
        var aliceKey = (await bob.Call("lookupContact", new { username = "alice" })).GetProperty("fingerprint").GetString();
        await bob.Call("confirmContact", new { conversationId = cid, fingerprint = aliceKey });
        // Only after confirmation does sync deliver the earlier message, so received is 1.
        Assert.Equal(1, (await bob.Call("syncInbox")).GetProperty("received").GetInt32());
        Assert.Equal("до подтверждения", (await bob.Call("localMessages", new { conversationId = cid }))[0].GetProperty("payload").GetProperty("text").GetString());
    }

    [Fact]
    public async Task RedeliveredItemAppliedOnce()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        // The test reaches into the stub server's MessengerState to read and change bob's queue
        // directly.
        var server = world.Server.Services.GetRequiredService<MessengerState>();
        // refreshState returns bob's device id, which is the key of his server inbox.
        var bobDevice = (await bob.Call("refreshState")).GetProperty("deviceId").GetString()!;
        await alice.Call("sendText", new { conversationId = cid, text = "один раз" });
        // Exactly one item is queued for bob before he syncs.
        var item = server.Inbox(bobDevice).Single();
        await bob.Call("syncInbox");
        // The acknowledgement got lost: the server delivers the same item again.
        lock (server.Sync) server.Inbox(bobDevice).Add(item);
        // The duplicate is taken off the server inbox but is neither counted nor stored a second
        // time.
        Assert.Equal(0, (await bob.Call("syncInbox")).GetProperty("received").GetInt32());
        Assert.Single((await bob.Call("localMessages", new { conversationId = cid })).EnumerateArray());
        Assert.Empty(server.Inbox(bobDevice));
    }

    [Fact]
    public async Task TextOutboxAndCatalogLimitsRefused()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        // A text of 8193 characters is refused with the generic input-check error.
        Assert.Equal("Проверьте введённые данные.", (await alice.Send("sendText", new { conversationId = cid, text = new string('a', 8193) })).Error);
        var hello = (await alice.Call("sendText", new { conversationId = cid, text = "привет" })).GetProperty("messageId").GetString();
        Assert.Equal("Такой реакции нет в наборе.", (await alice.Send("setReaction", new { conversationId = cid, targetMessageId = hello, emoji = "🦄" })).Error);
        Assert.Equal("Такого стикера нет в наборе.", (await alice.Send("sendSticker", new { conversationId = cid, pack = "selsarex-original-v1", item = "unicorn" })).Error);

        // Bob's queue is full: alice's messages stay in her outbox until it holds 64.
        var server = world.Server.Services.GetRequiredService<MessengerState>();
        // Bob's inbox already holds hello, so with a quota of 1 each send stays in alice's outbox
        // and reports "queued".
        server.InboxQuota = 1;
        for (var i = 0; i < 64; i++)
            Assert.Equal("queued", (await alice.Call("sendText", new { conversationId = cid, text = $"№{i}" })).GetProperty("status").GetString());
        // The 65th send is refused because the outbox already holds 64 messages.
        Assert.Equal("Очередь отправки заполнена. Дождитесь связи с сервером.", (await alice.Send("sendText", new { conversationId = cid, text = "ещё" })).Error);
        // Raising the quota lets alice's next sync flush the outbox, leaving pendingSend at 0.
        server.InboxQuota = 256;
        Assert.Equal(0, (await alice.Call("syncInbox")).GetProperty("pendingSend").GetInt32());
        // Bob receives 65 items: hello plus the 64 that were queued.
        Assert.Equal(65, (await bob.Call("syncInbox")).GetProperty("received").GetInt32());
    }
}
