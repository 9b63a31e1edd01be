// Stands in for the messenger server: starts the in-memory service on loopback and maps each area's routes.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Selsarex.Stubs;

public sealed class StubServerOptions
{
    /// <summary>Invite codes accepted by enrollment; each entry is good for one enrollment.</summary>
    public IEnumerable<string> Invites { get; init; } = [];
    public TimeProvider Clock { get; init; } = TimeProvider.System;
    public TimeSpan SessionLifetime { get; init; } = TimeSpan.FromHours(1);
    public int Port { get; init; }
}

public static class StubServer
{
    public const string BasePath = "/messenger/v1";

    /// <summary>Starts the service on http://127.0.0.1:Port (0 picks a free port); dispose the app to stop it.</summary>
    public static async Task<WebApplication> StartAsync(StubServerOptions options)
    {
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{options.Port}");
        var state = new MessengerState(options);
        builder.Services.AddSingleton(state);
        var app = builder.Build();
        var api = app.MapGroup(BasePath);
        // Routes in this group answer 401 {"error":"UNAUTHORIZED"} unless a live bearer token is sent.
        var authed = api.MapGroup("").AddEndpointFilter(async (context, next) =>
            state.Authenticate(context.HttpContext) ? await next(context) : MessengerState.Error("UNAUTHORIZED", StatusCodes.Status401Unauthorized));
        AccountEndpoints.Map(api, authed, state);
        DeletionEndpoints.Map(api, authed, state);
        CallEndpoints.Map(api, authed, state);
        MessagingEndpoints.Map(api, authed, state);
        AttachmentEndpoints.Map(api, authed, state);
        await app.StartAsync();
        return app;
    }

    /// <summary>The base address DeviceClient takes as its development endpoint: http://127.0.0.1:PORT/messenger/v1/.</summary>
    public static Uri BaseAddress(this WebApplication app) =>
        new(app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features
            .Get<IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + BasePath + "/");

    /// <summary>Standalone run: dotnet run --project stubs/server -- --invite CODE [--invite CODE2] [--port N]</summary>
    public static async Task Main(string[] args)
    {
        string? Next(int i) => i + 1 < args.Length ? args[i + 1] : null;
        var app = await StartAsync(new StubServerOptions
        {
            Invites = args.Select((a, i) => a == "--invite" ? Next(i) : null).OfType<string>().ToArray(),
            Port = args.Select((a, i) => a == "--port" ? Next(i) : null).OfType<string>().Select(int.Parse).FirstOrDefault()
        });
        Console.WriteLine($"Stand-in messenger server: {app.BaseAddress()}");
        await app.WaitForShutdownAsync();
    }
}
