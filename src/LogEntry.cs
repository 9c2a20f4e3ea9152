/*
 * Holds one answered question for display, with the user's pick as its only mutable state. Setting
 * UserPick raises change events for itself and for the derived ResultText and IsCorrect, so bound
 * views refresh all three.
 */
using System.ComponentModel;

namespace Cue;

public sealed class LogEntry : INotifyPropertyChanged
{
    public string Question { get; init; } = "";
    public string Correct { get; init; } = "";
    public string CorrectText { get; init; } = "";
    public string Explanation { get; init; } = "";
    public double Confidence { get; init; }

    string? _pick;
    public string? UserPick { get => _pick; set { _pick = value; Changed(nameof(UserPick)); Changed(nameof(ResultText)); Changed(nameof(IsCorrect)); } }
    public bool? IsCorrect => UserPick is null ? null : UserPick == Correct;
    public string ResultText => UserPick is null ? "" : (UserPick == Correct ? "✓ You: " + UserPick : "✗ You: " + UserPick);
    /// <summary>
    /// The low-confidence note appears only for confidence strictly between 0 and 0.6; 0.5 adds it,
    /// while 0 does not.
    /// </summary>
    public string AnswerText => "Answer " + Correct + ": " + CorrectText + (Confidence > 0 && Confidence < 0.6 ? "  (low confidence)" : "");

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed(string n) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}
