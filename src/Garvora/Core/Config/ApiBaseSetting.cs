using System.Text.Json.Nodes;

namespace Garvora.Core.Config;

/// <summary>The one address the app is configured with: the backend's API base. Every other
/// endpoint comes from the brand info found there.</summary>
public static class ApiBaseSetting
{
    public const string EnvironmentVariable = "GARVORA_API_BASE";
    public const string Default = "http://127.0.0.1:5080";

    /// <summary>The environment variable, else "apiBase" in <c>settings.json</c> under
    /// <paramref name="root"/>, else the default.</summary>
    public static string Resolve(string? root)
    {
        if (Environment.GetEnvironmentVariable(EnvironmentVariable) is { Length: > 0 } env) return env.TrimEnd('/');
        var file = root is null ? null : Path.Combine(root, "settings.json");
        if (file is not null && File.Exists(file))
        {
            try
            {
                if ((string?)JsonNode.Parse(File.ReadAllText(file))?["apiBase"] is { Length: > 0 } s) return s.TrimEnd('/');
            }
            catch (System.Text.Json.JsonException) { }
        }
        return Default;
    }
}
