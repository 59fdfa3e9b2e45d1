namespace ZalvaRo.Windows.Services;

/// <summary>
/// How dictated text reached the user: pasted into the active window, or only copied.
/// </summary>
public enum InsertOutcome
{
    Pasted,
    CopiedOnly,
}
