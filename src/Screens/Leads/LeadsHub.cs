/*
 * Provides a single leads controller per session, pushes the leads screen without stacking
 * duplicates, and opens it either from a home-grid button or from a parsed link that also routes
 * to a target.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Leads;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
namespace BrareTec.Screens.Leads
{
    public static class LeadsHub
    {
        /// <summary>
        /// The weak table ties each controller's lifetime to its session. GetValue creates at most
        /// one controller per live session, and the entry goes away once the session is collected.
        /// </summary>
        static readonly ConditionalWeakTable<BusinessSession, LeadsController> Controllers = new();

        public static LeadsController For(BusinessSession session)
            => Controllers.GetValue(session, static s => new LeadsController(new LeadsRepository(s.Env)));

        public static void Show(BusinessWindow window, BusinessSession session)
        {
            // The leads screen may be the window content directly or wrapped in a scaffold. In
            // either case nothing is pushed, so repeated taps never stack copies.
            if (window.Content is ScreenScaffold { Content: LeadsScreen })
                return;
            if (window.Content is LeadsScreen)
                return;
            window.Push(new LeadsScreen(window, session), "leads");
        }

        /// <summary>
        /// Opens the leads screen on the target a link names, for the selected location or
        /// else the first one. False when the path is not a leads link.
        /// </summary>
        public static bool OpenLink(BusinessWindow window, BusinessSession session, string path)
        {
            LeadTarget? target = BrareTec.Leads.Leads.ParseLink(path);
            if (target is null) return false;

            // The screen is shown first, so the target opens inside a visible leads screen.
            Show(window, session);

            // This falls back to the first location, and becomes null when the session has none.
            string? locationId = session.Selected?.Id
                                 ?? session.Locations.FirstOrDefault()?.Id;
            // The method returns true right away, without waiting for the target to finish
            // opening.
            _ = For(session).OpenTargetAsync(target, locationId);
            return true;
        }

        /// <summary>The leads entry in the launcher's home grid.</summary>
        public static UIElement Entry(BusinessWindow window, BusinessSession session)
            => Ux.IconButton("\uE8BD", LeadsStrings.Entry, "nav-leads",
                               () => Show(window, session));
    }
}
