using System.Globalization;

namespace Cue;

/// The user's settings.
public sealed class AppSettings {
    public static AppSettings Shared { get; } = new();

    /// The user's UI language as a two-letter code ("en"); Updater picks the feed's notes by it.
    public string Language => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
}
