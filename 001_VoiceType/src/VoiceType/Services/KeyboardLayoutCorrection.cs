/*
 * Detects and repairs text typed with the wrong keyboard layout by swapping each character between
 * English and Russian key positions, using its index in two parallel key strings. Callers choose
 * an entry point: an explicit selection, the sentence around a caret, the words just before a
 * caret, a single run-box command, or a web address. Examine grades word tokens against the
 * caller's dictionary callback, and a run of words is rewritten only when it has enough evidence.
 * Email addresses and URLs are repaired by syntax checks plus a top-level-domain list loaded
 * lazily from an embedded resource. Each result is a TypingLayoutCorrection giving the replaced
 * span, its replacement and the layout the text ends up in.
 */
using System.Buffers;
using System.Net;
using System.Net.Mail;
using System.Text;
using System.Text.RegularExpressions;

namespace VoiceType.Services;

internal static partial class KeyboardLayoutCorrection
{
    /// <summary>
    /// Character-for-character key map: each character sits at the same index as the character the
    /// same key types in the Russian string below, so Convert swaps layouts by index; for example
    /// "ghbdtn" maps to "привет".
    /// </summary>
    private const string English = "`qwertyuiop[]\\asdfghjkl;'zxcvbnm,./~QWERTYUIOP{}|ASDFGHJKL:\"ZXCVBNM<>?!@#$%^&*()";
    /// <summary>
    /// Both strings must keep equal length and matching order, or Convert would pair the wrong keys
    /// or index past the shorter map. Here '"' shares its index with '@', which is why email
    /// detection also accepts tokens that contain '"'.
    /// </summary>
    private const string Russian = "ёйцукенгшщзхъ\\фывапролджэячсмитьбю.ЁЙЦУКЕНГШЩЗХЪ/ФЫВАПРОЛДЖЭЯЧСМИТЬБЮ,!\"№;%:?*()";
    /// <summary>
    /// Widest span of text, on each side of the caret, that the caret-based searches examine.
    /// </summary>
    internal const int MaxPrefixLength = 2048;
    /// <summary>
    /// Upper bound for explicit selections and web addresses; longer input gets no correction
    /// rather than being scanned.
    /// </summary>
    internal const int MaxSelectionLength = 16 * 1024;
    /// <summary>
    /// Longest full address IsRecognizedEmail accepts; token scans add eight characters of slack so
    /// wrapping punctuation can be stripped before the address is measured.
    /// </summary>
    private const int MaxEmailLength = 254;

    /// <summary>Converts an explicitly selected fragment.</summary>
    internal static TypingLayoutCorrection? ConvertSelection(
        string text,
        Func<string, TypingLayout, bool>? isKnownWord = null)
    {
        // Empty or oversized selections return null without tokenizing.
        if (text.Length == 0 || text.Length > MaxSelectionLength)
        {
            return null;
        }

        // The result always spans the whole selection from offset 0, so callers shift Start
        // themselves, as FindAtCaret does.
        return ConvertKnownMistakes(text, isKnownWord);
    }

    /// <summary>
    /// Converts a single console command typed in the Russian keyboard layout
    /// when the converted command is known.
    /// </summary>
    internal static TypingLayoutCorrection? FindRunCommand(
        string text,
        int selectionStart,
        int selectionEnd,
        Func<string, bool> isKnownCommand)
    {
        // Only the first whitespace-delimited word counts as the command; commandStart is its
        // offset after leading whitespace is skipped.
        ReadOnlySpan<char> trimmedStart = text.AsSpan().TrimStart();
        int commandStart = text.Length - trimmedStart.Length;
        int commandLength = 0;
        while (commandLength < trimmedStart.Length && !char.IsWhiteSpace(trimmedStart[commandLength]))
        {
            commandLength++;
        }

        // 68 is the longest match the run-command pattern allows: one letter, 63 more characters
        // and a four-character extension. When there is a real selection, it must cover the whole
        // command word, or nothing is offered.
        if (commandLength is < 2 or > 68 ||
            selectionStart != selectionEnd &&
            (selectionStart > commandStart || selectionEnd < commandStart + commandLength))
        {
            return null;
        }

        string source = trimmedStart.Slice(0, commandLength).ToString();
        // Only words with Russian letters and no Latin letters go on; mixed or letterless words
        // get null from GetLayout.
        if (GetLayout(source) != TypingLayout.Russian)
        {
            return null;
        }

        // For example "сьв" converts to "cmd"; both the pattern and the caller's known-command
        // check must then accept it.
        string converted = Convert(source, TypingLayout.Russian);
        if (!RunCommandRegex().IsMatch(converted) || !isKnownCommand(converted))
        {
            return null;
        }

        // Only the command word is replaced; any arguments after it stay as typed.
        return new TypingLayoutCorrection(commandStart, commandLength, converted, TypingLayout.English);
    }

    /// <summary>
    /// Finds and converts an email address at the caret, or else the sentence
    /// around the caret within the current line.
    /// </summary>
    internal static TypingLayoutCorrection? FindAtCaret(
        string text,
        int caret,
        Func<string, TypingLayout, bool>? isKnownWord)
    {
        // An email address around the caret takes priority over prose correction and needs no
        // dictionary.
        if (FindEmailAtCaret(text, caret) is { } email)
        {
            return email;
        }

        // Prose correction needs a dictionary to prove a boundary word. Standalone
        // email corrections are syntax-based and remain useful without one.
        if (isKnownWord is null)
        {
            return null;
        }
        // The window reaches up to MaxPrefixLength characters on each side of the caret, clipped
        // to the text.
        int sentenceStart = Math.Max(0, caret - MaxPrefixLength);
        int sentenceEnd = Math.Min(text.Length, caret + MaxPrefixLength);

        // Stay within the current line and current sentence. This keeps a correction
        // from spanning paragraphs and prevents an earlier word from being changed
        // after the user has written a following sentence.
        int lineStart = text.AsSpan(sentenceStart, caret - sentenceStart)
            .LastIndexOfAny('\r', '\n');
        // Start after the last line break before the caret; a clipped window is trimmed to
        // whitespace only when there is no such break.
        if (lineStart >= 0)
        {
            sentenceStart += lineStart + 1;
        }
        else if (sentenceStart > 0)
        {
            // When the window was clipped mid-text, move forward to whitespace so a partial first
            // word is not examined.
            while (sentenceStart < caret && !char.IsWhiteSpace(text[sentenceStart - 1]))
            {
                sentenceStart++;
            }
        }
        int lineEnd = text.AsSpan(caret, sentenceEnd - caret).IndexOfAny('\r', '\n');
        if (lineEnd >= 0)
        {
            sentenceEnd = caret + lineEnd;
        }
        else if (sentenceEnd < text.Length)
        {
            // Likewise back off from a clipped right edge to whitespace; text[sentenceEnd] is in
            // range because sentenceEnd is below text.Length in this branch.
            while (sentenceEnd > caret && !char.IsWhiteSpace(text[sentenceEnd]))
            {
                sentenceEnd--;
            }
        }

        ReadOnlySpan<char> sentence = text.AsSpan(sentenceStart, sentenceEnd - sentenceStart);
        int softCaret = caret - sentenceStart;
        int fragmentStart = 0;
        int fragmentEnd = sentence.Length;
        // Each match is terminal punctuation plus closing quotes or brackets, followed by
        // whitespace or the end. A terminator whose following text starts at or before the caret
        // moves the fragment start past it, and the first other terminator ends the fragment.
        // Example: in "Hello. ghbdtn vbh" with the caret at the end, the period ends at 6, the
        // space makes afterEnd 7, and the fragment becomes "ghbdtn vbh".
        foreach (System.Text.RegularExpressions.ValueMatch match in SentenceEndRegex().EnumerateMatches(sentence))
        {
            int afterEnd = match.Index + match.Length;
            while (afterEnd < sentence.Length && char.IsWhiteSpace(sentence[afterEnd]))
            {
                afterEnd++;
            }
            if (softCaret >= afterEnd && afterEnd != sentence.Length)
            {
                fragmentStart = afterEnd;
                continue;
            }
            fragmentEnd = match.Index + match.Length;
            break;
        }

        // Trim whitespace from both ends so the reported Start points at the first character that
        // is passed for conversion.
        while (fragmentStart < fragmentEnd && char.IsWhiteSpace(sentence[fragmentStart]))
        {
            fragmentStart++;
        }
        while (fragmentEnd > fragmentStart && char.IsWhiteSpace(sentence[fragmentEnd - 1]))
        {
            fragmentEnd--;
        }

        var correction = ConvertSelection(
            sentence[fragmentStart..fragmentEnd].ToString(),
            isKnownWord);
        if (correction is not { } value)
        {
            return null;
        }

        // ConvertSelection reports Start 0 relative to the fragment; adding both offsets maps it
        // back into text.
        return value with { Start = sentenceStart + fragmentStart };
    }

    /// <summary>
    /// Converts every exactly known keyboard-layout mistake inside an explicit selection.
    /// Letter evidence is graded. A layout-specific one-letter word is corrected only
    /// when adjacent letter evidence exists, while URLs, identifiers, paths and code
    /// tokens stay untouched.
    /// </summary>
    private static TypingLayoutCorrection? ConvertKnownMistakes(
        string text,
        Func<string, TypingLayout, bool>? isKnownWord)
    {
        // Works on a character copy so each accepted token is overwritten in place; token lengths
        // never change, because Convert maps one character to one character.
        MatchCollection matches = TokenRegex().Matches(text);
        char[] converted = text.ToCharArray();
        // Pending one-letter conversions, written only if a stronger word in the same run is
        // committed.
        var contextOnly = new List<(Match Match, string Value)>();
        TypingLayout? targetLayout = null;
        TypingLayout? previousTokenLayout = null;
        int previousTokenEnd = 0;
        bool committedAnyEdit = false;

        foreach (Match match in matches)
        {
            TypingLayout? tokenLayout = GetLayout(match.Value);
            // A run is a sequence of same-layout tokens on one line; a layout change or a line
            // break drops pending letters and clears the run's commit state.
            bool lineBreakBetweenTokens =
                text.AsSpan(previousTokenEnd, match.Index - previousTokenEnd).IndexOfAny('\r', '\n') >= 0;
            if (tokenLayout != previousTokenLayout || lineBreakBetweenTokens)
            {
                contextOnly.Clear();
                committedAnyEdit = false;
            }
            previousTokenLayout = tokenLayout;
            previousTokenEnd = match.Index + match.Length;

            // Email repairs are syntax-based and apply even without a dictionary; they also cut
            // the run, so pending letters never attach across an address.
            if (TryCorrectEmailToken(match.Value) is { } emailFix)
            {
                emailFix.Replacement.CopyTo(0, converted, match.Index + emailFix.Start, emailFix.Length);
                targetLayout = emailFix.TargetLayout;
                contextOnly.Clear();
                committedAnyEdit = false;
                continue;
            }

            // With no dictionary, for mixed or letterless tokens, and for protected tokens, the
            // token stays as typed and breaks the run.
            if (isKnownWord is null || tokenLayout is not TypingLayout source || IsProtectedToken(match.Value))
            {
                contextOnly.Clear();
                committedAnyEdit = false;
                continue;
            }

            var (tokenConverted, evidence) = Examine(match.Value, source, isKnownWord);
            // A word already valid in its own layout, or one whose conversion is not known, also
            // breaks the run.
            if (evidence == Evidence.Boundary || evidence == Evidence.Unknown)
            {
                contextOnly.Clear();
                committedAnyEdit = false;
                continue;
            }

            // A lone letter such as "f" (Russian "а") waits for a stronger word later in the run;
            // once the run has a committed edit, later letters convert directly.
            if (evidence == Evidence.ContextOnly && !committedAnyEdit)
            {
                contextOnly.Add((match, tokenConverted));
                continue;
            }

            // Flush the waiting letters, then write this token; "f ghbdtn" thus becomes "а
            // привет".
            foreach (var (weakMatch, weakExact) in contextOnly)
            {
                weakExact.CopyTo(0, converted, weakMatch.Index, weakMatch.Length);
            }
            contextOnly.Clear();
            tokenConverted.CopyTo(0, converted, match.Index, match.Length);
            committedAnyEdit = true;
            // Provisional target; the pass below may replace it.
            targetLayout = Other(source);
        }

        if (targetLayout is null)
        {
            return null;
        }

        // The last known word decides the reported target layout.
        for (int index = matches.Count - 1; isKnownWord is not null && index >= 0; index--)
        {
            Match match = matches[index];
            string tokenText = new(converted, match.Index, match.Length);
            if (IsProtectedToken(tokenText) ||
                GetLayout(tokenText) is not { } tokenLayout)
            {
                continue;
            }

            if (isKnownWord(TrimPunctuation(tokenText), tokenLayout))
            {
                targetLayout = tokenLayout;
                break;
            }
        }

        // The replacement always covers the whole input, even when only some tokens changed.
        return new TypingLayoutCorrection(0, text.Length, new string(converted), targetLayout.Value);
    }

    /// <summary>
    /// Finds the run of mistyped words that ends at the end of prefix, walking tokens backwards
    /// from the last one, so the words list it builds holds the last word first. With automatic
    /// set, only the final word is considered, and it must be strong. Returns a correction from the
    /// earliest kept word to the end of prefix, or null.
    /// </summary>
    internal static TypingLayoutCorrection? FindBeforeCaret(
        string prefix,
        Func<string, TypingLayout, bool> isKnownWord,
        bool automatic = false)
    {
        // Scan at most the last MaxPrefixLength characters, starting at a token
        // boundary and after the last line break.
        int scanStart = Math.Max(0, prefix.Length - MaxPrefixLength);
        if (scanStart > 0)
        {
            // After clipping, skip forward to whitespace so a cut word is not treated as a token.
            while (scanStart < prefix.Length && !char.IsWhiteSpace(prefix[scanStart - 1]))
            {
                scanStart++;
            }
        }
        int lineStart = prefix.AsSpan(scanStart).LastIndexOfAny('\r', '\n');
        if (lineStart >= 0)
        {
            scanStart += lineStart + 1;
        }

        var tokens = TokenRegex().Matches(prefix, scanStart);
        if (tokens.Count == 0)
        {
            return null;
        }

        // The last token fixes the source layout; a token that mixes Latin and Cyrillic or has no
        // letters yields null.
        Match terminal = tokens[tokens.Count - 1];
        if (GetLayout(terminal.Value) is not TypingLayout source)
        {
            return null;
        }
        TypingLayout target = Other(source);
        var words = new List<(Match Match, string Value, Evidence Evidence)>();
        int strongCount = 0;
        int unknownCount = 0;
        for (int index = tokens.Count - 1; index >= 0; index--)
        {
            Match match = tokens[index];
            if (GetLayout(match.Value) != source || IsProtectedToken(match.Value))
            {
                // A different layout or a protected token (URL/email/path) marks a
                // sentence boundary, so stop collecting words across it.
                break;
            }

            var (converted, evidence) = Examine(match.Value, source, isKnownWord);
            if (evidence == Evidence.Boundary)
            {
                // A known word is already in the intended layout; nothing converts.
                break;
            }

            // Strong words are counted to decide how much of the run to trust; one unknown word is
            // tolerated inside a run, and ContextOnly letters are kept without counting.
            if (evidence == Evidence.Strong)
            {
                strongCount++;
            }
            else if (evidence == Evidence.Unknown && ++unknownCount > 1)
            {
                // A second unknown word ends the run.
                break;
            }

            words.Add((match, converted, evidence));

            if (automatic)
            {
                // Automatic punctuation-key correction rewrites only the just
                // typed word.
                break;
            }
        }

        // With no strong word there is no correction, even if letters or an unknown word were
        // collected.
        if (strongCount == 0 || words.Count == 0)
        {
            return null;
        }

        // The letter count comes from the typed token, so punctuation does not count toward the
        // three.
        if (automatic &&
            (words[0].Evidence != Evidence.Strong || terminal.Value.Count(char.IsLetter) < 3))
        {
            // Automatic correction requires a strong last word with at least three letters.
            return null;
        }

        // With two or more strong words, the one tolerated unknown word converts along with them.
        // With only one, the last word must not be unknown, and the run is cut before any unknown
        // word.
        if (strongCount < 2)
        {
            if (words[0].Evidence == Evidence.Unknown)
            {
                return null;
            }

            // With a single strong word, drop everything from the first unknown word on.
            int unknownIndex = words.FindIndex(candidate => candidate.Evidence == Evidence.Unknown);
            if (unknownIndex >= 0)
            {
                words.RemoveRange(unknownIndex, words.Count - unknownIndex);
                // The cut may drop the only strong word, and what is left then has no evidence.
                if (!words.Exists(candidate => candidate.Evidence == Evidence.Strong)) return null;
            }
        }

        // Leading unknown words before the run are never converted.
        while (words.Count > 1 && words[words.Count - 1].Evidence == Evidence.Unknown)
        {
            words.RemoveAt(words.Count - 1);
        }

        // Rebuild from the earliest kept word to the end of prefix, copying the gaps between words
        // as typed; for prefix "ghbdtn vbh", when both convert to known words, the replacement is
        // "привет мир" and Start is 0.
        int start = words[words.Count - 1].Match.Index;
        var replacement = new StringBuilder(prefix.Length - start);
        for (int index = words.Count - 1; index >= 0; index--)
        {
            Match match = words[index].Match;
            replacement.Append(prefix, start, match.Index - start).Append(words[index].Value);
            start = match.Index + match.Length;
        }
        // Copies what follows the last word, which is only whitespace because tokens are non-space
        // runs.
        replacement.Append(prefix, start, prefix.Length - start);

        return new TypingLayoutCorrection(
            words[words.Count - 1].Match.Index,
            prefix.Length - words[words.Count - 1].Match.Index,
            replacement.ToString(),
            target);
    }

    /// <summary>
    /// Grades one token. The whole token is converted first. If that gives no known word and
    /// punctuation was trimmed (Trim returns the same instance when nothing is trimmed), only the
    /// inner body is converted and the outer punctuation is kept, because punctuation keys type
    /// letters: "ghbdtn," converts whole to "приветб" but body-only to "привет,". A standalone
    /// letter is ContextOnly even when it is also a word in its own layout. Otherwise a known
    /// source word is Boundary, an unknown conversion is Unknown, and a known conversion is Strong
    /// from two letters up.
    /// </summary>
    private static (string Converted, Evidence Evidence) Examine(
        string token,
        TypingLayout source,
        Func<string, TypingLayout, bool> isKnownWord)
    {
        TypingLayout target = Other(source);
        string converted = Convert(token, source);
        string original = TrimPunctuation(token);
        string convertedTerm = TrimPunctuation(converted);
        bool known = convertedTerm.Length > 0 && isKnownWord(convertedTerm, target);

        if (!known && original.Length > 0 && !ReferenceEquals(original, token))
        {
            string convertedBody = Convert(original, source);
            if (isKnownWord(convertedBody, target))
            {
                int offset = token.IndexOf(original, StringComparison.Ordinal);
                converted = token[..offset] + convertedBody + token[(offset + original.Length)..];
                convertedTerm = convertedBody;
                known = true;
            }
        }

        if (convertedTerm.Length == 1 && IsStandaloneLetter(convertedTerm, target))
        {
            return (converted, Evidence.ContextOnly);
        }

        // The word is already valid in its own layout.
        if (original.Length > 0 && isKnownWord(original, source))
        {
            return (converted, Evidence.Boundary);
        }

        if (!known)
        {
            return (converted, Evidence.Unknown);
        }

        // A known one-letter word only supports adjacent evidence.
        return (converted, convertedTerm.Length >= 2 ? Evidence.Strong : Evidence.ContextOnly);
    }

    /// <summary>
    /// Single letters that stand as words in the target layout; they convert only next to stronger
    /// evidence.
    /// </summary>
    private static bool IsStandaloneLetter(string value, TypingLayout layout) => layout == TypingLayout.Russian
        ? "яиавксуо".Contains(char.ToLowerInvariant(value[0]))
        : "ai".Contains(char.ToLowerInvariant(value[0]));

    private static TypingLayout Other(TypingLayout layout)
        => layout == TypingLayout.English ? TypingLayout.Russian : TypingLayout.English;

    /// <summary>
    /// Characters absent from the source map, such as spaces and digits, pass through unchanged, so
    /// the result has the same length as the input.
    /// </summary>
    private static string Convert(string text, TypingLayout source)
    {
        string sourceMap = source == TypingLayout.English ? English : Russian;
        string targetMap = source == TypingLayout.English ? Russian : English;
        return string.Create(text.Length, (text, sourceMap, targetMap), static (destination, state) =>
        {
            for (int index = 0; index < destination.Length; index++)
            {
                char value = state.text[index];
                int ordinal = state.sourceMap.IndexOf(value);
                destination[index] = ordinal >= 0 ? state.targetMap[ordinal] : value;
            }
        });
    }

    private static string TrimPunctuation(string word)
        => word.Trim('.', ',', '!', '?', ':', ';', '"', '\'', '(', ')', '[', ']', '{', '}', '«', '»', '“', '”');

    /// <summary>
    /// Returns a layout only when letters of exactly one alphabet occur; none or both yields null.
    /// </summary>
    private static TypingLayout? GetLayout(string text)
    {
        bool hasEnglish = text.Any(IsEnglishLetter);
        bool hasRussian = text.Any(IsRussianLetter);
        return hasEnglish != hasRussian ? hasEnglish ? TypingLayout.English : TypingLayout.Russian : null;
    }

    /// <summary>
    /// Any one of these tests excludes the token, so for example "ghbdtn2" or "a/b.c" is left alone
    /// even if it would convert to a word.
    /// </summary>
    private static bool IsProtectedToken(string text)
        => text.Any(char.IsDigit) ||
           text.Contains("://", StringComparison.Ordinal) ||
           text.Contains('\\') ||
           (text.Contains('/') && text.Contains('.')) ||
           text.Contains('@') ||
           text.StartsWith("www.", StringComparison.OrdinalIgnoreCase);

    private static bool IsEnglishLetter(char value)
        => value is >= 'a' and <= 'z' or >= 'A' and <= 'Z';

    /// <summary>
    /// The range covers the basic Cyrillic capital and small letters; Ё and ё lie outside it and
    /// are listed separately.
    /// </summary>
    private static bool IsRussianLetter(char value)
        => value is >= 'А' and <= 'я' or 'ё' or 'Ё';

    [GeneratedRegex(@"\S+")]
    private static partial Regex TokenRegex();

    /// <summary>
    /// Recognizes an undecorated single-word console command. The word boundary
    /// guard deliberately rejects paths and URI schemes while allowing optional
    /// executable extensions such as "regedit.exe". Whether the command is known
    /// remains a separate, fail-closed validation in the caller.
    /// </summary>
    [GeneratedRegex(@"\A[a-zA-Z][a-zA-Z0-9_-]{1,63}(?:\.(?:exe|msc|cpl))?\z",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RunCommandRegex();

    /// <summary>
    /// Includes the ellipsis character; the lookahead requires whitespace or the end after any
    /// closing quotes or brackets, so the period in "3.14" does not end a sentence.
    /// </summary>
    [GeneratedRegex(@"[.!?…]+['""»”\)\]]*(?=\s|$)")]
    private static partial Regex SentenceEndRegex();

    /// <summary>
    /// Grows from the caret to the surrounding whitespace-delimited token and stops once the token
    /// exceeds the padded email limit; a token that is too long is rejected rather than checked in
    /// part.
    /// </summary>
    private static TypingLayoutCorrection? FindEmailAtCaret(string text, int caret)
    {
        int start = caret;
        const int maxEmailScanPadding = MaxEmailLength + 8;

        // Expand from the caret to the surrounding whitespace-delimited token,
        // bounded by the longest accepted email token.
        while (start > 0 && caret - start <= maxEmailScanPadding && !char.IsWhiteSpace(text[start - 1]))
        {
            start--;
        }
        int end = caret;
        while (end < text.Length && end - start <= maxEmailScanPadding && !char.IsWhiteSpace(text[end]))
        {
            end++;
        }

        // The edit Start is relative to the token, so the token's start in text is added back.
        return end - start <= maxEmailScanPadding &&
            TryCorrectEmailToken(text[start..end]) is { } correction
            ? correction with { Start = start + correction.Start }
            : null;
    }

    private static TypingLayoutCorrection? TryCorrectEmailToken(string token)
    {
        int length = token.Length;
        // A Russian-layout address shows '"' where '@' belongs, so either character lets the token
        // through; any other token is not an address candidate.
        if (length is < 5 or > MaxEmailLength + 8 || token.IndexOfAny(['@', '"']) < 0)
        {
            return null;
        }
        // Remove trailing sentence punctuation, then opening and closing brackets and quotes, then
        // one enclosing pair of straight quotes, leaving the candidate address.
        ReadOnlySpan<char> value = token.AsSpan().TrimEnd(".,!?;:").TrimStart("(<[{«“").TrimEnd(")>]}»”");
        if (value.Length > 2 && value[0] is '"' && value[^1] is '"')
        {
            value = value[1..^1];
        }
        string text = value.ToString();
        // Locates the stripped text inside the original token, so the edit replaces only the
        // address and leaves wrapping punctuation in place.
        TypingLayoutCorrection CreateEdit(string replacement, TypingLayout source) => new(
            token.IndexOf(text, StringComparison.Ordinal), text.Length, replacement, Other(source));

        // An address that is already valid, even one with a private domain, needs no edit.
        if (IsRecognizedEmail(text, requirePublicDomain: false))
        {
            return null;
        }

        int separator = text.IndexOf('@');
        if (separator > 0)
        {
            // Convert the domain, and a Russian-layout local part, then require
            // a public domain for the repaired address.
            if (GetLayout(text[(separator + 1)..]) is { } source)
            {
                // The domain converts from whichever single layout its letters are in; a Latin
                // local part is kept as typed.
                string domain = Convert(text[(separator + 1)..], source);
                string local = text[..separator];
                if (source == TypingLayout.Russian && GetLayout(local) == source)
                {
                    local = Convert(local, source);
                }
                string repaired = local + "@" + domain;
                // Only a repaired address whose top-level domain is in the zone list is offered.
                if (IsRecognizedEmail(repaired, requirePublicDomain: true))
                {
                    return CreateEdit(repaired, source);
                }
            }
        }

        // Text without '@' typed in the Russian layout may convert into a full address.
        // Validate the converted value before offering it.
        if (separator < 0 && GetLayout(text) == TypingLayout.Russian)
        {
            // A Russian-layout token in which '"' stands for '@' converts to a Latin address with
            // '@'; it must then pass the public-domain check.
            string repaired = Convert(text, TypingLayout.Russian);
            if (IsRecognizedEmail(repaired, requirePublicDomain: true))
            {
                return CreateEdit(repaired, TypingLayout.Russian);
            }
        }
        return null;
    }

    private static bool IsRecognizedEmail(string text, bool requirePublicDomain)
    {
        int length = text.Length;

        // The parsed address must equal the input exactly, the local part is capped at 64
        // characters, and the host must be a DNS name that forms a well-formed https URI.
        if (length < 5 || length > MaxEmailLength ||
            !MailAddress.TryCreate(text, out var address) || address.Address != text ||
            address.User.Length > 64 || Uri.CheckHostName(address.Host) != UriHostNameType.Dns ||
            !Uri.TryCreate("https://" + address.Host, UriKind.Absolute, out var hostUri) ||
            !hostUri.IsWellFormedOriginalString())
        {
            return false;
        }
        return HasRecognizedHost(hostUri, requirePublicDomain);
    }

    /// <summary>
    /// Returns true with a null correction when text is already a web address, true with a
    /// correction when converting its single layout gives an address with a public domain, and
    /// false otherwise.
    /// </summary>
    internal static bool TryCorrectWebAddress(string text, out TypingLayoutCorrection? correction)
    {
        correction = null;
        int length = text.Length;

        // This is the deliberate selection path, so permit long but bounded addresses.
        if (length == 0 || length > MaxSelectionLength || text.Any(char.IsWhiteSpace))
        {
            return false;
        }
        if (IsWebAddress(text, requirePublicDomain: false))
        {
            return true;
        }

        if (GetLayout(text) is not { } source)
        {
            return false;
        }

        string candidate = Convert(text, source);
        if (!IsWebAddress(candidate, requirePublicDomain: true))
        {
            return false;
        }

        correction = new TypingLayoutCorrection(0, text.Length, candidate, Other(source));
        return true;
    }

    private static bool IsWebAddress(string text, bool requirePublicDomain)
    {
        // Windows location strings may start with UNC '\', but browser schemes
        // must not. Reject backslashes explicitly before Uri.TryCreate normalizes.
        if (text.Contains('\\') || text.Any(char.IsControl))
        {
            return false;
        }

        bool hasScheme = text.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                         text.StartsWith("http://", StringComparison.OrdinalIgnoreCase);
        if (!Uri.TryCreate(hasScheme ? text : "https://" + text, UriKind.Absolute, out var uri) ||
            !uri.IsWellFormedOriginalString())
        {
            return false;
        }

        // Unconverted text with an explicit scheme or an IP host is accepted as typed; converted
        // text never takes this path.
        if (!requirePublicDomain &&
            (hasScheme || uri.HostNameType is UriHostNameType.IPv4 or UriHostNameType.IPv6))
        {
            return true;
        }

        // A converted address must not carry user info.
        return uri.HostNameType == UriHostNameType.Dns && (!requirePublicDomain || uri.UserInfo.Length == 0) &&
            HasRecognizedHost(uri, requirePublicDomain);
    }

    /// <summary>
    /// Checks the host in its ASCII (IDNA) form. A trailing root dot is ignored, localhost is
    /// allowed only in the relaxed mode, and the last label must be in the zone list, or be "local"
    /// in the relaxed mode. Every label must be 1 to 63 letters, digits or hyphens, with no hyphen
    /// at either end.
    /// </summary>
    private static bool HasRecognizedHost(Uri uri, bool requirePublicDomain)
    {
        string host;
        try
        {
            host = uri.IdnHost;
        }
        catch (UriFormatException)
        {
            // Hosts that cannot be converted to IDNA form are not recognized.
            return false;
        }
        if (host.EndsWith('.'))
        {
            host = host[..^1];
        }
        if (!requirePublicDomain && string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A host needs a dot after its first character and at most 253 characters; for "a.com" the
        // registry label is "com".
        int separator = host.LastIndexOf('.');
        if (separator < 1 || host.Length > 253)
        {
            return false;
        }
        string registry = host[(separator + 1)..];
        if (!PublicDomainZones.Value.Contains(registry))
        {
            if (requirePublicDomain || !registry.Equals("local", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }
        return host.Split('.').All(label => label.Length is > 0 and <= 63 &&
            char.IsAsciiLetterOrDigit(label[0]) && char.IsAsciiLetterOrDigit(label[^1]) &&
            label.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'));
    }

    /// <summary>
    /// Loaded on first use and shared by all calls.
    /// </summary>
    private static readonly Lazy<HashSet<string>> PublicDomainZones = new(LoadPublicDomainZones);

    private static HashSet<string> LoadPublicDomainZones()
    {
        var zones = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        using Stream? stream = typeof(KeyboardLayoutCorrection).Assembly.GetManifestResourceStream(
            "VoiceType.Assets.KeyboardLayout.IanaTlds.txt");
        // When the resource is absent the set is empty, so every public-domain check fails and
        // only the relaxed checks can pass.
        if (stream is null)
        {
            return zones;
        }

        using var reader = new StreamReader(stream);
        while (reader.ReadLine() is { } line)
        {
            // One zone per line; blank lines and lines starting with '#' are skipped, and entries
            // compare without regard to case.
            if (line.Length > 0 && line[0] is not '#')
            {
                zones.Add(line);
            }
        }
        return zones;
    }

    /// <summary>
    /// Grades from Examine: Boundary and Unknown reset a run, ContextOnly is a one-letter result
    /// that needs a stronger neighbour, and Strong is a known converted word of two or more
    /// letters.
    /// </summary>
    private enum Evidence
    {
        Boundary,
        Unknown,
        ContextOnly,
        Strong
    }
}
