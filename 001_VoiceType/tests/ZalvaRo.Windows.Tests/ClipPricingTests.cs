using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Tests;

public class ClipPricingTests
{
    [Theory]
    [InlineData(61.0, 1250L)]  // 75 billable seconds
    [InlineData(10.0, 500L)]   // the 30 s minimum
    public void Price_rounds_up_to_the_billing_step(double seconds, long expected) =>
        Assert.Equal(expected, ClipPricing.Price(seconds, 1000, 30, 15));

    [Theory]
    [InlineData(1499L, 75.0)]
    [InlineData(499L, 0.0)]    // below the minimum clip
    public void AffordableSeconds_is_the_longest_clip_the_balance_covers(long available, double expected)
    {
        // 1499 buys 75 s (1250) but not 90 s (1500); 499 is under the 500 minimum.
        var seconds = ClipPricing.AffordableSeconds(available, 1000, 30, 15);
        Assert.Equal(expected, seconds);
        if (seconds > 0) Assert.True(ClipPricing.Price(seconds, 1000, 30, 15) <= available);
    }

    [Fact]
    public void Estimate_prices_the_chosen_tier()
    {
        var estimate = new AudioEstimate(Guid.NewGuid(), "a.mp3", 600, 1800, false, 1250, 1000, 3000, 30, 15, 0, 0, DateTime.UtcNow);
        Assert.Equal(1250, estimate.Price(61, "Standard"));
        // The premium rate is three times the standard one: 3750.
        Assert.Equal(3750, estimate.Price(61, "Premium"));
    }
}
