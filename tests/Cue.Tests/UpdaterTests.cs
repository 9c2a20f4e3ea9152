/*
 * Serves a version feed and a download from a loopback web app and checks Updater against them.
 * xUnit makes a new class instance per test, so each test gets a fresh feed on its own port and
 * points CUE_UPDATE_URL at it; the feed's body is whatever the test last stored in version.
 */
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace Cue.Tests;

/// The update feed served on loopback, and Updater pointed at it through CUE_UPDATE_URL.
public sealed class UpdaterTests : IAsyncLifetime
{
    WebApplication feed = null!;
    string version = "", url = "";

    public async Task InitializeAsync()
    {
        feed = WebApplication.Create();
        feed.Urls.Add("http://127.0.0.1:0");
        feed.MapGet("/version.json", () => Results.Text(version, "application/json"));
        // These bytes cannot match the feed's checksum ab12, which is too short to be any SHA-256
        // digest, so every install from this feed fails its check.
        feed.MapGet("/cue", () => Results.Bytes("a damaged build"u8.ToArray()));
        await feed.StartAsync();
        url = feed.Urls.First();
        Environment.SetEnvironmentVariable("CUE_UPDATE_URL", url + "/version.json");
    }

    public async Task DisposeAsync() => await feed.DisposeAsync();

    /// <summary>
    /// Gives notes in English and German, and the same download for every platform named.
    /// </summary>
    string Feed(string release, params string[] platforms) => System.Text.Json.JsonSerializer.Serialize(new
    {
        version = release,
        notes = new { en = "Faster.", de = "Schneller." },
        files = platforms.ToDictionary(p => p, _ => new { url = url + "/cue", sha256 = "ab12" }),
    });

    [Fact]
    public async Task ANewerReleaseForThisPlatformIsOfferedWithNotesInTheUsersLanguage()
    {
        // A German UI culture makes the two-letter language de, so the German note is expected.
        CultureInfo.CurrentUICulture = new CultureInfo("de-DE");
        // All four Windows and Linux platforms are listed, so a Windows or Linux test machine
        // finds its own.
        version = Feed("99.1.0", "win-x64", "win-arm64", "linux-x64", "linux-arm64");
        var updater = new Updater();

        var found = await updater.Check();
        Assert.Equal(new UpdateInfo(new Version(99, 1, 0), "Schneller.", url + "/cue", "ab12"), found);
        Assert.Equal(found, updater.Available);
    }

    [Fact]
    public async Task TheSameVersionIsUpToDate()
    {
        version = Feed(Updater.Current.ToString(), "win-x64", "win-arm64", "linux-x64", "linux-arm64");
        var updater = new Updater();

        Assert.Null(await updater.Check(quiet: false));
        Assert.Equal($"Cue {Updater.Current} is up to date.", updater.Status);
    }

    [Fact]
    public async Task AReleaseWithoutThisPlatformIsNotOffered()
    {
        version = Feed("99.1.0", "mac-x64");
        Assert.Null(await new Updater().Check());
    }

    [Fact]
    public async Task AnUnreachableFeedSaysWhyOnlyWhenAsked()
    {
        // Nothing listens on port 1 of loopback, so the check cannot connect.
        Environment.SetEnvironmentVariable("CUE_UPDATE_URL", "http://127.0.0.1:1/version.json");
        var updater = new Updater();

        // A quiet check leaves the status at the bare version; only a check with quiet false
        // reports the failure.
        Assert.Null(await updater.Check(quiet: true));
        Assert.Equal($"Cue {Updater.Current}", updater.Status);
        Assert.Null(await updater.Check(quiet: false));
        Assert.StartsWith("Couldn't check for updates: ", updater.Status);
    }

    [Fact]
    public async Task ADamagedDownloadIsRefusedAndRemoved()
    {
        var quit = false;
        var error = await new Updater().Install(new UpdateInfo(new Version(99, 1, 0), "", url + "/cue", "ab12"), () => quit = true);

        Assert.Equal("Update failed: the download was damaged (checksum mismatch). Try again later.", error);
        // The quit callback must not run when the checksum fails.
        Assert.False(quit);
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(Environment.ProcessPath)!, ".cue-update.download")));
    }
}
