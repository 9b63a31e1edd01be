/*
 * Drives a client's account jobs through the bridge against the stub server: enrol, refresh,
 * logout and login, device recovery, locking, refused invites and keys, and token expiry or
 * revocation. Each test starts its own World, so no session or vault carries over between tests.
 * KeyOnly rebuilds a vault payload that holds only a private key and an optional device id; the
 * recovery and wrong-key cases load it into fresh peers. ManualClock is handed to World.Start so a
 * test can move time forward on demand.
 */
using System.Text.Json;

namespace Selsarex.Tests;

/// <summary>Account jobs through the bridge against the stub server.</summary>
public sealed class AccountTests
{
    [Fact]
    public async Task EnrollRefreshLogoutLoginAndRecover()
    {
        await using var world = await World.Start();
        var alice = await world.Enrolled("alice");
        var state = await alice.Call("refreshState");
        Assert.Equal("alice", state.GetProperty("displayName").GetString());

        await alice.Call("logout");
        // A ticket captured just now is used at once, the same step the lock test takes, before
        // the next calls are made.
        alice.Client.UnlockIfCurrent(alice.Client.CaptureUnlockTicket());
        // After logout, ready reports no session, and login with no arguments builds a new one
        // from the vault's key.
        Assert.False((await alice.Call("ready")).GetProperty("state").GetProperty("hasSession").GetBoolean());
        Assert.True((await alice.Call("login")).GetProperty("hasSession").GetBoolean());
        Assert.Equal("alice", (await alice.Call("refreshState")).GetProperty("displayName").GetString());

        // Only the device key kept: recovery finds the same device again.
        using var recovered = new Peer(world.Endpoint, KeyOnly(alice));
        Assert.True((await recovered.Call("recoverDevice")).GetProperty("hasSession").GetBoolean());
        // The device id read at the start is the one the recovered peer reports, so recovery
        // reused the device rather than enrolling a new one.
        Assert.Equal(state.GetProperty("deviceId").GetString(), (await recovered.Call("refreshState")).GetProperty("deviceId").GetString());
    }

    /// <summary>
    /// Parses the peer's vault JSON, which must be present because Read()! is parsed directly, and
    /// keeps only privateKey. It writes a new payload with deviceId as given and accessToken and
    /// username null. For example, KeyOnly(bob, aliceDevice) pairs bob's key with alice's device
    /// id.
    /// </summary>
    static byte[] KeyOnly(Peer peer, string? deviceId = null)
    {
        var key = JsonDocument.Parse(peer.Vault.Read()!).RootElement.GetProperty("privateKey").GetString();
        return JsonSerializer.SerializeToUtf8Bytes(new { privateKey = key, deviceId, accessToken = (string?)null, username = (string?)null });
    }

    [Fact]
    public async Task LockWithholdsRepliesUntilUnlock()
    {
        await using var world = await World.Start();
        var alice = await world.Enrolled("alice");
        await alice.Call("lock");
        // Send returns the raw reply, so the refusal's Ok flag and error text can be checked
        // instead of failing the call.
        var locked = await alice.Send("refreshState");
        Assert.False(locked.Ok);
        Assert.Equal("Приложение заблокировано", locked.Error);
        // ready still answers while locked and reports locked.ok as true.
        Assert.True((await alice.Call("ready")).GetProperty("locked").GetProperty("ok").GetBoolean());

        alice.Client.UnlockIfCurrent(alice.Client.CaptureUnlockTicket());
        Assert.Equal("alice", (await alice.Call("refreshState")).GetProperty("displayName").GetString());
    }

    [Fact]
    public async Task RefusesUnknownInviteAndWrongKey()
    {
        await using var world = await World.Start();
        var mallory = world.NewPeer();
        var reply = await mallory.Send("enroll", new { username = "mallory", invite = "never-issued" });
        Assert.Equal("INVALID_INVITE", reply.Code);

        // A device whose stored key differs from the one it enrolled with cannot answer the login challenge.
        var alice = await world.Enrolled("alice");
        // bob's key paired with alice's device id gives a vault that names a real device but
        // cannot sign for it.
        var other = await world.Enrolled("bob");
        var aliceDevice = (await alice.Call("refreshState")).GetProperty("deviceId").GetString();
        using var wrongKey = new Peer(world.Endpoint, KeyOnly(other, aliceDevice));
        Assert.Equal("INVALID_PROOF", (await wrongKey.Send("login")).Code);
    }

    [Fact]
    public async Task ExpiredOrRevokedTokenGivesUnauthorized()
    {
        var clock = new ManualClock();
        await using var world = await World.Start(clock);
        var alice = await world.Enrolled("alice");
        // Two hours is past the one-hour default SessionLifetime, so alice's token is no longer
        // live.
        clock.Advance(TimeSpan.FromHours(2));
        Assert.Equal("UNAUTHORIZED", (await alice.Send("refreshState")).Code);
        // The refused token is dropped locally, so the next call asks for a login instead.
        Assert.False((await alice.Call("ready")).GetProperty("state").GetProperty("hasSession").GetBoolean());

        // Revoked by logout: a copy of the vault made before it holds a dead token.
        await using var second = await World.Start();
        var bob = await second.Enrolled("bob");
        // The vault is copied before logout, so the stale peer starts with a token the server has
        // already dropped.
        var copy = bob.Vault.Read()!;
        await bob.Call("logout");
        using var stale = new Peer(second.Endpoint, copy);
        Assert.Equal("UNAUTHORIZED", (await stale.Send("refreshState")).Code);
    }
}

/// <summary>
/// Starts at the real UTC time when it is constructed and moves only when Advance is called, so
/// expiry is reached without waiting.
/// </summary>
public sealed class ManualClock : TimeProvider
{
    DateTimeOffset now = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => now;
    public void Advance(TimeSpan by) => now += by;
}
