using System.Runtime.CompilerServices;
using Garvora.UI.Localization;

namespace Garvora.Voice.Windows.Strings;

/// <summary>Texts of the voice assistant: the mic button, its states and the spoken replies.</summary>
public static class VoiceStrings
{
    public static string Title => Table.Get(nameof(Title));
    public static string MicHint => Table.Get(nameof(MicHint));
    public static string Listening => Table.Get(nameof(Listening));
    public static string Thinking => Table.Get(nameof(Thinking));
    public static string Speaking => Table.Get(nameof(Speaking));
    public static string TypeHint => Table.Get(nameof(TypeHint));
    public static string Done => Table.Get(nameof(Done));
    public static string NotUnderstood => Table.Get(nameof(NotUnderstood));
    public static string Failed => Table.Get(nameof(Failed));
    public static string NotFound(string name) => Table.Format(nameof(NotFound), ("name", name));

    /// <summary>What the assistant says for a reply.</summary>
    public static string Say(VoiceReply reply) => reply.Outcome switch
    {
        VoiceOutcome.Done => reply.Subject is { } s ? $"{Done}: {s}" : Done,
        VoiceOutcome.NotFound => NotFound(reply.Subject ?? ""),
        VoiceOutcome.NotUnderstood => NotUnderstood,
        _ => Failed,
    };

    public static readonly GarvoraStringTable Table = new(typeof(VoiceStrings).Assembly, "Garvora.Voice.Windows.Strings.VoiceStrings", "voice");

    /// <summary>Every key of the table, for the check that each has a text.</summary>
    public static readonly string[] AllKeys = [nameof(Title), nameof(MicHint), nameof(Listening), nameof(Thinking), nameof(Speaking), nameof(TypeHint), nameof(Done), nameof(NotUnderstood), nameof(Failed), nameof(NotFound)];

    [ModuleInitializer]
    internal static void Register() => GarvoraStrings.Register(Table);
}
