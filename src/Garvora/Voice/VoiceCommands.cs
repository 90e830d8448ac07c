using System.Text.Json.Nodes;

namespace Garvora.Voice;

/// <summary>A command the voice backend read from an utterance: the intent name and its slots
/// (dish, price, category, tab, section…), as the backend sent them.</summary>
public sealed record VoiceIntent(string Name, JsonObject Slots)
{
    public string? Text(string slot) => Slots[slot] is JsonValue v && v.TryGetValue(out string? s) && !string.IsNullOrWhiteSpace(s) ? s.Trim() : null;
    public double? Number(string slot) => Slots[slot] is JsonValue v && v.TryGetValue(out double d) ? d : null;
    public bool? Flag(string slot) => Slots[slot] is JsonValue v && v.TryGetValue(out bool b) ? b : null;

    public static VoiceIntent Parse(JsonObject o) =>
        new((string?)o["intent"] ?? "unknown", o["slots"] as JsonObject ?? []);
}

public enum VoiceOutcome
{
    Done,
    NotUnderstood,
    NotFound,
    Failed,
}

/// <summary>How a command ended; Subject names what it was about (a dish, a tab).</summary>
public sealed record VoiceReply(VoiceOutcome Outcome, string? Subject = null);

/// <summary>Where the user is, read at each utterance and sent with it.</summary>
public interface IVoiceContext
{
    string Locale { get; }
    JsonObject Describe();
}

/// <summary>Acts on a recognised command.</summary>
public interface IVoiceHandler
{
    Task<VoiceReply> HandleAsync(VoiceIntent intent, CancellationToken ct);
}

/// <summary>One spoken utterance from the microphone as text (null when nothing was heard).</summary>
public interface ISpeechInput : IDisposable
{
    Task<string?> ListenOnceAsync(string locale, CancellationToken ct);
}

/// <summary>Says a reply aloud.</summary>
public interface ISpeechOutput : IDisposable
{
    Task SpeakAsync(string text, string locale, CancellationToken ct);
}

public static class VoiceConstants
{
    /// <summary>Locales the brand's server recognises from an audio clip; the system dictation
    /// engine is not used for them.</summary>
    public static readonly IReadOnlySet<string> CloudSttLocales = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "ru", "kk", "uz" };
}
