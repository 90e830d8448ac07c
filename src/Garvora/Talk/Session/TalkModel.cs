using System.Text.RegularExpressions;
using Garvora.Talk.Api;

namespace Garvora.Talk.Session;

/// <summary>What started the conversation.</summary>
public enum Trigger
{
    /// <summary>Opened from its button: ready for a typed question, the mic waits for a tap.</summary>
    Preset,
    Hotkey,
    UiMic,
    MediaKey,
}

/// <summary>Where the conversation is.</summary>
public abstract record TalkState
{
    public sealed record IdleState : TalkState;
    public sealed record ListeningState(string? Partial) : TalkState;
    public sealed record ThinkingState : TalkState;
    public sealed record SpeakingState : TalkState;
    /// <summary>An answer was given; the next question follows on.</summary>
    public sealed record AnsweredState : TalkState;
    public sealed record NeedsMicState : TalkState;
    /// <summary>Codes as <see cref="KbAskException.Code"/>, plus no_speech.</summary>
    public sealed record FailedState(string Code) : TalkState;

    public static TalkState Idle { get; } = new IdleState();
}

/// <summary>One question and its answer.</summary>
public sealed record ConsultTurn(string? Question, bool? Found, string Full, IReadOnlyList<string> Sources);

/// <summary>The texts the state line and scope chip show, in the UI language.</summary>
public sealed record TalkTexts
{
    public string AllKnowledge { get; init; } = "";
    public string TapToAsk { get; init; } = "";
    public string Listening { get; init; } = "";
    public string Thinking { get; init; } = "";
    public string Speaking { get; init; } = "";
    public string FollowUp { get; init; } = "";
    public string MicPermission { get; init; } = "";
    public string UnlockToAsk { get; init; } = "";
    public string ErrBudget { get; init; } = "";
    public string ErrSubscription { get; init; } = "";
    public string ErrBusy { get; init; } = "";
    public string ErrServer { get; init; } = "";
    public string ErrOffline { get; init; } = "";
    public string ErrTimeout { get; init; } = "";
    public string ErrLangUnsupported { get; init; } = "";
    public string ErrNoSpeech { get; init; } = "";
    public string ErrStt { get; init; } = "";
    public string ErrClient { get; init; } = "";
    public string ErrSignedOut { get; init; } = "";
}

/// <summary>How the conversation reads on screen.</summary>
public static class ConsultantText
{
    /// <summary>Questions can be asked except while one is being answered or when signed out.</summary>
    public static bool InputEnabled(TalkState s) => s is not TalkState.ThinkingState and not TalkState.FailedState { Code: "signed_out" };

    public static string ScopeLabel(KbCollection? c, TalkTexts t) => c is null || c.Id.Length == 0 ? t.AllKnowledge : c.Name;

    /// <summary>The state line and whether it reports a failure; a server message wins over the
    /// generic text of its code.</summary>
    public static (string, bool) Status(TalkState s, TalkTexts t, string? failMessage) => s switch
    {
        TalkState.ListeningState l => (string.IsNullOrWhiteSpace(l.Partial) ? t.Listening : l.Partial, false),
        TalkState.ThinkingState => (t.Thinking, false),
        TalkState.SpeakingState => (t.Speaking, false),
        TalkState.AnsweredState => (t.FollowUp, false),
        TalkState.NeedsMicState => (t.MicPermission, true),
        TalkState.FailedState f => (failMessage ?? f.Code switch
        {
            "budget" => t.ErrBudget,
            "subscription" => t.ErrSubscription,
            "busy" => t.ErrBusy,
            "server" => t.ErrServer,
            "offline" => t.ErrOffline,
            "timeout" => t.ErrTimeout,
            "lang_unsupported" => t.ErrLangUnsupported,
            "no_speech" => t.ErrNoSpeech,
            "stt" => t.ErrStt,
            "signed_out" => t.ErrSignedOut,
            "locked" => t.UnlockToAsk,
            _ => t.ErrClient,
        }, true),
        _ => (t.TapToAsk, false),
    };

    public static bool ShowsTopUp(TalkState s) => s is TalkState.FailedState { Code: "budget" or "subscription" };

    /// <summary>While listening or speaking the mic button stops.</summary>
    public static bool MicStops(TalkState s) => s is TalkState.ListeningState or TalkState.SpeakingState;

    /// <summary>Markdown reduced to what is read: links to their text, no emphasis, headings or code marks.</summary>
    public static string PlainText(string text)
    {
        var s = Regex.Replace(text, @"\[([^\]]+)\]\([^)]*\)", "$1");
        s = Regex.Replace(s, @"(\*\*|__|`+|^#+\s*)", "", RegexOptions.Multiline);
        s = Regex.Replace(s, @"^\s*[-*]\s+", "• ", RegexOptions.Multiline);
        return s.Trim();
    }

    /// <summary>Source names without their folders and extensions, each once.</summary>
    public static IReadOnlyList<string> SourceNames(ConsultTurn turn) =>
        turn.Sources.Select(s => Path.GetFileNameWithoutExtension(s.TrimEnd('/'))).Where(s => s.Length > 0).Distinct().ToList();
}
