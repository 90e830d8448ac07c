/*
 * Listens for one utterance through Windows continuous dictation and streams the results as speech
 * events. A Run object wires the recognizer callbacks and a start watchdog. They write into a
 * channel that ListenAsync drains, and the channel is closed once by Finish. If the session cannot
 * start, or it ends with an unexpected status before anything was heard, the same request is
 * replayed on the fallback engine. The engine is then marked unavailable, so SupportsAsync returns
 * false from then on. All of Run's mutable recognition state is read and written under a lock on
 * _text.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Windows.Globalization;
using Windows.Media.SpeechRecognition;
using Garvora.Core.Support;
using Garvora.Talk.Speech;
using Garvora.Voice;
using Garvora.Voice.Windows.Speech;

namespace BrareTec.Screens.Consultant.Speech;

/// <summary>
/// Распознавание речи встроенным в Windows движком диктовки (<see cref="SpeechRecognizer"/>).
/// Если Windows не может диктовать (нет разрешения на распознавание речи, нет доступа к
/// микрофону или движок сам отказывает), запрос обрабатывает запасной движок, а
/// <see cref="SupportsAsync"/> с этого момента отвечает ложью.
/// </summary>
public sealed class WindowsDictationEngine : ISpeechEngine
{
    /// <summary>
    /// ListenAsync compares a start failure's HResult with these two values so that it logs a
    /// permission message instead of the raw exception text.
    /// </summary>
    private const int AccessDenied = unchecked((int)0x80070005);
    private const int PrivacyPolicyNotAccepted = unchecked((int)0x80045509);

    private readonly ISpeechEngine _fallback;
    private readonly ICoreLog _log;
    /// <summary>
    /// Volatile because ListenAsync writes it while SupportsAsync may read it on another thread.
    /// Nothing in this class resets it to false.
    /// </summary>
    private volatile bool _unavailable;

    public WindowsDictationEngine(ISpeechEngine fallback, ICoreLog log)
    {
        _fallback = fallback;
        _log = log;
    }

    public string Id => "platform-default";
    public EngineKind Kind => EngineKind.Platform;

    /// <summary>
    /// Поддерживает языки, для которых Windows умеет диктовку и которые не распознаются
    /// облаком, — пока системная диктовка не отказала.
    /// </summary>
    public Task<bool> SupportsAsync(string lang) =>
        Task.FromResult(!_unavailable && !VoiceConstants.CloudSttLocales.Contains(lang) &&
                        WindowsSpeechEngine.DictationTag(lang) != null);

    /// <summary>
    /// Слушает одну реплику. Если Windows не может запустить диктовку или отказывает до
    /// первого звука, тот же запрос передаётся запасному движку.
    /// </summary>
    public async IAsyncEnumerable<SpeechEvent> ListenAsync(
        SpeechRequest req, [EnumeratorCancellation] CancellationToken ct = default)
    {
        var tag = WindowsSpeechEngine.DictationTag(req.Lang);
        // Run is disposed only when this method ends, which is after any fallback events have been
        // streamed. Disposal cancels the watchdog and the recognizer session.
        await using var run = new Run(req, _log);
        Exception? failure = null;
        // C# does not allow yield return inside a try that has a catch, so the start failure is
        // captured here and handled below. Cancellation is not caught, so it reaches the caller
        // instead of triggering the fallback.
        try
        {
            await run.StartAsync(tag, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            failure = ex;
        }

        if (failure == null)
        {
            // The loop ends when Finish completes the channel, whether that comes from the session
            // ending, the watchdog or disposal.
            await foreach (var e in run.Events.ReadAllAsync(ct))
                yield return e;
            // A fallback request closes the channel without a last event. The consumer has then
            // seen only Listening, and the fallback's events follow it.
            if (!run.FallbackRequested)
                yield break;
        }
        else
        {
            _log.Info("talk", failure.HResult is AccessDenied or PrivacyPolicyNotAccepted
                ? "диктовка Windows: нет разрешения на распознавание речи"
                : $"диктовка Windows недоступна: {failure.Message}");
        }

        // Reached after a start failure or a fallback request. From now on SupportsAsync reports
        // false.
        _unavailable = true;
        await foreach (var e in _fallback.ListenAsync(req, ct))
            yield return e;
    }

    /// <summary>
    /// Один запуск системной диктовки. События уходят в канал, который закрывается ровно один раз.
    /// </summary>
    private sealed class Run : IAsyncDisposable
    {
        private readonly SpeechRequest _req;
        private readonly ICoreLog _log;
        private readonly Channel<SpeechEvent> _events = Channel.CreateUnbounded<SpeechEvent>();
        private readonly StringBuilder _text = new();
        private readonly CancellationTokenSource _watch = new();
        private SpeechRecognizer _rec;
        private CancellationTokenSource? _linked;
        private bool _heard, _done, _disposed;

        public Run(SpeechRequest req, ICoreLog log) { _req = req; _log = log; }

        public ChannelReader<SpeechEvent> Events => _events.Reader;

        /// <summary>
        /// <c>true</c>, если Windows не смогла диктовать и тот же запрос должен обработать запасной движок.
        /// </summary>
        public bool FallbackRequested { get; private set; }

        public async Task StartAsync(string tag, CancellationToken ct)
        {
            // If the constraints fail to compile, the exception goes to ListenAsync and the
            // request moves to the fallback.
            _rec = new SpeechRecognizer(new Language(tag));
            _rec.Constraints.Add(new SpeechRecognitionTopicConstraint(
                SpeechRecognitionScenario.Dictation, "dictation"));
            var compiled = await _rec.CompileConstraintsAsync();
            if (compiled.Status != SpeechRecognitionResultStatus.Success)
                throw new InvalidOperationException($"constraints: {compiled.Status}");

            // End silence is at least 1200 ms: EndpointSilenceMs 800 gives 1200, and 2000 stays
            // 2000. The same value also sets the session's auto-stop timeout.
            var end = TimeSpan.FromMilliseconds(Math.Max(_req.EndpointSilenceMs, 1200));
            _rec.Timeouts.InitialSilenceTimeout = TimeSpan.FromMilliseconds(_req.StartTimeoutMs);
            _rec.Timeouts.EndSilenceTimeout = end;
            _rec.ContinuousRecognitionSession.AutoStopSilenceTimeout = end;

            _rec.HypothesisGenerated += (_, a) =>
            {
                string full;
                // Each partial is the finalized text plus the current hypothesis, trimmed. For
                // example, " hello" plus "world" gives "hello world". The lock is needed because
                // recognizer events can arrive on other threads.
                lock (_text) { _heard = true; full = (_text + " " + a.Hypothesis.Text).Trim(); }
                if (_req.Partials && full.Length > 0)
                    _events.Writer.TryWrite(new SpeechEvent.Partial(full));
            };
            _rec.ContinuousRecognitionSession.ResultGenerated += (_, a) =>
            {
                // Failed or blank results are ignored. Accepted text is appended after a space,
                // and Trim removes the leading one later.
                if (a.Result.Status != SpeechRecognitionResultStatus.Success ||
                    string.IsNullOrWhiteSpace(a.Result.Text)) return;
                lock (_text) { _heard = true; _text.Append(' ').Append(a.Result.Text); }
            };
            _rec.StateChanged += (_, a) =>
            {
                // Detected speech counts as heard even before any text arrives, so the watchdog
                // does not abort and a failed session reports an error instead of falling back.
                if (a.State == SpeechRecognizerState.SpeechDetected) lock (_text) _heard = true;
            };
            // Session completion is where accumulated text becomes a Final event or an error.
            _rec.ContinuousRecognitionSession.Completed += (_, a) => Complete(a.Status);

            await _rec.ContinuousRecognitionSession.StartAsync();
            // Listening is written only after the session has started, and the watchdog starts
            // after that.
            _events.Writer.TryWrite(SpeechEvent.Listening);

            // The linked token lets either the caller's cancellation or DisposeAsync stop the
            // watchdog. The watchdog task is not awaited.
            _linked = CancellationTokenSource.CreateLinkedTokenSource(ct, _watch.Token);
            _ = WatchStartAsync(_linked.Token);
        }

        /// <summary>
        /// Обрывает запрос, если за отведённое время не прозвучало ни слова.
        /// </summary>
        private async Task WatchStartAsync(CancellationToken ct)
        {
            // The watchdog waits StartTimeoutMs, the same value used as the recognizer's initial
            // silence timeout. Cancellation simply ends the watch.
            try { await Task.Delay(_req.StartTimeoutMs, ct); } catch (OperationCanceledException) { return; }
            bool heard;
            lock (_text) heard = _heard;
            // Closing the channel here ends ListenAsync's loop, and disposal then cancels the
            // still-running session. A completion that arrives later is ignored by Finish.
            if (!heard) Finish(new SpeechEvent.Error("no_match", retryable: true));
        }

        private void Complete(SpeechRecognitionResultStatus status)
        {
            string text; bool heard;
            lock (_text) { text = _text.ToString().Trim(); heard = _heard; }

            // Any accumulated text produces a Final event, whatever status the session ended with.
            if (text.Length > 0)
            {
                Finish(new SpeechEvent.Final(text, null, _req.Lang, "platform-default"));
                return;
            }
            switch (status)
            {
                case SpeechRecognitionResultStatus.Success:
                case SpeechRecognitionResultStatus.TimeoutExceeded:
                case SpeechRecognitionResultStatus.UserCanceled:
                    Finish(new SpeechEvent.Error("no_match", retryable: true)); break;
                case SpeechRecognitionResultStatus.MicrophoneUnavailable:
                    Finish(new SpeechEvent.Error("audio", retryable: false)); break;
                default:
                    _log.Info("talk", $"диктовка Windows: {status}");
                    // Only an unexpected status with nothing heard requests the fallback.
                    // Finish(null) then closes the channel silently. If speech was heard, a
                    // retryable network or client error is reported instead.
                    if (!heard) FallbackRequested = true;
                    Finish(heard
                        ? new SpeechEvent.Error(
                            status == SpeechRecognitionResultStatus.NetworkFailure ? "network" : "client",
                            retryable: true)
                        : null);
                    break;
            }
        }

        /// <summary>Закрывает канал только один раз: завершение сессии может прийти и после отмены.</summary>
        private void Finish(SpeechEvent? last)
        {
            // _done is checked under the same lock because the session completion, the watchdog
            // and disposal can all race to finish.
            lock (_text) { if (_done) return; _done = true; }
            if (last != null) _events.Writer.TryWrite(last);
            _events.Writer.TryComplete();
        }

        public async ValueTask DisposeAsync()
        {
            // _disposed keeps a repeated DisposeAsync from cancelling the watchdog or disposing
            // the linked source a second time.
            if (!_disposed) { _disposed = true; _watch.Cancel(); _linked?.Dispose(); }
            // Closes the channel if nothing has finished it yet. Otherwise the call is a no-op.
            Finish(null);
            // _rec is swapped to null, so a second dispose skips cancelling the session and
            // disposing the recognizer.
            var rec = _rec;
            _rec = null;
            if (rec != null)
            {
                try
                {
                    // The session is cancelled only when it is not Idle. Any error is swallowed so
                    // the recognizer is still disposed.
                    if (rec.State != SpeechRecognizerState.Idle)
                        await rec.ContinuousRecognitionSession.CancelAsync();
                }
                catch { }
                rec.Dispose();
            }
        }
    }
}
