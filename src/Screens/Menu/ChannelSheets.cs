/*
 * Builds a dialog for one menu item, or a whole category when itemId is null, that edits the web
 * channel and each connected platform: hide toggles, web ordering-mode chips and per-channel
 * prices. OpenAsync subscribes to menu.Changed, asks for fresh channel data, renders, then waits
 * until the dialog closes. Every Changed throws the whole panel away and rebuilds it from
 * menu.SelectedChannels. Edits go straight to menu.SetChannel. Price text boxes are cached per
 * channel across rebuilds, and WriteLine shows each channel's pending or failed write with retry
 * and dismiss.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Controls;
using System.Collections.Generic;
using System.Threading.Tasks;
using BrareTec.Ui;
using BrareTec.Strings;
using BrareTec.Menu;

#pragma warning disable IDISP001
#pragma warning disable IDISP006
#pragma warning disable IDISP002
#pragma warning disable IDISP003
#pragma warning disable IDISP004

namespace BrareTec.Screens.Menu;

// The per-channel sheet: this item, where it is served, then per selected
// platform its own hide toggle, price and save-state line.
internal static class ChannelSheets
{
    // Amber #B45309 / red #DC2626 at full strength.
    static readonly Brush Amber = Ux.Rgb(0xB45309, 1), Red = Ux.Rgb(0xDC2626, 1);

    /// <summary>
    /// Completes only when the dialog closes. basePrice appears only as the price box tooltip,
    /// never as a saved value.
    /// </summary>
    public static async Task OpenAsync(FrameworkElement anchor, MenuController menu,
        string title, string? itemId, string categoryId, double? basePrice)
    {
        var t = menu.ChannelLabels;
        var panel = new StackPanel { MinWidth = 380, MaxWidth = 560 };
        var dlg = new GarvoraDialog
        {
            Title = itemId != null ? t.Title : t.CategoryTitle,
            Content = new ScrollViewer { Content = panel, MaxHeight = 640, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryText = BusinessStrings.Close,
        };
        dlg.TestId("menu-channel-sheet");
        // The price boxes survive a re-render so focus and text stay put.
        var priceBoxes = new Dictionary<SalesChannel, TextBox>();
        var priceHandlers = new Dictionary<SalesChannel, TextChangedEventHandler>();
        // Clears and rebuilds every child from the current snapshot. Nothing but the price boxes
        // carries over from the previous render.
        void Render()
        {
            panel.Children.Clear();
            panel.Children.Add(Ux.Text(title, "Garvora.Text.Title", null, true));
            panel.Children.Add(Ux.Caption(t.HallNote));
            var entry = menu.SelectedChannels;
            var data = entry.Data;
            // The spinner shows only while nothing is known about the web channel. Once web data
            // is in, loading can continue for the platforms without a spinner.
            if (entry.Loading && !data.WebKnown)
            {
                var spinner = Ux.Row(new Spinner { Width = 16, Height = 16, Margin = new Thickness(0, 0, 8, 0) }, Ux.Muted(t.Loading));
                spinner.Margin = new Thickness(0, 8, 0, 0);
                panel.Children.Add(Ux.Group("menu-channel-loading", spinner, t.Loading));
            }
            // The partial-data warning waits for loading to end, so it never appears next to the
            // spinner.
            if (entry.Partial && !entry.Loading)
            {
                panel.Children.Add(Ux.Text(t.Partial, "Garvora.Text.Caption", Amber).TestId("menu-channel-partial"));
            }
            if (data.WebKnown) // web arrives independently; while absent, no control is shown
            {
                // Web rights come from ChannelRights.CanEdit, while the platform rows below are
                // gated only by IsOwner.
                var canWeb = ChannelRights.CanEdit(SalesChannel.Web, menu.IsOwner, null);
                var web = StateOf(SalesChannel.Web);
                var block = Block();
                block.Children.Add(Toggle(t.HideWeb, web.Hidden, canWeb, "menu-channel-hide-web",
                    (on) => menu.SetChannel(SalesChannel.Web, itemId, categoryId, web with { Hidden = on, HiddenModes = null })));
                if (!web.Hidden) // "where served" only matters when it is served anywhere
                {
                    block.Children.Add(Ux.Caption(t.HideOn));
                    var chips = new WrapPanel();
                    foreach (var mode in SalesChannels.HideModes)
                    {
                        // Each chip's closure captures the web snapshot of this render, so a
                        // second click before the next Changed starts from the same modes.
                        var chip = Ux.Chip(t.Mode(mode), web.Modes.Contains(mode), "menu-channel-mode-" + SalesChannels.Wire(mode), () =>
                        {
                            var modes = new HashSet<WebHideMode>(web.Modes);
                            // Remove returns false when the mode is absent, so one click flips
                            // membership: modes {A}, click B gives {A, B}, click A gives {}.
                            if (!modes.Remove(mode)) modes.Add(mode);
                            menu.SetChannel(SalesChannel.Web, itemId, categoryId, web with { HiddenModes = modes });
                        });
                        chip.IsEnabled = canWeb;
                        chips.Children.Add(chip);
                    }
                    block.Children.Add(chips);
                }
                // Categories have no price, and a hidden channel needs none.
                if (itemId != null && !web.Hidden)
                    block.Children.Add(PriceBox(t.OnlinePrice, web.Price, basePrice, menu.Currency, canWeb, t, "menu-channel-price-web",
                        SalesChannel.Web, (p) => menu.SetChannel(SalesChannel.Web, itemId, categoryId, web with { Price = p })));
                // The returned line is null when this channel has no tracked write, so nothing is
                // added.
                var writeWeb = WriteLine(menu, entry, SalesChannel.Web, itemId, categoryId, t);
                if (writeWeb != null) block.Children.Add(writeWeb);
                if (!canWeb) block.Children.Add(Ux.Caption(t.NoRights));
                panel.Children.Add(Wrap(block));
            }
            // A non-owner sees the owner-only note instead of the empty-platforms note. The empty
            // note waits for loading to end, since the connected list may still be arriving.
            if (!menu.IsOwner)
                panel.Children.Add(Margin(Ux.Caption(t.OwnerOnly).TestId("menu-channel-owner-only")));
            else if (!entry.Loading && data.ConnectedList.Count == 0)
                panel.Children.Add(Margin(Ux.Caption(t.NoPlatforms).TestId("menu-channel-no-platforms")));
            // Only the platforms whose facets arrived; the rest appear on the
            // next Changed (another platform selected, or a connect).
            foreach (var channel in data.Channels.Where(SalesChannels.IsPlatform))
            {
                // A platform toggle changes only Hidden and leaves the other fields of the state
                // as they were.
                var state = StateOf(channel);
                var label = t.ChannelName(channel);
                var block = Block();
                block.Children.Add(Toggle(ChannelText.Fill(t.HideOnPlatform, ("channel", label)), state.Hidden, menu.IsOwner,
                    "menu-channel-hide-" + SalesChannels.Wire(channel),
                    (on) => menu.SetChannel(channel, itemId, categoryId, state with { Hidden = on })));
                if (itemId != null && !state.Hidden)
                    block.Children.Add(PriceBox(ChannelText.Fill(t.PlatformPrice, ("channel", label)), state.Price, basePrice,
                        menu.Currency, menu.IsOwner, t, "menu-channel-price-" + SalesChannels.Wire(channel),
                        channel, (p) => menu.SetChannel(channel, itemId, categoryId, state with { Price = p })));
                var write = WriteLine(menu, entry, channel, itemId, categoryId, t);
                if (write != null) block.Children.Add(write);
                panel.Children.Add(Wrap(block));
            }

            // Items are looked up by item id, categories by category id, per channel.
            ChannelState StateOf(SalesChannel ch)
                => itemId != null
                    ? data.Item(ch, itemId)
                    : data.Category(ch, categoryId ?? "");
        }

        // One editable price: the box is a number with the currency next to it;
        // the caption below says where the value comes from when it is empty.
        UIElement PriceBox(string label, double? current, double? fallback, string currency,
            bool enabled, ChannelText tt, string testId, SalesChannel channel, Action<double?> onSave)
        {
            // The cached box is kept while its Tag, the value it was built from, still equals the
            // saved value, so text being typed survives unrelated re-renders. Saved 12.5 with "13"
            // typed keeps the box; once the saved value becomes 13, a new box shows "13".
            if (!priceBoxes.TryGetValue(channel, out var box) || box.Tag as double? != current)
            {
                box = new TextBox { Text = current.HasValue ? MenuQuick.FormatNumber(current.Value) : "",
                    MinWidth = 120, MinHeight = 36,
                    Padding = new Thickness(8, 4, 8, 4),
                    VerticalContentAlignment = VerticalAlignment.Center, Tag = current }.TestId(testId);
                AutomationProperties.SetName(box, label);
                priceBoxes[channel] = box;
            }
            box.IsEnabled = enabled;
            // The tooltip gives the base price when one exists, otherwise the generic hint.
            box.ToolTip = fallback.HasValue ? MenuQuick.FormatNumber(fallback.Value) : tt.PriceHint;
            (box.Parent as Panel)?.Children.Remove(box);
            // Empty text means no price (null) rather than an invalid entry.
            double? Value() => box.Text.Trim().Length > 0 ? MenuQuick.ParsePrice(box.Text.Trim()) : null;
            bool Changed() => Value() != current;
            // Any non-empty text whose parsed value is not above zero counts as invalid, for
            // example "0".
            bool Invalid() => box.Text.Trim().Length > 0 && !(Value() is > 0);
            Button? save = null;
            void Commit()
            {
                // An empty box commits null, which clears the channel price. An unchanged value or
                // invalid text commits nothing.
                if (enabled && Changed() && !Invalid()) onSave(box.Text.Trim().Length > 0 ? Value() : null);
            }
            void RefreshSave()
            {
                save!.IsEnabled = enabled && Changed() && !Invalid();
                // Emptying a box that had a saved price turns the button into Clear.
                save.Content = box.Text.Trim().Length == 0 && current != null ? tt.Clear : tt.Save;
                if (Invalid()) box.BorderBrush = Red;
                else box.ClearValue(Control.BorderBrushProperty);
            }
            save = Ux.Button(box.Text.Trim().Length == 0 && current != null ? tt.Clear : tt.Save, testId + "-save", Commit);
            // Every keystroke recomputes the button state and the red border.
            if (priceHandlers.TryGetValue(channel, out var previous)) box.TextChanged -= previous;
            TextChangedEventHandler onText = (_, _) => RefreshSave();
            box.TextChanged += onText;
            priceHandlers[channel] = onText;
            RefreshSave();
            save.Margin = new Thickness(8, 0, 0, 0);
            var field = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
            var suffix = Ux.Text(currency, "Garvora.Text.Body", null, false, false);
            suffix.VerticalAlignment = VerticalAlignment.Center;
            suffix.Margin = new Thickness(6, 0, 0, 0);
            // The save button is added first and docked right, so it sits rightmost. The currency
            // suffix docks just left of it, and the box, added last, fills the rest.
            DockPanel.SetDock(save, Dock.Right);
            DockPanel.SetDock(suffix, Dock.Right);
            field.Children.Add(save);
            if (currency.Length > 0) field.Children.Add(suffix);
            field.Children.Add(box);
            var stack = Ux.Column(2, Ux.Caption(label), field);
            // The hint under the field shows only when the channel has no price of its own.
            if (current == null) stack.Children.Add(Ux.Caption(tt.PriceHint));
            return stack;
        }

        // Subscribing before the refresh ensures no Changed raised by the refresh is missed.
        menu.Changed += AfterChange;
        try
        {
            menu.RefreshChannels();
            Render();
            await GarvoraDialogs.ShowAsync(anchor, dlg);
        }
        finally { menu.Changed -= AfterChange; }

        // Render is queued on the anchor's dispatcher, so it runs on the UI thread after the code
        // that raised Changed has returned.
        void AfterChange() => anchor.Dispatcher.BeginInvoke(() => Render());
    }

    /// The late writer's Retry/result line, its id tied to the platform so two
    /// platforms cannot share one.
    static UIElement? WriteLine(MenuController menu, ChannelsEntry entry, SalesChannel ch,
        string? itemId, string categoryId, ChannelText t)
    {
        // The same key identifies the write in WritesMap and in Dismiss.
        var key = ChannelController.Key(ch, itemId, categoryId);
        if (!entry.WritesMap.TryGetValue(key, out var w)) return null;
        if (w.Pending) return Ux.Text("⏳ " + t.Saving, "Garvora.Text.Caption", Amber).TestId("menu-channel-saving-" + SalesChannels.Wire(ch));
        // A tracked write that is neither pending nor failed shows nothing.
        if (w.Failure is not { } failure) return null;
        var row = new DockPanel();
        // The ✕ button dismisses this failure at the currently selected location and does nothing
        // when there is none.
        var retry = Ux.IconButton("✕", t.Dismiss, null, () => // dismiss
        {
            var location = menu.SelectedChannelsLocation;
            if (location != null) menu.Channels.Dismiss(location, key);
        });
        DockPanel.SetDock(retry, Dock.Right);
        row.Children.Add(retry);
        // Retry appears only when the failed write carries a retry action. It is docked after ✕,
        // so it sits to its left.
        if (w.Retry is { } again)
        {
            var button = Ux.Button(t.Retry, "menu-channel-retry-" + SalesChannels.Wire(ch), () => again());
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }
        // The message text is added last and fills the space left of the buttons.
        var text = Ux.Text(ChannelText.Fill(t.NotSaved, ("channel", t.ChannelName(ch))) + ": " + t.Failure(failure),
            "Garvora.Text.Caption", Red).TestId("menu-channel-error-" + SalesChannels.Wire(ch));
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);
        return row;
    }

    static StackPanel Block() => new() { Margin = new Thickness(0) };

    /// Structure & Menu tokens: 12 group radius, 12/6/12/8 inner padding, and
    /// the group's own 8-above rhythm. There is no shadow or stroke, so the
    /// fill step carries the grouping.
    static Border Wrap(StackPanel block)
    {
        var border = new Border
        {
            CornerRadius = new CornerRadius(12), Padding = new Thickness(12, 6, 12, 8),
            Margin = new Thickness(0, 8, 0, 0), Child = block,
        };
        border.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return border;
    }

    // The uniform 8 px gap above the element.
    static FrameworkElement Margin(FrameworkElement e)
    {
        e.Margin = new Thickness(0, 8, 0, 0);
        return e;
    }

    /// 40 row, the label centred beside the box. The control id is the row id — not the caption.
    static UIElement Toggle(string label, bool on, bool enabled, string testId, Action<bool> onChange)
    {
        var box = new CheckBox { IsChecked = on, IsEnabled = enabled, VerticalAlignment = VerticalAlignment.Center,
            Content = label, MinHeight = 40,
            VerticalContentAlignment = VerticalAlignment.Center }.TestId(testId); // the id on the control itself
        // IsChecked is set in the initializer before these handlers attach, so building the row
        // never calls onChange. Only later changes of the check state do.
        box.Checked += (_, _) => onChange(true);
        box.Unchecked += (_, _) => onChange(false);
        return box;
    }
}
