namespace ZalvaRo.Windows.Core;

/// <summary>
/// One choice from the text-mode tree.
///
/// Key is the stable name of the mode; Title and Hint are the
/// Persian words shown for it, which is why they are kept apart.
/// </summary>
public sealed record TextModeInfo(string Key, string Title, string Hint);
