/*
 * Turns one photo enhancement session into an inline tile whose whole content is rebuilt from the
 * session's current `Ui` snapshot. The constructor subscribes to `Changed`, builds once, and
 * starts opening the session without awaiting it. Later results arrive as change events. Events
 * are coalesced into one dispatcher rebuild, and a half-second timer also rebuilds while a job
 * runs. `PhotoEnhanceTileModel.State` picks one of the states from the snapshot and whether the
 * item is new, and `Build` lays out that state's texts and buttons. `Close` stops the timer,
 * unsubscribes and closes the session, after which no rebuild happens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using BrareTec.Images;
using BrareTec.PhotoEnhance;
using BrareTec.Screens.Menu;
using BrareTec.Ui;
using Garvora.UI.Controls;

namespace BrareTec.Screens.PhotoEnhance;

/// <summary>The inline photo enhancement tile: idle strip, running badge, the enhanced result,
/// failed and denied states.</summary>
internal sealed class PhotoEnhanceTile : UserControl
{
    private readonly PhotoEnhanceSession _session;
    private readonly string _locale;
    private readonly PhotoEnhanceStrings _s;
    private readonly bool _isNewItem;
    private readonly Func<string> _currentUrl;
    private readonly Action _onTune;
    /// <summary>
    /// `_queued` is true while a rebuild is posted but not yet run, so a burst of change events
    /// costs one `Build`. `_closed` suppresses every rebuild after `Close`.
    /// </summary>
    private bool _queued, _closed;
    /// <summary>
    /// Only ticks in the Running state. `Build` starts and stops it, so each tick redraws the
    /// running badge.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromMilliseconds(500) };

    public PhotoEnhanceTile(PhotoEnhanceSession session, string locale, bool isNewItem, Func<string> currentUrl, Action onTune)
    {
        _session = session; _locale = locale; _s = PhotoEnhanceTexts.ForLocale(locale);
        _isNewItem = isNewItem; _currentUrl = currentUrl; _onTune = onTune; IsTabStop = false; Focusable = false;
        _tick.Tick += (_, _) => Build();
        _session.Changed += OnChanged;
        // `Unloaded` also fires when the tile is only moved to another parent. The check waits
        // until Background priority, so a tile that was loaded again in the meantime stays open
        // and only a truly removed one is closed.
        Unloaded += (_, _) => Dispatcher.InvokeAsync(() => { if (!IsLoaded) Close(); }, DispatcherPriority.Background);
        Build();
        // The task is discarded. The first `Build` shows whatever the session holds before
        // opening, and the opened state comes back through `Changed`.
        _ = _session.OpenAsync();
    }

    public PhotoEnhanceSession Session => _session;
    public bool IsClosed => _closed;

    public void Close()
    {
        _closed = true; _tick.Stop();
        _session.Changed -= OnChanged;
        _session.Close();
    }

    private void OnChanged(PhotoEnhanceUi _)
    {
        if (_closed || _queued) return;
        _queued = true;
        // The flag is cleared before `Build`, so a change raised during the rebuild posts a fresh
        // one instead of being lost.
        Dispatcher.InvokeAsync(() => { _queued = false; if (!_closed) Build(); });
    }

    private void Build()
    {
        PhotoEnhanceUi ui = _session.Ui;
        PhotoEnhanceTileState state = PhotoEnhanceTileModel.State(ui, _isNewItem);
        if (state == PhotoEnhanceTileState.Running) { if (!_tick.IsEnabled) _tick.Start(); } else _tick.Stop();
        // Null when there is no quote. That decides below between the enhance button and a strip
        // with only the tune button.
        PhotoEnhanceMoneyText? price = PhotoEnhanceMoneyFormat.Format(ui.Quote?.Price.Shown, _locale);
        StackPanel root = new() { Margin = new Thickness(0, 10, 0, 0) };
        switch (state)
        {
            case PhotoEnhanceTileState.SaveFirst:
                root.Children.Add(Ux.Muted(_s.TileSaveFirst).TestId("photo-tile-save-first"));
                break;
            case PhotoEnhanceTileState.Strip:
            // Denied shares the strip layout but never gets the enhance button, because the next
            // condition also requires the Strip state.
            case PhotoEnhanceTileState.Denied:
                if (ui.CanceledJobId != null) root.Children.Add(Ux.Muted(_s.TileCanceled));
                DockPanel strip = new() { LastChildFill = true };
                Button tune = Ux.Button(PhotoEnhanceLabels.Action("tune", _locale), "photo-tile-tune", _onTune, ButtonKind.Normal);
                DockPanel.SetDock(tune, Dock.Right);
                // With a price, tune is docked right and the enhance button fills the rest.
                // Otherwise tune alone stretches across the whole strip.
                if (state == PhotoEnhanceTileState.Strip && price != null)
                {
                    tune.Margin = new Thickness(8, 0, 0, 0);
                    strip.Children.Add(tune);
                    // The formatted main price fills the `price` placeholder of `TileEnhance`, and
                    // the returned task is discarded.
                    strip.Children.Add(Ux.Button(PhotoEnhanceTexts.Fill(_s.TileEnhance, ("price", price.Main)), "photo-tile-enhance", () => _session.RunAsync(), ButtonKind.Primary));
                }
                else { tune.HorizontalAlignment = HorizontalAlignment.Stretch; DockPanel.SetDock(tune, Dock.Left); strip.Children.Add(tune); }
                root.Children.Add(strip);
                break;
            case PhotoEnhanceTileState.Running:
                ProgressBar bar = new() { IsIndeterminate = true, Width = 24, Height = 6, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
                TextBlock label = Ux.Text(_s.TileRunning, "Garvora.Text.Body").TestId("photo-tile-enhance-badge");
                label.VerticalAlignment = VerticalAlignment.Center;
                // Cancel appears only while the session allows it. Otherwise tune takes the same
                // right-hand slot, so the row always has one action.
                Button action = _session.CanCancel()
                    ? Ux.Button(PhotoEnhanceLabels.Action("cancel", _locale), "photo-tile-cancel", () => _session.CancelAsync())
                    : Ux.Button(PhotoEnhanceLabels.Action("tune", _locale), "photo-tile-tune", _onTune);
                DockPanel running = new() { LastChildFill = true };
                DockPanel.SetDock(action, Dock.Right);
                running.Children.Add(action);
                running.Children.Add(Ux.Row(bar, label));
                root.Children.Add(running);
                break;
            case PhotoEnhanceTileState.Ready:
                PhotoEnhanceVersion? latest = PhotoEnhanceJobFacts.LatestResult(ui.Job);
                root.Children.Add(Ux.Text(_s.TileReady, "Garvora.Text.Body", Ux.Rgb(0x15803D, 1)).TestId("photo-tile-enhance-badge"));
                // One Grid owns the spare width: each cell takes exactly half and wraps its own picture inside that
                // half, so the two cells can never overflow the tile and drive it wider.
                string beforeSrc = ui.History?.Original is { } original ? original.PreviewUrl ?? original.Url : _currentUrl();
                UniformGrid2 pair = new(
                    Ux.Column(2,
                        Ux.Caption(_s.Before),
                        MenuPictures.Frame(beforeSrc, null, 120, "🍽", 12)),
                    Ux.Column(2,
                        Ux.Caption(_s.After),
                        MenuPictures.Frame(latest?.PreviewUrl ?? latest?.Url, null, 120, "🍽", 12)));
                pair.Margin = new Thickness(0, 6, 0, 6);
                root.Children.Add(pair);
                // Disabled while an apply is in flight, so a second apply cannot start until the
                // session clears `Applying`.
                Button keep = Ux.Button(PhotoEnhanceLabels.Action("keep_enhanced", _locale), "photo-tile-keep", () => _session.ApplyAsync(), ButtonKind.Primary, enabled: !ui.Applying);
                Button actions = Ux.Button(PhotoEnhanceLabels.Action("tune", _locale), "photo-tile-tune", _onTune);
                actions.Margin = new Thickness(8, 0, 0, 0);
                DockPanel readyActions = new() { LastChildFill = true };
                DockPanel.SetDock(actions, Dock.Right);
                readyActions.Children.Add(actions);
                readyActions.Children.Add(keep);
                root.Children.Add(readyActions);
                // An apply error shows the label for its code, or the generic `apply_failed` state
                // text when the code has no label.
                if (ui.ApplyProblem is { } ap) root.Children.Add(Ux.Text(PhotoEnhanceLabels.Error(ap.Code, _locale) ?? PhotoEnhanceLabels.State("apply_failed", _locale), "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1), wrap: false));
                break;
            case PhotoEnhanceTileState.Failed:
                // Falls back to `TileFailed` both when there is no problem code and when the code
                // has no label.
                string error = ui.Problem?.Code is { } code ? PhotoEnhanceLabels.Error(code, _locale) ?? _s.TileFailed : _s.TileFailed;
                root.Children.Add(Ux.Text(error, "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1), wrap: false).TestId("photo-tile-enhance-badge"));
                Button retry = Ux.Button(PhotoEnhanceLabels.Action("tune", _locale), "photo-tile-tune", _onTune);
                retry.HorizontalAlignment = HorizontalAlignment.Left;
                retry.Margin = new Thickness(0, 6, 0, 0);
                root.Children.Add(retry);
                break;
        }
        // Replacing `Content` discards the previous tree, so no element state carries over between
        // builds.
        Content = root;
    }

    /// <summary>Two fixed-proportion cells: the ready pair always splits the tile width in half rather than sizing
    /// each cell to its own picture.</summary>
    private sealed class UniformGrid2 : Grid
    {
        public UniformGrid2(UIElement a, UIElement b)
        {
            // The two star columns split whatever width is left after the fixed 8-unit gutter. For
            // a 400-wide tile, each cell gets 196 regardless of its picture.
            ColumnDefinitions.Add(new ColumnDefinition());
            ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
            ColumnDefinitions.Add(new ColumnDefinition());
            SetColumn(a, 0); SetColumn(b, 2);
            Children.Add(a); Children.Add(b);
        }
    }
}
