/*
 * Builds the WPF input widgets for the location editing dialogs in code: headers, switches, text,
 * select, colour and chip fields, link lists, schedule editors and photo slots. Each builder takes
 * the current value plus callbacks. Text edits report through onChange or set on every keystroke
 * without rebuilding, while structural changes (adding, removing, opening or closing a day or
 * exception) also call rerender so the caller rebuilds the widget from fresh state. The collection
 * editors read state through get() at each edit and write a new dictionary or list through set, so
 * edits made in sibling boxes since the build are kept. ManagedLinks also mutates the caller's
 * added set, which is what keeps freshly added platforms visible across rebuilds.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using BrareTec.Locations;
using BrareTec.Ui;
using Garvora.Orders;
using Garvora.Orders.Abstractions;
using Garvora.UI;
using Garvora.UI.Controls;
// The texts are written as Business.Strings.BusinessStrings.X; the class is BrareTec.Strings.BusinessStrings.
using Business = BrareTec;

namespace BrareTec.Screens.Locations;

/// <summary>The outlet dialogs' loose fields, built in code: labelled, keyboard reachable and
/// live-previewed. Small and mechanical by design.</summary>
internal static partial class LocWidgets
{
    /// <summary>
    /// A bold title with an optional muted line under it. Only a null hint is skipped; an empty
    /// string still adds an empty muted line.
    /// </summary>
    public static UIElement SectionHeader(string text, string? hint = null)
    {
        StackPanel s = new() { Margin = new(0, 10, 0, 6) };
        s.Children.Add(Ux.Text(text, "Garvora.Text.Body", bold: true));
        if (hint is not null) s.Children.Add(Ux.Muted(hint));
        return s;
    }

    /// <summary>Boolean settings read as labelled switches. Full rows are the toggle's hit target.</summary>
    public static UIElement ToggleRow(string label, bool isChecked, Action<bool> onChange)
    {
        // IsChecked is set in the initializer, before the handlers below are attached, so building
        // the row never fires onChange.
        CheckBox cb = new()
        {
            IsChecked = isChecked,
            VerticalAlignment = VerticalAlignment.Center,
            MinHeight = 32,
            Margin = new(8, 0, 0, 0),
        };
        // The checkbox has no content of its own, so the label is given as its automation name for
        // screen readers.
        AutomationProperties.SetName(cb, label);
        // Checked and Unchecked fire only on a real change of state, so each one maps directly to
        // true or false.
        cb.Checked += (_, _) => onChange(true);
        cb.Unchecked += (_, _) => onChange(false);
        TextBlock caption = Ux.Text(label, "Garvora.Text.Body", null, false);
        caption.VerticalAlignment = VerticalAlignment.Center;
        // Clicking the caption flips the checkbox; a null state counts as unchecked and becomes
        // checked. The change raises Checked or Unchecked, so onChange runs exactly as if the box
        // itself were clicked.
        caption.MouseLeftButtonUp += (_, _) => cb.IsChecked = !cb.IsChecked.GetValueOrDefault();
        DockPanel row = Ux.Split(caption, cb);
        row.Margin = new(0, 2, 0, 2);
        row.MinHeight = 40;
        return row;
    }

    /// <summary>
    /// A captioned text box. The optional testId lands on the TextBox itself, not on the
    /// placeholder wrapper Box may return.
    /// </summary>
    public static FrameworkElement Field(string label, string value, Action<string> onChange, string? testId = null,
        bool numeric = false, string? placeholder = null, double? width = null)
    {
        FrameworkElement box = Box(value, onChange, label, numeric, placeholder, width);
        // Box returns a Grid when a placeholder is given. FindBox relies on the TextBox being that
        // grid's first child.
        if (testId is not null) ((FrameworkElement)FindBox(box)).TestId(testId);
        StackPanel s = Ux.Column(2, Ux.Caption(label), box);
        s.Margin = new(0, 0, 0, 8);
        return s;
    }

    // The actual themed control, so a test can find it behind any decoration a field wraps it in.
    private static UIElement FindBox(FrameworkElement e) => e is Grid g ? g.Children[0] : e;

    /// <summary>A themed text box with an optional faint placeholder while empty.
    /// Numeric boxes drop letters as you type.</summary>
    public static FrameworkElement Box(string value, Action<string> onChange, string name,
        bool numeric = false, string? placeholder = null, double? width = null)
    {
        // Text is assigned before TextChanged is subscribed, so the initial value is not reported
        // back through onChange.
        TextBox box = new() { Text = value, Padding = new(6), MinHeight = 36, VerticalContentAlignment = VerticalAlignment.Center };
        if (width is not null) box.Width = width.Value;
        AutomationProperties.SetName(box, name);
        if (numeric)
            box.PreviewTextInput += (_, e) => e.Handled = !e.Text.All(c => char.IsDigit(c) || c is ',' or '.' or '-');
        // onChange receives the full text after every change, not just the typed part.
        box.TextChanged += (_, _) => onChange(box.Text);
        // Without a placeholder the bare TextBox is returned. With one, a Grid wrapper is returned
        // instead.
        if (string.IsNullOrEmpty(placeholder)) return box;
        // IsHitTestVisible is false so clicks on the hint fall through to the text box underneath.
        TextBlock hint = new()
        {
            Text = placeholder,
            Margin = new(9, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        // The hint is visible only while the text is empty, both at build time (from value) and
        // after each edit (next line).
        hint.Visibility = value.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        box.TextChanged += (_, _) => hint.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Box and hint share the grid's single cell, so the hint overlays the box. The box must
        // stay the first child for FindBox, and the hint is added after it so it draws on top.
        Grid g = new();
        // The grid takes the same fixed width as the box so the wrapper does not stretch wider
        // than its text box.
        if (width is not null) g.Width = width.Value;
        g.Children.Add(box);
        g.Children.Add(hint);
        return g;
    }

    public static FrameworkElement Select(string label, string value,
        IReadOnlyList<(string Value, string Label)> options, Action<string> onChange, string? testId = null)
    {
        // Copied so the caller's option list is never changed when an unknown value is appended.
        List<(string Value, string Label)> items = [.. options];
        // For example, a saved value "x" with options a and b gives the items a, b and x, with "x"
        // shown as its own label. An empty value is never appended.
        if (value.Length > 0 && items.All(o => o.Value != value)) items.Add((value, value));  // keep an unknown saved value selectable

        ComboBox combo = new() { MinHeight = 36 };
        AutomationProperties.SetName(combo, label);
        if (testId is not null) combo.TestId(testId);
        foreach ((string v, string l) in items) combo.Items.Add(new ComboBoxItem { Content = l, Tag = v });
        // When no option matches (for example an empty value), FindIndex gives -1 and the combo
        // starts with nothing selected. This is set before SelectionChanged is subscribed, so it
        // does not call onChange.
        combo.SelectedIndex = items.FindIndex(o => o.Value == value);
        combo.SelectionChanged += (_, e) =>
        {
            // SelectionChanged is a bubbling routed event; marking it handled keeps it from
            // reaching enclosing selectors that listen for the same event.
            e.Handled = true;
            // Only items whose Tag is a string report, and the value passed on is the Tag, not the
            // shown label.
            if (combo.SelectedItem is ComboBoxItem { Tag: string s }) onChange(s);
        };
        StackPanel s2 = Ux.Column(2, Ux.Caption(label), combo);
        s2.Margin = new(0, 0, 0, 8);
        return s2;
    }

    /// <summary>Colour as one themed text box with a faint <c>#RRGGBB</c> placeholder — beside it a swatch
    /// that tints the moment the value parses.</summary>
    public static FrameworkElement ColorField(string label, string value, Action<string> onChange)
    {
        // A round 22 px swatch: a corner radius of half the size makes it a circle.
        Border swatch = new()
        {
            Width = 22,
            Height = 22,
            CornerRadius = new(11),
            BorderThickness = new(1),
            Margin = new(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        swatch.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        // Tint runs at build time and again on each keystroke before onChange, so the swatch
        // always matches the box text.
        void Tint(string v)
        {
            if (Hex().IsMatch(v))
            {
                // The leading '#' is dropped and the six hex digits are parsed base 16. For
                // example, "#FF8000" gives 0xFF8000 (16744448).
                string h = v[1..];
                uint rgb = Convert.ToUInt32(h, 16);
                swatch.Background = Ux.Rgb(rgb);
            }
            else swatch.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        }
        Tint(value);
        FrameworkElement box = Box(value, v => { Tint(v); onChange(v); }, label, placeholder: "#RRGGBB");
        DockPanel row = new();
        DockPanel.SetDock(swatch, Dock.Left);
        row.Children.Add(swatch);
        row.Children.Add(box);
        StackPanel s = Ux.Column(2, Ux.Caption(label), row);
        s.Margin = new(0, 0, 0, 8);
        return s;
    }

    /// <summary>
    /// Anchored at both ends: only '#' followed by exactly six hex digits matches. Three-digit
    /// short forms and eight-digit alpha forms do not match.
    /// </summary>
    [GeneratedRegex("^#[0-9a-fA-F]{6}$")]
    private static partial Regex Hex();

    /// <summary>Many-of from a fixed catalogue — one chip per option, toggled by its id.</summary>
    public static FrameworkElement MultiSelectChips(string label, IReadOnlyList<(string Id, string Name)> options,
        IReadOnlyList<string> selected, Action<string> onToggle)
    {
        // Each chip's selected state is fixed when it is built from selected. Showing a toggle
        // needs a fresh build from updated selection.
        WrapPanel wrap = Ux.Wrap();
        foreach ((string id, string name) in options)
            wrap.Children.Add(Ux.Chip(name, selected.Contains(id), onClick: () => onToggle(id)));
        StackPanel s = Ux.Column(4, Ux.Caption(label), wrap);
        s.Margin = new(0, 0, 0, 6);
        return s;
    }

    /// <summary>Platform links, each as its own labelled box with a remove button. Only filled or
    /// freshly added platforms show; the rest are offered from the add button's menu.</summary>
    public static FrameworkElement ManagedLinks(string title, IReadOnlyList<string> allKeys,
        Func<IReadOnlyDictionary<string, string>> get, Action<IReadOnlyDictionary<string, string>> set,
        HashSet<string> added, string addLabel, Action rerender)
    {
        // values is used only to decide which rows exist and to fill their initial text. Edits
        // read get() again each time.
        IReadOnlyDictionary<string, string> values = get();
        // Rows appear for keys with a non-blank value, in allKeys order, then for keys in added.
        // Distinct drops the overlap. For example, allKeys [a, b, c], values {b: "x"} and added
        // {c} give visible [b, c], leaving a for the add menu.
        List<string> visible = allKeys.Where(k => !string.IsNullOrWhiteSpace(values.GetValueOrDefault(k))).Concat(added).Distinct().ToList();
        StackPanel panel = new() { Margin = new(0, 0, 0, 8) };
        panel.Children.Add(SectionHeader(title));
        foreach (string k in visible)
        {
            // The edit copies the latest dictionary and overwrites this key, so an emptied box
            // stores an empty string rather than removing the key.
            FrameworkElement box = Box(values.GetValueOrDefault(k, ""), v =>
            {
                // Marking the key as added keeps its row visible after a rebuild even if its text
                // is cleared to blank.
                added.Add(k);
                set(new Dictionary<string, string>(get()) { [k] = v });
            }, PlatformLabel(k));
            Button remove = Ux.IconButton("\uE711", Business.Strings.BusinessStrings.Delete, null, () =>
            {
                // The key must leave both added and the dictionary, or the next rebuild would show
                // the row again.
                added.Remove(k);
                Dictionary<string, string> next = new(get());
                next.Remove(k);
                set(next);
                rerender();
            });
            DockPanel row = new();
            DockPanel.SetDock(remove, Dock.Right);
            row.Children.Add(remove);
            row.Children.Add(box);
            StackPanel s = Ux.Column(2, Ux.Caption(PlatformLabel(k)), row);
            s.Margin = new(0, 0, 0, 6);
            panel.Children.Add(s);
        }
        // Keys shown in neither way are offered from the add menu. When every key is visible, no
        // add button is built.
        List<string> hidden = allKeys.Where(k => !visible.Contains(k)).ToList();
        if (hidden.Count > 0)
        {
            // The button's own action does nothing; the menu is opened by the Click handler below.
            Button addButton = Ux.Button("＋ " + addLabel, null, () => { });
            addButton.HorizontalAlignment = HorizontalAlignment.Left;
            ContextMenu menu = new();
            foreach (string key in hidden)
            {
                MenuItem item = new() { Header = PlatformLabel(key), MinHeight = Ux.Touch };
                item.Click += (_, _) =>
                {
                    // Adding only marks the key and rebuilds, which gives it an empty row. No
                    // value is written until the user types.
                    added.Add(key);
                    rerender();
                };
                menu.Items.Add(item);
            }
            addButton.ContextMenu = menu;
            addButton.Click += (_, _) =>
            {
                // The placement target is set so a left click opens the menu against the button.
                // The assigned ContextMenu also opens on right-click.
                menu.PlacementTarget = addButton;
                menu.IsOpen = true;
            };
            panel.Children.Add(addButton);
        }
        return panel;
    }

    /// <summary>Dated exceptions to the weekly hours: a date, a closed switch and, when open, the hours.</summary>
    public static FrameworkElement ScheduleExceptions(Func<IReadOnlyList<ScheduleException>> get,
        Action<IReadOnlyList<ScheduleException>> set, Action rerender)
    {
        // Update copies the latest list and replaces entry i only if it still exists. Otherwise
        // the list is written back unchanged.
        void Update(int i, Func<ScheduleException, ScheduleException> change)
        {
            List<ScheduleException> list = [.. get()];
            if (i < list.Count) list[i] = change(list[i]);
            set(list);
        }

        StackPanel panel = new() { Margin = new(0, 0, 0, 8) };
        IReadOnlyList<ScheduleException> items = get();
        for (int i = 0; i < items.Count; i++)
        {
            // The loop variable of a for statement is shared by every iteration, so each closure
            // needs its own copy of the index.
            int idx = i;
            ScheduleException ex = items[i];
            // Text edits write through Update without calling rerender, so the boxes are not
            // rebuilt while the user types.
            FrameworkElement date = Box(ex.Date, v => Update(idx, e => e with { Date = v }),
                Business.Strings.BusinessStrings.LocExceptionDate, placeholder: "2026-12-31");
            Button remove = Ux.IconButton("\uE711", Business.Strings.BusinessStrings.Delete, null, () =>
            {
                set(get().Where((_, j) => j != idx).ToList());
                rerender();
            });
            DockPanel dateRow = new();
            DockPanel.SetDock(remove, Dock.Right);
            dateRow.Children.Add(remove);
            dateRow.Children.Add(date);
            StackPanel block = new() { Margin = new(0, 4, 0, 4) };
            block.Children.Add(Ux.Caption(Business.Strings.BusinessStrings.LocExceptionDate));
            block.Children.Add(dateRow);
            // Toggling closed rebuilds the panel, because the time boxes below exist only for open
            // exceptions.
            block.Children.Add(ToggleRow(Business.Strings.BusinessStrings.LocExceptionClosed, ex.IsClosed, on =>
            {
                Update(idx, e => e with { IsClosed = on });
                rerender();
            }));
            if (!ex.IsClosed)
            {
                // Three columns: the middle 8 px column is a fixed gap, and the two star columns
                // split the remaining width evenly.
                Grid times = new();
                times.ColumnDefinitions.Add(new ColumnDefinition());
                times.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
                times.ColumnDefinitions.Add(new ColumnDefinition());
                StackPanel from = Ux.Column(2, Ux.Caption(Business.Strings.BusinessStrings.From),
                    Box(ex.TimeFrom, v => Update(idx, e => e with { TimeFrom = v }), Business.Strings.BusinessStrings.From, placeholder: "10:00"));
                StackPanel to = Ux.Column(2, Ux.Caption(Business.Strings.BusinessStrings.To),
                    Box(ex.TimeTo, v => Update(idx, e => e with { TimeTo = v }), Business.Strings.BusinessStrings.To, placeholder: "16:00"));
                // The from block stays in the default column 0 and the to block goes to column 2,
                // past the gap.
                Grid.SetColumn(to, 2);
                times.Children.Add(from);
                times.Children.Add(to);
                block.Children.Add(times);
            }
            panel.Children.Add(block);
            panel.Children.Add(Ux.Divider());
        }
        Button addButton = Ux.Button("＋ " + Business.Strings.BusinessStrings.LocAddException, null, () =>
        {
            set([.. get(), new ScheduleException("", "", "", "", false)]);
            rerender();
        });
        addButton.HorizontalAlignment = HorizontalAlignment.Left;
        panel.Children.Add(addButton);
        return panel;
    }

    /// <summary>One row per weekday: an open switch and, when open, the first period's from–to boxes.</summary>
    public static FrameworkElement WorkingHours(Func<IReadOnlyDictionary<string, WorkingDay>> get,
        Action<IReadOnlyDictionary<string, WorkingDay>> set, Action rerender)
    {
        // A weekday missing from the dictionary reads as open, 09:00 to 22:00, the same value
        // DefaultHours and FirstPeriod use.
        WorkingDay Day(string day) =>
            get().GetValueOrDefault(day) ?? new WorkingDay([new WorkingPeriod("09:00", "22:00")], false);
        // Put copies the latest dictionary and overwrites one day, so other days' edits made since
        // the build survive.
        void Put(string day, WorkingDay wd) => set(new Dictionary<string, WorkingDay>(get()) { [day] = wd });
        // Opening or closing keeps the day's periods. An empty period list is given the default
        // period, so a reopened day always has times to show. The rebuild then adds or removes the
        // time boxes.
        void SetOpen(string day, bool on)
        {
            WorkingDay current = Day(day);
            Put(day, current with
            {
                Closed = !on,
                Periods = current.Periods.Count != 0 ? current.Periods : [new WorkingPeriod("09:00", "22:00")],
            });
            rerender();
        }
        WorkingPeriod FirstPeriod(WorkingDay wd) => wd.Periods.FirstOrDefault() ?? new WorkingPeriod("09:00", "22:00");

        StackPanel panel = new() { Margin = new(0, 0, 0, 8) };
        foreach (string d in LocationDraft.Weekdays)
        {
            WorkingDay wd = Day(d);
            WorkingPeriod first = FirstPeriod(wd);
            StackPanel row = new() { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 2), MinHeight = 40 };
            // The row label is the first three letters with the first capitalised; for example, a
            // key such as "monday" gives "Mon". Each weekday key needs at least three characters
            // for Substring(1, 2).
            TextBlock name = Ux.Text(char.ToUpperInvariant(d[0]) + d.Substring(1, 2), "Garvora.Text.Body", null, false);
            name.Width = 44;
            name.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(name);
            // As with ToggleRow, the initial state is set before the handlers are attached, so
            // building does not call SetOpen.
            CheckBox open = new() { IsChecked = !wd.Closed, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
            AutomationProperties.SetName(open, name.Text);
            open.Checked += (_, _) => SetOpen(d, true);
            open.Unchecked += (_, _) => SetOpen(d, false);
            row.Children.Add(open);
            if (!wd.Closed)
            {
                // Only the first period is edited; any later periods are kept as they are. With no
                // stored periods, typing "08:00" here stores one period from 08:00 to 22:00.
                row.Children.Add(Box(first.Open, v =>
                {
                    WorkingDay current = Day(d);
                    // Edits re-read the day through Day(d), so a change to the close box since the
                    // build is not overwritten.
                    Put(d, current with { Periods = [FirstPeriod(current) with { Open = v }, .. current.Periods.Skip(1)] });
                }, name.Text, width: 92));
                row.Children.Add(new TextBlock { Text = " – ", VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 4, 0) });
                row.Children.Add(Box(first.Close, v =>
                {
                    WorkingDay current = Day(d);
                    Put(d, current with { Periods = [FirstPeriod(current) with { Close = v }, .. current.Periods.Skip(1)] });
                }, name.Text, width: 92));
            }
            else
            {
                TextBlock closed = Ux.Muted(Business.Strings.BusinessStrings.ClosedDay);
                closed.VerticalAlignment = VerticalAlignment.Center;
                row.Children.Add(closed);
            }
            panel.Children.Add(row);
        }
        return panel;
    }

    /// <summary>
    /// Every weekday open with one period from 09:00 to 22:00, matching the fallback used by
    /// WorkingHours.
    /// </summary>
    public static IReadOnlyDictionary<string, WorkingDay> DefaultHours() =>
        LocationDraft.Weekdays.ToDictionary(d => d, _ => new WorkingDay([new WorkingPeriod("09:00", "22:00")], false));

    /// <summary>Labels for the platform keys the backend stores, instead of the raw key.</summary>
    private static readonly Dictionary<string, string> PlatformLabels = new()
    {
        ["facebookUrl"] = "Facebook", ["instagramUrl"] = "Instagram", ["youtubeUrl"] = "YouTube",
        ["tiktokUrl"] = "TikTok", ["whatsappNumber"] = "WhatsApp", ["twitterUrl"] = "X / Twitter",
        ["telegramUrl"] = "Telegram", ["tripadvisorUrl"] = "TripAdvisor", ["googleMapsUrl"] = "Google Maps",
        ["yandexMapsUrl"] = "Yandex Maps", ["yelpUrl"] = "Yelp", ["woltUrl"] = "Wolt", ["glovoUrl"] = "Glovo",
        ["boltFoodUrl"] = "Bolt Food", ["bookingUrl"] = "Booking.com",
        // Tracking ids and tags.
        ["googleTrackingId"] = "Google Tag / GA4", ["facebookPixelId"] = "Facebook Pixel",
        ["yandexMetrikaId"] = "Yandex Metrika", ["vkPixelId"] = "VK Pixel", ["tiktokPixelId"] = "TikTok Pixel",
        ["twitterPixelId"] = "X Pixel", ["snapPixelId"] = "Snap Pixel", ["pinterestTagId"] = "Pinterest Tag",
        ["linkedInInsightTagId"] = "LinkedIn Insight", ["microsoftClarityId"] = "Microsoft Clarity",
        ["instagram"] = "Instagram", ["pinterest"] = "Pinterest", ["twitter"] = "X / Twitter",
        ["facebook"] = "Facebook", ["whatsapp"] = "WhatsApp", ["telegram"] = "Telegram",
        ["vk"] = "VKontakte", ["copy"] = "Copy link",
    };

    /// <summary>
    /// An unknown key is shown as the key itself.
    /// </summary>
    public static string PlatformLabel(string key) => PlatformLabels.GetValueOrDefault(key, key);
    private static readonly Dictionary<string, string> FontLabels = new()
    {
        ["inter"] = "Inter", ["roboto"] = "Roboto", ["open-sans"] = "Open Sans", ["montserrat"] = "Montserrat",
        ["nunito"] = "Nunito", ["comfortaa"] = "Comfortaa", ["lora"] = "Lora",
        ["playfair-display"] = "Playfair Display", ["merriweather"] = "Merriweather", ["oswald"] = "Oswald",
    };

    /// <summary>
    /// An unknown font id is shown as the id itself.
    /// </summary>
    public static string FontLabel(string id) => FontLabels.GetValueOrDefault(id, id);
    /// <summary>
    /// Any id other than "sharp" or "pill", including an empty or unknown one, gets the rounded
    /// label.
    /// </summary>
    public static string CornerLabel(string id) => id switch { "sharp" => Business.Strings.BusinessStrings.LocCornerSharp, "pill" => Business.Strings.BusinessStrings.LocCornerPill, _ => Business.Strings.BusinessStrings.LocCornerRounded };
    /// <summary>
    /// Only "repeat" gets the repeat label; every other id reads as cover.
    /// </summary>
    public static string BgModeLabel(string id) => id == "repeat" ? Business.Strings.BusinessStrings.LocBgRepeat : Business.Strings.BusinessStrings.LocBgCover;

    /// <summary>The public menu's languages — the names stay in their own scripts, so a customer
    /// recognises theirs.</summary>
    public static readonly IReadOnlyList<(string Code, string Name)> MenuLanguages =
    [
        ("ka", "ქართული"), ("en", "English"), ("ru", "Русский"), ("uk", "Українська"),
        ("tr", "Türkçe"), ("az", "Azərbaycanca"), ("hy", "Հայերեն"), ("de", "Deutsch"),
        ("fr", "Français"), ("es", "Español"), ("it", "Italiano"), ("ar", "العربية"),
    ];

    /// <summary>A photo slot: tap or drop → the picker → the caller uploads. While uploading the slot
    /// shows progress and ignores taps. Decode failures fall back to the placeholder.</summary>
    public static FrameworkElement ImageField(string label, string? url, System.Windows.Media.Imaging.BitmapSource? local,
        bool uploading, Action onPick, Action<PhotoPicker.Picked> onDropped, Action<string> onError)
    {
        // The fixed 140 px height keeps the slot the same size whether it shows the icon, a photo
        // or progress.
        Border area = new() { Height = 140, CornerRadius = new(12), ClipToBounds = true, Cursor = Cursors.Hand, Margin = new(0, 4, 0, 6) };
        area.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The same placeholder instance is reused as the fallback by the failure handlers and the
        // catch below.
        GarvoraIcon placeholder = new() { Glyph = "\uEB9F", HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Opacity = 0.5 };
        area.Child = placeholder;
        // Precedence: uploading progress first, then a local preview bitmap, then the remote URL,
        // else the placeholder. A URL that is not absolute skips straight to the placeholder.
        if (uploading) area.Child = new LoadingBox { Text = Business.Strings.BusinessStrings.UploadingPhoto };
        else if (local is not null) area.Child = new System.Windows.Controls.Image { Source = local, Stretch = System.Windows.Media.Stretch.UniformToFill };
        else if (!string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
        {
            // Decoded at 720 px wide; a failed load shows the placeholder.
            try
            {
                System.Windows.Media.Imaging.BitmapImage bmp = new();
                bmp.BeginInit();
                bmp.UriSource = uri;
                // OnLoad reads the whole image at load, and IgnoreImageCache fetches it afresh
                // instead of reusing an earlier decode of the same URI.
                bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                bmp.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                // Only the width is given, so the height is scaled to keep the aspect ratio.
                bmp.DecodePixelWidth = 720;
                bmp.EndInit();
                // For a remote URI the download runs after EndInit, so these failure events can
                // still fire after the handlers are attached. Failures raised during EndInit
                // itself land in the catch below.
                bmp.DownloadFailed += (_, _) => area.Child = placeholder;
                bmp.DecodeFailed += (_, _) => area.Child = placeholder;
                area.Child = new System.Windows.Controls.Image { Source = bmp, Stretch = System.Windows.Media.Stretch.UniformToFill };
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UriFormatException) { area.Child = placeholder; }
        }
        AutomationProperties.SetName(area, label);
        // uploading is captured at build time; a slot built while uploading stays inert until it
        // is rebuilt.
        area.MouseLeftButtonUp += (_, _) => { if (!uploading) onPick(); };
        // Drops are wired only when not uploading, matching the disabled button and the ignored
        // taps.
        if (!uploading) PhotoPicker.AcceptDrop(area, onDropped, onError);
        Button pick = Ux.Button(Business.Strings.BusinessStrings.PickPhoto, null, onPick, enabled: !uploading);
        pick.HorizontalAlignment = HorizontalAlignment.Left;
        StackPanel s = Ux.Column(2, Ux.Caption(label), area, pick);
        s.Margin = new(0, 0, 0, 10);
        return s;
    }

    /// <summary>A PNG/JPEG's bitmap, decoded for display as a preview. Returns null when the bytes
    /// don't decode.</summary>
    public static System.Windows.Media.Imaging.BitmapSource? Decode(byte[] bytes)
    {
        // Decode produces the local preview bitmap that ImageField shows in place of the URL.
        try
        {
            System.Windows.Media.Imaging.BitmapImage bmp = new();
            bmp.BeginInit();
            // With OnLoad caching the stream is fully read during EndInit, so the bitmap no longer
            // depends on it afterwards.
            bmp.StreamSource = new MemoryStream(bytes);
            bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bmp.DecodePixelWidth = 720;
            bmp.EndInit();
            // Freezing makes the bitmap immutable, so it can be used from threads other than the
            // one that decoded it.
            bmp.Freeze();
            return bmp;
        }
        // empty or garbage bytes, an unsupported codec
        catch (Exception ex) when (ex is NotSupportedException or IOException or System.IO.FileFormatException or InvalidOperationException) { return null; }
    }

}
