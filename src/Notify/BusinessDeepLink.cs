using BrareTec.Common;

namespace BrareTec.Notify;

/// <summary>
/// The app's links "braretec://order/{id}" and "braretec://booking/{id}", and where each opens
/// in a mode: an order inside the restaurant console (its home screen has the orders), a booking
/// inside the salon console (its board opens it); anything else on the admin web.
/// </summary>
public static class BusinessDeepLink
{
    private const string Scheme = "braretec";

    public enum Kind
    {
        Order,
        Reservation,
    }

    public sealed record Target(Kind Kind, string Id);

    public abstract record Route
    {
        public sealed record InApp(Target Target) : Route;

        /// <summary>A path on the admin web, from its root (locale first).</summary>
        public sealed record Web(string Path) : Route;
    }

    /// <summary>The target of a link; null for any other link or one without an id.</summary>
    public static Target? Parse(string? url)
    {
        if (url is null || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals(Scheme, StringComparison.OrdinalIgnoreCase)) return null;
        Kind? kind = uri.Host.ToLowerInvariant() switch
        {
            "order" => Kind.Order,
            "booking" => Kind.Reservation,
            _ => null,
        };
        var id = Uri.UnescapeDataString(uri.AbsolutePath.Trim('/'));
        return kind is { } k && id.Length > 0 && !id.Contains('/') ? new Target(k, id) : null;
    }

    public static Route RouteTo(Target target, AdminMode? mode, string locale) => target.Kind switch
    {
        Kind.Order when mode == AdminMode.Restaurant => new Route.InApp(target),
        Kind.Reservation when mode == AdminMode.Salon => new Route.InApp(target),
        Kind.Order => new Route.Web($"/{locale}/orders/{Uri.EscapeDataString(target.Id)}"),
        _ => new Route.Web($"/{locale}/reservations/{Uri.EscapeDataString(target.Id)}"),
    };
}

/// <summary>
/// The last reservation or order a notification or link asked to open, kept until a screen that
/// can open it takes it (the salon board takes reservations).
/// </summary>
public sealed class PushDeepLink
{
    public static PushDeepLink Shared { get; } = new();

    private readonly Lock _gate = new();

    public string? ReservationId { get; private set; }
    public string? OrderId { get; private set; }

    /// <summary>Raised after a link was set.</summary>
    public event Action? Changed;

    public void SetReservation(string? id)
    {
        lock (_gate) ReservationId = string.IsNullOrWhiteSpace(id) ? null : id;
        Changed?.Invoke();
    }

    public void SetOrder(string? id)
    {
        lock (_gate) OrderId = string.IsNullOrWhiteSpace(id) ? null : id;
        Changed?.Invoke();
    }

    /// <summary>The reservation was opened: it is not opened again.</summary>
    public void ConsumeReservation()
    {
        lock (_gate) ReservationId = null;
    }
}
