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
        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        w.Write("RIFF"u8); w.Write(36 + samples.Count * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Count * 2);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return stream.ToArray();
    }
}
