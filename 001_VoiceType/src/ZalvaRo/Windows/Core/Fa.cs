using System.Globalization;
using System.Text;

namespace ZalvaRo.Windows.Core;

/// <summary>
/// Persian text for numbers, money, lengths and times; pure, so it runs anywhere.
/// </summary>
public static class Fa
{
    private static readonly PersianCalendar Calendar = new();

    /// <summary>ASCII digits become Persian digits (۰–۹); everything else stays.</summary>
    public static string Digits(string text)
    {
        var chars = text.ToCharArray();
        for (var i = 0; i < chars.Length; i++)
            if (chars[i] is >= '0' and <= '9') chars[i] = (char)('۰' + (chars[i] - '0'));
        return new string(chars);
    }

    public static string Digits(long value) => Digits(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Server amounts are rials; the label is in toman (rial ÷ 10, rounded), grouped with "٬".
    /// </summary>
    public static string Toman(long rial)
    {
        var toman = (long)Math.Round(rial / 10.0, MidpointRounding.AwayFromZero);
        return Digits(toman.ToString("#,0", CultureInfo.InvariantCulture).Replace(',', '٬')) + " تومان";
    }

    /// <summary>
    /// Minutes are floored, so a balance is never overstated; under ten minutes one decimal
    /// (with "٫") is kept.
    /// </summary>
    public static string Minutes(double minutes)
    {
        var value = minutes <= 0 ? 0 : minutes < 10 ? Math.Floor(minutes * 10) / 10 : Math.Floor(minutes);
        return Digits(value.ToString("0.#", CultureInfo.InvariantCulture).Replace('.', '٫')) + " دقیقه";
    }

    /// <summary>The phone number in Persian digits; empty when there is none.</summary>
    public static string Phone(string? phone) =>
        string.IsNullOrWhiteSpace(phone) ? "" : Digits(NormalizeDigits(phone));

    /// <summary>A length in whole seconds: m:ss, or h:mm:ss from one hour.</summary>
    public static string Duration(double seconds)
    {
        var total = seconds <= 0 ? 0 : (long)Math.Round(seconds);
        return total >= 3600
            ? Digits($"{total / 3600}:{total % 3600 / 60:00}:{total % 60:00}")
            : Digits($"{total / 60}:{total % 60:00}");
    }

    /// <summary>A running timer as m:ss; parts of a second are dropped.</summary>
    public static string Clock(TimeSpan elapsed)
    {
        var total = elapsed <= TimeSpan.Zero ? 0 : (long)elapsed.TotalSeconds;
        return Digits($"{total / 60}:{total % 60:00}");
    }

    /// <summary>The text on one line, cut with "…" when longer than max.</summary>
    public static string Preview(string? text, int max = 60)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var line = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return line.Length <= max ? line : line[..Math.Max(0, max - 1)].TrimEnd() + "…";
    }

    /// <summary>How long ago, in Persian; from a week on, the Persian-calendar date.</summary>
    public static string When(DateTime createdAt, DateTime nowUtc)
    {
        var created = createdAt.Kind == DateTimeKind.Local ? createdAt.ToUniversalTime() : createdAt;
        var ago = nowUtc - created;
        if (ago < TimeSpan.FromMinutes(1)) return "همین الان";
        if (ago < TimeSpan.FromHours(1)) return Digits((long)ago.TotalMinutes) + " دقیقه پیش";
        if (ago < TimeSpan.FromDays(1)) return Digits((long)ago.TotalHours) + " ساعت پیش";
        if (ago < TimeSpan.FromDays(7)) return Digits((long)ago.TotalDays) + " روز پیش";
        var local = Tehran(created);
        return Digits($"{Calendar.GetYear(local)}/{Calendar.GetMonth(local):00}/{Calendar.GetDayOfMonth(local):00}");
    }

    /// <summary>UTC to Iran time; a fixed +03:30 when the system has no Tehran zone.</summary>
    public static DateTime Tehran(DateTime utc)
    {
        var value = DateTime.SpecifyKind(utc.Kind == DateTimeKind.Local ? utc.ToUniversalTime() : utc, DateTimeKind.Utc);
        foreach (var id in new[] { "Iran Standard Time", "Asia/Tehran" })
        {
            try { return TimeZoneInfo.ConvertTimeFromUtc(value, TimeZoneInfo.FindSystemTimeZoneById(id)); }
            catch (Exception ex) when (ex is TimeZoneNotFoundException or InvalidTimeZoneException) { }
        }
        return DateTime.SpecifyKind(value + TimeSpan.FromMinutes(210), DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Persian and Arabic-Indic digits become ASCII; spaces and dashes are dropped, "+" stays,
    /// so "+۹۸ ۹۱۲-۱۲۳" reads "+98912123".
    /// </summary>
    public static string NormalizeDigits(string text)
    {
        var sb = new StringBuilder(text.Length);
        foreach (var c in text)
        {
            if (c is >= '۰' and <= '۹') sb.Append((char)('0' + (c - '۰')));
            else if (c is >= '٠' and <= '٩') sb.Append((char)('0' + (c - '٠')));
            else if (!char.IsWhiteSpace(c) && c is not ('-' or '\u200C' or '\u200E' or '\u200F')) sb.Append(c);
        }
        return sb.ToString();
    }
}
