/*
 * Holds one dictation's raw text, transcription, output, output error and wallet.
 */
namespace ZalvaRo.Windows.Core;

public record DictationResult(
    string Text,
    DictationTranscription Transcription,
    DictationOutput Output,
    string OutputError,
    WalletInfo Wallet)
{
    /// <summary>
    /// Output text wins when non-empty; a null Output, or null or empty output text, falls back to
    /// Text.
    /// </summary>
    public string FinalText => Output?.Text is { Length: > 0 } t ? t : Text;
}
