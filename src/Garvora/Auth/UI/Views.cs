/*
 * Builds the plain WPF controls the sign-in views are composed from. These are wrapped text
 * blocks, an error block hidden until Show is called, labeled inputs, left-aligned buttons wired
 * to a callback, and a width-capped column. Each builder returns a new control for the caller to
 * place. The class also hands URLs to the shell and maps sign-in refusal codes to localized text,
 * with unknown codes passed to ErrorOther.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.UI.Strings;

namespace Garvora.Auth.UI;

/// <summary>Small plain-WPF pieces the sign-in platform's views are built from.</summary>
internal static class Views
{
    public static TextBlock Title(string text) =>
        new() { Text = text, FontSize = 22, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };

    public static TextBlock Text(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>
    /// Starts collapsed and empty; Show is what fills it and makes it visible.
    /// </summary>
    public static TextBlock Error() =>
        new() { Foreground = System.Windows.Media.Brushes.Firebrick, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };

    public static void Show(TextBlock block, string? text)
    {
        // A null text clears and collapses the block; any non-null string, even an empty one,
        // makes it visible.
        block.Text = text ?? "";
        block.Visibility = text is null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// The label sits above the input in one vertical stack with the same 4-unit top and bottom
    /// margins as Text.
    /// </summary>
    public static UIElement Labeled(string label, Control input) =>
        new StackPanel { Margin = new Thickness(0, 4, 0, 4), Children = { new TextBlock { Text = label }, input } };

    public static Button Button(string text, Action onClick)
    {
        var b = new Button { Content = text, Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(0, 8, 8, 0), HorizontalAlignment = HorizontalAlignment.Left };
        // Sender and event args are dropped, so the callback only learns that a click happened.
        b.Click += (_, _) => onClick();
        return b;
    }

    public static StackPanel Column(params UIElement[] children)
    {
        // Caps the width at 420 and pads 24 on every side; children are added in argument order,
        // which is their top-to-bottom order.
        var p = new StackPanel { MaxWidth = 420, Margin = new Thickness(24) };
        foreach (var c in children) p.Children.Add(c);
        return p;
    }

    public static void OpenBrowser(string url)
    {
        // UseShellExecute hands the URL to the system's default handler; a Win32Exception or
        // InvalidOperationException from starting it is swallowed, so the caller gets no signal
        // either way.
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
    }

    /// <summary>The text for a sign-in refusal code.</summary>
    public static string? SignInError(string? code) => code switch
    {
        null => null,
        "not_authorized" => AuthStrings.ErrorNotAuthorized,
        "user_exists" => AuthStrings.ErrorUserExists,
        "invalid_input" => AuthStrings.ErrorInvalidInput,
        "network" => AuthStrings.ErrorNetwork,
        _ => AuthStrings.ErrorOther(code),
    };
}
