namespace ZalvaRo.Windows.Core;

/// <summary>
/// The text modes, and what one Convert call costs, for the
/// preview beside the modes.
/// </summary>
public static class TextModes
{
    public static readonly IReadOnlyList<TextModeInfo> Convert = new[]
    {
        new TextModeInfo("Clean",    "مرتب و روان",
            "حذف تکرارها و روان\u200Cسازی"),
        new TextModeInfo("Formal",   "رسمی و اداری",
            "متن مکاتبات اداری"),
        new TextModeInfo("Message",  "پیام کوتاه",
            "مختصر، برای پیام\u200Cرسان"),
        new TextModeInfo("Summary",  "خلاصه",
            "نکته\u200Cهای اصلی در چند جمله"),
        new TextModeInfo("Bullets",  "تیتروار",
            "فهرست نکته\u200Cها"),
        new TextModeInfo("Finglish", "فینگلیش",
            "فارسی با حروف لاتین"),
    };

    /// <summary>
    /// `base + ceil(chars/1000) * per1000`, counting at least
    /// one thousand.
    /// </summary>
    public static long Price(int chars, long basePrice, long per1000Chars)
    {
        // Zero or negative counts bill as one thousand; 1001 characters count as two thousands,
        // since the count is rounded up.
        var thousands = (long)Math.Ceiling(Math.Max(1, chars) / 1000.0);
        // With base 500 and 200 per thousand, 2500 characters cost 500 + 3 × 200 = 1100.
        return basePrice + thousands * per1000Chars;
    }
}
