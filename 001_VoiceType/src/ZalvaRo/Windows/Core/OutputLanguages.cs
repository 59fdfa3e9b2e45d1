/*
 * Holds the output-language catalogue and the lookups on it. Persian is kept apart from All, so
 * Find never returns it; NameOf falls back to Persian's name instead. Search folds the query and
 * each language's Persian name, native name and code through Key, then keeps those that contain
 * the folded query.
 */
namespace ZalvaRo.Windows.Core;

using System.Text;

/// <summary>
/// A language the output can be written in.
/// </summary>
public sealed record OutputLanguage(
    string Code,
    string Fa,
    string Native,
    bool   Popular = false);

public static class OutputLanguages
{
    /// <summary>Persian has no code, so it is the empty string.</summary>
    public static readonly OutputLanguage Persian =
        new("", "فارسی", "", Popular: true);

    /// <summary>
    /// The catalogue, Persian aside. The eight marked
    /// popular come first.
    /// </summary>
    public static readonly IReadOnlyList<OutputLanguage> All = new[]
    {
        new OutputLanguage("en",    "انگلیسی",       "English",   true),
        new OutputLanguage("ar",    "عربی",          "العربية",   true),
        new OutputLanguage("tr",    "ترکی استانبولی","Türkçe",    true),
        new OutputLanguage("de",    "آلمانی",        "Deutsch",   true),
        new OutputLanguage("fr",    "فرانسوی",       "Français",  true),
        new OutputLanguage("ru",    "روسی",          "Русский",   true),
        new OutputLanguage("zh",    "چینی (ساده)",   "简体中文",   true),
        new OutputLanguage("es",    "اسپانیایی",     "Español",   true),

        new OutputLanguage("az",    "ترکی آذربایجانی","Azərbaycanca"),
        new OutputLanguage("ckb",   "کردی سورانی",   "کوردی"),
        new OutputLanguage("kmr",   "کردی کرمانجی",  "Kurmancî"),
        new OutputLanguage("tg",    "تاجیکی",        "Тоҷикӣ"),
        new OutputLanguage("ps",    "پشتو",          "پښتو"),
        new OutputLanguage("ur",    "اردو",          "اردو"),
        new OutputLanguage("hy",    "ارمنی",         "Հայերեն"),
        new OutputLanguage("ka",    "گرجی",          "ქართული"),
        new OutputLanguage("uz",    "ازبکی",         "Oʻzbekcha"),
        new OutputLanguage("tk",    "ترکمنی",        "Türkmençe"),
        new OutputLanguage("kk",    "قزاقی",         "Қазақ тілі"),
        new OutputLanguage("he",    "عبری",          "עברית"),
        new OutputLanguage("it",    "ایتالیایی",     "Italiano"),
        new OutputLanguage("pt",    "پرتغالی",       "Português"),
        new OutputLanguage("nl",    "هلندی",         "Nederlands"),
        new OutputLanguage("sv",    "سوئدی",         "Svenska"),
        new OutputLanguage("no",    "نروژی",         "Norsk"),
        new OutputLanguage("da",    "دانمارکی",      "Dansk"),
        new OutputLanguage("fi",    "فنلاندی",       "Suomi"),
        new OutputLanguage("pl",    "لهستانی",       "Polski"),
        new OutputLanguage("uk",    "اوکراینی",      "Українська"),
        new OutputLanguage("cs",    "چکی",           "Čeština"),
        new OutputLanguage("sk",    "اسلواکی",       "Slovenčina"),
        new OutputLanguage("ro",    "رومانیایی",     "Română"),
        new OutputLanguage("hu",    "مجاری",         "Magyar"),
        new OutputLanguage("el",    "یونانی",        "Ελληνικά"),
        new OutputLanguage("bg",    "بلغاری",        "Български"),
        new OutputLanguage("sr",    "صربی",          "Српски"),
        new OutputLanguage("hr",    "کرواتی",        "Hrvatski"),
        new OutputLanguage("zh-TW", "چینی (سنتی)",   "繁體中文"),
        new OutputLanguage("ja",    "ژاپنی",         "日本語"),
        new OutputLanguage("ko",    "کره\u200Cای",   "한국어"),
        new OutputLanguage("hi",    "هندی",          "हिन्दी"),
        new OutputLanguage("bn",    "بنگالی",        "বাংলা"),
        new OutputLanguage("id",    "اندونزیایی",    "Bahasa Indonesia"),
        new OutputLanguage("ms",    "مالایی",        "Bahasa Melayu"),
        new OutputLanguage("th",    "تایلندی",       "ไทย"),
        new OutputLanguage("vi",    "ویتنامی",       "Tiếng Việt"),
        new OutputLanguage("tl",    "فیلیپینی",      "Filipino"),
        new OutputLanguage("sw",    "سواحیلی",       "Kiswahili"),
    };

    /// <summary>
    /// Trims the code and compares it ignoring case, so " EN " finds English. A null, blank or
    /// unlisted code gives null.
    /// </summary>
    public static OutputLanguage? Find(string? code)
        => string.IsNullOrWhiteSpace(code)
            ? null
            : All.FirstOrDefault(l => string.Equals(
                l.Code, code.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>The label the buttons show — which language it is.</summary>
    public static string NameOf(string? code)
        => Find(code)?.Fa ?? Persian.Fa;

    /// <summary>
    /// Matching that folds case, diacritics, the Arabic yeh and
    /// kaf, and the zero-width non-joiner.
    /// </summary>
    public static IReadOnlyList<OutputLanguage> Search(string? query, bool includePersian = true)
    {
        // Folding the query with the same Key as the labels lets "francais" match "Français" and
        // an Arabic-keyboard spelling match the Persian name.
        var q = Key(query);
        var hits = new List<OutputLanguage>();

        // Persian has no useful code to search on, so it matches on any part of this fixed phrase
        // instead; "far" or "پرس" is enough. An empty query lists it as well.
        if (includePersian && (q.Length == 0 || "فارسی farsi persian".Contains(q)))
            hits.Add(Persian);

        // An empty query returns the whole catalogue in its own order, popular languages first.
        // Otherwise any substring of a field counts: "zh" matches both "zh" and "zh-TW".
        hits.AddRange(q.Length == 0
            ? All
            : All.Where(l => Key(l.Fa).Contains(q)
                          || Key(l.Native).Contains(q)
                          || Key(l.Code).Contains(q)));

        // Persian, when included, always comes first, ahead of the catalogue hits.
        return hits;
    }

    public static string Key(string? s)
    {
        // Null and blank input both fold to "", which Search treats as "show everything".
        if (string.IsNullOrWhiteSpace(s)) return "";
        // FormD splits accented letters into a base letter plus a combining mark, so "ç" becomes
        // "c" followed by a mark that the loop drops.
        var folded = s.Trim().ToLowerInvariant()
            .Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(folded.Length);
        foreach (var ch in folded)
        {
            // Non-spacing marks are skipped. These include the accents split off by FormD and
            // Arabic-script vowel signs.
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch)
                == System.Globalization.UnicodeCategory.NonSpacingMark) continue;
            b.Append(ch switch { 'ي' => 'ی', 'ك' => 'ک', '\u200C' => ' ', _ => ch });
        }
        // Collapses runs of spaces, for example a non-joiner beside a space, into one space. This
        // keeps the two spellings equal.
        return string.Join(' ', b.ToString().Split(' ',
            StringSplitOptions.RemoveEmptyEntries));
    }
}
