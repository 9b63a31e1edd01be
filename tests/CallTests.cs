/*
 * Runs calls between two clients through the bridge and the stub server, and drives the call
 * page's native side through its message protocol. Ringing connects alice and bob and starts an
 * audio call; State reads the first entry that syncCalls returns. Page opens a
 * WindowsNativeRtcSession, records the bootstrap nonce, answers teardown with an acknowledgement
 * and stores the grant that join delivers. ShiftedClock moves the server's time to reach the
 * missed state. LeaseRewrite edits /token responses so the client must refuse a lease that names
 * another device or room.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.NativeRtc;
using Selsarex.Messenger.WindowsVoiceHost061;

namespace Selsarex.Tests;

/// <summary>Calls between two clients through the bridge, the stub server and the MLS stand-in; the call page through the native protocol.</summary>
public sealed class CallTests
{
    /// <summary>
    /// Every page message in these tests is sent as coming from this document.
    /// </summary>
    const string Document = DeviceClient.TrustedRtcDocument;

    /// <summary>A call window's native side with a page that answers rtc.teardown the way call.js does.</summary>
    internal sealed class Page
    {
        /// <summary>
        /// The page's handoff, its session, the grant given on join, and whether the stop callback
        /// has fired.
        /// </summary>
        public readonly VoiceRtcHandoff Handoff = new();
        public WindowsNativeRtcSession Session = null!;
        public JsonElement Grant;
        public bool Stopped;

        public static async Task<Page> Open(DeviceClient client, string callId, string cid)
        {
            var page = new Page();
            string? nonce = null;
            // The callbacks receive messages sent to the page, the grant JSON, a callback left
            // empty here, and the stop signal. The grant is cloned so it outlives its
            // JsonDocument.
            page.Session = new WindowsNativeRtcSession(client, callId, page.Handoff.Begin(callId, cid, 0), json =>
            {
                var message = JsonNode.Parse(json)!;
                // The join below reads this nonce. If no bootstrap arrived it stays null, and the
                // interpolated join then carries an empty string.
                if ((string?)message["type"] == "rtc.bootstrap") nonce = (string?)message["nonce"];
                if ((string?)message["type"] == "rtc.teardown")
                    _ = page.Session.OnPageMessage(Document, new JsonObject { ["type"] = "rtc.teardown.ack", ["nonce"] = message["nonce"]!.DeepClone(),
                        ["sessionTicket"] = message["sessionTicket"]!.DeepClone(), ["teardownTicket"] = message["teardownTicket"]!.DeepClone() }.ToJsonString());
            }, grant => page.Grant = JsonDocument.Parse(grant).RootElement.Clone(), () => { }, () => page.Stopped = true);
            // hello is sent before join, because join uses the nonce taken from the bootstrap
            // message.
            await page.Session.OnPageMessage(Document, """{"type":"rtc.hello"}""");
            await page.Session.OnPageMessage(Document, $$"""{"type":"rtc.join","nonce":"{{nonce}}"}""");
            return page;
        }
    }

    static async Task<(Peer Alice, Peer Bob, string Cid, string CallId)> Ringing(World world)
    {
        var (alice, bob, cid) = await world.Connected("alice", "bob");
        var call = await alice.Call("startCall", new { conversationId = cid, video = false });
        Assert.Equal("ringing", call.GetProperty("state").GetString());
        return (alice, bob, cid, call.GetProperty("callId").GetString()!);
    }

    /// <summary>
    /// Reads element [0] only, so it is only meaningful while the peer has a single call.
    /// </summary>
    static async Task<string> State(Peer peer) => (await peer.Call("syncCalls"))[0].GetProperty("state").GetString()!;

    [Fact]
    public async Task CallRingsIsAcceptedJoinsOneRoomWithOneKeyAndEnds()
    {
        await using var world = await World.Start();
        var (alice, bob, cid, id) = await Ringing(world);
        var incoming = (await bob.Call("syncCalls"))[0];
        // bob's copy of the call has the same id, is still ringing, and is flagged as incoming.
        Assert.Equal((id, "ringing", true), (incoming.GetProperty("callId").GetString(), incoming.GetProperty("state").GetString(), incoming.GetProperty("incoming").GetBoolean()));
        Assert.Equal("accepted", (await bob.Call("acceptCall", new { callId = id })).GetProperty("state").GetString());
        Assert.Equal("accepted", await State(alice));

        var alicePage = await Page.Open(alice.Client, id, cid);
        var bobPage = await Page.Open(bob.Client, id, cid);
        // Both sides join the same room URL and share one 32-byte key, but each gets its own
        // token.
        Assert.Equal(alicePage.Grant.GetProperty("url").GetString(), bobPage.Grant.GetProperty("url").GetString());
        Assert.EndsWith("selsarex-own-" + id, bobPage.Grant.GetProperty("url").GetString());
        Assert.Equal(32, alicePage.Grant.GetProperty("keyBytes").GetBytesFromBase64().Length);
        Assert.Equal(alicePage.Grant.GetProperty("keyBytes").GetString(), bobPage.Grant.GetProperty("keyBytes").GetString());
        Assert.NotEqual(alicePage.Grant.GetProperty("token").GetString(), bobPage.Grant.GetProperty("token").GetString());

        Assert.Equal("ended", (await alice.Call("endCall", new { callId = id })).GetProperty("state").GetString());
        // bob learns of the end through his next sync.
        Assert.Equal("ended", await State(bob));
        Assert.Equal("ended", (await alice.Call("listCalls"))[0].GetProperty("state").GetString());
    }

    [Fact]
    public async Task PageHangupTearsDownThroughTheAcknowledgedHandoff()
    {
        await using var world = await World.Start();
        var (alice, bob, cid, id) = await Ringing(world);
        await bob.Call("syncCalls");
        await bob.Call("acceptCall", new { callId = id });
        var page = await Page.Open(bob.Client, id, cid);
        Assert.True(page.Grant.TryGetProperty("keyBytes", out _));

        // The hangup fires the stop callback at once, before StopAsync is called.
        await page.Session.OnPageMessage(Document, """{"type":"rtc.hangup"}""");
        Assert.True(page.Stopped);
        var result = await page.Session.StopAsync(() => { });
        // A successful handoff reports true with "SDK_RESOURCE_HANDOFF" and leaves the handoff
        // unblocked.
        Assert.Equal(new RtcSdkHandoffResult(true, "SDK_RESOURCE_HANDOFF"), result);
        Assert.False(page.Handoff.IsBlocked);
        Assert.Equal("ended", await State(alice));
    }

    [Fact]
    public async Task CallIsRejected()
    {
        await using var world = await World.Start();
        var (alice, bob, _, id) = await Ringing(world);
        Assert.Equal("ringing", await State(bob));
        Assert.Equal("rejected", (await bob.Call("rejectCall", new { callId = id })).GetProperty("state").GetString());
        Assert.Equal("rejected", await State(alice));
    }

    /// <summary>The server's clock: real time plus a shift, so what the clients stamp stays in range.</summary>
    sealed class ShiftedClock : TimeProvider
    {
        /// <summary>
        /// Starts at zero, so the clock follows real time until a test sets a shift.
        /// </summary>
        public TimeSpan Shift;
        public override DateTimeOffset GetUtcNow() => DateTimeOffset.UtcNow + Shift;
    }

    [Fact]
    public async Task UnansweredCallIsMissed()
    {
        var clock = new ShiftedClock();
        await using var world = await World.Start(clock);
        var (alice, bob, _, _) = await Ringing(world);
        // Sixty-one seconds on, both sides see the unanswered call as missed.
        clock.Shift = TimeSpan.FromSeconds(61);
        Assert.Equal("missed", await State(bob));
        Assert.Equal("missed", await State(alice));
    }

    /// <summary>
    /// Rewrites only responses to paths ending in "/token". It parses the body as a JSON object,
    /// applies the change and re-serialises it as UTF-8 JSON. Every other response passes
    /// unchanged.
    /// </summary>
    sealed class LeaseRewrite(Action<JsonObject> change) : DelegatingHandler(new HttpClientHandler())
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var response = await base.SendAsync(request, ct);
            if (!request.RequestUri!.AbsolutePath.EndsWith("/token")) return response;
            var lease = JsonNode.Parse(await response.Content.ReadAsStringAsync(ct))!.AsObject();
            change(lease);
            response.Content = new StringContent(lease.ToJsonString(), System.Text.Encoding.UTF8, "application/json");
            return response;
        }
    }

    [Fact]
    public async Task LeaseForAnotherDeviceOrRoomAndAcceptingAnEndedCallAreRefused()
    {
        await using var world = await World.Start();
        var (alice, bob, cid, id) = await Ringing(world);
        await bob.Call("syncCalls");
        await bob.Call("acceptCall", new { callId = id });
        var aliceDevice = (await alice.Call("refreshState")).GetProperty("deviceId").GetString();
        // One case moves the lease to alice's device, the other to a room named "elsewhere". Each
        // case gets a fresh client built on bob's vault.
        foreach (var change in new Action<JsonObject>[] { x => x["deviceId"] = aliceDevice, x => x["room"] = "elsewhere" })
        {
            using var client = new DeviceClient(bob.Vault, world.Endpoint, new LeaseRewrite(change));
            using var ticket = client.CreateRtcPageTicket(id);
            // Redeeming a ticket against a rewritten lease throws CryptographicException.
            await Assert.ThrowsAsync<CryptographicException>(() => client.RedeemRtcPageTicket(ticket, Document, ticket.Nonce));
        }

        await alice.Call("endCall", new { callId = id });
        var second = (await alice.Call("startCall", new { conversationId = cid, video = false })).GetProperty("callId").GetString();
        // bob syncs while the second call is live, so his client knows it. The accept that follows
        // its end is refused with an error text.
        await bob.Call("syncCalls");
        await alice.Call("endCall", new { callId = second });
        Assert.Equal("Звонок уже завершён", (await bob.Send("acceptCall", new { callId = second })).Error);
    }
}
