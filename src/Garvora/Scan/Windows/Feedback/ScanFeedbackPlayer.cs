using System.Media;
using Garvora.Scan.Feedback;

namespace Garvora.Scan.Windows.Feedback;

/// <summary>The scan sounds: one short high beep for a good scan, two low ones for a refused scan.</summary>
public sealed class ScanFeedbackPlayer
{
    // Kept for the life of the process: the sound plays from the player's buffer after Play returns.
    private static readonly Lazy<SoundPlayer> Success = new(() => Player(Wave((1800, 90))));
    private static readonly Lazy<SoundPlayer> Error = new(() => Player(Wave((440, 140), (0, 60), (440, 140))));

    public void Play(ScanEventClass kind)
    {
        try { (kind == ScanEventClass.Success ? Success : Error).Value.Play(); }
        catch (Exception e) when (e is InvalidOperationException or IOException or TimeoutException) { /* no sound device */ }
    }

    private static SoundPlayer Player(byte[] wave)
    {
        var player = new SoundPlayer(new MemoryStream(wave));
        player.Load();
        return player;
    }

    /// <summary>A 16-bit mono PCM WAV of tones (frequency 0 is silence), each (Hz, ms).</summary>
    private static byte[] Wave(params (int Hz, int Ms)[] tones)
    {
        const int rate = 22050;
        var samples = new List<short>();
        foreach (var (hz, ms) in tones)
            for (var i = 0; i < rate * ms / 1000; i++)
                samples.Add(hz == 0 ? (short)0 : (short)(Math.Sin(2 * Math.PI * hz * i / rate) * 9000));
        return Garvora.Talk.Audio.Wav.FromPcm(samples.ToArray(), rate);
    }
}
