/*
 * Runs the page script in Node and plays user input into it, with bob's peer answering its bridge
 * requests. It checks that the page prepares messaging after enrolling and keeps its chats,
 * messages and calls current by waiting on or polling the server. PageHost exchanges
 * line-delimited JSON with Node: lines with a read key answer a Shows query, and every other line
 * is a bridge request.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Selsarex.Tests;

/// <summary>
/// The shell's page (UI/app.js) run in Node by PageHost.js; each request it posts goes to the peer's
/// bridge and the reply comes back, as the program hands them on.
/// </summary>
public sealed class PageHost : IDisposable
{
    /// <summary>
    /// Web defaults give camelCase property names to the commands and replies written to Node.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    readonly Process node;
    readonly Peer peer;
    /// <summary>
    /// This allows one writer at a time, so bridge replies and test commands never interleave on
    /// Node's stdin.
    /// </summary>
    readonly SemaphoreSlim output = new(1, 1);
    /// <summary>
    /// This holds the Shows query in progress; its answer arrives through Pump.
    /// </summary>
    TaskCompletionSource<string>? read;

    public PageHost(Peer peer)
    {
        this.peer = peer;
        node = Process.Start(new ProcessStartInfo("node", "PageHost.js")
        {
            WorkingDirectory = Path.Combine(AppContext.BaseDirectory, "page"),
            RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false
        })!;
        // Pump runs for the life of the process and ends when Node closes its stdout.
        _ = Task.Run(Pump);
    }

    async Task Pump()
    {
        while (await node.StandardOutput.ReadLineAsync() is { } line)
        {
            var message = JsonNode.Parse(line)!;
            // Each bridge request runs on its own task, so a long inbox wait does not block
            // reading the next line.
            if (message["read"] is not null) read?.TrySetResult((string)message["text"]!);
            else _ = Task.Run(async () => await Send(await peer.Bridge.Handle(line)));
        }
    }

    async Task Send(object value)
    {
        await output.WaitAsync();
        try { await node.StandardInput.WriteLineAsync(JsonSerializer.Serialize(value, Web)); await node.StandardInput.FlushAsync(); }
        finally { output.Release(); }
    }

    public Task Set(string id, string value) => Send(new { set = id, value });
    public Task Act(string action) => Send(new { act = action });
    public Task Click(string id, string text) => Send(new { click = id, text });

    /// <summary>Waits, with no user action, until the element's text holds the given text.</summary>
    public async Task Shows(string id, string text)
    {
        var shown = "";
        // Shows polls every 200 ms for up to 30 s, and each read may take 10 s. It passes as soon
        // as the element's text contains the expected text.
        for (var until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; await Task.Delay(200))
        {
            // The source is set before the read is sent, so the answer cannot arrive while read is
            // still unset. Asynchronous continuations keep Pump from running the test's code.
            read = new(TaskCreationOptions.RunContinuationsAsynchronously);
            await Send(new { read = id });
            if ((shown = await read.Task.WaitAsync(TimeSpan.FromSeconds(10))).Contains(text)) return;
        }
        Assert.Fail($"#{id} shows \"{shown}\", not \"{text}\"");
    }

    public void Dispose() { node.Kill(); node.Dispose(); }
}

/// <summary>The page prepares messaging by itself and syncs on its own, bob's page against alice's client.</summary>
public sealed class PageTests
{
    /// <summary>Bob enrolls on his page, nothing more; alice finds him ready and starts a conversation with him.</summary>
    static async Task<(Peer Alice, Peer Bob, PageHost Page, string Cid)> StartedWithPage(World world, HttpMessageHandler? bobWait = null)
    {
        var alice = await world.Enrolled("alice");
        await alice.Call("prepareMessaging");
        // Bob is a bare peer, and his page enrolls with invite-2 because alice took invite-1.
        var bob = world.NewPeer(bobWait);
        var page = new PageHost(bob);
        await page.Set("username", "bob");
        await page.Set("invite", "invite-2");
        await page.Act("enroll");
        // This waits up to 100 tries of 100 ms for bob's page to prepare messaging on its own.
        for (var tries = 0; !(await alice.Call("searchContacts", new { query = "bob" })).GetProperty("users").EnumerateArray()
            .Any(u => u.GetProperty("messagingReady").GetBoolean()); tries++)
        { Assert.True(tries < 100, "bob's page never prepared messaging"); await Task.Delay(100); }
        var fingerprint = (await alice.Call("lookupContact", new { username = "bob" })).GetProperty("fingerprint").GetString();
        return (alice, bob, page, (await alice.Call("startConversation", new { username = "bob", fingerprint })).GetProperty("conversationId").GetString()!);
    }

    [Fact]
    public async Task PagePreparesAfterEnrollAndShowsTextCallAndHangupWithoutAClick()
    {
        await using var world = await World.Start();
        var (alice, bob, page, cid) = await StartedWithPage(world);
        using var _ = page;
        bob.Client.ListCalls(); // what Program's update activity check reads
        await page.Shows("chats", "alice");
        await page.Click("chats", "alice");
        // Bob's page confirms the contact with alice's fingerprint, which is read through his
        // bridge.
        await page.Set("fingerprint", (await bob.Call("lookupContact", new { username = "alice" })).GetProperty("fingerprint").GetString()!);
        await page.Act("confirmContact");
        await page.Shows("chats", "alice — ready");
        await alice.Call("sendText", new { conversationId = cid, text = "привет" });
        await page.Shows("messages", "привет");

        var id = (await alice.Call("startCall", new { conversationId = cid, video = false })).GetProperty("callId").GetString()!;
        await page.Shows("calls", "alice — ringing");
        await bob.Call("acceptCall", new { callId = id });
        await CallTests.Page.Open(bob.Client, id, cid);
        var stopped = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // stopped completes with the call id when bob's client asks for its call media to stop.
        bob.Client.CallMediaStopRequested += stopped.SetResult;
        await alice.Call("endCall", new { callId = id });
        await page.Shows("calls", "alice — ended");
        Assert.Equal(id, await stopped.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    /// <summary>A server whose inbox/wait is unavailable.</summary>
    sealed class NoWait : HttpMessageHandler
    {
        /// <summary>
        /// Every request gets a 404, so bob's inbox waits always fail.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.NotFound));
    }

    [Fact]
    public async Task PagePollsWithSyncWhileTheWaitIsUnavailable()
    {
        await using var world = await World.Start();
        var (_, _, page, _) = await StartedWithPage(world, new NoWait());
        using var _ = page;
        // The chat still appears, so the page has fallen back to polling with sync.
        await page.Shows("chats", "alice");
    }
}
