// Stand-in for the Cue server, which can't be had here: the routes the desktop program calls,
// for one account, in memory. Not the real server.
using System.Text.Json;

namespace CueServer;

public record SignIn(string Email, string Password);
public record Exchange(string Code);
public record Context(string Name, string Text);
public record StartSession(string ProfileId);
public record AnswerRequest(string SessionId, string Question);

public static class Program
{
    public static void Main(string[] args) => Build(args).Run();

    /// The app with every route mapped, not yet started.
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton(new Store(builder.Configuration));
        var app = builder.Build();
        var store = app.Services.GetRequiredService<Store>();
        app.UseWebSockets();

        // Every api/ route but sign-in wants a token that this server issued.
        app.Use(async (context, next) =>
        {
            var path = context.Request.Path;
            if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/auth")
                && !store.IsSignedIn(context.Request.Headers.Authorization.ToString()))
            {
                await Error(401, "Sign in again.").ExecuteAsync(context);
                return;
            }
            await next();
        });

        app.MapPost("/api/auth/signin", (SignIn body) => store.SignIn(body.Email, body.Password) is { } token
            ? Results.Ok(new { token }) : Error(401, "Wrong email or password."));
        // The browser sign-in: a one-time code handed to the desktop program by its cue:// link.
        app.MapGet("/connect", () => Results.Redirect("cue://auth?code=" + Uri.EscapeDataString(store.NewCode())));
        app.MapPost("/api/auth/exchange", (Exchange body) => store.Exchange(body.Code) is { } token
            ? Results.Ok(new { token }) : Error(400, "That sign-in link has expired. Try again."));

        app.MapGet("/api/me", store.Account);
        app.MapGet("/api/profiles", store.Profiles);
        app.MapPut("/api/profiles/{id}/context", (string id, Context body) => store.Attach(id, body.Name, body.Text) is { } profile
            ? Results.Ok(profile) : Error(404, "No such profile."));

        app.MapPost("/api/sessions", (StartSession body) => store.StartSession(body.ProfileId) is { } session
            ? Results.Ok(session) : Error(402, "You are out of minutes."));
        app.MapPost("/api/sessions/{id}/end", (string id) => { store.EndSession(id); return Results.Ok(new { }); });

        // The answer streams as server-sent events, a few words a part, then a done part.
        app.MapPost("/api/answer", async (AnswerRequest body, HttpContext context) =>
        {
            if (store.Answer(body.SessionId, body.Question) is not { } answer)
            {
                await Error(404, "No such session.").ExecuteAsync(context);
                return;
            }
            context.Response.ContentType = "text/event-stream";
            var words = answer.Split(' ');
            for (var i = 0; i < words.Length; i += 3)
            {
                var part = string.Join(' ', words.Skip(i).Take(3)) + (i + 3 < words.Length ? " " : "");
                await context.Response.WriteAsync($"data: {JsonSerializer.Serialize(new { t = part })}\n\n");
                await context.Response.Body.FlushAsync();
            }
            await context.Response.WriteAsync("data: {\"done\":true}\n\n");
        });

        app.Map("/api/stt", async context =>
        {
            var session = context.Request.Query["session"].ToString();
            if (!context.WebSockets.IsWebSocketRequest || !store.HasSession(session))
            {
                await Error(404, "No such session.").ExecuteAsync(context);
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await new Transcriber(socket, store).Run(context.RequestAborted);
        });

        return app;
    }

    static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);
}
