using System.Text.Json.Nodes;
using Garvora.Voice;

namespace BrareTec.Voice;

/// <summary>The state block sent with each utterance, read from the host at that moment: page,
/// tab, the window stack, the open entity and the selected location.</summary>
public sealed class AdminVoiceContext(IAdminVoiceHost host) : IVoiceContext
{
    public string Locale => host.Locale;

    public JsonObject Describe() => new()
    {
        ["page"] = host.CurrentPage,
        ["tab"] = host.CurrentTab,
        ["windows"] = new JsonArray([.. (host.Windows ?? []).Select(w => (JsonNode)new JsonObject { ["key"] = w.Key, ["id"] = w.Id, ["tab"] = w.Tab })]),
        ["openEntity"] = host.OpenEntity is { } e ? new JsonObject { ["kind"] = e.Kind, ["id"] = e.Id } : null,
        ["location"] = host.Selected?.Id,
    };
}
