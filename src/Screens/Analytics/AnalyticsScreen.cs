/*
 * Builds the analytics screen: one controller per session, kept in a weak table, loads finance
 * summaries, and the screen re-renders whenever the controller or the session's location list
 * raises a change. Loading subscribes to both events, draws the current state and starts a
 * refresh. Unloading removes both handlers. Each render replaces the whole body with period chips,
 * KPI tiles and a set of optional cards, such as today's comparison or the revenue series,
 * channels, payments, dishes, discounts, service charge and staff. The period and location pickers
 * only forward the choice to the controller and draw nothing themselves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using BrareTec.Analytics;
using BrareTec.Locations;
using BrareTec.Screens.Salon;
using BrareTec.Screens.Sections;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Storage;
using Garvora.Core.Support;
using Garvora.UI.Controls;

namespace BrareTec.Screens.Analytics
{
    /// <summary>Analytics screen: period + location, KPI cards and bar blocks.</summary>
    public sealed class AnalyticsScreen : SectionScreen
    {
        /// <summary>
        /// Holds one controller per session, so every instance of this screen opened for the same
        /// session shares its period, location and loaded data. The weak table adds no reference
        /// that keeps a session alive.
        /// </summary>
        private static readonly ConditionalWeakTable<BusinessSession, AnalyticsController> States = new();
        /// <summary>
        /// Sets the order of the period chips, from shortest to longest.
        /// </summary>
        private static readonly FinanceMath.Period[] Periods =
        [
            FinanceMath.Period.Today,
            FinanceMath.Period.Week,
            FinanceMath.Period.Month,
            FinanceMath.Period.Quarter,
            FinanceMath.Period.Year
        ];

        /// <summary>
        /// Controller shared through States; it can outlive this screen.
        /// </summary>
        private readonly AnalyticsController _c;
        /// <summary>
        /// Host whose content is swapped on every render: a message, a loading box or a scroll
        /// viewer.
        /// </summary>
        private readonly ContentControl _content;
        private readonly Button _refresh;
        private readonly Button _location;
        private readonly AnalyticsLabels _labels;

        public AnalyticsScreen(HomeScreen home) : base(home, BusinessStrings.AnalyticsTitle)
        {
            // GetValue calls Create only when the session has no controller yet; otherwise the
            // existing one is reused.
            _c = States.GetValue(Session, Create);
            // Both "pickup" and "takeaway" map to the same pickup label. The string after each map
            // is handed to the labels as well.
            _labels = new AnalyticsLabels(BusinessStrings.AnalyticsRevenue, BusinessStrings.AnalyticsOrders, BusinessStrings.AnalyticsAvgCheck, BusinessStrings.AnalyticsCancelled,
                new Dictionary<string, string>
                {
                    ["dine_in"] = BusinessStrings.AnalyticsChannelDineIn, ["delivery"] = BusinessStrings.AnalyticsChannelDelivery,
                    ["pickup"] = BusinessStrings.AnalyticsChannelPickup, ["takeaway"] = BusinessStrings.AnalyticsChannelPickup,
                    ["glovo"] = BusinessStrings.AnalyticsChannelGlovo, ["wolt"] = BusinessStrings.AnalyticsChannelWolt,
                },
                BusinessStrings.AnalyticsChannelOther,
                new Dictionary<string, string> { ["cash"] = BusinessStrings.AnalyticsPayCash, ["card"] = BusinessStrings.AnalyticsPayCard, ["online"] = BusinessStrings.AnalyticsPayOnline },
                BusinessStrings.AnalyticsPayUnknown);
            _content = new ContentControl();
            _location = Ux.Button("", "analytics-location", OpenLocationMenu);
            _refresh = Ux.IconButton("\uE72C", BusinessStrings.TasksRefresh, "analytics-refresh", Refresh);
            Actions.Children.Add(_location);
            Actions.Children.Add(_refresh);
            Body = _content;
            // The event handlers are attached on Loaded and removed on Unloaded, not here, so they
            // follow the screen's time in the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private static AnalyticsController Create(BusinessSession s)
        {
            // The repository reads stored objects through the session's storage and is captured by
            // the controller's loader delegate below.
            FinanceRepository repo = new(s.Env, new DbObjectReader((bucket, key, ct) => s.Auth.Sessions.Storage().GetBytesAsync(bucket, key, ct)), s.Layout.Root);
            return new AnalyticsController((ids, ct) => repo.LoadAsync(ids, ct),
                e => s.Log.Warn("analytics", "не удалось загрузить сводку", e));
        }

        /// <summary>
        /// Returns a fresh snapshot of every location id in the session. Refreshes always pass all
        /// of them, whatever location is selected.
        /// </summary>
        private List<string> LocationIds() => [.. Session.Locations.Select(l => l.Id)];

        /// <summary>
        /// Falls back to "GEL" when no location has the id, or its currency is null, empty or only
        /// whitespace.
        /// </summary>
        private string CurrencyOf(string locationId) => Session.Locations.FirstOrDefault(l => l.Id == locationId)?.Currency is { Length: > 0 } v && !string.IsNullOrWhiteSpace(v) ? v : "GEL";

        /// <summary>
        /// Change events may arrive off the UI thread. On that thread the render runs at once;
        /// otherwise it is queued on the dispatcher.
        /// </summary>
        private void OnChanged()
        {
            if (Dispatcher.CheckAccess())
            {
                Render();
            }
            else
            {
                Dispatcher.BeginInvoke(Render);
            }
        }

        private void Render()
        {
            // Disables the refresh button while a load is in progress.
            _refresh.IsEnabled = !_c.Loading;
            RenderLocationButton();

            // Reads the time once, so the date and the cutoff hour passed on below come from the
            // same moment.
            DateTime now = DateTime.Now;
            DateOnly today = DateOnly.FromDateTime(now);
            FinanceMath.Summary? summary = _c.Summary(today, CurrencyOf);
            if (summary is null)
            {
                // With no summary: a loading box while loading; otherwise the empty-data message
                // if the controller reports it empty, and the no-network message if not.
                _content.Content = !_c.Loading ? Message(_c.Empty ? BusinessStrings.AnalyticsEmpty : BusinessStrings.NoNetwork) : new LoadingBox();
                return;
            }

            // Saves the old scroll position before the viewer is replaced. If the previous content
            // was a message or a loading box, the offset is 0.
            double offset = (_content.Content as ScrollViewer)?.VerticalOffset ?? 0;
            ScrollViewer scroll = new() { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = BuildBody(summary, _c.TodayCompare(today, now.Hour, CurrencyOf)) };
            _content.Content = scroll;
            // Restores the offset only after the new viewer has loaded and laid out. For example,
            // a saved 340 is scrolled back to once the rebuilt body exists, so a refresh doesn't
            // jump to the top.
            scroll.Loaded += (_, _) => scroll.ScrollToVerticalOffset(offset);
        }

        private void RenderLocationButton()
        {
            IReadOnlyList<LocationInfo> locations = Session.Locations;
            // The picker is shown only when there are two or more locations.
            _location.Visibility = locations.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            // Falls back to the all-locations label when no location matches the selected id, as
            // with the empty id used by the all-locations item.
            string label = locations.FirstOrDefault(l => l.Id == _c.LocationId)?.DisplayName ?? BusinessStrings.AnalyticsAllLocations;
            _location.Content = Ux.Row(Ux.Text(label), new GarvoraIcon { Glyph = "\uE70D", Margin = new Thickness(6, 0, 0, 0) });
            _location.ToolTip = label;
            // Gives the icon-plus-text content an accessible name that matches the visible label.
            AutomationProperties.SetName(_location, label);
        }

        private void OpenLocationMenu()
        {
            // Builds a new menu on each open, so it always reflects the current location list.
            ContextMenu menu = new() { PlacementTarget = _location, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
            // The empty id stands for all locations, and LocationIds and RenderLocationButton
            // treat it that way.
            menu.Items.Add(LocationItem(BusinessStrings.AnalyticsAllLocations, ""));
            foreach (LocationInfo location in Session.Locations)
            {
                menu.Items.Add(LocationItem(location.DisplayName, location.Id));
            }

            menu.IsOpen = true;
        }

        private MenuItem LocationItem(string name, string id)
        {
            MenuItem item = new()
            {
                Header = name,
                IsCheckable = true,
                IsChecked = _c.LocationId == id
            };
            // Only forwards the id to the controller; no redraw happens here.
            item.Click += (_, _) => _c.SetLocation(id);
            return item;
        }

        private UIElement BuildBody(FinanceMath.Summary s, FinanceMath.TodayCompare? today)
        {
            StackPanel stack = new() { Margin = new Thickness(16, 12, 16, 24), MaxWidth = 1100, HorizontalAlignment = HorizontalAlignment.Stretch };

            WrapPanel chips = new();
            foreach (FinanceMath.Period period in Periods)
            {
                // The foreach variable is a new one on each pass, so each chip's callback sets its
                // own period.
                chips.Children.Add(Ux.Chip(PeriodLabel(period), period == _c.Period, "analytics-period-" + FinanceMath.Code(period), () => _c.SetPeriod(period)));
            }

            stack.Children.Add(chips);
            stack.Children.Add(KpiGrid(FinanceFormat.Kpis(s, _labels)));
            TextBlock webOnlyNote = Ux.Muted(BusinessStrings.AnalyticsWebOnlyNote);
            webOnlyNote.Margin = new Thickness(0, 8, 0, 0);
            stack.Children.Add(webOnlyNote);
            // A non-null comparison replaces the revenue-by-day card with a compare card and an
            // hour-by-hour card.
            if (today is not null)
            {
                // The card title includes the cutoff hour as two digits, for example 9 becomes
                // "09:00".
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsCompareTitle($"{today.CutoffHour:D2}:00"), TodayCompareBlock(today)));
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsTodayByHour, HourBars(today.Hours)));
            }
            else
            {
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsRevenueByDay, RevenueBars(s.Series)));
            }

            // Each following card is added only when its collection has entries, so empty sections
            // leave no empty card.
            if (s.Channels.Count > 0)
            {
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsChannels, ShareBars(s.Channels.Select(c => (FinanceFormat.ChannelLabel(c.Key, _labels), c.Value)))));
            }

            if (s.Payments.Count > 0)
            {
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsPayments, ShareBars(s.Payments.Select(p => (FinanceFormat.PaymentLabel(p.Key, _labels), p.Value)))));
            }

            if (s.TopDishes.Count > 0)
            {
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsTopDishes, ShareBars(s.TopDishes.Select(d => (d.Key, d.Value)))));
            }

            if (s.DiscountsByCurrency.Count > 0)
            {
                // Shows "—" for the discount percentage when the summary has none.
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsDiscounts, AmountWithLine(FinanceFormat.Money(s.DiscountsByCurrency), BusinessStrings.AnalyticsDiscountsLine(s.DiscountedOrders, s.DiscountPct is { } p ? FinanceFormat.Fmt(p) : "—"), "analytics-discounts")));
            }

            if (s.ServiceByCurrency.Count > 0)
            {
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsServiceCharge, AmountWithLine(FinanceFormat.Money(s.ServiceByCurrency), BusinessStrings.AnalyticsServiceLine(s.ServiceOrders), "analytics-service")));
            }

            if (s.Staff.Count > 0)
            {
                stack.Children.Add(SectionCard(BusinessStrings.AnalyticsStaffSales, StaffBlock(s.Staff)));
            }

            return stack;
        }

        private UIElement TodayCompareBlock(FinanceMath.TodayCompare t)
        {
            // Money can return an empty string (for example for an empty map); the local function
            // shows "0" instead.
            string Amount(IReadOnlyDictionary<string, double> b) { string s = FinanceFormat.Money(b); return s is { Length: > 0 } ? s : "0"; }
            // At hour 0 nothing can be compared yet, so a single note takes the place of the rows.
            if (t.CutoffHour < 1)
            {
                return Ux.Muted(BusinessStrings.AnalyticsCompareEarly);
            }

            CultureInfo culture = ModeChrome.Culture(Session);
            // Dates in "yyyy-MM-dd" are shown as a short weekday and date in the session's
            // culture; any other string is shown unchanged.
            string Label(FinanceMath.DayCompare h) => DateOnly.TryParseExact(h.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateOnly d) ? d.ToString("ddd dd.MM.yy", culture) : h.Date;
            StackPanel stack = new();
            AutomationProperties.SetAutomationId(stack, "analytics-today-compare");
            // The today row has no percentage or full-day line; the week-ago and year-ago rows
            // carry both.
            stack.Children.Add(CompareRow(BusinessStrings.AnalyticsCompareToday, Label(t.Today), Amount(t.Today.ToCutoffByCurrency), t.Today.OrdersToCutoff, null));
            stack.Children.Add(CompareRow(BusinessStrings.AnalyticsCompareWeekAgo, Label(t.WeekAgo), Amount(t.WeekAgo.ToCutoffByCurrency), t.WeekAgo.OrdersToCutoff, t.VsWeekPct, BusinessStrings.AnalyticsFullDay + ": " + Amount(t.WeekAgo.FullDayByCurrency)));
            stack.Children.Add(CompareRow(BusinessStrings.AnalyticsCompareYearAgo, Label(t.YearAgo), Amount(t.YearAgo.ToCutoffByCurrency), t.YearAgo.OrdersToCutoff, t.VsYearPct, BusinessStrings.AnalyticsFullDay + ": " + Amount(t.YearAgo.FullDayByCurrency)));
            if (t.Forecast is { } forecast)
            {
                // The forecast is a single number, so a currency code is appended only when
                // today's amounts are in exactly one currency. {"GEL": 120} gives " GEL", while
                // two currencies give no suffix.
                string currency = t.Today.ToCutoffByCurrency.Count == 1 ? " " + t.Today.ToCutoffByCurrency.Keys.First() : "";
                TextBlock line = Ux.Text($"{BusinessStrings.AnalyticsForecast}: {FinanceFormat.Fmt(forecast)}{currency} — {BusinessStrings.AnalyticsForecastHint}", "Garvora.Text.Body", null, true, true);
                line.Margin = new Thickness(0, 6, 0, 0);
                AutomationProperties.SetAutomationId(line, "analytics-forecast");
                stack.Children.Add(line);
            }

            TextBlock hint = Ux.Caption(BusinessStrings.AnalyticsCompareHint);
            hint.Margin = new Thickness(0, 6, 0, 0);
            stack.Children.Add(hint);
            return stack;
        }

        /// <summary>
        /// Builds one comparison row: title and date on the left, then on the right "amount ·
        /// orders", an optional signed percentage and an optional extra caption.
        /// </summary>
        private static UIElement CompareRow(string title, string date, string amount, int orders, double? delta, string? extra = null)
        {
            StackPanel left = new();
            left.Children.Add(Ux.Text(title, "Garvora.Text.Body", null, true));
            left.Children.Add(Ux.Caption(date));
            StackPanel right = new() { HorizontalAlignment = HorizontalAlignment.Right };
            TextBlock amountText = Ux.Text($"{amount} · {orders}", "Garvora.Text.Body", null, true);
            amountText.HorizontalAlignment = HorizontalAlignment.Right;
            right.Children.Add(amountText);
            if (delta is { } pct)
            {
                // A change of zero counts as non-negative and gets the same colour as a rise.
                TextBlock deltaText = Ux.Text(FinanceFormat.Delta(pct), "Garvora.Text.Caption", pct >= 0 ? Ux.Argb(0xFF15803Du, 1) : Ux.Argb(0xFFB91C1Cu, 1), false, true);
                deltaText.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(deltaText);
            }

            if (extra is not null)
            {
                TextBlock extraText = Ux.Caption(extra);
                extraText.HorizontalAlignment = HorizontalAlignment.Right;
                right.Children.Add(extraText);
            }

            right.Margin = new Thickness(12, 0, 0, 0);
            DockPanel row = Ux.Split(left, right);
            row.Margin = new Thickness(0, 0, 0, 6);
            return row;
        }

        /// <summary>Today vs the same weekday a week ago, hour by hour.</summary>
        private static UIElement HourBars(IReadOnlyList<FinanceMath.HourRow> hours)
        {
            // Returns a dash instead of a chart when there are no hours or every value for today
            // and a week ago is zero or below.
            if (hours.Count == 0 || hours.Max(h => Math.Max(h.Today, h.WeekAgo)) <= 0)
            {
                return Ux.Muted("—");
            }

            StackPanel stack = new();
            // The two series are told apart by the accent and border brushes, with a legend below.
            HourPairBars chart = new(hours, BusinessStrings.AnalyticsCompareToday, BusinessStrings.AnalyticsCompareWeekAgo);
            AutomationProperties.SetAutomationId(chart, "analytics-hour-bars");
            stack.Children.Add(chart);
            // Labels the chart ends with the first and last rows' hours.
            DockPanel ends = Ux.Split(Ux.Caption($"{hours[0].Hour:D2}:00"), Ux.Caption($"{hours[^1].Hour:D2}:00"));
            ends.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(ends);
            StackPanel legend = Ux.Row(
                LegendDot("Garvora.Brand.Accent.Brush", BusinessStrings.AnalyticsCompareToday),
                LegendDot("Garvora.Brand.Border.Brush", BusinessStrings.AnalyticsCompareWeekAgo));
            legend.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(legend);
            return stack;
        }

        private static UIElement LegendDot(string brushKey, string label)
        {
            Border swatch = new() { Width = 8, Height = 8, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center };
            // A resource reference, not a fixed brush, so the swatch follows theme changes.
            swatch.SetResourceReference(Border.BackgroundProperty, brushKey);
            StackPanel wrap = Ux.Row(swatch, Ux.Caption(label));
            wrap.Margin = new Thickness(0, 0, 12, 0);
            return wrap;
        }

        /// <summary>
        /// Big amount title over a caption line; the caption gets the automation id.
        /// </summary>
        private static UIElement AmountWithLine(string amount, string line, string testId)
        {
            StackPanel stack = new();
            stack.Children.Add(Ux.Text(amount, "Garvora.Text.Title", null, true, true));
            TextBlock lineBlock = Ux.Caption(line);
            AutomationProperties.SetAutomationId(lineBlock, testId);
            stack.Children.Add(lineBlock);
            return stack;
        }

        private static UIElement StaffBlock(IReadOnlyList<FinanceMath.StaffRow> staff)
        {
            StackPanel stack = new();
            AutomationProperties.SetAutomationId(stack, "analytics-staff");
            // Bars compare revenue per staff member; a caption per person follows with orders and
            // average check.
            stack.Children.Add(ShareBars(staff.Select(r => (Label: StaffLabel(r), r.Revenue))));
            foreach (FinanceMath.StaffRow r in staff)
            {
                stack.Children.Add(Ux.Caption($"{StaffLabel(r)}: {BusinessStrings.AnalyticsStaffLine(r.Orders, FinanceFormat.Fmt(r.AvgCheck))}"));
            }

            return stack;
        }

        /// <summary>
        /// The default arm covers Year and any other value.
        /// </summary>
        private static string PeriodLabel(FinanceMath.Period p) => p switch
        {
            FinanceMath.Period.Today => BusinessStrings.AnalyticsPeriodToday,
            FinanceMath.Period.Week => BusinessStrings.AnalyticsPeriod7d,
            FinanceMath.Period.Month => BusinessStrings.AnalyticsPeriod30d,
            FinanceMath.Period.Quarter => BusinessStrings.AnalyticsPeriod90d,
            _ => BusinessStrings.AnalyticsPeriod12m
        };

        private static UIElement KpiGrid(IReadOnlyList<KpiTile> tiles)
        {
            // The negative side margins offset each card's 4-unit margin, so the tiles line up
            // with the edges of the surrounding stack.
            UniformGrid grid = new() { Columns = 2, Margin = new Thickness(-4, 8, -4, 0) };
            foreach (KpiTile tile in tiles)
            {
                grid.Children.Add(KpiCard(tile));
            }

            // Fits one column per 200 units of width, limited to 2 through 5. At 900 that gives 4,
            // at 1100 it gives 5 (5.5 truncated), and at 300 it gives 2 (1 raised to the minimum).
            grid.SizeChanged += (_, e) => grid.Columns = Math.Clamp((int)(e.NewSize.Width / 200), 2, 5);
            return grid;
        }

        private static UIElement KpiCard(KpiTile t)
        {
            StackPanel stack = new();
            stack.Children.Add(Ux.Caption(t.Label));
            TextBlock value = Ux.Text(t.Value, "Garvora.Text.Title", null, true, true);
            // Caps very long values so a single tile can't stretch its row of the grid.
            value.MaxHeight = 64;
            stack.Children.Add(value);
            if (t.Delta is { } delta)
            {
                // Same sign-based colouring as in CompareRow.
                stack.Children.Add(Ux.Text(FinanceFormat.Delta(delta), "Garvora.Text.Caption", delta >= 0 ? Ux.Argb(0xFF15803Du, 1) : Ux.Argb(0xFFB91C1Cu, 1), false, true));
            }

            Border card = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(10), Margin = new Thickness(4), Child = stack };
            card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            return card;
        }

        private static UIElement SectionCard(string title, UIElement content)
        {
            StackPanel stack = new();
            TextBlock header = Ux.Section(title);
            header.Margin = new Thickness(0, 0, 0, 8);
            stack.Children.Add(header);
            stack.Children.Add(content);
            Border card = new() { CornerRadius = new CornerRadius(10), Padding = new Thickness(12), Margin = new Thickness(0, 12, 0, 0), BorderThickness = new Thickness(1), Child = stack };
            card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
            card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
            return card;
        }

        private static UIElement RevenueBars(IReadOnlyList<FinanceMath.Bucket> points)
        {
            // Returns a dash when the series is empty or has no positive value.
            if (points.Count == 0 || points.Max(p => p.Value) <= 0)
            {
                return Ux.Muted("—");
            }

            StackPanel stack = new();
            stack.Children.Add(new BarSparkline(points));
            // The first and last bucket keys label the ends of the sparkline.
            DockPanel ends = Ux.Split(Ux.Caption(points[0].Key), Ux.Caption(points[^1].Key));
            ends.Margin = new Thickness(0, 4, 0, 0);
            stack.Children.Add(ends);
            return stack;
        }

        private static UIElement ShareBars(IEnumerable<(string Label, double Value)> rows)
        {
            // Copied into a list because the rows are enumerated twice: once for the maximum and
            // once to draw.
            List<(string Label, double Value)> items = [.. rows];
            // Zero when there are no rows, which leaves every bar empty.
            double max = items.Count == 0 ? 0 : items.Max(r => r.Value);
            StackPanel stack = new();
            foreach ((string label, double value) in items)
            {
                TextBlock amount = Ux.Text(FinanceFormat.Fmt(value), "Garvora.Text.Body", null, true);
                amount.Margin = new Thickness(12, 0, 0, 0);
                DockPanel line = Ux.Split(Ux.Text(label, "Garvora.Text.Body"), amount);
                // Each bar's length is relative to the largest value. With a maximum of 200 and a
                // value of 50, the fraction is 0.25. Negative values clamp to 0, and a
                // non-positive maximum gives 0 for every row.
                double fraction = max > 0 ? Math.Clamp(value / max, 0, 1) : 0;
                Grid bar = new() { Height = 6, Margin = new Thickness(0, 2, 0, 8) };
                // Two star columns split the width as fraction and 1 - fraction. The track spans
                // both, while the fill stays in the first column, so it covers that share.
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(fraction, GridUnitType.Star) });
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1 - fraction, GridUnitType.Star) });
                Border track = new() { CornerRadius = new CornerRadius(3) };
                track.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
                Grid.SetColumnSpan(track, 2);
                Border fill = new() { CornerRadius = new CornerRadius(3) };
                fill.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Accent.Brush");
                bar.Children.Add(track);
                bar.Children.Add(fill);
                stack.Children.Add(line);
                stack.Children.Add(bar);
            }

            return stack;
        }

        private static TextBlock Message(string text)
        {
            TextBlock block = Ux.Muted(text);
            block.Margin = new Thickness(16);
            return block;
        }

        private void Refresh()
        {
            // Passes true here, while the initial load in OnLoaded passes false.
            _c.RefreshAsync(LocationIds(), true, Session.Life);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribes only while loaded, so the shared controller and the session don't keep a
            // removed screen alive. Loaded can fire again after reattaching, which re-subscribes.
            _c.Changed += OnChanged;
            Session.LocationsChanged += OnChanged;
            // Draws the current state, such as data already held by the shared controller or a
            // loading box, before the refresh starts.
            Render();
            _c.RefreshAsync(LocationIds(), false, Session.Life);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _c.Changed -= OnChanged;
            Session.LocationsChanged -= OnChanged;
        }

        /// <summary>
        /// The "__none__" sub value gets the no-staff label; any other row with an empty name is
        /// shown as "—".
        /// </summary>
        internal static string StaffLabel(FinanceMath.StaffRow r)
        {
            if (r.Sub == "__none__")
            {
                return BusinessStrings.AnalyticsStaffNone;
            }

            return r.Name.Length > 0 ? r.Name : "—";
        }
    }
}
