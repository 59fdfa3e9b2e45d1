namespace ZalvaRo.Windows.Services;

/// <summary>
/// How dictated text reached the user: pasted into the active window, only copied, or neither
/// because the clipboard stayed busy.
/// </summary>
public enum InsertOutcome
{
    Pasted,
    CopiedOnly,
    NotCopied,
}
