// Stand-in for the Cue server's data: one account, its profiles, sessions and balance, in memory.
using System.Collections.Concurrent;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace CueServer;

public record Account(string Email, string Name, string Plan, int BalanceSeconds, int Meetings);
public record Profile(string Id, string Name, string Role, string ContextName, bool HasContext, bool IsDefault)
{
    [JsonIgnore] public string Text { get; init; } = "";
}
public record SessionResponse(string Id, int BalanceSeconds);

/// Settings (ASP.NET configuration): Account:Email, Account:Password, Account:Name, Account:Plan,
/// BalanceSeconds (the starting balance) and AutoTopUpMinutes (0 for off).
public sealed class Store(IConfiguration settings)
{
    readonly string email = settings["Account:Email"] ?? "you@example.com";
    readonly string password = settings["Account:Password"] ?? "cue";
    readonly string name = settings["Account:Name"] ?? "Cue User";
    readonly string plan = settings["Account:Plan"] ?? "Pay as you go";
    readonly ConcurrentDictionary<string, bool> tokens = new(), codes = new();
    readonly ConcurrentDictionary<string, string> sessions = new();   // session id → profile id
    readonly object gate = new();
    List<Profile> profiles =
    [
        new("general", "General", "", "", false, true),
        new("interview", "Interview", "Software engineer", "", false, false),
    ];
    int meetings;

    public int BalanceSeconds { get; set; } = settings.GetValue("BalanceSeconds", 1800);
    public int AutoTopUpMinutes { get; set; } = settings.GetValue("AutoTopUpMinutes", 0);

    static string NewId() => Guid.NewGuid().ToString("N");

    public string? SignIn(string email, string password) =>
        string.Equals(email, this.email, StringComparison.OrdinalIgnoreCase) && password == this.password ? Issue() : null;

    string Issue()
    {
        var token = NewId();
        tokens[token] = true;
        return token;
    }

    public string NewCode()
    {
        var code = NewId();
        codes[code] = true;
        return code;
    }

    /// Each code is good for one exchange.
    public string? Exchange(string code) => codes.TryRemove(code, out _) ? Issue() : null;

    public bool IsSignedIn(string authorization) =>
        authorization.StartsWith("Bearer ") && tokens.ContainsKey(authorization["Bearer ".Length..]);

    public Account Account()
    {
        lock (gate) return new(email, name, plan, BalanceSeconds, meetings);
    }

    public List<Profile> Profiles()
    {
        lock (gate) return profiles;
    }

    public Profile? Attach(string id, string contextName, string text)
    {
        lock (gate)
        {
            var index = profiles.FindIndex(p => p.Id == id);
            if (index < 0) return null;
            profiles = [.. profiles];
            return profiles[index] = profiles[index] with { ContextName = contextName, HasContext = true, Text = text };
        }
    }

    /// No session starts without minutes; an unknown profile takes the default one.
    public SessionResponse? StartSession(string profileId)
    {
        lock (gate)
        {
            if (BalanceSeconds <= 0) return null;
            var profile = profiles.FirstOrDefault(p => p.Id == profileId) ?? profiles.First(p => p.IsDefault);
            var id = NewId();
            sessions[id] = profile.Id;
            meetings++;
            return new(id, BalanceSeconds);
        }
    }

    public bool HasSession(string id) => sessions.ContainsKey(id);

    public void EndSession(string id) => sessions.TryRemove(id, out _);

    /// Takes a second of listening off the balance and returns what is left. At 0 the auto
    /// top-up, when on, adds its minutes, which come back in toppedUp.
    public int Spend(out int toppedUp)
    {
        lock (gate)
        {
            toppedUp = 0;
            BalanceSeconds = Math.Max(0, BalanceSeconds - 1);
            if (BalanceSeconds == 0 && AutoTopUpMinutes > 0)
            {
                toppedUp = AutoTopUpMinutes;
                BalanceSeconds += toppedUp * 60;
            }
            return BalanceSeconds;
        }
    }

    /// Stands in for the answering model: the attached sentences that share the most words with
    /// the question, or a plain line when nothing attached does. Null for an unknown session.
    public string? Answer(string sessionId, string question)
    {
        if (!sessions.TryGetValue(sessionId, out var profileId)) return null;
        string text;
        lock (gate) text = profiles.First(p => p.Id == profileId).Text;
        var asked = Words(question);
        var best = Regex.Split(text, @"(?<=[.!?])\s+|\n+")
            .Select(sentence => (sentence: sentence.Trim(), shared: Words(sentence).Count(asked.Contains)))
            .Where(s => s.shared > 0)
            .OrderByDescending(s => s.shared)
            .Take(2)
            .Select(s => s.sentence)
            .ToList();
        return best.Count > 0
            ? string.Join(" ", best)
            : $"Nothing you attached speaks to \"{question.Trim()}\", so answer it from your own experience.";
    }

    static HashSet<string> Words(string text) =>
        Regex.Matches(text.ToLowerInvariant(), @"\w{4,}").Select(m => m.Value).ToHashSet();
}
