/*
 * Builds and runs a modal settings sheet whose controls are rebuilt from a handful of local
 * variables captured by nested functions. LoadAsync reads the selected location's profile into
 * `current`, and WriteAsync saves a changed copy optimistically, rolls it back if the save fails,
 * opens a timed undo window and then polls the profile until the value reads back. Render redraws
 * the whole panel from that shared state after every change. Two counters, `loadSeq` and
 * `writeSeq`, make results from superseded loads, writes or location switches return without
 * touching state, and `closed` stops all of this once the dialog is dismissed.
 */
namespace BrareTec.Screens;

using System.Text.Json.Nodes;
using BrareTec.Data;
using BrareTec.Locations;
using BrareTec.Orders;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.UI.Controls;
using LocationInfo = Garvora.Core.Models.LocationInfo;

/// <summary>
/// Settings sheet of the Orders tab: sound modes with a test button, the
/// per-location auto-accept switch and SLA presets with a validated custom
/// input. Changes are saved optimistically with rollback on failure, a timed
/// undo and delayed verification that marks the value as applied once it is
/// read back from the stored profile.
/// </summary>
internal static class OrdersSettingsSheet
{
    /// <summary>
    /// The location count at which the picker changes: 2 to 4 locations show as chips, 5 or more as
    /// a drop-down menu, and a single location shows no picker.
    /// </summary>
    private const int ChipLocationsMax = 4;

    /// <summary>
    /// Used for the load error text, the failed-save status and the border of an invalid custom SLA
    /// value.
    /// </summary>
    private static readonly System.Windows.Media.Brush Red =
        Ux.Rgb(0xDC2626, 1.0);

    /// <summary>
    /// Opens the sheet anchored to the given element and completes when it is closed.
    /// </summary>
    public static async Task OpenAsync(
        System.Windows.FrameworkElement anchor,
        BusinessSession s,
        OrderArrivalBell bell,
        IReadOnlyList<LocationInfo> locations,
        string? initialLocationId)
    {
        var t = OrdersSettingsText.ForLocale(s.Locale);
        // Without this right, Render shows only the sound block and a no-rights caption, and no
        // profile is loaded.
        var canEdit = OrdersAcceptanceRights.CanEdit(s.IsAccountOwner);

        var init = initialLocationId;
        var locationId = init is not null && locations.Any(l => l.Id == init)
            ? init
            : locations.FirstOrDefault()?.Id ?? "";

        var panel = new System.Windows.Controls.StackPanel { MinWidth = 400, MaxWidth = 560 };
        var dialog = new GarvoraDialog
        {
            Title = t.Title,
            Content = new System.Windows.Controls.ScrollViewer
            {
                Content = panel,
                MaxHeight = 640,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            },
            PrimaryText = BusinessStrings.Close,
        }.TestId("orders-settings-sheet");

        // ---- per-sheet state (one sheet = one location at a time) ----
        var closed = false;
        AcceptanceSettings? current = null; // last confirmed settings
        var loadFailed = false;
        AcceptanceSaveKind state = AcceptanceSaveKind.Idle;
        string? failedWhat = null;
        Action? retry = null;
        // Holds the settings the Undo button writes back; it is cleared when the timer fires or
        // when a new write starts.
        AcceptanceSettings? undoTo = null; // previous settings while the 8 s undo window is open
        string undoWhat = ""; // which setting the undo window would put back
        // Each load or write takes a new number, and a continuation whose number is no longer the
        // latest returns without changing anything.
        int writeSeq = 0, loadSeq = 0;

        // One instance is kept across renders so that typed text survives the panel being rebuilt.
        var slaBox = new System.Windows.Controls.TextBox
        {
            MinWidth = 120, MinHeight = 36, MaxLength = 4,
            Padding = new System.Windows.Thickness(8, 4, 8, 4),
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
        }.TestId("orders-settings-sla");
        System.Windows.Automation.AutomationProperties.SetName(slaBox, t.SlaField);
        // Marking the event handled discards any typed text that is not all digits, so typing
        // "12a" leaves "12".
        slaBox.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(char.IsDigit);
        Action? syncSla = null;
        // Goes through `syncSla` because Render swaps in a new handler for each rebuilt Save
        // button, or none at all when the SLA block is hidden.
        slaBox.TextChanged += (_, _) => syncSla?.Invoke();

        var undoTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(8000),
        };
        // The timer fires once: it stops itself, closes the undo window and re-renders to remove
        // the Undo button.
        undoTimer.Tick += (_, _) => { undoTimer.Stop(); undoTo = null; Render(); };

        async Task<JsonObject?> ReadProfileAsync(string lid)
        {
            var owner = await s.Env.OwnerIdAsync(s.Life);
            return BusinessEnv.ParseObject(
                await s.Env.ReadOrNullAsync(LocationsRepository.LocProfileKey(owner, lid), s.Life));
        }

        async Task LoadAsync()
        {
            // The location id is captured before the await so that the result is checked against
            // this request, not against a location chosen later.
            var seq = ++loadSeq;
            var lid = locationId;
            // Clearing `current` makes Render show the loading caption while the read is in
            // flight.
            loadFailed = false; current = null;
            Render();
            AcceptanceSettings? parsed = null;
            try { parsed = OrdersAcceptanceCodec.Read(await ReadProfileAsync(lid)); }
            catch (Exception e) when (e is not OperationCanceledException)
            { s.Log.Warn("orders", "настройки приёма не прочитаны", e); }
            // Drops the result if another load started meanwhile or the sheet has closed.
            if (seq != loadSeq || closed) return;
            // A failed read or a profile the codec cannot read both end here and bring up the
            // retry row.
            if (parsed is null) { loadFailed = true; }
            else { current = parsed; slaBox.Text = parsed.SlaMin.ToString(System.Globalization.CultureInfo.InvariantCulture); }
            Render();
        }

        async Task WriteAsync(AcceptanceSettings next, string what, bool isUndo = false)
        {
            // The write also has no effect while nothing has loaded yet, because there is then no
            // baseline to patch against or roll back to.
            if (current is not { } prev || prev == next) return; // a no-op write is skipped
            var seq = ++writeSeq;
            var lid = locationId;

            // The UI shows the new value at once; `prev` is kept as the value to restore on
            // failure and to offer for undo.
            current = next; // optimistic
            slaBox.Text = next.SlaMin.ToString(System.Globalization.CultureInfo.InvariantCulture);
            state = AcceptanceSaveKind.Saving;
            // A new write closes any open undo window, so Undo only ever reverts the latest
            // successful change.
            undoTo = null; undoTimer.Stop();
            Render();

            bool ok;
            try
            {
                // Only the difference between `prev` and `next` is sent, as built by the codec.
                ok = (await s.LocationsRepo.SaveLocationAsync(
                    lid, OrdersAcceptanceCodec.Patch(prev!, next), s.Life)).Success;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                s.Log.Warn("orders", "настройки приёма не записаны", e);
                ok = false;
            }
            // A newer write or a location switch has raised `writeSeq`; that newer action now owns
            // the state.
            if (seq != writeSeq || closed) return;

            if (!ok)
            {
                // Roll back to the last confirmed settings (a newer change
                // has already returned above).
                current = prev;
                slaBox.Text = prev!.SlaMin.ToString(System.Globalization.CultureInfo.InvariantCulture);
                state = AcceptanceSaveKind.Failed;
                failedWhat = what;
                // Retry repeats the same target. Because `current` is `prev` again, the retried
                // call computes its patch from `prev` once more.
                retry = () => _ = WriteAsync(next, what, isUndo);
                Render();
                return;
            }

            state = AcceptanceSaveKind.Sent;
            // An undo write opens no new undo window, so Undo cannot toggle back and forth.
            if (!isUndo) { undoTo = prev; undoWhat = what; undoTimer.Start(); }
            Render();

            // Delayed verification: re-read the profile until it holds the saved value.
            foreach (var delay in AcceptanceVerify.DelaysMs)
            {
                // If none of the re-reads shows the value, the state stays at Sent.
                await System.Threading.Tasks.Task.Delay(delay);
                if (seq != writeSeq || closed) return;
                JsonObject? file = null;
                // A failed re-read counts as not yet applied, and the loop moves on to the next
                // delay.
                try { file = await ReadProfileAsync(lid); } catch (Exception e) when (e is not OperationCanceledException) { }
                if (OrdersAcceptanceCodec.Satisfied(file, next))
                {
                    // A newer write can start during the read above, so the sequence is checked
                    // again before marking this one Applied.
                    if (seq == writeSeq) { state = AcceptanceSaveKind.Applied; Render(); }
                    return;
                }
            }
        }

        void Render()
        {
            if (closed) return;
            // Every call rebuilds the panel from scratch from the shared state, so every state
            // change must be followed by Render to show up.
            panel.Children.Clear();
            // Clears the handler of the previous render so that a later text change cannot drive a
            // Save button that is no longer shown.
            syncSla = null;

            // ---- block 3: sound ----
            panel.Children.Add(Section(t.SoundTitlePc));
            var mode = bell.Mode;
            var soundChips = new System.Windows.Controls.WrapPanel();
            foreach (var m in ArrivalSoundModes.All)
            {
                var chip = Ux.Chip(t.SoundMode(m), mode == m, $"orders-sound-{ArrivalSoundModes.Key(m)}",
                    () => { bell.SetMode(m); Render(); });
                chip.Margin = new System.Windows.Thickness(0, 0, 8, 4);
                soundChips.Children.Add(chip);
            }
            panel.Children.Add(Ux.Group("orders-sound", soundChips));
            panel.Children.Add(Ux.Caption(t.SoundHint(mode)));
            panel.Children.Add(Ux.Caption(t.SoundNotePc));
            var testBtn = Ux.Button("▶ " + t.SoundTest, "orders-sound-test",
                () => OrderArrivalBell.Play(), ButtonKind.Normal, wide: true);
            testBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            testBtn.Margin = new System.Windows.Thickness(0, 6, 0, 0);
            panel.Children.Add(testBtn);

            panel.Children.Add(new System.Windows.Controls.Separator
            {
                Margin = new System.Windows.Thickness(0, 12, 0, 4),
            });

            // ---- block 4: acceptance ----
            panel.Children.Add(Section(t.AcceptTitle));

            if (!canEdit)
            {
                panel.Children.Add(Ux.Caption(t.NoRights));
                return;
            }
            // With no location there is no profile to edit, so the acceptance controls are left
            // out.
            if (locations.Count == 0) return; // a concrete profile is required

            if (locations.Count is > 1 and <= ChipLocationsMax)
            {
                panel.Children.Add(Section(t.Location));
                var locChips = new System.Windows.Controls.WrapPanel();
                foreach (var loc in locations)
                {
                    var id = loc.Id;
                    var c = Ux.Chip(loc.DisplayName, id == locationId, $"orders-settings-location-{id}",
                        () =>
                        {
                            // Clicking the chip that is already selected does not reload.
                            if (id == locationId) return;
                            locationId = id;
                            // Raising `writeSeq` cancels the effect of any write still in flight
                            // for the old location, and resetting state and undo keeps its status
                            // and Undo button from carrying over.
                            ++writeSeq;
                            state = AcceptanceSaveKind.Idle; undoTo = null;
                            _ = LoadAsync();
                        });
                    c.Margin = new System.Windows.Thickness(0, 0, 8, 4);
                    locChips.Children.Add(c);
                }
                panel.Children.Add(locChips);
            }
            else if (locations.Count > ChipLocationsMax)
            {
                panel.Children.Add(Section(t.Location));
                var menu = new System.Windows.Controls.ContextMenu();
                foreach (var loc in locations)
                {
                    var id = loc.Id;
                    var item = new System.Windows.Controls.MenuItem { Header = loc.DisplayName }
                        .TestId("orders-settings-location-" + id);
                    item.Click += (_, _) =>
                    {
                        // Unlike the chips, a menu pick reloads even when the same location is
                        // chosen again.
                        locationId = id; ++writeSeq; state = AcceptanceSaveKind.Idle; undoTo = null;
                        _ = LoadAsync();
                    };
                    menu.Items.Add(item);
                }
                // The button's own action is empty; its label shows the current location, and the
                // click handler below opens the menu beneath it.
                var pick = Ux.Button((locations.FirstOrDefault(l => l.Id == locationId)?.DisplayName ?? t.Location) + " ▾",
                    "orders-settings-location-pick", () => { }, ButtonKind.Normal, wide: true);
                pick.ContextMenu = menu;
                pick.Click += (_, _) => { menu.PlacementTarget = pick; menu.IsOpen = true; };
                pick.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                panel.Children.Add(pick);
            }

            // Shows the retry row only when the load failed and there is no confirmed value to
            // display.
            if (loadFailed && current is null)
            {
                var retryRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
                var retryBtn = Ux.Button(t.Retry, "orders-settings-retry", () => { _ = LoadAsync(); }, ButtonKind.Normal, wide: true);
                System.Windows.Controls.DockPanel.SetDock(retryBtn, System.Windows.Controls.Dock.Right);
                retryRow.Children.Add(retryBtn);
                var err = Ux.Text(t.LoadFailed, "Garvora.Text.Body", Red, wrap: true);
                err.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                retryRow.Children.Add(err);
                panel.Children.Add(retryRow);
                return;
            }
            // No value and no failure means a load is still in flight.
            if (current is not { } cur) { panel.Children.Add(Ux.Caption(t.Loading)); return; }

            var saving = state == AcceptanceSaveKind.Saving;
            // IsChecked is set before the handlers are attached, so building the checkbox does not
            // itself start a write.
            var auto = new System.Windows.Controls.CheckBox
            {
                Content = t.AutoAccept,
                IsChecked = cur.AutoAccept,
                IsEnabled = !saving,
                MinHeight = 36,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 6, 0, 0),
            }.TestId("orders-settings-auto-accept");
            auto.Checked += (_, _) => WriteAsync(cur with { AutoAccept = true }, t.WhatAuto);
            auto.Unchecked += (_, _) => WriteAsync(cur with { AutoAccept = false }, t.WhatAuto);
            panel.Children.Add(auto);
            panel.Children.Add(Ux.Caption(cur.AutoAccept ? t.AutoOn : t.AutoOff));

            // Save status with a retry or undo action.
            var statusText = state switch
            {
                AcceptanceSaveKind.Saving => t.Saving,
                AcceptanceSaveKind.Sent => t.Sent,
                AcceptanceSaveKind.Applied => "✓ " + t.Saved,
                AcceptanceSaveKind.Failed => OrdersSettingsText.Fill(t.Failed, ("what", failedWhat)),
                _ => null,
            };
            if (statusText is not null || undoTo is not null)
            {
                var statusRow = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
                // A failed save shows Retry in place of Undo.
                if (state == AcceptanceSaveKind.Failed && retry is { } r)
                {
                    var retryBtn = Ux.Button(t.Retry, "orders-settings-retry", r, ButtonKind.Normal, wide: true);
                    System.Windows.Controls.DockPanel.SetDock(retryBtn, System.Windows.Controls.Dock.Right);
                    statusRow.Children.Add(retryBtn);
                }
                else if (undoTo is { } u)
                {
                    var undoBtn = Ux.Button(t.Undo, "orders-settings-undo",
                        () => _ = WriteAsync(u, undoWhat, isUndo: true), ButtonKind.Normal, wide: true);
                    System.Windows.Controls.DockPanel.SetDock(undoBtn, System.Windows.Controls.Dock.Right);
                    statusRow.Children.Add(undoBtn);
                }
                var status = state == AcceptanceSaveKind.Failed
                    ? Ux.Text(statusText ?? "", "Garvora.Text.Caption", Red, wrap: true).TestId("orders-settings-error")
                    : Ux.Caption(statusText ?? "");
                status.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                statusRow.Children.Add(status);
                panel.Children.Add(Ux.Group("orders-settings-status", statusRow));
            }

            // SLA applies only when the switch is OFF.
            if (!cur.AutoAccept)
            {
                panel.Children.Add(Section(t.Sla));
                var presets = new System.Windows.Controls.WrapPanel();
                foreach (var n in OrdersAcceptanceCodec.SlaPresets)
                {
                    var preset = Ux.Chip(t.SlaLabel(n), cur.SlaMin == n, $"orders-settings-sla-{n}",
                        () => WriteAsync(cur with { SlaMin = n }, t.WhatSla));
                    preset.IsEnabled = !saving;
                    preset.Margin = new System.Windows.Thickness(0, 0, 8, 4);
                    presets.Children.Add(preset);
                }
                panel.Children.Add(presets);

                // Custom input, validated by the codec.
                if (slaBox.Parent is System.Windows.Controls.Panel oldParent)
                    oldParent.Children.Remove(slaBox);
                var save = Ux.Button(t.SlaSave, "orders-settings-sla-save",
                    () =>
                    {
                        var parsed = OrdersAcceptanceCodec.ParseSlaInput(slaBox.Text);
                        // Nothing is written when the input does not parse or equals the current
                        // value.
                        if (parsed is { } v && v != cur.SlaMin)
                            _ = WriteAsync(cur with { SlaMin = v }, t.WhatSla);
                    }, ButtonKind.Normal, wide: true);
                Action syncSaveEnabled = () =>
                {
                    var parsed = OrdersAcceptanceCodec.ParseSlaInput(slaBox.Text);
                    // Save stays disabled while a write is in flight or the input would change
                    // nothing.
                    save.IsEnabled = parsed is { } v && v != cur.SlaMin && !saving;
                    // Inline error marker on an invalid candidate.
                    if (slaBox.Text.Trim().Length > 0 && parsed is null)
                        slaBox.BorderBrush = Red;
                    else
                        slaBox.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
                };
                syncSla = syncSaveEnabled;
                // Called once here so that the new button and the border match the text already in
                // the box.
                syncSaveEnabled();
                save.Margin = new System.Windows.Thickness(8, 0, 0, 0);
                var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 4, 0, 0) };
                System.Windows.Controls.DockPanel.SetDock(save, System.Windows.Controls.Dock.Right);
                row.Children.Add(save);
                row.Children.Add(slaBox);
                panel.Children.Add(Ux.Caption(t.SlaField));
                panel.Children.Add(row);
                panel.Children.Add(Ux.Caption(t.SlaHint));
            }
        }

        Render();
        // Render runs first, so the sheet shows the loading caption until the first load finishes.
        if (canEdit && locations.Count > 0) _ = LoadAsync();

        try { await GarvoraDialogs.ShowAsync(anchor, dialog); }
        finally
        {
            // Setting `closed` in `finally` makes pending loads, writes and checks return early,
            // and stopping the timer keeps it from re-rendering a closed sheet.
            closed = true;
            undoTimer.Stop();
        }
    }

    internal static System.Windows.Controls.TextBlock Section(string text)
    {
        // The shared caption style for every section heading on the sheet.
        var b = Ux.Muted(text);
        b.Margin = new System.Windows.Thickness(0, 10, 0, 4);
        return b;
    }
}
