using System.Globalization;

namespace Cue;

/// The program's log: timestamped lines in the same folder as Api's saved session.
public static class Log {
    static readonly string LogPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Cue", "log.txt");
    static readonly object Gate = new();

    /// Never throws: it is called from the crash handler.
    public static void Write(string line) {
        try {
            lock (Gate) {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
                File.AppendAllText(LogPath, $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)} {line}{Environment.NewLine}");
            }
        } catch {
            // A log that can't be written is no reason to fail.
        }
    }
}
