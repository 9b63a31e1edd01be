using System.Text.Json;

namespace Selsarex.Tests;

/// <summary>Messaging jobs between two clients through the bridge, the stub server and the MLS stand-in.</summary>
public sealed class MessagingTests
{
    [Fact]
    public async Task ConversationCarriesTextReplyReactionAndSticker()
    {
        await using var world = await World.Start();
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        Assert.Equal("ready", (await alice.Call("listChats"))[0].GetProperty("state").GetString());

        var hello = (await alice.Call("sendText", new { conversationId = cid, text = "привет" })).GetProperty("messageId").GetString();
        Assert.Equal(1, (await bob.Call("syncInbox")).GetProperty("received").GetInt32());
        await bob.Call("sendReply", new { conversationId = cid, targetMessageId = hello, text = "и тебе", quote = (string?)null });
        await bob.Call("setReaction", new { conversationId = cid, targetMessageId = hello, emoji = "👍" });
        await bob.Call("sendSticker", new { conversationId = cid, pack = "selsarex-original-v1", item = "hello" });
        Assert.Equal(3, (await alice.Call("syncInbox")).GetProperty("received").GetInt32());

        foreach (var peer in new[] { alice, bob })
        {
            var messages = (await peer.Call("localMessages", new { conversationId = cid })).EnumerateArray().ToArray();
            Assert.Equal(["text", "text", "sticker"], messages.Select(m => m.GetProperty("kind").GetString()));
            Assert.Equal(hello, messages[1].GetProperty("payload").GetProperty("replyTo").GetProperty("id").GetString());
            var reactions = await peer.Call("getReactions", new { conversationId = cid });
            Assert.Equal("👍", reactions[0].GetProperty("reactions")[0].GetProperty("emoji").GetString());
        }
    }
}
