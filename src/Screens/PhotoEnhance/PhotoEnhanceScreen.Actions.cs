/*
 * Holds the footer's action dispatch and two small helpers. RunPrimary maps each primary action id
 * to a session call, a close, or a local view flag. It clears the version selection before
 * anything that starts a new job, and then always requests a render. Link builds the left-aligned
 * link-style buttons used across the screen.
 */
using System.Windows;
using System.Windows.Controls;
using BrareTec.Images;
using BrareTec.PhotoEnhance;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.PhotoEnhance;

internal sealed partial class PhotoEnhanceScreen
{
    // ---------------------------------------------------------------- selection

    void ResetSelection()
    {
        // Used before any new job starts, so the photo follows the new result instead of an old
        // tile or review flag.
        _selectedVersionId = null;
        _reviewed = false;
    }

    void RunPrimary(PhotoEnhancePrimary p)
    {
        // Session calls are not awaited. Their results come back through the Changed event.
        switch (p.Action)
        {
            case "run" or "retry_paid":
                ResetSelection();
                _ = _session.RunAsync(null);
                break;
            case "retry_quote":
                _ = _session.ReloadAsync();
                break;
            case "continue":
                RequestClose();
                break;
            case "apply":
                // The version to apply comes from the model's primary action. The local selection
                // is then cleared so the window shows the card state.
                _ = _session.ApplyAsync(p.VersionId);
                _selectedVersionId = null;
                break;
            case "check_differences":
                _reviewed = true;
                Render();
                break;
            case "retry_apply":
                _ = _session.RetryApplyAsync();
                break;
            case "check_connection":
                _ = _session.CheckConnectionAsync();
                break;
            case "compare_current":
                _selectedVersionId = null;
                _ = _session.ReloadAsync();
                break;
            case "frame":
                _frameOpen = true;
                Render();
                break;
            case "topup":
                _onTopup?.Invoke();
                break;
            case "update_app":
                // Opens the system app store's downloads and updates page through External.Open.
                External.Open("ms-windows-store://downloadsandupdates");
                break;
            case "redo_free":
                ResetSelection();
                _ = _session.RedoFreeAsync();
                break;
            case "redo_paid":
                ResetSelection();
                _ = _session.RedoPaidAsync();
                break;
            case "pick_photo":
                RequestClose();
                break;
        }
        // Runs after every action, even ones that already rendered; Render merges these into one
        // pass.
        Render();
    }

    /// <summary>
    /// Always enabled, left aligned, and at least 36 px high so it is easy to click.
    /// </summary>
    static Button Link(string label, string? testId, Action onClick)
    {
        var b = Ux.Button(label, testId, onClick, ButtonKind.Normal, true);
        b.HorizontalAlignment = HorizontalAlignment.Left;
        b.MinHeight = 36;
        return b;
    }
}
