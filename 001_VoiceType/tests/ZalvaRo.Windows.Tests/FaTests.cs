using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class FaTests
{
    [Theory]
    [InlineData(1234567890L, "۱۲۳۴۵۶۷۸۹۰")]
    [InlineData(-7L, "-۷")]
    public void Digits_turns_ascii_digits_persian(long value, string expected)
    {
        Assert.Equal(expected, Fa.Digits(value));
        Assert.Equal("نسخه ۱.۴.۰", Fa.Digits("نسخه 1.4.0"));
    }

    [Theory]
    [InlineData(12_500L, "۱٬۲۵۰ تومان")]
    [InlineData(12_345_670L, "۱٬۲۳۴٬۵۶۷ تومان")]
    [InlineData(0L, "۰ تومان")]
    public void Toman_shows_rials_as_grouped_toman(long rial, string expected) =>
        Assert.Equal(expected, Fa.Toman(rial));

    [Theory]
    [InlineData(65.0, "۱:۰۵")]
    [InlineData(3725.0, "۱:۰۲:۰۵")]
    [InlineData(59.6, "۱:۰۰")]
    [InlineData(-3.0, "۰:۰۰")]
    public void Duration_is_whole_seconds(double seconds, string expected) =>
        Assert.Equal(expected, Fa.Duration(seconds));

    [Theory]
    [InlineData(2.58, "۲٫۵ دقیقه")]
    [InlineData(12.9, "۱۲ دقیقه")]
    [InlineData(-1.0, "۰ دقیقه")]
    public void Minutes_never_overstate(double minutes, string expected) =>
        Assert.Equal(expected, Fa.Minutes(minutes));

    [Fact]
    public void Clock_drops_parts_of_a_second() =>
        Assert.Equal("۰:۵۹", Fa.Clock(TimeSpan.FromSeconds(59.9)));

    [Theory]
    [InlineData("۰۹۱۲ ۱۲۳-۴۵۶۷", "09121234567")]
    [InlineData("+٩٨ 912 123 4567", "+989121234567")]
    public void NormalizeDigits_reads_typed_phone_numbers(string typed, string expected) =>
        Assert.Equal(expected, Fa.NormalizeDigits(typed));

    [Theory]
    [InlineData("09121234567", "۰۹۱۲۱۲۳۴۵۶۷")]
    [InlineData(null, "")]
    public void Phone_is_shown_in_persian_digits(string? phone, string expected) =>
        Assert.Equal(expected, Fa.Phone(phone));
}
