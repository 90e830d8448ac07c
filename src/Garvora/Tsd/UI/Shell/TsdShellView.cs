/*
 * Hosts the operations of a TsdShellController inside one ScreenScaffold and swaps the scaffold's
 * body between a list of operation buttons and the view of the chosen operation. The header's
 * close button only calls the host's OnClose. All navigation works by replacing Title, BackCommand
 * and Body on that same scaffold. When there is exactly one operation, the list is skipped and
 * that operation opens at once with no way back.
 */
using System.Windows;
using System.Windows.Controls;
using Garvora.Tsd.Shell;
using Garvora.Tsd.Strings;
using Garvora.UI.Controls;

namespace Garvora.Tsd.UI.Shell;

/// <summary>What the host does when the shell's close button is pressed.</summary>
public sealed record TsdShellViewOptions(Action OnClose);

/// <summary>The shell page: a header with the title and close, the list of operations, and the
/// running operation's view in place of the list (its back returns to the list).</summary>
public sealed class TsdShellView : UserControl
{
    private readonly TsdShellController _shell;
    private readonly ScreenScaffold _scaffold;

    public TsdShellView(TsdShellController shell, TsdShellViewOptions options)
    {
        _shell = shell;
        var close = new Button { Content = TsdShellStrings.Close, MinHeight = 40, Padding = new Thickness(16, 0, 16, 0) }.TestId("tsd-close");
        close.Click += (_, _) => options.OnClose();
        _scaffold = new ScreenScaffold { Title = TsdShellStrings.ModeTitle, Actions = new StackPanel { Orientation = Orientation.Horizontal, Children = { close } } };
        Content = _scaffold;
        ShowMenu();
    }

    private void ShowMenu()
    {
        // Resets the controller's ScanTarget each time the list is shown, before any operation is
        // opened again.
        _shell.ScanTarget = null;
        _scaffold.Title = TsdShellStrings.ModeTitle;
        _scaffold.BackCommand = null;
        var list = new StackPanel { Margin = new Thickness(16), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        var head = new TextBlock { Text = TsdShellStrings.Operations, Margin = new Thickness(0, 0, 0, 8) };
        head.SetResourceReference(StyleProperty, "Garvora.Text.Section");
        list.Children.Add(head);
        foreach (var op in _shell.Operations)
        {
            var b = new Button { Content = op.Title(), MinHeight = 56, Margin = new Thickness(0, 0, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(16, 0, 16, 0) }
                .TestId("tsd-op-" + op.Id);
            b.Click += (_, _) => Open(op);
            list.Children.Add(b);
        }
        _scaffold.Body = list;
        // A single operation opens straight away, and Open then leaves BackCommand null, so there
        // is no back action to a list of one.
        if (_shell.Operations.Count == 1) Open(_shell.Operations[0]);
    }

    private void Open(TsdOperation op)
    {
        _scaffold.Title = op.Title();
        // A back action appears only when there is a list to return to, and running it calls
        // ShowMenu, which rebuilds the buttons.
        if (_shell.Operations.Count > 1) _scaffold.BackCommand = new Command(ShowMenu);
        _scaffold.Body = op.View(_shell);
    }

    /// <summary>
    /// A minimal ICommand that can always run and never raises CanExecuteChanged, so the back
    /// button stays enabled for as long as it is set.
    /// </summary>
    private sealed class Command(Action run) : System.Windows.Input.ICommand
    {
        public event EventHandler? CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object? parameter) => true;
        public void Execute(object? parameter) => run();
    }
}
