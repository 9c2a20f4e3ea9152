using System.Net.WebSockets;
using System.Text;
using CueServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Cue.Tests;

/// The stand-in server on a loopback port, and the program pointed at it through its own
/// settings before Api.Shared first reads them.
public sealed class ServerFixture : IAsyncLifetime
{
    public const string Email = "ada@example.com", Password = "right-password";

    WebApplication app = null!;
    public Store Store { get; private set; } = null!;
    /// When set, the answer streams one part and then this error part.
    public string? AnswerFault { get; set; }
    /// A socket that sends one 40 KiB Question and closes.
    public Uri BigMessageSocket { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        app = CueServer.Program.Build(["--urls", "http://127.0.0.1:0", "--Account:Email", Email, "--Account:Password", Password]);
        Store = app.Services.GetRequiredService<Store>();
        app.Use(async (context, next) =>
        {
            if (AnswerFault is { } fault && context.Request.Path == "/api/answer")
            {
                context.Response.ContentType = "text/event-stream";
                await context.Response.WriteAsync("data: {\"t\":\"Part\"}\n\ndata: " + System.Text.Json.JsonSerializer.Serialize(new { error = fault }) + "\n\n");
                return;
            }
            if (context.Request.Path != "/test/big") { await next(); return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            var message = Encoding.UTF8.GetBytes($"{{\"type\":\"Question\",\"id\":\"big\",\"text\":\"{new string('x', 40 * 1024)}\"}}");
            await socket.SendAsync(message, WebSocketMessageType.Text, true, default);
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, default);
        });
        await app.StartAsync();
        var url = app.Urls.First();
        Environment.SetEnvironmentVariable("CUE_API_URL", url);
        Environment.SetEnvironmentVariable("CUE_WEB_URL", url);
        BigMessageSocket = new Uri(url.Replace("http:", "ws:") + "/test/big");
    }

    public async Task DisposeAsync() => await app.DisposeAsync();

    /// Signs in as the window's Log in button does.
    public async Task SignIn()
    {
        var response = await Api.Shared.Send<TokenResponse>(HttpMethod.Post, "auth/signin", new { email = Email, password = Password });
        Api.Shared.SetToken(response!.Token);
    }
}

[CollectionDefinition("server")]
public sealed class ServerCollection : ICollectionFixture<ServerFixture> { }
