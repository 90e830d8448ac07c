/*
 * Windows speech services for the voice assistant. WindowsSpeechEngine turns one microphone
 * utterance into text with the system dictation recogniser. WindowsSystemTts synthesizes text to
 * WAV bytes and plays them on a MediaPlayer it reuses, and WindowsMicAuthorizer tests microphone
 * access. Recognition and playback both stop when their token is cancelled. SpeakAsync goes
 * through SynthesizeAsync, so a synthesis failure means nothing is spoken instead of an exception.
 */
using Windows.Globalization;
using Windows.Media.Capture;
using Windows.Media.SpeechRecognition;
using Windows.Media.SpeechSynthesis;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.System;
using Garvora.Core.Support;
using Garvora.Talk.Audio;
using Garvora.Talk.Speech;

namespace Garvora.Voice.Windows.Speech;

/// <summary>The system speech recogniser: one utterance at a time, for the voice assistant.</summary>
public sealed class WindowsSpeechEngine : ISpeechInput
{
    /// <summary>The dictation language tag Windows has for a language ("en" → "en-US"); null
    /// when it has none.</summary>
    public static string? DictationTag(string lang)
    {
        // want is the part before the first '-' or '_', e.g. "en_GB" gives "en".
        var want = lang.Split('-', '_')[0];
        var tags = SpeechRecognizer.SupportedTopicLanguages.Select(l => l.LanguageTag).ToList();
        // An exact tag match wins; otherwise the first supported tag starting with "en-" (say
        // "en-US") is taken, and null if there is none.
        return tags.FirstOrDefault(t => t.Equals(lang, StringComparison.OrdinalIgnoreCase))
            ?? tags.FirstOrDefault(t => t.StartsWith(want + "-", StringComparison.OrdinalIgnoreCase));
    }

    public async Task<string?> ListenOnceAsync(string locale, CancellationToken ct)
    {
        // With no matching tag the recogniser falls back to its default language.
        using var rec = DictationTag(locale) is { } tag ? new SpeechRecognizer(new Language(tag)) : new SpeechRecognizer();
        rec.Constraints.Add(new SpeechRecognitionTopicConstraint(SpeechRecognitionScenario.Dictation, "command"));
        var compiled = await rec.CompileConstraintsAsync();
        // A failed compile throws rather than returning null, so it counts as a failure and not as
        // silence.
        if (compiled.Status != SpeechRecognitionResultStatus.Success)
            throw new InvalidOperationException($"constraints: {compiled.Status}");
        var op = rec.RecognizeAsync();
        // Cancelling the token cancels the pending recognition; the check after the await then
        // throws even if a result arrived.
        using var stop = ct.Register(() => op.Cancel());
        var result = await op;
        ct.ThrowIfCancellationRequested();
        // A Rejected confidence is treated like hearing nothing.
        return result.Status == SpeechRecognitionResultStatus.Success && result.Confidence != SpeechRecognitionConfidence.Rejected
            ? result.Text : null;
    }

    public void Dispose() { }
}

/// <summary>The system voice: answers as WAV for the consultant's audio loop, and spoken replies
/// for the voice assistant.</summary>
public sealed class WindowsSystemTts(ICoreLog log) : ITtsEngine, ISpeechOutput
{
    private readonly SpeechSynthesizer _synth = new();
    private MediaPlayer? _player;

    public async Task<TalkAudio?> SynthesizeAsync(string text, string lang, CancellationToken ct)
    {
        try
        {
            var want = lang.Split('-', '_')[0];
            // The voice is matched by language prefix; with no match, _synth keeps whatever voice
            // it already had.
            if (SpeechSynthesizer.AllVoices.FirstOrDefault(v => v.Language.StartsWith(want, StringComparison.OrdinalIgnoreCase)) is { } voice)
                _synth.Voice = voice;
            using var stream = await _synth.SynthesizeTextToStreamAsync(text);
            var bytes = new byte[stream.Size];
            using var reader = new global::Windows.Storage.Streams.DataReader(stream.GetInputStreamAt(0));
            await reader.LoadAsync((uint)stream.Size);
            reader.ReadBytes(bytes);
            return new TalkAudio(bytes, "audio/wav");
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any failure except cancellation is logged and gives null.
            log.Warn("talk", "system voice", ex);
            return null;
        }
    }

    public async Task SpeakAsync(string text, string locale, CancellationToken ct)
    {
        if (await SynthesizeAsync(text, locale, ct) is not { } audio) return;
        var stream = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new global::Windows.Storage.Streams.DataWriter(stream))
        {
            writer.WriteBytes(audio.Bytes);
            await writer.StoreAsync();
            // Detaching keeps the stream open when the writer is disposed.
            writer.DetachStream();
        }
        // Rewinds so playback starts at the first byte.
        stream.Seek(0);
        // Asynchronous continuations keep the awaiting code off the MediaPlayer event thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The player is created once and reused by later calls.
        var player = _player ??= new MediaPlayer();
        // Ended and failed both finish the wait; a playback failure is not reported.
        void End(MediaPlayer p, object a) => done.TrySetResult();
        player.MediaEnded += End;
        player.MediaFailed += End;
        try
        {
            player.Source = MediaSource.CreateFromStream(stream, audio.Mime);
            player.Play();
            // Cancellation pauses and completes normally, so SpeakAsync returns without throwing.
            using (ct.Register(() => { player.Pause(); done.TrySetResult(); }))
                await done.Task;
        }
        finally
        {
            // Unsubscribing keeps a later call's events from completing this call's task.
            player.MediaEnded -= End;
            player.MediaFailed -= End;
        }
    }

    public void Dispose()
    {
        _player?.Dispose();
        _player = null;
        _synth.Dispose();
    }
}

/// <summary>Whether the app may use the microphone (Windows privacy setting).</summary>
public sealed class WindowsMicAuthorizer
{
    public async Task<bool> HasMicPermissionAsync()
    {
        try
        {
            using var capture = new MediaCapture();
            // Initializing audio-only capture throws UnauthorizedAccessException when access is
            // denied.
            await capture.InitializeAsync(new MediaCaptureInitializationSettings { StreamingCaptureMode = StreamingCaptureMode.Audio });
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return false;
        }
        catch (Exception)
        {
            // No microphone at all: capture reports that itself.
            return true;
        }
    }

    /// <summary>
    /// The settings page is launched without awaiting the result.
    /// </summary>
    public static void OpenPrivacySettings() => _ = Launcher.LaunchUriAsync(new Uri("ms-settings:privacy-microphone"));
}
