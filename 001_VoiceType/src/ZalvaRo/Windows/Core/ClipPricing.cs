namespace ZalvaRo.Windows.Core;

/// <summary>Billing math for generated audio.</summary>
public static class ClipPricing
{
    /// <summary>What a clip of this length is billed for. Short clips take the
    /// minimum; everything else rounds up to the billing unit.</summary>
    public static int BillableSeconds(double seconds, int minBillable, int step)
    {
        // Zero or negative lengths are still billed at the minimum.
        if (seconds <= 0) return minBillable;
        step = Math.Max(1, step);
        // Example: 61 s with a 15 s step is ceil(4.07) = 5 units, so 75 s.
        var units = (int)Math.Ceiling(seconds / step) * step;
        return Math.Max(minBillable, units);
    }

    /// <summary>Charge in whole credits, rounding up.</summary>
    public static long Price(double seconds, long perMinute, int minBillable, int step)
        => (long)Math.Ceiling(BillableSeconds(seconds, minBillable, step) * perMinute / 60.0);

    /// <summary>Longest clip the balance covers, to the whole unit; zero when
    /// even the minimum clip is priced above the balance.</summary>
    public static double AffordableSeconds(long available, long perMinute, int minBillable, int step)
    {
        // With no per-minute price, any length is affordable.
        if (perMinute <= 0) return double.MaxValue;
        step = Math.Max(1, step);
        // Below the price of the minimum clip the result is 0, never something under the minimum.
        if (available <= 0 || Price(minBillable, perMinute, minBillable, step) > available) return 0;
        // Starts from the floor estimate, then steps down while the ceiling-rounded price still
        // exceeds the balance.
        var units = Math.Floor(available * 60.0 / perMinute / step) * step;
        while (units > 0 && Price(units, perMinute, minBillable, step) > available)
            units -= step;
        return Math.Max(units, minBillable);
    }
}
