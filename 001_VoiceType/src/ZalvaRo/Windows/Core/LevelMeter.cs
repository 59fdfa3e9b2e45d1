namespace ZalvaRo.Windows.Core;

using System.Buffers.Binary;

/// <summary>
/// How loud the microphone was — measured from 16-bit PCM.
/// </summary>
public static class LevelMeter
{
    private const double FloorDb   = -52.0;
    private const double CeilDb    = -12.0;
    public  const double SilenceDb = -58.0;

    /// <summary>RMS level of the PCM16LE buffer, in dBFS.</summary>
    public static double RmsDb(ReadOnlySpan<byte> pcm16)
    {
        var count = pcm16.Length / 2;
        // An odd trailing byte is ignored, and fewer than two bytes reads as no signal at all.
        if (count == 0) return double.NegativeInfinity;

        double sum = 0;
        for (var i = 0; i < count; i++)
        {
            var s = BinaryPrimitives.ReadInt16LittleEndian(pcm16.Slice(i * 2));
            // Dividing by 32768 maps the sample into -1..1, so full scale is 0 dBFS.
            var f = s / 32768.0;
            sum += f * f;
        }
        var rms = Math.Sqrt(sum / count);
        // Pure digital silence gives negative infinity rather than a log of zero.
        return rms <= 0 ? double.NegativeInfinity : 20 * Math.Log10(rms);
    }

    /// <summary>
    /// 0..1 for a VU-style meter; a fixed window because normalising
    /// each clip to its own loudest moment draws noise the same
    /// height as speech.
    /// </summary>
    public static double Normalize(double db)
    {
        if (double.IsNegativeInfinity(db) || db <= FloorDb) return 0;
        if (db >= CeilDb) return 1;
        // Linear across the 40 dB window: -32 dB gives (−32+52)/40 = 0.5.
        return (db - FloorDb) / (CeilDb - FloorDb);
    }

    /// <summary>
    /// The silence line sits 6 dB below the meter floor, so a clip can show an empty meter and
    /// still not count as silent.
    /// </summary>
    public static bool IsSilent(double peakDb)
        => double.IsNegativeInfinity(peakDb) || peakDb < SilenceDb;
}
