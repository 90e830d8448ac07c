using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BrareTec.Reservations;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Orders.Hall;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Reservations;

/// <summary>One reservations controller per session, over the same hall bridge the enrollments
/// use; Show pushes the screen unless it is current, Open shows a booking a link names.</summary>
public static class ReservationsHub
{
    private static readonly ConditionalWeakTable<BusinessSession, ReservationsController> Controllers = new();

    public static ReservationsController For(BusinessSession s) =>
        Controllers.GetValue(s, _ => new ReservationsController(
            new HallReservationsBackend(
                new HallRepository(s.Auth.Storage, s.Auth.Sessions, s.Sync.Signals),
                prefixOf: loc => s.Locations.FirstOrDefault(l => l.Id == loc)?.S3Prefix is { Length: > 0 } prefix
                                 ? prefix
                                 : s.Monitor.OrderFolder(loc),
                s.Auth.Storage, s.Brand.OrdersPublicBase),
            loc => ReservationsBook.ZoneOf(s.Locations.FirstOrDefault(l => l.Id == loc)?.Timezone)));

    public static void Show(BusinessWindow window, BusinessSession session)
    {
        if (window.Content is ScreenScaffold { Content: ReservationsScreen } || window.Content is ReservationsScreen) return;
        window.Push(new ReservationsScreen(window, session, For(session)), "reservations");
    }

    /// <summary>Shows the booking in its hall (or the selected / first location); false when the
    /// session has no location to look in.</summary>
    public static bool Open(BusinessWindow window, BusinessSession session, string id, string? hallId)
    {
        var location = hallId ?? session.Selected?.Id ?? session.Locations.FirstOrDefault()?.Id;
        if (location is null) return false;
        Show(window, session);
        _ = For(session).OpenTargetAsync(id, location);
        return true;
    }

    public static UIElement Entry(BusinessWindow window, BusinessSession session)
        => Ux.IconButton("\uE8F1", ReservationsStrings.Entry, "nav-reservations", () => Show(window, session));
}
