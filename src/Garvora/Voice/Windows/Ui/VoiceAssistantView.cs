using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Garvora.UI.Controls;
using Garvora.Voice.Windows.Strings;

namespace Garvora.Voice.Windows.Ui;

/// <summary>
/// Puts the voice assistant over some content: a round mic button (docked in a bar under the
/// content, or floating in its bottom-right corner), a line with what was heard and the reply,
/// and, when the session allows input forms, a box for typed commands.
/// </summary>
public sealed class VoiceAssistantView : UserControl
{
    private readonly VoiceSession _session;
    private readonly Grid _grid = new();
    private readonly StackPanel _panel = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12) };
    private readonly Button _mic;
    private readonly GarvoraIcon _micIcon = new() { Glyph = "\uE720", Width = 22, Height = 22 };
    private readonly TextBlock _line = new() { TextWrapping = TextWrapping.Wrap, MaxWidth = 360, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
    private readonly TextBox _typed = new() { Width = 260, VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private bool _micVisible = true;
    private bool _docked;

    public VoiceAssistantView(VoiceSession session, UIElement content)
    {
        _session = session;
        _mic = new Button { Content = _micIcon, Width = 48, Height = 48, ToolTip = VoiceStrings.MicHint }.TestId("voice-mic");
        _mic.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        AutomationProperties.SetName(_mic, VoiceStrings.Title);
        _mic.Click += (_, _) => TapMic();
        _line.SetResourceReference(TextBlock.StyleProperty, TextStyle.Caption);
        _typed.ToolTip = VoiceStrings.TypeHint;
        AutomationProperties.SetName(_typed, VoiceStrings.TypeHint);
        _typed.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || string.IsNullOrWhiteSpace(_typed.Text)) return;
            e.Handled = true;
            var text = _typed.Text;
            _typed.Text = "";
            _ = _session.SubmitAsync(text);
        };
        _typed.Visibility = session.InputFormsEnabled ? Visibility.Visible : Visibility.Collapsed;
        _panel.Children.Add(_line);
        _panel.Children.Add(_typed);
        _panel.Children.Add(_mic);

        _grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _grid.Children.Add(content);
        _grid.Children.Add(_panel);
        Content = _grid;
        Layout();

        Loaded += (_, _) => { _session.Changed += OnChanged; Render(); };
        Unloaded += (_, _) => _session.Changed -= OnChanged;
    }

    /// <summary>Whether the mic and its line show (and the voice keys work).</summary>
    public bool MicVisible
    {
        get => _micVisible;
        set { _micVisible = value; Layout(); }
    }

    /// <summary>Docked: a bar under the content; else floating over its bottom-right corner.</summary>
    public bool MicDocked
    {
        get => _docked;
        set { _docked = value; Layout(); }
    }

    /// <summary>Starts listening, or stops what is running.</summary>
    public void TapMic()
    {
        if (_session.State == VoiceState.Idle) _ = _session.ListenAsync();
        else _ = _session.CancelAsync();
    }

    private void Layout()
    {
        _panel.Visibility = _micVisible ? Visibility.Visible : Visibility.Collapsed;
        Grid.SetRow(_panel, _docked ? 1 : 0);
    }

    private void OnChanged() => Dispatcher.BeginInvoke(Render);

    private void Render()
    {
        var state = _session.State;
        _micIcon.Glyph = state == VoiceState.Idle ? "\uE720" : "\uE71A";
        _line.Text = state switch
        {
            VoiceState.Listening => VoiceStrings.Listening,
            VoiceState.Thinking => _session.Heard ?? VoiceStrings.Thinking,
            VoiceState.Speaking or VoiceState.Idle when _session.LastReply is { } r => VoiceStrings.Say(r),
            _ => "",
        };
    }
}
