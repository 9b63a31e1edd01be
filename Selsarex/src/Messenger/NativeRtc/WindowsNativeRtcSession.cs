using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using Selsarex.Messenger.Client;
using Selsarex.Messenger.Windows;
using Selsarex.Messenger.WindowsVoiceHost061;

namespace Selsarex.Messenger.NativeRtc;

/// <summary>
/// The page/native protocol of one call window (portable; WindowsRtcHost supplies the view). Page to
/// native: rtc.hello, rtc.join {nonce}, rtc.activity, rtc.hangup/rtc.accept/rtc.reject and
/// rtc.teardown.ack {nonce, sessionTicket, teardownTicket}. Native to page: rtc.bootstrap {nonce,
/// sessionTicket, callId}, the rtc.grant bytes, rtc.teardown and rtc.error {message}. Runs on the
/// view's thread.
/// </summary>
internal sealed class WindowsNativeRtcSession(DeviceClient client, string callId, VoiceRtcHandoff.Session handoff,
    Action<string> postJson, Action<ReadOnlyMemory<byte>> postGrant, Action uiActivity, Action requestStop)
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    readonly ConcurrentBag<Task> native = [];
    RtcPageTicket? ticket;
    bool joined;
    Task<RtcSdkHandoffResult>? stop;

    public string CallId => callId;
    /// <summary>True once every DeviceClient operation this session started has returned.</summary>
    public bool NativeOperationsReturned => native.All(x => x.IsCompleted);

    public static RtcHostAction Project(string? type) => type switch
    {
        "rtc.hello" => RtcHostAction.Bootstrap,
        "rtc.accept" => RtcHostAction.Accept,
        "rtc.hangup" => RtcHostAction.Hangup,
        "rtc.reject" => RtcHostAction.Reject,
        _ => RtcHostAction.Ignore
    };

    /// <summary>One message from the page; source is the document the view reports for it.</summary>
    public async Task OnPageMessage(string source, string json)
    {
        if (source != DeviceClient.TrustedRtcDocument) return;
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            string? Text(string name) => root.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            var type = Text("type");
            if (type == "rtc.teardown.ack") { handoff.AcknowledgeTeardown(Text("nonce"), Text("sessionTicket"), Text("teardownTicket")); return; }
            if (stop is not null) return;
            if (type == "rtc.activity") { uiActivity(); return; }
            if (type == "rtc.join") { await Track(Join(source, Text("nonce"))); return; }
            switch (Project(type))
            {
                case RtcHostAction.Bootstrap:
                    if (ticket is not null) throw new InvalidOperationException("Страница RTC уже подключена");
                    ticket = client.CreateRtcPageTicket(callId);
                    postJson(JsonSerializer.Serialize(new { type = "rtc.bootstrap", nonce = ticket.Nonce, sessionTicket = handoff.SessionTicket, callId }, Json));
                    break;
                case RtcHostAction.Accept: await Track(client.AcceptCall(callId)); break;
                case RtcHostAction.Reject: await Track(client.RejectCall(callId)); requestStop(); break;
                case RtcHostAction.Hangup: await Track(client.EndCall(callId)); requestStop(); break;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            if (stop is null) postJson(JsonSerializer.Serialize(new { type = "rtc.error", message = ex is InvalidOperationException ? ex.Message : "Звонок прерван" }, Json));
            requestStop();
        }
    }

    async Task Join(string source, string? nonce)
    {
        if (ticket is null || joined) throw new InvalidOperationException("Страница RTC не подтверждена");
        joined = true;
        using var context = await client.RedeemRtcPageTicket(ticket, source, nonce!);
        // A stop that began while the lease was fetched wins: nothing is handed to the page.
        if (stop is not null || !handoff.MarkGrantStarted()) { requestStop(); return; }
        context.DeliverToTrustedPage(source, nonce!, postGrant);
    }

    async Task Track(Task task)
    {
        native.Add(task);
        await task;
    }

    /// <summary>Idempotent: begins the handoff stop, sends rtc.teardown once native work returned, then disposes the view.</summary>
    public Task<RtcSdkHandoffResult> StopAsync(Action disposeView)
    {
        if (stop is not null) return stop;
        handoff.BeginStop(joined ? ticket!.Nonce : null);
        ticket?.Dispose();
        return stop = handoff.DrainAsync(
            () => Task.WhenAll(native.Select(x => x.ContinueWith(_ => { }, TaskScheduler.Default))),
            request => { postJson(JsonSerializer.Serialize(request, Json)); return Task.FromResult(true); },
            disposeView);
    }
}
