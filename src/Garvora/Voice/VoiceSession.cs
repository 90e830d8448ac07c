using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Session;
using Garvora.Core.Support;

namespace Garvora.Voice;

public enum VoiceState
{
    Idle,
    Listening,
    Thinking,
    Speaking,
}

/// <summary>
/// One voice assistant: an utterance (heard by the microphone or typed) goes with the context to
/// the voice backend (<c>POST {apiBase}/voice/command</c>), which answers the command it read;
/// the handler acts on it and the reply is said aloud. One command runs at a time; a new one
/// cancels the one before. Not a view: the mic UI watches <see cref="Changed"/>.
/// </summary>
public sealed class VoiceSession : IAsyncDisposable
{
    private readonly IVoiceContext _context;
    private readonly IVoiceHandler _handler;
    private readonly SessionManager _sessions;
    private readonly HttpClient _http;
    private readonly ICoreLog _log;
    private readonly ISpeechInput? _input;
    private readonly ISpeechOutput? _output;
    private readonly Func<VoiceReply, string>? _say;
    private readonly bool _ownsEngines;
    private readonly Lock _gate = new();
    private CancellationTokenSource? _run;
    private bool _disposed;

    public VoiceSession(IVoiceContext context, IVoiceHandler handler, SessionManager sessions, HttpClient http, ICoreLog log,
        ISpeechInput? input = null, ISpeechOutput? output = null, Func<VoiceReply, string>? say = null,
        bool ownsEngines = false, bool inputFormsEnabled = true)
    {
        _context = context;
        _handler = handler;
        _sessions = sessions;
        _http = http;
        _log = log;
        _input = input;
        _output = output;
        _say = say;
        _ownsEngines = ownsEngines;
        InputFormsEnabled = inputFormsEnabled;
    }

    /// <summary>Whether the mic UI offers its typed-command form.</summary>
    public bool InputFormsEnabled { get; }
    public VoiceState State { get; private set; }
    /// <summary>The last utterance, as heard or typed.</summary>
    public string? Heard { get; private set; }
    public VoiceReply? LastReply { get; private set; }
    /// <summary>Raised on any thread when State, Heard or LastReply change.</summary>
    public event Action? Changed;

    /// <summary>Listens for one utterance on the microphone and runs it as a command.</summary>
    public async Task ListenAsync()
    {
        if (_input is null) return;
        var ct = Begin();
        try
        {
            Set(VoiceState.Listening);
            var text = await _input.ListenOnceAsync(_context.Locale, ct).ConfigureAwait(false);
            if (string.IsNullOrWhiteSpace(text)) { Set(VoiceState.Idle); return; }
            await RunAsync(text, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _log.Warn("voice", "microphone", ex);
            Finish(new VoiceReply(VoiceOutcome.Failed));
        }
    }

    /// <summary>Runs a typed (or otherwise transcribed) command; null when it was cancelled.</summary>
    public async Task<VoiceReply?> SubmitAsync(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try { return await RunAsync(text.Trim(), Begin()).ConfigureAwait(false); }
        catch (OperationCanceledException) { return null; }
    }

    /// <summary>Stops listening, thinking or speaking.</summary>
    public Task CancelAsync()
    {
        CancellationTokenSource? run;
        lock (_gate) { run = _run; _run = null; }
        run?.Cancel();
        Set(VoiceState.Idle);
        return Task.CompletedTask;
    }

    public async ValueTask DisposeAsync()
    {
        lock (_gate) _disposed = true;
        await CancelAsync().ConfigureAwait(false);
        if (!_ownsEngines) return;
        _input?.Dispose();
        _output?.Dispose();
    }

    private CancellationToken Begin()
    {
        var next = new CancellationTokenSource();
        CancellationTokenSource? before;
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            before = _run;
            _run = next;
        }
        before?.Cancel();
        return next.Token;
    }

    private async Task<VoiceReply> RunAsync(string text, CancellationToken ct)
    {
        Heard = text;
        Set(VoiceState.Thinking);
        VoiceReply reply;
        try
        {
            var intent = await AskAsync(text, ct).ConfigureAwait(false);
            reply = intent is null ? new VoiceReply(VoiceOutcome.Failed) : await _handler.HandleAsync(intent, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.Warn("voice", "command failed", ex);
            reply = new VoiceReply(VoiceOutcome.Failed);
        }
        ct.ThrowIfCancellationRequested();
        Finish(reply);
        if (_output is not null && _say is not null)
        {
            Set(VoiceState.Speaking);
            try { await _output.SpeakAsync(_say(reply), _context.Locale, ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException) { _log.Warn("voice", "speech output", ex); }
            Set(VoiceState.Idle);
        }
        return reply;
    }

    /// <summary>The backend's reading of the utterance; null when it refused or failed.</summary>
    private async Task<VoiceIntent?> AskAsync(string text, CancellationToken ct)
    {
        var token = await _sessions.CurrentAccessTokenAsync(ct).ConfigureAwait(false);
        if (token is null) return null;
        using var req = new HttpRequestMessage(HttpMethod.Post, _sessions.ApiBase.TrimEnd('/') + "/voice/command")
        {
            Content = JsonContent.Create(new JsonObject
            {
                ["text"] = text,
                ["locale"] = _context.Locale,
                ["context"] = _context.Describe(),
            }),
        };
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await _http.SendAsync(req, ct).ConfigureAwait(false);
        if (!res.IsSuccessStatusCode)
        {
            _log.Warn("voice", $"voice backend answered {(int)res.StatusCode}");
            return null;
        }
        return await res.Content.ReadFromJsonAsync<JsonObject>(ct).ConfigureAwait(false) is { } o ? VoiceIntent.Parse(o) : null;
    }

    private void Finish(VoiceReply reply)
    {
        LastReply = reply;
        Set(VoiceState.Idle);
    }

    private void Set(VoiceState state)
    {
        State = state;
        Changed?.Invoke();
    }
}
