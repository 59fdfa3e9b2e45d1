namespace VoiceType.Services;

/// <summary>
/// Where keyboard input goes at one moment: the foreground window, the focused control inside it
/// and the process that owns them. Equal values mean the focus has not moved.
/// </summary>
internal readonly record struct KeyboardFocus(nint Window, nint Control, uint ProcessId);
