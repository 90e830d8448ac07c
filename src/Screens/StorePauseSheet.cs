/*
 * Builds the store pause dialog and a new-order sound alert. AskAsync keeps every choice in local
 * variables that its nested functions capture. Each chip click changes one variable and calls
 * Render, which rebuilds the panel and ends in Refresh to update the primary button. BeforePrimary
 * turns the current state into a request through StorePauseCodec, and the request is returned only
 * when the dialog reports confirmation. OrderArrivalBell feeds order snapshots and a 2-second
 * timer tick into an OrderArrivalTracker, and plays the system exclamation sound whenever the
 * tracker says to ring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BrareTec.Orders;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Orders.State;
using Garvora.UI.Controls;

namespace BrareTec.Screens;

/// <summary>
/// The store pause dialog (per location).
/// Pause: mode, optional busy+extra, term, channel chips, optional location picker
/// (hidden ≤1 row, chips 2–4, dropdown >4).
/// </summary>
internal static class StorePauseSheet
{
    private const int ChipLocationsMax = 4; // > this renders as a dropdown

    /// <summary>Returns the chosen request, or null when cancelled.</summary>
    public static async Task<PauseRequest?> AskAsync(FrameworkElement anchor, StorePauseText t,
        IReadOnlyList<LocationInfo> locations, string? initialLocationId)
    {
        // A single location is preselected. Otherwise an empty string means no location is chosen,
        // which shows the pick hint and keeps the primary button disabled.
        string locationId = initialLocationId ?? (locations.Count == 1 ? locations[0].Id : "");
        bool busy = false;
        int busyExtra = 15;
        // Holds either a preset minute count as an invariant string, "eod" or "custom". Term()
        // turns it into a PauseTerm, so "30" becomes PauseTermForMinutes(30).
        string term = 30.ToString(CultureInfo.InvariantCulture);
        var chosen = new HashSet<PauseChannel>(); // empty = ALL
        PauseRequest? result = null;

        var dialog = new GarvoraDialog { Title = t.SheetTitle, PrimaryText = t.ApplyClosed, PrimaryTestId = "orders-pause-apply", SecondaryText = BusinessStrings.Cancel }
            .TestId("orders-pause-sheet");
        // Created once, outside Render, so typed text survives every rebuild of the panel; the
        // reason box works the same way.
        var custom = new TextBox { MinHeight = 36, MaxLength = 4, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center }
            .TestId("orders-pause-custom-minutes");
        custom.SetValue(AutomationProperties.NameProperty, t.CustomMinutes);
        var reason = new TextBox { MinHeight = 36, MaxLength = 200, Padding = new Thickness(8, 4, 8, 4), VerticalContentAlignment = VerticalAlignment.Center }
            .TestId("orders-pause-reason");
        reason.SetValue(AutomationProperties.NameProperty, t.Reason);
        TextBlock reasonHint = Ux.Caption(t.ReasonHint);
        var panel = new StackPanel { MinWidth = 380, MaxWidth = 560 };
        dialog.Content = new ScrollViewer { Content = panel, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        // Blocks non-digit keystrokes. Range is still checked by CustomMinutes, because MaxLength
        // 4 allows up to 9999.
        custom.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        // Only Refresh runs here, not Render, so the box keeps focus while the user types.
        custom.TextChanged += (_, _) => Refresh();
        // Returns false without building a request when no location is chosen or the term is
        // invalid, which leaves result null. The timestamp is taken when the user applies, not
        // when the dialog opens.
        dialog.BeforePrimary = () =>
        {
            PauseTerm? term2 = Term();
            if (locationId.Length == 0 || term2 == null) return false;
            result = StorePauseCodec.RequestFor(locationId, busy ? PauseMode.Busy : PauseMode.Closed, term2,
                chosen, busyExtra, reason.Text, DateTimeOffset.UtcNow);
            return true;
        };
        void Render()
        {
            // Rebuilds every control from the captured state on each change. Only the reused
            // custom and reason boxes keep their own text.
            panel.Children.Clear();
            int count = locations.Count;
            if (count > 1 && count <= ChipLocationsMax)
            {
                panel.Children.Add(Headline(t.Location));
                if (locationId.Length == 0) panel.Children.Add(PickLocationHint());
                var row = new WrapPanel();
                foreach (LocationInfo l in locations)
                {
                    string id = l.Id;
                    row.Children.Add(Ux.Chip(l.DisplayName, id == locationId, $"orders-pause-location-{id}",
                        () => { locationId = id; Render(); }));
                }
                panel.Children.Add(row);
            }
            else if (count > ChipLocationsMax)
            {
                panel.Children.Add(Headline(t.Location));
                if (locationId.Length == 0) panel.Children.Add(PickLocationHint());
                // When locationId is not among the locations, the button shows the raw id. When it
                // is empty, the button shows the pick prompt.
                string? current = locations.FirstOrDefault(l => l.Id == locationId)?.DisplayName;
                Button pick = Ux.Button($"{current ?? (locationId.Length > 0 ? locationId : t.PickLocation)} ▾",
                    "orders-pause-location-pick", () => { });
                pick.HorizontalAlignment = HorizontalAlignment.Stretch;
                pick.HorizontalContentAlignment = HorizontalAlignment.Left;
                var menu = new ContextMenu();
                foreach (LocationInfo l in locations)
                {
                    string id = l.Id;
                    var item = new MenuItem { Header = l.DisplayName, IsChecked = id == locationId }
                        .TestId($"orders-pause-location-{id}");
                    item.Click += (_, _) => { locationId = id; Render(); };
                    menu.Items.Add(item);
                }
                pick.ContextMenu = menu;
                // The menu has no right-click-only behaviour; a normal click opens it, anchored to
                // the button.
                pick.Click += (_, _) => { menu.PlacementTarget = pick; menu.IsOpen = true; };
                panel.Children.Add(pick);
            }

            var mode = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            mode.Children.Add(Ux.Chip($"⏸ {t.ModeClosed}", !busy, $"orders-pause-mode-{PauseWire.Wire(PauseMode.Closed)}",
                () => { busy = false; Render(); }));
            mode.Children.Add(Ux.Chip($"⏳ {t.ModeBusy}", busy, $"orders-pause-mode-{PauseWire.Wire(PauseMode.Busy)}",
                () => { busy = true; Render(); }));
            panel.Children.Add(mode);
            panel.Children.Add(Ux.Caption(busy ? t.ModeBusyHint : t.ModeClosedHint));

            if (busy)
            {
                panel.Children.Add(Headline(t.BusyExtra));
                var extra = new WrapPanel();
                foreach (int n in StorePauseDefaults.BusyExtraOptions)
                {
                    // busyExtra keeps its last value when the mode goes back to closed and is
                    // still passed to RequestFor.
                    extra.Children.Add(Ux.Chip(StorePauseText.Fill(t.PlusMin, ("min", n)), busyExtra == n, $"orders-pause-busy-extra-{n}",
                        () => { busyExtra = n; Render(); }));
                }
                panel.Children.Add(extra);
            }

            panel.Children.Add(Headline(t.Term));
            var terms = new WrapPanel();
            foreach (int n in StorePauseDefaults.TermPresets)
            {
                string key = n.ToString(CultureInfo.InvariantCulture);
                terms.Children.Add(Ux.Chip(StorePauseText.Fill(t.Minutes, ("min", n)), term == key, $"orders-pause-term-{key}",
                    () => { term = key; Render(); }));
            }
            // "eod" and "custom" can never collide with the numeric preset keys, which are digits
            // only.
            terms.Children.Add(Ux.Chip(t.EndOfDay, term == "eod", "orders-pause-term-eod", () => { term = "eod"; Render(); }));
            terms.Children.Add(Ux.Chip(t.Custom, term == "custom", "orders-pause-term-custom", () => { term = "custom"; Render(); }));
            panel.Children.Add(terms);
            if (term == "custom")
            {
                var hint = Ux.Caption(t.CustomMinutes);
                hint.Margin = new Thickness(0, 6, 0, 2);
                panel.Children.Add(hint);
                panel.Children.Add(custom);
            }

            panel.Children.Add(Headline(t.Channels));
            var channels = new WrapPanel();
            // Choosing All clears the set, because an empty set means every channel.
            channels.Children.Add(Ux.Chip(t.AllChannels, chosen.Count == 0, "orders-pause-scope-all", () => { chosen.Clear(); Render(); }));
            foreach (PauseChannel c in PauseWire.Channels)
            {
                channels.Children.Add(Ux.Chip(t.Channel(c), chosen.Contains(c), $"orders-pause-scope-{PauseWire.Wire(c)}",
                    () => { if (!chosen.Remove(c)) chosen.Add(c); Render(); }));
            }
            panel.Children.Add(channels);

            panel.Children.Add(Headline(t.Reason));
            panel.Children.Add(reason);
            panel.Children.Add(reasonHint);
            // Every rebuild ends here so the button label and enabled state match the new
            // selection.
            Refresh();
        }
        void Refresh()
        {
            // Red only for non-empty invalid text, e.g. "0" or "1441". An empty box gets no border
            // but still makes Term() null when custom is chosen.
            custom.BorderBrush = custom.Text.Trim().Length > 0 && CustomMinutes() == null ? Ux.Rgb(0xDC2626, 1) : null;
            // Clearing the local value brings back the brush from the style rather than leaving
            // the box with no border.
            if (custom.BorderBrush == null) custom.ClearValue(Control.BorderBrushProperty);
            dialog.PrimaryText = busy ? t.ApplyBusy : t.ApplyClosed;
            dialog.IsPrimaryEnabled = locationId.Length > 0 && Term() != null;
        }
        int? CustomMinutes()
        {
            // Accepts 1 to 1440, e.g. "90" gives 90 and "2000" gives null.
            return int.TryParse(custom.Text.Trim(), out int n) && n is >= 1 and <= 1440 ? n : null;
        }
        FrameworkElement PickLocationHint()
        {
            TextBlock el = Ux.Caption(t.PickLocation).TestId("orders-pause-location-hint");
            el.Foreground = Ux.Rgb(0x2563EB, 1);
            el.Margin = new Thickness(0, 0, 0, 4);
            return el;
        }
        TextBlock Headline(string text)
        {
            TextBlock tb = Ux.Muted(text);
            tb.Margin = new Thickness(0, 10, 0, 4);
            return tb;
        }
        PauseTerm? Term()
        {
            return term switch
            {
                "eod" => new PauseTermEod(),
                "custom" => CustomMinutes() is int n ? new PauseTermForMinutes(n) : null,
                var x when int.TryParse(x, out int n) => new PauseTermForMinutes(n),
                _ => null,
            };
        }

        // Fills the panel once before the dialog is shown.
        Render();
        // A cancelled dialog yields null even if BeforePrimary already built a request.
        return await GarvoraDialogs.ShowAsync(anchor, dialog) ? result : null;
    }
}

/// <summary>
/// New-order arrival alert and the every-2s ready-for-pickup re-ping.
/// One instance per window.
/// </summary>
internal sealed class OrderArrivalBell
{
    private readonly BusinessSession _s;
    private readonly FrameworkElement _owner;
    private readonly Orders.OrderArrivalTracker _tracker = new(10_000);
    /// <summary>
    /// Drives the repeated ready-for-pickup ping; it stays idle until Start.
    /// </summary>
    private readonly DispatcherTimer _repeat = new() { Interval = TimeSpan.FromSeconds(2) };

    public OrderArrivalBell(BusinessSession s, FrameworkElement owner)
    {
        _s = s; _owner = owner;
        // On each tick the tracker decides whether to ping again from the mode, the current time
        // in milliseconds and window visibility.
        _repeat.Tick += (_, _) => { if (_tracker.OnTick(Mode, _s.Env.NowMs(), Audible)) Play(); };
    }

    /// <summary>
    /// Read from preferences on every use, so a change made through SetMode applies to the next
    /// tick or feed.
    /// </summary>
    public Orders.ArrivalSoundMode Mode => Orders.ArrivalSoundModes.FromKey(_s.Prefs.OrderSound);
    /// <summary>False while the window is hidden; only the audible play is deferred.</summary>
    private bool Audible => _owner.IsVisible;
    public void Start() => _repeat.Start();
    public void Stop() => _repeat.Stop();
    public void SetMode(Orders.ArrivalSoundMode m)
    {
        // Persists the key first, then lets the tracker reset any state tied to the old mode.
        _s.Prefs.OrderSound = Orders.ArrivalSoundModes.Key(m);
        _tracker.OnModeChanged(m);
    }
    public void OnFeed(OrdersUi ui)
    {
        // Skips a feed that is still loading and has never synced, so the tracker never sees an
        // incomplete first snapshot.
        if (ui.SyncedAtMs == null && ui.Loading) return;
        IEnumerable<Orders.ArrivalEntry> entries = ui.Orders.Select(o =>
            new Orders.ArrivalEntry(o.OrderId, o.Status, Math.Max(o.ItemsCount, o.ItemIds.Count), o.TotalAmount));
        if (_tracker.OnFeed(entries, Mode, _s.Env.NowMs(), Audible).Ring) Play();
    }
    public void Acknowledge(string orderId) => _tracker.Acknowledge(orderId);
    /// <summary>
    /// Returns false when the system sound fails with either listed exception. Other exceptions
    /// propagate, and the callers here ignore the result.
    /// </summary>
    public static bool Play()
    {
        try { System.Media.SystemSounds.Exclamation.Play(); return true; }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
    }
}
