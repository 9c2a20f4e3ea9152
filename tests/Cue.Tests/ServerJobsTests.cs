using System.Threading.Channels;

namespace Cue.Tests;

/// Each window job through the program's own client code, against the stand-in server.
[Collection("server")]
public sealed class ServerJobsTests(ServerFixture server)
{
    static readonly Api Api = Api.Shared;

    [Fact]
    public async Task SignInGivesATokenAndAWrongPasswordTheServersMessage()
    {
        var wrong = await Assert.ThrowsAsync<ApiException>(() =>
            Api.Send<TokenResponse>(HttpMethod.Post, "auth/signin", new { email = ServerFixture.Email, password = "wrong" }));
        Assert.Equal((401, "Wrong email or password."), (wrong.Status, wrong.Message));

        var response = await Api.Send<TokenResponse>(HttpMethod.Post, "auth/signin", new { email = ServerFixture.Email, password = ServerFixture.Password });
        Assert.False(string.IsNullOrEmpty(response!.Token));
    }

    [Fact]
    public async Task BrowserSignInExchangesConnectsCodeOnce()
    {
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        var link = (await browser.GetAsync(Api.Web("/connect"))).Headers.Location!;
        Assert.Equal(("cue", "auth"), (link.Scheme, link.Host));
        var code = Uri.UnescapeDataString(link.Query.Split("code=")[1]);

        var response = await Api.Send<TokenResponse>(HttpMethod.Post, "auth/exchange", new { code });
        Assert.False(string.IsNullOrEmpty(response!.Token));
        // The first exchange removed the code from the store, so the same code now gets 400.
        var again = await Assert.ThrowsAsync<ApiException>(() => Api.Send<TokenResponse>(HttpMethod.Post, "auth/exchange", new { code }));
        Assert.Equal(400, again.Status);
    }

    [Fact]
    public async Task AccountAndProfilesNeedASignIn()
    {
        Api.SetToken(null);
        Assert.Equal(401, (await Assert.ThrowsAsync<ApiException>(() => Api.Send<Account>(HttpMethod.Get, "me"))).Status);

        await server.SignIn();
        var account = await Api.Send<Account>(HttpMethod.Get, "me");
        // Compared with the store's live balance, since other tests set it.
        Assert.Equal((ServerFixture.Email, server.Store.BalanceSeconds), (account!.Email, account.BalanceSeconds));
        var profiles = await Api.Send<List<Profile>>(HttpMethod.Get, "profiles");
        Assert.Single(profiles!, p => p.IsDefault);
    }

    [Fact]
    public async Task AttachSendsTheFilesTextToTheProfile()
    {
        await server.SignIn();
        var file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "notes.md");
        File.WriteAllText(file, "I led the billing rewrite.");

        var profile = await Api.Send<Profile>(HttpMethod.Put, "profiles/interview/context", new { name = "notes.md", text = Documents.ReadText(file) });
        Assert.Equal(("interview", "notes.md", true), (profile!.Id, profile.ContextName, profile.HasContext));
        // The store holds only the general and interview profiles, so an unknown id finds no index
        // and the route gives 404.
        var unknown = await Assert.ThrowsAsync<ApiException>(() => Api.Send<Profile>(HttpMethod.Put, "profiles/nobody/context", new { name = "a.txt", text = "a" }));
        Assert.Equal(404, unknown.Status);
    }

    [Fact]
    public async Task ASessionStartsOnlyWithMinutesAndEnds()
    {
        await server.SignIn();
        // A balance of 0 makes StartSession return null, which the route turns into 402; 90 then
        // lets the session start, and it reports that balance back.
        server.Store.BalanceSeconds = 0;
        var broke = await Assert.ThrowsAsync<ApiException>(() => Api.Send<SessionResponse>(HttpMethod.Post, "sessions", new { profileId = "general" }));
        Assert.Equal((402, "You are out of minutes."), (broke.Status, broke.Message));

        server.Store.BalanceSeconds = 90;
        var session = await Api.Send<SessionResponse>(HttpMethod.Post, "sessions", new { profileId = "general" });
        Assert.Equal(90, session!.BalanceSeconds);
        await Api.Send<object>(HttpMethod.Post, $"sessions/{session.Id}/end");
        // Ending removed the session id, so the answer route finds no session and returns 404
        // before anything streams.
        var ended = await Assert.ThrowsAsync<ApiException>(() => Api.StreamAnswer(session.Id, "Why?", null, _ => { }, default));
        Assert.Equal(404, ended.Status);
    }

    [Fact]
    public async Task TheTranscriptSocketChargesHearsAsksAndStops()
    {
        await server.SignIn();
        server.Store.BalanceSeconds = 60;
        var session = await Api.Send<SessionResponse>(HttpMethod.Post, "sessions", new { profileId = "general" });
        var socket = new TranscriptSocket();
        var events = Channel.CreateUnbounded<string>();
        // Each event becomes one string joined with '|', a null part joining as empty, so the
        // checks below read fields by position.
        void Seen(params object?[] parts) => events.Writer.TryWrite(string.Join('|', parts));
        socket.Opened += () => Seen("Opened");
        socket.Interim += text => Seen("Interim", text);
        socket.Final += (text, speechFinal) => Seen("Final", text, speechFinal);
        socket.Question += (id, text, replaces) => Seen("Question", id, text, replaces);
        socket.Balance += seconds => Seen("Balance", seconds);
        socket.AutoTopUp += minutes => Seen("AutoTopUp", minutes);
        socket.Limit += () => Seen("Limit");
        socket.Disconnected += () => Seen("Disconnected");
        async Task<string[]> Next(string kind)
        {
            // A missing event fails the test after ten seconds instead of hanging it.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            var parts = (await events.Reader.ReadAsync(timeout.Token)).Split('|');
            Assert.Equal(kind, parts[0]);
            return parts;
        }

        var run = socket.Run(Api.TranscriptUri(session!.Id), Api.Token!);
        await Next("Opened");
        // 1.5 s of tone is 48,000 bytes: the first 32,000 make one full second (balance 60 to 59,
        // loud, a 1 s interim) and the other 16,000 wait in the transcriber's buffer.
        socket.Send(Tone(1.5));
        Assert.Equal("59", (await Next("Balance"))[1]);
        Assert.StartsWith("1 s of speech", (await Next("Interim"))[1]);
        // AnswerNow asks the one loud second as a question; nothing was cut before, so its
        // replaces field is empty.
        socket.AnswerNow();
        var cut = await Next("Question");
        Assert.Equal("", cut[3]);

        // The 16,000 bytes of 0.5 s complete the buffered second, which is still loud, so the
        // utterance grows to 2 s.
        socket.Send(Tone(0.5));
        await Next("Balance");
        Assert.StartsWith("2 s of speech", (await Next("Interim"))[1]);
        // A second of zeros is quiet after loud ones: a final transcript, then the whole utterance
        // as a question that replaces the one AnswerNow cut.
        socket.Send(new byte[32_000]);
        await Next("Balance");
        Assert.Equal("True", (await Next("Final"))[2]);
        var whole = await Next("Question");
        Assert.Equal(cut[1], whole[3]);
        Assert.StartsWith("2 s of speech", whole[2]);

        server.Store.AutoTopUpMinutes = 5;
        // Balance 1 drops to 0 on the next second, where the 5-minute top-up adds 300 seconds;
        // that second is quiet with no utterance open, so only AutoTopUp and Balance arrive.
        server.Store.BalanceSeconds = 1;
        socket.Send(new byte[32_000]);
        Assert.Equal("5", (await Next("AutoTopUp"))[1]);
        Assert.Equal("300", (await Next("Balance"))[1]);

        server.Store.AutoTopUpMinutes = 0;
        // Without a top-up the balance reaches 0, the transcriber sends Limit and closes the
        // socket, and Run then completes.
        server.Store.BalanceSeconds = 1;
        socket.Send(new byte[32_000]);
        Assert.Equal("0", (await Next("Balance"))[1]);
        await Next("Limit");
        await Next("Disconnected");
        await run;
    }

    /// A 440 Hz tone as 16 kHz mono 16-bit PCM.
    static byte[] Tone(double seconds)
    {
        // 16,000 samples a second, two bytes each; amplitude 8000 gives an RMS near 5,657, far
        // above the transcriber's quiet mark of 300.
        var pcm = new byte[(int)(seconds * 16000) * 2];
        for (var i = 0; i < pcm.Length / 2; i++)
            BitConverter.TryWriteBytes(pcm.AsSpan(i * 2), (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
        return pcm;
    }

    [Fact]
    public async Task AnAnswerStreamsFromTheProfilesAttachedText()
    {
        await server.SignIn();
        server.Store.BalanceSeconds = 60;
        await Api.Send<Profile>(HttpMethod.Put, "profiles/interview/context",
            new { name = "cv.txt", text = "I studied physics at Leeds.\nI moved our billing system to Rust in 2023." });
        var session = await Api.Send<SessionResponse>(HttpMethod.Post, "sessions", new { profileId = "interview" });

        var parts = new List<string>();
        await Api.StreamAnswer(session!.Id, "Tell me about the billing system.", Array.Empty<object>(), parts.Add, default);
        Assert.True(parts.Count > 1);
        // Only the second sentence shares words of four letters or more with the question
        // (billing, system), so it is the whole answer; its nine words stream as three parts of
        // three.
        Assert.Equal("I moved our billing system to Rust in 2023.", string.Concat(parts));
    }

    [Fact]
    public async Task AnErrorBodyThatIsNotJsonGetsAPlainMessage()
    {
        await server.SignIn();
        var error = await Assert.ThrowsAsync<ApiException>(() => Api.Send<object>(HttpMethod.Get, "no-such-route"));
        // No route matches, so the 404 comes without a JSON error body and the client falls back
        // to its plain message.
        Assert.Equal((404, "Something went wrong (404). Try again."), (error.Status, error.Message));
    }

    [Fact]
    public async Task AnErrorPartEndsTheStreamAs502()
    {
        await server.SignIn();
        // The fixture's middleware answers /api/answer itself with one part and then an error
        // part, so the session id does not matter; finally clears the fault for the other tests
        // sharing the fixture.
        server.AnswerFault = "The answer failed.";
        var parts = new List<string>();
        try
        {
            var error = await Assert.ThrowsAsync<ApiException>(() => Api.StreamAnswer("any", "Why?", null, parts.Add, default));
            Assert.Equal((502, "The answer failed."), (error.Status, error.Message));
            Assert.Equal(["Part"], parts);
        }
        finally { server.AnswerFault = null; }
    }

    [Fact]
    public async Task ASocketMessageOver16KiBIsHandledOnce()
    {
        var socket = new TranscriptSocket();
        var questions = new List<string>();
        socket.Question += (_, text, _) => questions.Add(text);
        // The /test/big route is outside api/, so the token is never checked; the one 40 KiB
        // Question must arrive whole and only once.
        await socket.Run(server.BigMessageSocket, "token");
        Assert.Equal(40 * 1024, Assert.Single(questions).Length);
    }
}
