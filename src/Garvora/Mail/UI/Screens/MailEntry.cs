/*
 * Builds the header button that opens mail and shows the section's unread count in its label and
 * accessible name, redrawing whenever the section's summary changes while the button is on screen.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Mail.UI.Host;
using Garvora.UI.Controls;

namespace Garvora.Mail.UI.Screens;

/// <summary>The "Mail" cell of an app's header, with the unread count.</summary>
public static class MailEntry
{
    public static Button Create(MailSection section, Action open)
    {
        var button = new Button { MinHeight = 40, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(4, 0, 4, 0) }.TestId("nav-mail");
        void Render()
        {
            var unread = section.Core.Unread;
            // With 3 unread the label reads "Title (3)"; at 0 it is the plain title, with no
            // count.
            button.Content = unread > 0 ? $"{CommonStrings.Title} ({unread})" : CommonStrings.Title;
            button.A11yName((string)button.Content);
        }
        Render();
        button.Click += (_, _) => open();
        // Removing the handler before adding it keeps one subscription across repeated loads, and
        // Render picks up counts that changed while the button was unloaded.
        button.Loaded += (_, _) => { section.SummaryChanged -= Render; section.SummaryChanged += Render; Render(); };
        button.Unloaded += (_, _) => section.SummaryChanged -= Render;
        return button;
    }
}
