using Garvora.Talk.Audio;

namespace Garvora.Talk.Speech;

public enum EngineKind
{
    /// <summary>Recognises on the device (system dictation).</summary>
    Platform,
    /// <summary>Sends the audio to the server.</summary>
    Server,
}

/// <summary>One utterance to listen for.</summary>
public sealed record SpeechRequest(string Lang, bool Partials = true, int StartTimeoutMs = 6000, int EndpointSilenceMs = 1200, int MaxMs = 30_000);

/// <summary>What a speech engine reports while it listens.</summary>
public abstract record SpeechEvent
{
    public static SpeechEvent Listening { get; } = new ListeningEvent();

    public sealed record ListeningEvent : SpeechEvent;

    public sealed record Partial(string Text) : SpeechEvent;

    /// <summary>The utterance: its text, or (from a server engine) the recorded clip for the
    /// server to transcribe.</summary>
    public sealed record Final(string Text, byte[]? Clip, string Lang, string Engine) : SpeechEvent;

    /// <summary>Codes: no_match, audio, network, client.</summary>
    public sealed record Error : SpeechEvent
    {
        public Error(string code, bool retryable) { Code = code; Retryable = retryable; }
        public string Code { get; }
        public bool Retryable { get; }
    }
}

public interface ISpeechEngine
{
    string Id { get; }
    EngineKind Kind { get; }
    Task<bool> SupportsAsync(string lang);
    IAsyncEnumerable<SpeechEvent> ListenAsync(SpeechRequest req, CancellationToken ct = default);
}

/// <summary>Turns an answer text into audio; null when it can't.</summary>
public interface ITtsEngine
{
    Task<TalkAudio?> SynthesizeAsync(string text, string lang, CancellationToken ct);
}

/// <summary>Picks the engines for a language: system dictation where it serves the language,
/// else the server clip; the server's own MP3 of an answer, else the system voice.</summary>
public sealed class DefaultEngineRouter(ISpeechEngine dictation, ISpeechEngine clip, ITtsEngine systemTts, ITtsEngine serverTts)
{
    public async Task<ISpeechEngine> SttForAsync(string lang) =>
        await dictation.SupportsAsync(lang).ConfigureAwait(false) ? dictation : clip;

    public async Task<TalkAudio?> SpeakAsync(string text, string lang, CancellationToken ct) =>
        await serverTts.SynthesizeAsync(text, lang, ct).ConfigureAwait(false)
        ?? await systemTts.SynthesizeAsync(text, lang, ct).ConfigureAwait(false);
}

/// <summary>The MP3 the server sent with an answer: offered when the answer arrives and taken
/// when that answer is to be spoken.</summary>
public sealed class ServerMp3TtsEngine : ITtsEngine
{
    private (string Text, byte[] Mp3)? _offered;

    public void Offer(string text, byte[]? mp3) => _offered = mp3 is { Length: > 0 } ? (text, mp3) : null;

    public Task<TalkAudio?> SynthesizeAsync(string text, string lang, CancellationToken ct) =>
        Task.FromResult(_offered is { } o && o.Text == text ? new TalkAudio(o.Mp3, "audio/mpeg") : null);
}

/// <summary>Records one utterance from the microphone (from the first loud frame to a pause) and
/// hands it on as a WAV clip for the server to transcribe.</summary>
public sealed class ServerClipSpeechEngine(IAudioLoop audio) : ISpeechEngine
{
    private const double SpeechRms = 900;

    public string Id => "server-clip";
    public EngineKind Kind => EngineKind.Server;
    public Task<bool> SupportsAsync(string lang) => Task.FromResult(true);

    public async IAsyncEnumerable<SpeechEvent> ListenAsync(SpeechRequest req,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct = default)
    {
        var samples = new List<short>();
        var rate = 16_000;
        long? first = null;
        long last = 0;
        SpeechEvent? end = null;
        yield return SpeechEvent.Listening;
        await using var frames = audio.CaptureAsync(ct).GetAsyncEnumerator(ct);
        while (end is null)
        {
            bool more;
            try { more = await frames.MoveNextAsync().ConfigureAwait(false); }
            catch (UnauthorizedAccessException) { end = new SpeechEvent.Error("audio", retryable: false); break; }
            catch (InvalidOperationException) { end = new SpeechEvent.Error("audio", retryable: true); break; }
            if (!more) break;
            var f = frames.Current;
            rate = f.Rate;
            var loud = Rms(f.Samples) >= SpeechRms;
            if (loud) { first ??= f.TsMs; last = f.TsMs; }
            if (first is not null) samples.AddRange(f.Samples);
            if (first is null && f.TsMs >= req.StartTimeoutMs) end = new SpeechEvent.Error("no_match", retryable: true);
            else if (first is not null && (f.TsMs - last >= req.EndpointSilenceMs || f.TsMs - first >= req.MaxMs)) break;
        }
        yield return end ?? (samples.Count == 0
            ? new SpeechEvent.Error("no_match", retryable: true)
            : new SpeechEvent.Final("", Wav.FromPcm(samples.ToArray(), rate), req.Lang, Id));
    }

    private static double Rms(short[] s) => s.Length == 0 ? 0 : Math.Sqrt(s.Average(x => (double)x * x));
}
