using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Cue;

/// <summary>A newer release from the feed: its version, notes in the user's language, and this
/// platform's download with its SHA-256.</summary>
public record UpdateInfo(Version Version, string Notes, string Url, string Sha256);

/// <summary>Self-updater: keeps an install current without the user
/// downloading anything. Reads the read-only <c>version.json</c> feed and
/// only touches anything when asked to install.
///
/// The flow: quietly look a few seconds after launch, then periodically while
/// the app is up; on "Update": download the platform file, check its SHA-256
/// against the feed, swap the app's own file on disk, and relaunch —
/// <c>--after-update &lt;our pid&gt;</c> on the new process lets it remove the
/// old file only once this process has exited and let go of it.</summary>
public sealed class Updater : INotifyPropertyChanged
{
    public static Updater Shared { get; } = new();

    /// <summary>The read-only feed that says what's current.</summary>
    public const string Feed = "https://updates.example/version.json";

    /// <summary>CUE_UPDATE_URL, when set, points the feed elsewhere, such as this machine.</summary>
    private static string FeedUrl => Environment.GetEnvironmentVariable("CUE_UPDATE_URL") is { Length: > 0 } url ? url : Feed;

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    /// <summary>The running version, taken from the assembly. A missing build
    /// (patch) part counts as 0.</summary>
    public static Version Current
    {
        get
        {
            var v = typeof(Updater).Assembly.GetName().Version ?? new Version(1, 0, 0);
            // Version.Build is -1 when the assembly gives only major.minor; clamping to 0 lets 1.2
            // compare equal to a feed value of 1.2.0.
            return new Version(v.Major, v.Minor, Math.Max(0, v.Build));
        }
    }

    /// <summary>"win-x64" / "linux-arm64" — the key in version.json's "files".
    /// Same platform names .NET itself uses in a RuntimeIdentifier.</summary>
    private static string Platform =>
        (OperatingSystem.IsWindows() ? "win-" : "linux-") +
        (RuntimeInformation.ProcessArchitecture == Architecture.Arm64 ? "arm64" : "x64");

    /// <summary>
    /// Status is computed from Available, so both change notifications are raised.
    /// </summary>
    public UpdateInfo? Available { get => _available; private set { _available = value; Changed(); Changed(nameof(Status)); } }
    public bool Busy { get => _busy; private set { _busy = value; Changed(); } }
    /// <summary>What the preferences screen shows under the button.</summary>
    public string Status { get => _status.Length > 0 ? _status : Available is { } a ? $"Cue {a.Version} is available (you have {Current}). {a.Notes}" : $"Cue {Current}"; private set { _status = value; Changed(); } }

    private UpdateInfo? _available;
    private bool _busy;
    private string _status = "";

    /// <summary>Asks version.json what's current. A quiet check reports nothing
    /// in <see cref="Status"/> when it finds nothing newer or can't reach the
    /// feed. Returns the newer release, or null.</summary>
    public async Task<UpdateInfo?> Check(bool quiet = true)
    {
        // A check during an install returns the release already known instead of overwriting
        // Status mid-download.
        if (Busy) return Available;
        try
        {
            if (!quiet) Status = "Checking for updates…";
            // Cache-bust: always a fresh look.
            var json = JsonNode.Parse(await Http.GetStringAsync($"{FeedUrl}?v={Current}"))!;
            var latest = Version.Parse(json["version"]!.GetValue<string>());
            var files = json["files"]?[Platform];
            // Notes fall back from the user's language to "en", then to empty, so a missing
            // translation never fails the check.
            var notes = json["notes"]?[AppSettings.Shared.Language]?.GetValue<string>()
                     ?? json["notes"]?["en"]?.GetValue<string>() ?? "";
            // Clearing the override first lets Status fall back to the computed "available" or
            // version text in quiet checks.
            Status = "";
            // A feed entry without this platform's key counts as nothing to install, even when its
            // version is newer.
            if (files is null || latest <= Current)
            {
                Available = null;
                if (!quiet) Status = $"Cue {Current} is up to date.";
                return null;
            }
            var info = new UpdateInfo(latest, notes, files["url"]!.GetValue<string>(), files["sha256"]!.GetValue<string>());
            Log.Write($"update available: {info.Version} ({info.Url})");
            Available = info;
            return info;
        }
        catch (Exception ex)
        {
            Log.Write($"update check failed: {ex.Message}");
            Status = quiet ? "" : $"Couldn't check for updates: {ex.Message}";
            return null;
        }
    }

    /// <summary>Downloads the new file, checks its SHA-256 against the feed, swaps
    /// the app's file on disk, and relaunches <c>--after-update &lt;our pid&gt;</c>
    /// — the new process waits for this one to exit and removes the old copy.
    /// Returns an error message, or null when it's relaunching.</summary>
    public async Task<string?> Install(UpdateInfo u, Action quit)
    {
        // A second Install while one is running returns null, the same value as a successful
        // relaunch, so callers cannot tell the two apart from the result.
        if (Busy) return null;
        Busy = true;
        try
        {
            var exe = Environment.ProcessPath
                ?? throw new InvalidOperationException("can't find Cue's own file");
            var dir = Path.GetDirectoryName(exe);
            var download = Path.Combine(dir!, ".cue-update.download");  // same folder, so the final moves are renames

            Status = $"Downloading Cue {u.Version}…";
            using (var resp = await Http.GetAsync(u.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                resp.EnsureSuccessStatusCode();
                await using (var src = await resp.Content.ReadAsStreamAsync())
                await using (var dst = File.Create(download))
                    await src.CopyToAsync(dst);
            }
            string hash;
            await using (var dst = File.OpenRead(download))
                hash = Convert.ToHexString(await SHA256.HashDataAsync(dst)).ToLowerInvariant();
            // The check is case-insensitive, so the feed may give the hex in either case; on
            // mismatch the partial file is deleted so a bad download is never moved toward the
            // program path.
            if (!string.Equals(hash, u.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(download);
                throw new InvalidOperationException("the download was damaged (checksum mismatch). Try again later.");
            }

            // A fresh download carries no execute bit on Linux, so it takes the running file's mode
            // and the relaunch can start it.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(download, File.GetUnixFileMode(exe));
            var newPath = exe + ".new";
            // The overwrite flag clears a ".new" left by an interrupted earlier attempt.
            File.Move(download, newPath, true);
            var oldPath = exe + ".old";
            // A stale ".old" left by an earlier update would make the next move throw, so it goes
            // first; if that old copy is still locked, the delete throws and nothing has been
            // swapped yet.
            if (File.Exists(oldPath)) File.Delete(oldPath);
            // Windows lets a running executable be renamed but not overwritten or deleted, so the
            // live file is moved aside rather than replaced in place; the ".old" copy is removed
            // later by AfterUpdate in the new process.
            File.Move(exe, oldPath);                         // park the running file
            File.Move(newPath, exe);

            Log.Write($"update installed: {Current} → {u.Version}; restarting");
            Status = "Restarting…";
            Process.Start(new ProcessStartInfo(exe)
            {
                ArgumentList = { "--after-update", Environment.ProcessId.ToString() }, UseShellExecute = false,
            });
            // quit runs only after the new process has started, so the app is never left closed
            // with nothing running.
            quit();
            return null;
        }
        catch (UnauthorizedAccessException)
        {
            Status = "";
            return "Cue can't replace its own file in this folder. Move Cue somewhere you can write to (like Documents), or download the new version from updates.example.";
        }
        catch (Exception ex)
        {
            Log.Write($"update failed: {ex}");
            Status = "";
            return $"Update failed: {ex.Message}";
        }
        finally { Busy = false; }
    }

    /// <summary>On a relaunch after an update: wait for the parent to really be
    /// gone (its file is then unlocked), then drop the parked old copy.</summary>
    public static void AfterUpdate(string[] args)
    {
        var i = Array.IndexOf(args, "--after-update");
        // The wait is capped at 15 seconds; if the parent has already exited, GetProcessById
        // throws and the catch moves straight on to the cleanup.
        if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out var pid))
            try { using var parent = Process.GetProcessById(pid); parent.WaitForExit(15000); } catch { }
        try
        {
            // Failure here is swallowed: a locked or missing ".old" only leaves a file behind, and
            // the next Install deletes any leftover before parking again.
            if (Environment.ProcessPath is { } exe && File.Exists(exe + ".old"))
                File.Delete(exe + ".old");
        }
        catch { }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? n = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));

    // --- automatic checks while running -------------------------------------

    private System.Threading.Timer? _timer;

    /// <summary>Start the scheduled check: the first look ~8s after the app is
    /// up, then every 6 hours. <paramref name="found"/> runs on the UI thread;
    /// <paramref name="onUi"/> is the app's "put work on the UI thread".</summary>
    public void StartAutomaticChecks(Action<UpdateInfo> found, Action<Action> onUi)
    {
        _timer = new System.Threading.Timer(_ =>
        {
            // The timer fires on a pool thread; the check is posted to the UI thread because it
            // sets properties that raise PropertyChanged for bound UI.
            onUi(async () => { if (await Check(quiet: true) is { } u) found(u); });
        }, null, TimeSpan.FromSeconds(8), TimeSpan.FromHours(6));
    }
}
