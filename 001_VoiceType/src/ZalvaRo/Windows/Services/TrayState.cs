/*
 * Three tray states: Ready, Recording or SignedOut, with Ready as default.
 */
namespace ZalvaRo.Windows.Services;

public enum TrayState
{
    Ready,
    Recording,
    SignedOut,
}
