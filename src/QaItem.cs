/*
 * Holds one question and its answer for a bound view: setting Answer or IsError also raises change
 * notices for the computed Display, Label and Tint, so those stay current.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace Cue;

/// One question and its answer. The live answer's deltas land on the same
/// item that holds the whole answer.
public sealed class QaItem : INotifyPropertyChanged {
    public string Question { get; init; } = "";
    public string TurnId { get; init; }

    string answer = "";
    public string Answer {
        get => answer;
        set { answer = value; Changed(nameof(Answer)); Changed(nameof(Display)); }
    }

    public bool IsComplete { get; set; }

    bool isError;
    public bool IsError {
        get => isError;
        set { isError = value; Changed(nameof(IsError)); Changed(nameof(Label)); Changed(nameof(Tint)); }
    }

    /// <summary>
    /// An empty answer shows an ellipsis until some text arrives.
    /// </summary>
    public string Display => answer.Length > 0 ? answer : "…";
    public string Label => isError ? "NO ANSWER" : "ANSWER";

    /// <summary>
    /// A new brush is built on every read, picking one of two colours by IsError.
    /// </summary>
    public Brush Tint => new SolidColorBrush(isError
        ? Color.FromRgb(0xff, 0x8a, 0x8a)
        : Color.FromRgb(0xff, 0xa8, 0x26));

    public event PropertyChangedEventHandler? PropertyChanged;
    void Changed(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
