using System.Media;
using ZalvaRo.Windows.Core;

namespace ZalvaRo.Windows.Services;

/// <summary>Short tones for start, stop and error; silent when disabled, and never throws.</summary>
public sealed class SoundCues
{
    private const int SampleRate = 22050;

    // The players live as long as this object: an asynchronous play reads the player's buffer
    // after Play has returned.
    private readonly SoundPlayer _start = Player((660, 60), (990, 90));
    private readonly SoundPlayer _stop = Player((990, 60), (660, 90));
    private readonly SoundPlayer _error = Player((330, 120), (0, 40), (330, 120));

    public bool Enabled { get; set; }

    public void Start() => Play(_start);

    public void Stop() => Play(_stop);

    public void Error() => Play(_error);

    private static SoundPlayer Player(params (double Hz, int Ms)[] notes) =>
        new(new MemoryStream(WavEncoder.Tones(SampleRate, 0.25, notes)));

    private void Play(SoundPlayer player)
    {
        if (!Enabled) return;
        try
        {
            player.Play();
        }
        catch (Exception)
        {
            // A missing or busy audio device must never break dictation.
        }
    }
}
