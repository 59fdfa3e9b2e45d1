namespace ZalvaRo.Windows.Core;


/// <summary>
/// A hold-to-dictate hotkey chosen from the real keyboard.
/// The gesture is a set of modifiers plus ONE ordinary key —
/// not a modifier combination — because that way the shortcut
/// can use almost any key, not only the four named modifiers.
/// </summary>
public sealed record HotkeyGesture(
    HotkeyModifiers Modifiers,
    int VirtualKey)
{
    /// <summary>Ctrl+Shift+Space.</summary>
    public static HotkeyGesture Default { get; } =
        new(HotkeyModifiers.Control | HotkeyModifiers.Shift,
            VkSpace);

    /// <summary>
    /// Validate compares raw virtual-key codes directly, so these values
    /// must stay the Windows virtual-key numbers.
    /// </summary>
    public const int VkSpace = 0x20;

    // ─── Key names ───────────────────────────────────────
    // These must read better than the raw key: space →
    // "Ctrl + Shift + Space", never "0x20".

    private static readonly Dictionary<int, string> Names = BuildNames();

    /// <summary>
    /// Every name here is also what TryParse accepts, so two codes must never share a name, or
    /// parsing would pick whichever the dictionary yields first.
    /// </summary>
    private static Dictionary<int, string> BuildNames()
    {
        var n = new Dictionary<int, string>
        {
            [0x08] = "Backspace", [0x09] = "Tab",  [0x0D] = "Enter",
            [0x13] = "Pause",     [0x14] = "CapsLock",
            [0x1B] = "Esc",       [VkSpace] = "Space",
            [0x21] = "PageUp",    [0x22] = "PageDown",
            [0x23] = "End",       [0x24] = "Home",
            [0x25] = "Left",      [0x26] = "Up",
            [0x27] = "Right",     [0x28] = "Down",
            [0x2D] = "Insert",    [0x2E] = "Delete",
            [0x91] = "ScrollLock",
            [0xBA] = ";", [0xBB] = "=", [0xBC] = ",", [0xBD] = "-",
            [0xBE] = ".", [0xBF] = "/", [0xC0] = "`", [0xDB] = "[",
            [0xDC] = "\\",[0xDD] = "]", [0xDE] = "'",
        };
        // Letters and digits use their own ASCII codes as virtual keys, so the character is the
        // name: 0x41 becomes "A".
        for (var v = 0x41; v <= 0x5A; v++) n[v] = ((char)v).ToString();
        for (var v = 0x30; v <= 0x39; v++) n[v] = ((char)v).ToString();
        // F1 is 0x70 and F24 is 0x87, the same range IsFunctionKey checks.
        for (var i = 0; i < 24;       i++) n[0x70 + i] = "F" + (i + 1);
        for (var i = 0; i < 10;       i++) n[0x60 + i] = "Num" + i;
        return n;
    }

    /// <summary>F1..F24.</summary>
    public static bool IsFunctionKey(int vk) => vk >= 0x70 && vk <= 0x87;

    /// <summary>
    /// An unnamed key still gets a readable hex label, like "0xA5", but TryParse cannot read that
    /// label back and Validate rejects it.
    /// </summary>
    public static string KeyName(int vk)
        => Names.TryGetValue(vk, out var name) ? name : $"0x{vk:X2}";

    /// <summary>The gesture's words in order.</summary>
    public IReadOnlyList<string> Parts
    {
        get
        {
            // The modifiers always come out in the order Ctrl, Alt, Shift, Win, with the key last,
            // so equal gestures always give the same text.
            var parts = new List<string>(4);
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt))     parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift))   parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.Win))     parts.Add("Win");
            parts.Add(KeyName(VirtualKey));
            return parts;
        }
    }

    public override string ToString() => string.Join("+", Parts);

    /// <summary>What the person actually sees.</summary>
    public string Display => string.Join(" + ", Parts);

    /// <summary>
    /// Parses "Ctrl+Shift+Space", so it accepts what ToString produces.
    /// </summary>
    public static bool TryParse(string? text, out HotkeyGesture gesture)
    {
        // Failure still leaves the default gesture in the out value, so a caller that ignores the
        // result falls back to Ctrl+Shift+Space.
        gesture = Default;
        if (string.IsNullOrWhiteSpace(text)) return false;

        var mods = HotkeyModifiers.None;
        int? key = null;

        foreach (var raw in text.Split('+',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // Modifier words are matched without regard to case, and a repeated modifier adds
            // nothing, so "shift+Shift+A" parses as Shift+A.
            switch (raw.ToLowerInvariant())
            {
                case "ctrl" or "control":  mods |= HotkeyModifiers.Control; break;
                case "alt":                mods |= HotkeyModifiers.Alt;     break;
                case "shift":              mods |= HotkeyModifiers.Shift;   break;
                case "win":                mods |= HotkeyModifiers.Win;     break;
                default:
                    if (key is not null) return false; // two ordinary keys
                    var match = Names.FirstOrDefault(kv =>
                        string.Equals(kv.Value, raw, StringComparison.OrdinalIgnoreCase));
                    // An unknown word fails the whole parse rather than being skipped.
                    if (match.Value is null) return false;
                    key = match.Key;
                    break;
            }
        }

        // Modifiers alone, such as "Ctrl+Shift", are no gesture.
        if (key is null) return false;
        gesture = new HotkeyGesture(mods, key.Value);
        return true;
    }

    /// <summary>
    /// Why a gesture would be a bad set-and-forget hotkey,
    /// or null.
    /// </summary>
    public string? Validate()
    {
        if (!Names.ContainsKey(VirtualKey))
            return "این کلید پشتیبانی نمی\u200Cشود.";

        // Backspace, Tab, Enter, CapsLock and Esc are refused even with modifiers.
        if (VirtualKey is 0x08 or 0x09 or 0x0D or 0x14 or 0x1B)
            return "این کلید برای کار روزمره لازم است؛ کلید دیگری انتخاب کن.";

        // Only F-keys, Pause, Insert and ScrollLock may stand without a modifier.
        if (Modifiers == 0 && !IsFunctionKey(VirtualKey)
            && VirtualKey is not (0x13 or 0x2D or 0x91))
            return "همراه این کلید Ctrl یا Alt یا Shift را هم بزن.";

        // Shift alone types a capital — it is not a trigger.
        if (Modifiers == HotkeyModifiers.Shift && !IsFunctionKey(VirtualKey))
            return "Shift به\u200Cتنهایی حروف بزرگ می\u200Cسازد؛ Ctrl یا Alt را هم اضافه کن.";

        // Ctrl on a letter is the one every editor and browser claims.
        if (Modifiers == HotkeyModifiers.Control
            && VirtualKey is 0x41 or 0x43 or 0x46 or 0x4E or 0x4F or 0x50
                          or 0x53 or 0x54 or 0x56 or 0x57 or 0x58 or 0x59 or 0x5A)
            return "این میان\u200Cبر در اکثر برنامه\u200Cها کار دیگری انجام می\u200Cدهد.";

        // Alt+Tab and Alt+F4 belong to Windows itself.
        if (Modifiers == HotkeyModifiers.Alt && VirtualKey is 0x09 or 0x73)
            return "این میان\u200Cبر مال خود ویندوز است.";

        // Null means the gesture passed every check.
        return null;
    }
}
