using System.Windows;
using System.Windows.Input;

namespace Garvora.Voice.Windows.Ui;

/// <summary>The keys of the voice assistant on a window.</summary>
public sealed record VoiceKeyBindings(Key Listen, ModifierKeys ListenModifiers, Key Stop)
{
    /// <summary>Ctrl+Shift+Space listens, Esc stops a running command.</summary>
    public static VoiceKeyBindings Defaults { get; } = new(Key.Space, ModifierKeys.Control | ModifierKeys.Shift, Key.Escape);
}

/// <summary>Binds the voice keys on a window to a session while <c>enabled</c> says so (the mic
/// is shown); the bindings are read at each key press.</summary>
public sealed class VoiceHotkeys : IDisposable
{
    private readonly Window _window;
    private readonly VoiceSession _session;
    private readonly Func<VoiceKeyBindings> _bindings;
    private readonly Func<bool> _enabled;

    public VoiceHotkeys(Window window, VoiceSession session, Func<VoiceKeyBindings> bindings, Func<bool> enabled)
    {
        _window = window;
        _session = session;
        _bindings = bindings;
        _enabled = enabled;
        window.PreviewKeyDown += OnKey;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        if (e.IsRepeat || !_enabled()) return;
        var b = _bindings();
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == b.Listen && Keyboard.Modifiers == b.ListenModifiers)
        {
            e.Handled = true;
            _ = _session.ListenAsync();
        }
        else if (key == b.Stop && Keyboard.Modifiers == ModifierKeys.None && _session.State != VoiceState.Idle)
        {
            e.Handled = true;
            _ = _session.CancelAsync();
        }
    }

    public void Dispose() => _window.PreviewKeyDown -= OnKey;
}
