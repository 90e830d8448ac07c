namespace Garvora.Talk.Audio;

/// <summary>One block of microphone samples (16-bit mono) and when it started.</summary>
public sealed record PcmFrame(short[] Samples, long TsMs, int Rate);

/// <summary>Encoded audio to play (MP3 from the server, WAV from the system voice).</summary>
public sealed record TalkAudio(byte[] Bytes, string Mime);

public enum PlaybackResult
{
    Done,
    Stopped,
}

/// <summary>The device side of a conversation: microphone frames in, audio out.</summary>
public interface IAudioLoop
{
    IAsyncEnumerable<PcmFrame> CaptureAsync(CancellationToken ct = default);
    Task<PlaybackResult> PlayAsync(TalkAudio audio, string tag, CancellationToken ct = default);
    void StopPlayback();
    void Close();
}

/// <summary>Short tones for "listening" and "done listening", made once as WAV.</summary>
public sealed class ToneEarcons
{
    public TalkAudio Start { get; } = Tone(880, 120);
    public TalkAudio Stop { get; } = Tone(620, 120);

    private static TalkAudio Tone(double hz, int ms)
    {
        const int rate = 16_000;
        var samples = new short[rate * ms / 1000];
        for (var i = 0; i < samples.Length; i++)
        {
            var fade = Math.Min(1, Math.Min(i, samples.Length - i) / (rate * 0.01));
            samples[i] = (short)(Math.Sin(2 * Math.PI * hz * i / rate) * 8000 * fade);
        }
        return new TalkAudio(Wav.FromPcm(samples, rate), "audio/wav");
    }
}

public static class Wav
{
    /// <summary>A 16-bit mono PCM WAV file of the samples.</summary>
    public static byte[] FromPcm(ReadOnlySpan<short> samples, int rate)
    {
        using var ms = new MemoryStream();
        using var w = new BinaryWriter(ms);
        w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(samples.Length * 2);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}
