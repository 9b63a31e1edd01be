using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.WindowsNotifications063;
using Selsarex.Stubs;

namespace Selsarex.Tests;

/// <summary>Vault bytes kept in memory, standing in for the platform store.</summary>
public sealed class MemoryVault : IDeviceVault
{
    byte[]? stored;
    public byte[]? Read() => stored?.ToArray();
    public void Write(byte[] value) => stored = value.ToArray();
    public void Delete() => stored = null;
}

/// <summary>One device: a vault, a DeviceClient against the stub server, and the bridge the page talks to.</summary>
public sealed class Peer : IDisposable
{
    public MemoryVault Vault { get; } = new();
    public DeviceClient Client { get; }
    public NotificationNativeBridge Bridge { get; }
    int nextId;

    public Peer(Uri server, byte[]? stored = null, HttpMessageHandler? wait = null)
    {
        if (stored is not null) Vault.Write(stored);
        Client = new DeviceClient(Vault, server, waitMessageHandler: wait);
        Bridge = new NotificationNativeBridge(Client, false);
    }

    /// <summary>Sends one page request {id, action, payload} and returns the reply.</summary>
    public Task<NativeReply> Send(string action, object? payload = null) =>
        Bridge.Handle(JsonSerializer.Serialize(new { id = ++nextId, action, payload = payload ?? new { } }));

    /// <summary>Sends a request that must succeed and returns its data as JSON.</summary>
    public async Task<JsonElement> Call(string action, object? payload = null)
    {
        var reply = await Send(action, payload);
        Assert.True(reply.Ok, $"{action}: {reply.Error}");
        return JsonSerializer.SerializeToElement(reply.Data, new JsonSerializerOptions(JsonSerializerDefaults.Web));
    }

    public void Dispose() => Client.Dispose();
}

/// <summary>A stub server with a set of invites, and enrolled peers on it.</summary>
public sealed class World : IAsyncDisposable
{
    readonly List<Peer> peers = [];
    public WebApplication Server { get; private init; } = null!;
    public Uri Endpoint => Server.BaseAddress();

    public static async Task<World> Start(TimeProvider? clock = null) => new()
    {
        Server = await StubServer.StartAsync(new() { Invites = ["invite-1", "invite-2", "invite-3"], Clock = clock ?? TimeProvider.System })
    };

    public Peer NewPeer(HttpMessageHandler? wait = null)
    {
        var peer = new Peer(Endpoint, wait: wait);
        peers.Add(peer);
        return peer;
    }

    /// <summary>A new device enrolled under username with the next unused invite.</summary>
    public async Task<Peer> Enrolled(string username)
    {
        var peer = NewPeer();
        await peer.Call("enroll", new { username, invite = $"invite-{peers.Count}" });
        return peer;
    }

    /// <summary>
    /// Two enrolled peers with a ready conversation: both prepare messaging, the first starts a
    /// conversation with the fingerprint lookupContact shows, the second syncs and confirms the first's.
    /// </summary>
    public async Task<(Peer First, Peer Second, string ConversationId)> Connected(string first, string second)
    {
        var a = await Enrolled(first);
        var b = await Enrolled(second);
        await a.Call("prepareMessaging");
        await b.Call("prepareMessaging");
        var fingerprint = (await a.Call("lookupContact", new { username = second })).GetProperty("fingerprint").GetString();
        var cid = (await a.Call("startConversation", new { username = second, fingerprint })).GetProperty("conversationId").GetString()!;
        await b.Call("syncInbox");
        var back = (await b.Call("lookupContact", new { username = first })).GetProperty("fingerprint").GetString();
        await b.Call("confirmContact", new { conversationId = cid, fingerprint = back });
        return (a, b, cid);
    }

    public async ValueTask DisposeAsync()
    {
        foreach (var peer in peers) peer.Dispose();
        await Server.DisposeAsync();
    }
}
