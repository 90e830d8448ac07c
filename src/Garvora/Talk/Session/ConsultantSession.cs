/*
 * Runs one conversation with the consultant: a spoken or typed question goes to the ask API, the
 * answer is stored as a turn, and it is then read aloud, with each stage reported through State
 * and the events. Every entry point calls Begin, which cancels the previous step and hands out a
 * fresh token. The ListenAsync or AskAsync task that follows is not awaited and reports its
 * outcome only through Set and Fail. ConsultantPrefs keeps the chosen scope in a JSON file, and
 * ConsultantHost lists the server's collections, restores a saved scope that is still listed, and
 * pushes language and scope into the session.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Talk.Api;
using Garvora.Talk.Audio;
using Garvora.Talk.Speech;

namespace Garvora.Talk.Session;

/// <summary>
/// The consultant conversation without its view: a question (typed, or heard through the
/// router's speech engine) goes to the ask API; the answer becomes a turn and is read aloud.
/// One step runs at a time: a new question, a mic tap or Cancel stops the one before.
/// Events fire on any thread.
/// </summary>
public sealed class ConsultantSession(DefaultEngineRouter router, KbAskRepository api, IAudioLoop audio,
    ServerMp3TtsEngine mp3, ToneEarcons earcons, Action<ConsultTurn> answered, ICoreLog log)
{
    /// <summary>
    /// Guards _turns, _step and _closed; events are raised outside the lock.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly List<ConsultTurn> _turns = [];
    /// <summary>
    /// The token source of the step now running; Begin replaces it and Cancel takes it away.
    /// </summary>
    private CancellationTokenSource? _step;
    /// <summary>
    /// Once Close sets this, Begin hands out tokens that are already cancelled, so later taps and
    /// questions end at their first check.
    /// </summary>
    private bool _closed;

    public TalkState State { get; private set; } = TalkState.Idle;
    /// <summary>A failure's own message, when there is one.</summary>
    public string? FailMessage { get; private set; }
    /// <summary>
    /// Returns a copy taken under the lock, so a listener can enumerate it while another thread
    /// adds a turn.
    /// </summary>
    public IReadOnlyList<ConsultTurn> Turns { get { lock (_gate) return [.. _turns]; } }
    public string Lang { get; set; } = "en";
    /// <summary>The collection questions are limited to; null or empty for all.</summary>
    public string? Scope { get; set; }

    public event Action<TalkState>? StateChanged;
    public event Action<IReadOnlyList<ConsultTurn>>? TurnsChanged;

    /// <summary>Mic tap, hotkey or media key: stops listening or speaking, else starts listening.</summary>
    public void Activate(Trigger trigger)
    {
        // While listening or speaking a tap only stops: the step is cancelled, playback ends and
        // the state goes back to Idle.
        if (ConsultantText.MicStops(State)) { Cancel(); return; }
        // A tap while an answer is awaited is ignored, so the question in flight is not abandoned.
        if (State is TalkState.ThinkingState) return;
        // Begin cancels any earlier step before listening starts; errors are caught inside
        // ListenAsync.
        _ = ListenAsync(Begin());
    }

    public void AskText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return;
        // Lang and Scope are read now, so changing them later does not affect this question.
        _ = AskAsync(new KbQuestion(text.Trim(), null, Lang, Scope), Begin());
    }

    public void NewChat()
    {
        // Stops any running step first, then empties the list and tells listeners.
        Cancel();
        lock (_gate) _turns.Clear();
        TurnsChanged?.Invoke(Turns);
    }

    public void Cancel()
    {
        CancellationTokenSource? step;
        // The source is taken out under the lock and cancelled after it is released, so
        // cancellation callbacks never run while _gate is held.
        lock (_gate) { step = _step; _step = null; }
        step?.Cancel();
        audio.StopPlayback();
        // A failure or an answer stays on screen after Cancel; any other state returns to Idle.
        if (State is not TalkState.FailedState and not TalkState.AnsweredState) Set(TalkState.Idle);
    }

    public void Close()
    {
        // Setting the flag before Cancel means a Begin racing with Close either sees the flag or
        // has its new source cancelled here.
        lock (_gate) _closed = true;
        Cancel();
        audio.Close();
    }

    private CancellationToken Begin()
    {
        var next = new CancellationTokenSource();
        CancellationTokenSource? before;
        lock (_gate)
        {
            if (_closed) next.Cancel();
            before = _step;
            _step = next;
        }
        // The older step is cancelled only after the new source is installed, so it cannot be
        // taken for the current one.
        before?.Cancel();
        audio.StopPlayback();
        return next.Token;
    }

    private async Task ListenAsync(CancellationToken ct)
    {
        try
        {
            // If dictation does not serve Lang, the server clip engine is used instead.
            var engine = await router.SttForAsync(Lang).ConfigureAwait(false);
            Set(new TalkState.ListeningState(null));
            _ = audio.PlayAsync(earcons.Start, "earcon", ct);
            await foreach (var e in engine.ListenAsync(new SpeechRequest(Lang), ct).ConfigureAwait(false))
            {
                switch (e)
                {
                    case SpeechEvent.Partial p:
                        Set(new TalkState.ListeningState(p.Text));
                        break;
                    case SpeechEvent.Final f:
                        _ = audio.PlayAsync(earcons.Stop, "earcon", ct);
                        // An empty text becomes a null question, so a clip Final (text "" plus a
                        // WAV) sends the audio for the server to transcribe; the same token lets a
                        // later Begin stop the ask too.
                        await AskAsync(new KbQuestion(f.Text.Length > 0 ? f.Text : null, f.Clip, Lang, Scope), ct).ConfigureAwait(false);
                        return;
                    case SpeechEvent.Error err:
                        // Engine codes become failure codes: no_match → no_speech, network →
                        // offline, and audio → mic (shown as NeedsMicState); anything else →
                        // client.
                        Fail(err.Code switch { "no_match" => "no_speech", "network" => "offline", "audio" => "mic", _ => "client" });
                        return;
                }
            }
            // The stream ended with neither Final nor Error, and not because of cancellation.
            if (!ct.IsCancellationRequested) Fail("no_speech");
        }
        catch (OperationCanceledException) { }
        catch (UnauthorizedAccessException) { Set(new TalkState.NeedsMicState()); }
        catch (Exception ex)
        {
            log.Warn("talk", "listening", ex);
            Fail("client");
        }
    }

    private async Task AskAsync(KbQuestion q, CancellationToken ct)
    {
        try
        {
            Set(new TalkState.ThinkingState());
            var a = await api.AskAsync(q, ct).ConfigureAwait(false);
            var turn = new ConsultTurn(a.Question, a.Found, a.Text, a.Sources);
            // The turn is stored before it is spoken, so a cancelled playback still leaves the
            // answer in the list.
            lock (_gate) _turns.Add(turn);
            TurnsChanged?.Invoke(Turns);
            answered(turn);
            var spoken = ConsultantText.PlainText(a.Text);
            // The MP3 is keyed by the spoken text, so the router's server voice returns it for
            // this exact text; without one, the system voice is tried.
            mp3.Offer(spoken, a.Mp3);
            if (await router.SpeakAsync(spoken, Lang, ct).ConfigureAwait(false) is { } sound)
            {
                Set(new TalkState.SpeakingState());
                await audio.PlayAsync(sound, "answer", ct).ConfigureAwait(false);
            }
            // After a cancel the state is left to whoever cancelled.
            if (!ct.IsCancellationRequested) Set(new TalkState.AnsweredState());
        }
        catch (OperationCanceledException) { }
        catch (KbAskException ex) { Fail(ex.Code); }
        catch (Exception ex)
        {
            log.Warn("talk", "ask", ex);
            Fail("client");
        }
    }

    private void Fail(string code)
    {
        if (code == "mic") { Set(new TalkState.NeedsMicState()); return; }
        Set(new TalkState.FailedState(code));
    }

    private void Set(TalkState s)
    {
        // Any non-failure state clears FailMessage; a failure keeps it.
        if (s is not TalkState.FailedState) FailMessage = null;
        State = s;
        StateChanged?.Invoke(s);
    }
}

/// <summary>The consultant's saved choices (the scope), in one JSON file.</summary>
public sealed class ConsultantPrefs(string path)
{
    public string? Scope
    {
        get
        {
            // The file is read on every get; a missing, unreadable or malformed file gives null.
            try { return File.Exists(path) ? (string?)JsonNode.Parse(File.ReadAllText(path))?["scope"] : null; }
            catch (Exception ex) when (ex is IOException or JsonException) { return null; }
        }
        set
        {
            // The file is overwritten with the scope alone; a failed write loses the saved choice,
            // but the caller still applies it.
            try { File.WriteAllText(path, new JsonObject { ["scope"] = value }.ToJsonString()); }
            catch (IOException) { }
        }
    }
}

/// <summary>Binds a session to its screen's choices: the language, the scope (from the
/// collections the server lists, with "all" first) and what a trigger starts.</summary>
public sealed class ConsultantHost(ConsultantSession session,
    Func<CancellationToken, Task<IReadOnlyList<KbCollection>>> collectionsAsync, ConsultantPrefs prefs, ICoreLog log)
{
    /// <summary>
    /// The empty Id stands for all collections.
    /// </summary>
    private static readonly KbCollection All = new("", "", 0);

    public IReadOnlyList<KbCollection> Collections { get; private set; } = [All];
    public string? Selected { get; private set; } = "";
    public event Action? ScopeChanged;

    /// <summary>
    /// Keeps only the language part: "pt-BR" → "pt", "en_US" → "en".
    /// </summary>
    public void SetLocale(string locale) => session.Lang = locale.Split('-', '_')[0].ToLowerInvariant();

    /// <summary>A button press only readies the screen; the keys and the mic start listening.</summary>
    public void Start(Trigger trigger)
    {
        if (trigger != Trigger.Preset) session.Activate(trigger);
    }

    public async Task LoadCollectionsAsync(bool signedIn)
    {
        IReadOnlyList<KbCollection> found = [];
        if (signedIn)
        {
            // Only KbAskException is caught here; other failures reach the caller.
            try { found = await collectionsAsync(CancellationToken.None).ConfigureAwait(false); }
            catch (KbAskException ex) { log.Info("talk", $"collections: {ex.Code}"); }
        }
        Collections = [All, .. found];
        var saved = prefs.Scope;
        // A saved scope is kept only if it is still listed; null, or a collection the server no
        // longer lists, falls back to all.
        Apply(Collections.Any(c => c.Id == saved) ? saved! : "");
    }

    public void Select(string id)
    {
        prefs.Scope = id;
        Apply(id);
    }

    private void Apply(string id)
    {
        Selected = id;
        // The empty id ("all") becomes a null scope for the session.
        session.Scope = id.Length == 0 ? null : id;
        ScopeChanged?.Invoke();
    }
}
