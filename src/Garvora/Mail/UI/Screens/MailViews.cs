/*
 * Helpers that build the mail screens' styled text blocks and buttons, open a URL with the
 * system's default handler, and wrap an action as a command that is always enabled.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garvora.Mail.UI.Screens;

/// <summary>Small plain-WPF pieces the mail views are built from.</summary>
internal static class MailViews
{
    public static TextBlock Text(string text, string style = "Garvora.Text.Body")
    {
        var t = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };
        // The style is set by resource key, so WPF looks it up dynamically and follows the
        // resource if it changes.
        t.SetResourceReference(FrameworkElement.StyleProperty, style);
        return t;
    }

    public static Button Button(string text, string testId, Action onClick, bool primary = false)
    {
        var b = new Button { Content = text, MinHeight = 40, Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(0, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        if (primary) b.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.PrimaryButton");
        System.Windows.Automation.AutomationProperties.SetAutomationId(b, testId);
        b.Click += (_, _) => onClick();
        return b;
    }

    public static void OpenBrowser(string url)
    {
        // UseShellExecute lets the shell open the URL in the default browser; a failure to start
        // is swallowed, so the click does nothing then.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }
}

/// <summary>A command that runs an action.</summary>
internal sealed class ActionCommand(Action run) : ICommand
{
    /// <summary>
    /// The event has empty accessors because CanExecute is always true, so there is never a change
    /// to raise.
    /// </summary>
    public event EventHandler? CanExecuteChanged { add { } remove { } }
    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => run();
}
