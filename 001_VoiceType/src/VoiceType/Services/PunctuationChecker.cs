/*
 * Runs a fixed set of surface checks on text and returns a Russian message for each kind of
 * problem found, or an empty list for null or whitespace-only text. Five generated regexes are
 * counted through AddRegexIssue. Two plain checks follow, for bracket balance and a missing final
 * sentence mark, so messages always come out in this fixed order.
 */
using System.Text.RegularExpressions;

namespace VoiceType.Services;

/// <summary>Conservative Russian surface checks; intentionally honest that they are heuristics, not a grammar suite.</summary>
public static partial class PunctuationChecker
{
    public static IReadOnlyList<string> FindIssues(string text)
    {
        if(string.IsNullOrWhiteSpace(text))return [];
        var issues=new List<string>();
        AddRegexIssue(issues,text,SpaceBeforePunctuationRegex(),"Лишний пробел перед знаком препинания");
        AddRegexIssue(issues,text,MissingSpaceAfterPunctuationRegex(),"После знака препинания пропущен пробел");
        AddRegexIssue(issues,text,RepeatedSpacesRegex(),"Между словами стоит несколько пробелов");
        AddRegexIssue(issues,text,LowercaseSentenceStartRegex(),"Новое предложение начинается со строчной буквы");
        AddRegexIssue(issues,text,RepeatedPunctuationRegex(),"Знак препинания повторяется слишком много раз");
        // Only the totals are compared, so ")(" passes.
        if(text.Count(character=>character=='(')!=text.Count(character=>character==')'))
            issues.Add("Количество открывающих и закрывающих круглых скобок не совпадает");
        string end=text.TrimEnd();
        // Text ending in a quote or bracket is not flagged; only a final letter or digit is.
        if(end.Length>0&&char.IsLetterOrDigit(end[^1]))
            issues.Add("В конце текста отсутствует точка, вопросительный или восклицательный знак");
        return issues;
    }

    private static void AddRegexIssue(ICollection<string> issues,string text,Regex regex,string message)
    {
        int count=regex.Matches(text).Count;
        // One match gives the bare message; three give the message followed by " — 3".
        if(count>0)issues.Add(count==1?message:$"{message} — {count}");
    }

    [GeneratedRegex(@"\s+[,.!?;:]",RegexOptions.CultureInvariant)]
    private static partial Regex SpaceBeforePunctuationRegex();

    /// <summary>
    /// A period is flagged only before an uppercase letter, so "3.14" and "т.е." pass.
    /// </summary>
    [GeneratedRegex(@"[,;:!?](?=\p{L})|\.(?=\p{Lu})",RegexOptions.CultureInvariant)]
    private static partial Regex MissingSpaceAfterPunctuationRegex();

    [GeneratedRegex(@"[ \t]{2,}",RegexOptions.CultureInvariant)]
    private static partial Regex RepeatedSpacesRegex();

    [GeneratedRegex(@"[.!?…]\s+\p{Ll}",RegexOptions.CultureInvariant)]
    private static partial Regex LowercaseSentenceStartRegex();

    /// <summary>
    /// A three-dot ellipsis and doubled ? or ! are allowed; four dots or three ? marks are flagged.
    /// </summary>
    [GeneratedRegex(@",{2,}|;{2,}|:{2,}|\.{4,}|\?{3,}|!{3,}",RegexOptions.CultureInvariant)]
    private static partial Regex RepeatedPunctuationRegex();
}
