using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using static BrareTec.Ui.Ux;

namespace BrareTec.Screens.Menu;

/// <summary>Small shared editing inputs for the menu surface.</summary>
internal static class MenuFields
{
    public static StackPanel Labeled(string label, string value, Action<string> onChange,
        string? testId = null, double? width = null)
    {
        var box = Box(value, onChange, label, testId);
        if (width is { } w) box.Width = w;
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children = { Caption(label), box },
        };
    }

    public static TextBox Box(string value, Action<string> onChange, string name, string? testId = null)
    {
        var box = new TextBox { Text = value, Padding = new Thickness(6), MinHeight = 36,
            VerticalContentAlignment = VerticalAlignment.Center };
        // Without a name every TextBox reads the same to a screen reader.
        // Name it once here, not at every site.
        AutomationProperties.SetName(box, name);
        if (testId is not null) AutomationProperties.SetAutomationId(box, testId);
        box.TextChanged += (_, _) => onChange(box.Text);
        return box;
    }
}
