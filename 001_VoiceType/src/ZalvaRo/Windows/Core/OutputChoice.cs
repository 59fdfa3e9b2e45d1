namespace ZalvaRo.Windows.Core;

/// <summary>
/// What a mode produces: the writing mode and, when the mode
/// takes one, the language to write in.
///
/// <c>Language</c> is an ISO code, or null when there is none.
/// </summary>
public sealed record OutputChoice(string? Mode, string? Language)
{
    /// <summary>
    /// Reads a stored (mode, language) pair. The old "English"
    /// mode becomes Translate into English; Finglish takes no
    /// language; Translate defaults to English; a language with
    /// no mode means Translate.
    /// </summary>
    public static OutputChoice Resolve(string? mode, string? language)
    {
        // An unknown or blank language becomes null here, so junk never makes it into the choice.
        var code = OutputLanguages.Find(language)?.Code;

        // An explicit language wins even over the old English mode; only a missing language falls
        // back to "en".
        if (mode == "English")
        {
            mode = "Translate";
            code ??= "en";
        }

        // Finglish drops any language it was stored with.
        if (mode == "Finglish") return new(mode, null);
        if (mode == "Translate") return new(mode, code ?? "en");
        if (mode is null && code is not null) return new("Translate", code);
        // Any other mode keeps whatever language was found, which may be null.
        return new(mode, code);
    }

    /// <summary>The label for this choice, built on the mode's own title.</summary>
    public string Title(string modeTitle)
    {
        // With no language the mode's title is used as is; for Translate the title is replaced
        // entirely.
        if (Language is null) return modeTitle;

        var name = OutputLanguages.NameOf(Language);
        return Mode == "Translate"
            ? "ترجمه " + name
            : modeTitle + " · " + name;
    }
}
