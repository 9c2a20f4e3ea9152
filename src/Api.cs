// API client: talks to the Cue server, sends the saved session token with
// every request, and reads the streaming (server-sent) answer tokens.
using System.Net;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Cue;

public record Account(string Email, string Name, string Plan, int BalanceSeconds, int Meetings);
public record Profile(string Id, string Name, string Role, string ContextName, bool HasContext, bool IsDefault);

public record TokenResponse(string Token);
public record SessionResponse(string Id, int BalanceSeconds);

/// <summary>
/// Carries the HTTP status of a failed request; a stream that reports an error part-way through an
/// answer uses 502 instead.
/// </summary>
public sealed class ApiException : Exception
{
    public int Status { get; }
    public ApiException(int status, string message) : base(message) => Status = status;
}

public sealed class Api
{
    /// <summary>
    /// A single process-wide instance, so the token read from disk by the private constructor is
    /// shared by every caller.
    /// </summary>
    public static readonly Api Shared = new();
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Holds the token encrypted with Windows data protection under the current user's scope, so
    /// only the same user account can decrypt it.
    /// </summary>
    private static string TokenPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cue", "session");

    public string? Token { get; private set; }

    // Server address comes from CUE_API_URL / CUE_WEB_URL, then the build-time
    // assembly metadata, then localhost (development).
    public Uri ApiUrl { get; } = Setting("CueApiUrl", "CUE_API_URL", "http://localhost:4000");
    public Uri WebUrl { get; } = Setting("CueWebUrl", "CUE_WEB_URL", "http://localhost:3000");

    /// <summary>
    /// No overall timeout here because answers stream for an open-ended time; Send applies its own
    /// 20-second limit per call instead.
    /// </summary>
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private Api()
    {
        // Any failure, such as a damaged file or one written by another user, leaves Token null,
        // which behaves as signed out.
        try
        {
            if (File.Exists(TokenPath))
            {
                var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                    File.ReadAllBytes(TokenPath), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                Token = Encoding.UTF8.GetString(plain);
            }
        }
        catch { Token = null; }
    }

    /// <summary>
    /// Tries the environment variable, then the assembly metadata entry, then the fallback, taking
    /// the first one that parses as an absolute URI; blank or unparsable values are skipped.
    /// </summary>
    private static Uri Setting(string key, string env, string fallback)
    {
        var fromEnv = Environment.GetEnvironmentVariable(env);
        var built = typeof(Api).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyMetadataAttribute), false)
            .OfType<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == key)?.Value;

        foreach (var raw in new[] { fromEnv, built, fallback })
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            // Exactly one trailing slash keeps the base path when relative paths are combined
            // later; for a base ending in segment "v1" with no slash, "api/answer" would replace
            // "v1" instead of following it.
            var candidate = raw.Trim().TrimEnd('/') + "/";
            if (Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return uri;
        }
        return new Uri(fallback + "/");
    }

    public void SetToken(string? token)
    {
        // The in-memory token is set before the disk write, so the current run stays signed in
        // even if saving fails.
        Token = token;
        try
        {
            // A null token signs out by removing the saved file.
            if (token == null) { File.Delete(TokenPath); return; }
            Directory.CreateDirectory(Path.GetDirectoryName(TokenPath)!);
            var cipher = System.Security.Cryptography.ProtectedData.Protect(
                Encoding.UTF8.GetBytes(token), null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            File.WriteAllBytes(TokenPath, cipher);
        }
        catch { /* non-fatal: worst case the user signs in again next launch */ }
    }

    /// <summary>
    /// The leading slash is stripped so the path is resolved under WebUrl's own path rather than
    /// from the host root.
    /// </summary>
    public Uri Web(string path) => new(WebUrl, path.TrimStart('/'));

    private HttpRequestMessage Request(HttpMethod method, string path, object? body)
    {
        // Every API route lives under "api/", appended to the base path that Setting ensured ends
        // in a slash.
        var request = new HttpRequestMessage(method, new Uri(ApiUrl, "api/" + path.TrimStart('/')));
        if (Token != null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return request;
    }

    /// <summary>
    /// Uses the server's "error" string when the body is JSON with that property; otherwise, for
    /// example an HTML 500 page, it returns "Something went wrong (500). Try again."
    /// </summary>
    private static string Message(string body, int status)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.TryGetProperty("error", out var e)) return e.GetString() ?? "";
        }
        catch { }
        return $"Something went wrong ({status}). Try again.";
    }

    public async Task<T?> Send<T>(HttpMethod method, string path, object? body = null)
    {
        // The 20-second limit covers both waiting for headers and reading the whole body; running
        // out surfaces as a cancellation exception, not an ApiException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        using var response = await http.SendAsync(Request(method, path, body), timeout.Token);
        var text = await response.Content.ReadAsStringAsync(timeout.Token);
        if (!response.IsSuccessStatusCode)
            throw new ApiException((int)response.StatusCode, Message(text, (int)response.StatusCode));
        // A JSON body of null yields a null result rather than an error.
        return JsonSerializer.Deserialize<T>(text, Json);
    }

    // Streams an answer: calls onText with each chunk. Returns when the answer is complete.
    public async Task StreamAnswer(string sessionId, string question, object? history,
        Action<string> onText, CancellationToken cancel)
    {
        using var request = Request(HttpMethod.Post, "answer",
            new { sessionId, question, history });

        // Reading headers only lets the body be consumed line by line as the server sends it; only
        // the caller's token can stop it.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancel);
            throw new ApiException((int)response.StatusCode, Message(error, (int)response.StatusCode));
        }

        using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var reader = new StreamReader(stream);
        while (true)
        {
            var line = await reader.ReadLineAsync(cancel);
            if (line == null) break;
            // Blank separator lines and any non-data fields are skipped.
            if (!line.StartsWith("data:")) continue;
            // The text after "data:" may start with a space, which the JSON parser accepts.
            var payload = line[5..];
            using var doc = JsonDocument.Parse(payload);
            var root = doc.RootElement;
            // Each chunk such as data: {"t":"Hel"} calls onText("Hel"); text is checked before
            // error and done, so a part carrying "t" never ends the stream.
            if (root.TryGetProperty("t", out var t)) { onText(t.GetString() ?? ""); continue; }
            if (root.TryGetProperty("error", out var e)) throw new ApiException(502, e.GetString() ?? "");
            // A done part ends the answer; the stream closing without one also returns normally.
            if (root.TryGetProperty("done", out _)) return;
        }
    }

    public Uri TranscriptUri(string sessionId)
    {
        // The transcript socket uses the same host and path base, with wss for an https server and
        // ws otherwise; the token travels in a header set by TranscriptSocket.Run, not in this
        // URI.
        var builder = new UriBuilder(new Uri(ApiUrl, "api/stt"))
        {
            Scheme = ApiUrl.Scheme == "https" ? "wss" : "ws",
            Query = "session=" + Uri.EscapeDataString(sessionId),
        };
        return builder.Uri;
    }
}

// The realtime transcript + answer connection.
public sealed class TranscriptSocket
{
    public event Action? Opened;
    public event Action<string>? Interim;
    public event Action<string, bool>? Final;
    public event Action<string, string, string?>? Question;
    public event Action<int>? Balance;
    public event Action<int>? AutoTopUp;
    public event Action? Limit;
    public event Action? Disconnected;

    private readonly ClientWebSocket socket = new();
    private readonly CancellationTokenSource cancel = new();
    /// <summary>
    /// At most 200 frames wait to be sent; when sending falls behind, the oldest are dropped so
    /// Send and AnswerNow never block, which can also drop a queued AnswerNow command.
    /// </summary>
    private readonly Channel<(byte[] data, bool textFrame)> outbox =
        Channel.CreateBounded<(byte[], bool)>(new BoundedChannelOptions(200) { FullMode = BoundedChannelFullMode.DropOldest });
    /// <summary>
    /// Set by Close so a deliberate shutdown does not raise Disconnected.
    /// </summary>
    private bool closing;

    /// <summary>
    /// An instance connects only once, since a ClientWebSocket cannot be reconnected, so a new
    /// connection needs a new TranscriptSocket.
    /// </summary>
    public async Task Run(Uri uri, string token)
    {
        try
        {
            socket.Options.SetRequestHeader("Authorization", "Bearer " + token);
            await socket.ConnectAsync(uri, cancel.Token);
            Opened?.Invoke();
            // The send loop runs unawaited alongside the receive loop; both stop when Close
            // cancels the shared token.
            _ = SendLoop();
            await ReceiveLoop();
        }
        catch { /* dropped or never connected */ }
        // Raised after any exit, whether a failed connect, a close frame or an error, unless Close
        // started it.
        if (!closing) Disconnected?.Invoke();
    }

    public bool IsOpen => socket.State == WebSocketState.Open;

    public void Send(byte[] pcm) => outbox.Writer.TryWrite((pcm, false));
    public void AnswerNow() => outbox.Writer.TryWrite((Encoding.UTF8.GetBytes("{\"type\":\"AnswerNow\"}"), true));

    public void Close()
    {
        closing = true;
        cancel.Cancel();
        socket.Abort();
    }

    private async Task SendLoop()
    {
        try
        {
            await foreach (var (data, textFrame) in outbox.Reader.ReadAllAsync(cancel.Token))
                await socket.SendAsync(data, textFrame ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, cancel.Token);
        }
        catch { }
    }

    private async Task ReceiveLoop()
    {
        // Messages larger than 16 KiB arrive over several receives; a 40 KiB message takes 16, 16
        // and 8 KiB and is handled once, after the last part.
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var result = await socket.ReceiveAsync(buffer, cancel.Token);
            if (result.MessageType == WebSocketMessageType.Close) return;
            message.Write(buffer, 0, result.Count);
            if (!result.EndOfMessage) continue;
            Handle(message.ToArray());
            // The stream is emptied, not replaced, so the next message starts clean in the same
            // memory.
            message.SetLength(0);
        }
    }

    private void Handle(byte[] data)
    {
        try
        {
            // Malformed JSON or a missing property is swallowed here, so one bad message never
            // stops the receive loop; unknown types are ignored.
            using var doc = JsonDocument.Parse(data);
            var root = doc.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "Results":
                    var transcript = root.GetProperty("channel").GetProperty("alternatives")[0]
                        .GetProperty("transcript").GetString()?.Trim() ?? "";
                    var isFinal = root.TryGetProperty("is_final", out var f) && f.GetBoolean();
                    var speechFinal = root.TryGetProperty("speech_final", out var s) && s.GetBoolean();
                    // A final result with empty text still raises Final when speech_final is set,
                    // so the end of an utterance is reported even without words; empty interim
                    // results are dropped.
                    if (isFinal) { if (transcript.Length > 0 || speechFinal) Final?.Invoke(transcript, speechFinal); }
                    else if (transcript.Length > 0) Interim?.Invoke(transcript);
                    break;
                case "Question":
                    Question?.Invoke(root.GetProperty("id").GetString() ?? "",
                        root.GetProperty("text").GetString() ?? "",
                        root.TryGetProperty("replaces", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null);
                    break;
                case "Balance":
                    Balance?.Invoke(root.GetProperty("seconds").GetInt32());
                    break;
                case "AutoTopUp":
                    AutoTopUp?.Invoke(root.GetProperty("minutes").GetInt32());
                    break;
                case "Limit":
                    Limit?.Invoke();
                    break;
            }
        }
        catch { }
    }
}
