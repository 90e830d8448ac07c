/*
 * Creates one enrollments controller per session on first use and navigates to the enrollments
 * screen. For builds it on a storage backend wrapping a hall reservations bridge. Show pushes the
 * screen unless it is already current; Open calls Show, then hands the target to the controller;
 * Entry returns a button bound to Show.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using BrareTec.Enrollments;
using BrareTec.Reservations;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Orders.Hall;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Enrollments;

/// <summary>Bootstrap &amp; navigation para a tela de Inscrições. Uma
/// instância de controller por sessão.</summary>
public static class EnrollmentsHub
{
    /// <summary>
    /// Keyed weakly by session, so a controller lives only as long as its session and never keeps
    /// that session alive.
    /// </summary>
    private static readonly ConditionalWeakTable<BusinessSession, ClassEnrollmentsController> Controllers = new();

    /// <summary>Controller de Inscrições da sessão (criado sob demanda).
    /// Backend dedicado + a MESMA ponte de reservas.</summary>
    public static ClassEnrollmentsController For(BusinessSession s) =>
        Controllers.GetValue(s, _ =>
        {
            var bridge = new HallReservationsBackend(
                new HallRepository(s.Auth.Storage, s.Auth.Sessions, s.Sync.Signals),
                prefixOf: loc => s.Locations.FirstOrDefault(l => l.Id == loc)?.S3Prefix is { Length: > 0 } prefix
                                 ? prefix
                                 : s.Monitor.OrderFolder(loc),
                s.Auth.Storage, s.Brand.OrdersPublicBase);
            return new ClassEnrollmentsController(
                new StorageEnrollmentsBackend(s.Env, bridge),
                loc => ReservationsBook.ZoneOf(
                    s.Locations.FirstOrDefault(l => l.Id == loc)?.Timezone ?? null));
        });

    public static void Show(BusinessWindow window, BusinessSession session)
    {
        // Checks both the scaffold-wrapped and bare forms, so a repeated call never stacks a
        // second enrollments screen.
        if (window.Content is ScreenScaffold { Content: EnrollmentsScreen } ||
            window.Content is EnrollmentsScreen) return;
        window.Push(new EnrollmentsScreen(For(session), session, new ReservationsSync()), "enrollments");
    }

    /// <summary>Abre a tela do alvo dado.</summary>
    public static bool Open(BusinessWindow window, BusinessSession session, EnrollmentTarget target)
    {
        // A null target returns false before any navigation happens.
        if (target is null) return false;
        Show(window, session);
        For(session).OpenTargetAsync(target, session.Locations.Select(l => l.Id).ToList());
        return true;
    }

    public static UIElement Entry(BusinessWindow window, BusinessSession session)
        => Ux.IconButton("🎓", EnrollmentsStrings.Title, "nav-enrollments", () => Show(window, session));
}
