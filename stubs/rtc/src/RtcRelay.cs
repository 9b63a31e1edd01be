// Stands in for the call media service: a plain WebSocket relay. The call page connects to ws://127.0.0.1:PORT/rtc/<room>
// (the URL its lease names) and sends {"token":"..."} first; the relay asks the messenger server (stubs/server, rtc/check)
// which room and device the token admits, then relays text frames between the two devices holding valid tokens of
// that room, and tells both {"peer":true} once the second one is in.
// Run: dotnet run --project stubs/rtc -- --server http://127.0.0.1:PORT/messenger/v1/ [--port 7881]
using System.Net.Http.Json;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

namespace Selsarex.Stubs.Rtc;

public static class RtcRelay
{
    sealed record Member(string DeviceId, WebSocket Socket, SemaphoreSlim Sending);

    static readonly Dictionary<string, List<Member>> Rooms = [];

    public static async Task Main(string[] args)
    {
        string? Next(string name) => args.SkipWhile(a => a != name).Skip(1).FirstOrDefault();
        using var server = new HttpClient { BaseAddress = new Uri(Next("--server") ?? throw new ArgumentException("--server URL")) };
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls($"http://127.0.0.1:{Next("--port") ?? "7881"}");
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/rtc/{room}", async (HttpContext context, string room) =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = StatusCodes.Status400BadRequest; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var me = await Admit(server, socket, room);
            if (me is null) { await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "token", default); return; }
            Member[] pair;
            lock (Rooms)
            {
                var members = Rooms.TryGetValue(room, out var list) ? list : Rooms[room] = [];
                members.RemoveAll(m => m.DeviceId == me.DeviceId);
                members.Add(me);
                pair = [.. members];
            }
            if (pair.Length == 2) foreach (var member in pair) await Send(member, "{\"peer\":true}");
            try
            {
                while (await Receive(socket) is { } text)
                {
                    Member? peer;
                    lock (Rooms) peer = Rooms.GetValueOrDefault(room)?.FirstOrDefault(m => m != me);
                    if (peer is not null) await Send(peer, text);
                }
            }
            catch (WebSocketException) { }
            finally
            {
                lock (Rooms) if (Rooms.GetValueOrDefault(room) is { } members && members.Remove(me) && members.Count == 0) Rooms.Remove(room);
            }
        });
        Console.WriteLine("Stand-in media relay: " + string.Join(", ", app.Urls));
        await app.RunAsync();
    }

    /// <summary>The first frame carries the token; the server must vouch for it in this room.</summary>
    static async Task<Member?> Admit(HttpClient server, WebSocket socket, string room)
    {
        try
        {
            var token = JsonDocument.Parse(await Receive(socket) ?? "{}").RootElement.GetProperty("token").GetString();
            using var check = await server.PostAsJsonAsync("rtc/check", new { token });
            if (!check.IsSuccessStatusCode) return null;
            var admitted = await check.Content.ReadFromJsonAsync<JsonElement>();
            return admitted.GetProperty("room").GetString() == room
                ? new Member(admitted.GetProperty("deviceId").GetString()!, socket, new SemaphoreSlim(1, 1)) : null;
        }
        catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException or HttpRequestException) { return null; }
    }

    static async Task<string?> Receive(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        var length = 0;
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer.AsMemory(length), default);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            length += result.Count;
            if (result.EndOfMessage) return Encoding.UTF8.GetString(buffer, 0, length);
            if (length == buffer.Length) return null;
        }
    }

    static async Task Send(Member member, string text)
    {
        await member.Sending.WaitAsync();
        try { await member.Socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, default); }
        catch (WebSocketException) { }
        finally { member.Sending.Release(); }
    }
}
