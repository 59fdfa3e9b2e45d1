/*
 * Severity of an overlay message: Info, Warning or Error, Info by default.
 */
namespace ZalvaRo.Windows.Views;

public enum OverlayTone
{
    Info,
    Warning,
    Error,
}
