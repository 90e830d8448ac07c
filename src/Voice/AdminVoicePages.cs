namespace BrareTec.Voice;

/// <summary>Maps home tabs and window routes to the page names the voice context reports (the
/// same names <c>OpenSection</c> takes).</summary>
public static class AdminVoicePages
{
    /// <summary>The page of a home tab id; null for a tab it does not know.</summary>
    public static string? ForTab(string tabId) => tabId switch
    {
        "menu" or "labels" or "codes" or "locations" or "orders" or "account" => tabId,
        "phone" => "calls",
        _ => null,
    };

    /// <summary>Page and tab of a route; the home shell and unknown routes give no page, so the
    /// home tab's page is used.</summary>
    public static (string? page, string? tab) ForRoute(string? route) => route switch
    {
        "shift-tasks" => ("tasks", null),
        "analytics" => ("finance", null),
        "customers" => ("customers", null),
        "staff" => ("staff", null),
        "guest-chat" => ("team-chat", null),
        "leads" => ("leads", null),
        "enrollments" => ("classes", null),
        "salon" => ("appointments", null),
        "tsd" => ("inventory", null),
        "mail" => ("mail", null),
        "mail-settings" => ("mail", "settings"),
        "consultant" => ("consultant", null),
        "connect-device" => ("account", "devices"),
        "shop" => ("shop", null),
        _ => (null, null),
    };
}
