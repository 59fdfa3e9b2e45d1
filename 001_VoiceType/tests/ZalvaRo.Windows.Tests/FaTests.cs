using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class FaTests
{
    [Fact]
    public void Digits_turns_ascii_digits_persian()
    {
        Assert.Equal("۱۲۳۴۵۶۷۸۹۰", Fa.Digits(1234567890L));
        Assert.Equal("نسخه ۱.۴.۰", Fa.Digits("نسخه 1.4.0"));
    }

    [Fact]
    public void Toman_shows_rials_as_grouped_toman() =>
        Assert.Equal("۱٬۲۵۰ تومان", Fa.Toman(12_500L));

    [Theory]
    [InlineData(64.6, "۱:۰۵")]
    [InlineData(3725.0, "۱:۰۲:۰۵")]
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
