namespace BrareTec.Phone;

/// <summary>How a dialed number leaves the app: the phone app's own URI (with who is called and
/// from where), or the system tel: handler.</summary>
public static class PhoneHandoffPlan
{
    public enum Route
    {
        /// <summary>The phone app is there: its URI carries the number and the record's context.</summary>
        RedialCached,
        /// <summary>A short service number: straight to tel:.</summary>
        TelHandler,
        /// <summary>No phone app: tel:, and the app may be suggested once.</summary>
        TelSuggest,
    }

    public sealed record CallPlan(Route Route, string Number, string? DisplayName, string? OwnerId, string? LocationId,
        string Host, string? SourceRef);

    public const string Scheme = "garvora-phone";
    public const string StoreUri = "ms-windows-store://search/?query=" + Scheme;
    public const string StoreWebUri = "ms-windows-store://home";
    private const int ShortNumberMax = 5;

    /// <summary>The plan for a number; null when it holds nothing to dial.</summary>
    public static CallPlan? Plan(string? phone, string? displayName, string? ownerId, string? locationId, string host,
        string? sourceRef, bool protocol)
    {
        if (Normalize(phone) is not { } number) return null;
        var digits = number.Count(char.IsDigit);
        var route = digits <= ShortNumberMax ? Route.TelHandler : protocol ? Route.RedialCached : Route.TelSuggest;
        return new CallPlan(route, number, displayName, ownerId, locationId, host, sourceRef);
    }

    /// <summary>The phone app's dial URI; null for a plan that does not go to the app.</summary>
    public static string? PhoneUri(CallPlan plan)
    {
        if (plan.Route != Route.RedialCached) return null;
        var q = new List<string> { "number=" + Uri.EscapeDataString(plan.Number), "source=" + Uri.EscapeDataString(plan.Host) };
        void Add(string name, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) q.Add(name + "=" + Uri.EscapeDataString(value));
        }
        Add("name", plan.DisplayName);
        Add("owner", plan.OwnerId);
        Add("location", plan.LocationId);
        Add("ref", plan.SourceRef);
        return $"{Scheme}:dial?{string.Join('&', q)}";
    }

    public static string? TelUri(string? number) => Normalize(number) is { } n ? "tel:" + n : null;

    /// <summary>Packages of the phone app (any publisher suffix).</summary>
    public static bool IsPhoneFamily(string? familyName) =>
        familyName?.Split('_')[0].EndsWith("GarvoraPhone", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>The number as dialed: digits with a leading '+' kept; null when there are none.</summary>
    private static string? Normalize(string? phone)
    {
        var text = (phone ?? "").Trim();
        var digits = new string(text.Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return null;
        return text.StartsWith('+') ? "+" + digits : digits;
    }
}
