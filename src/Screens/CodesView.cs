/*
 * Shows the session's client codes as cards, each with a QR image, a public link, badges and copy,
 * export and delete actions, and opens a dialog to create or edit a code. Refresh starts
 * LoadAsync, which marshals each snapshot from S.Codes onto the UI thread and stores it in the
 * fields that Render reads. Render throws away and rebuilds the whole visual tree from _codes,
 * _notice, _error, _loading and _confirmDelete, so every change to those fields is followed by a
 * Render call. Deletes and edits change _codes before awaiting the service and put the earlier
 * list back when the result is not a success. New codes are only added to the list after the
 * service reports success.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrareTec.Codes;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Models;
using Garvora.Core.Staff;
using Garvora.Core.Storage;
using BrareTec.Data;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace BrareTec.Screens;

/// <summary>Códigos de cliente — alta, QR, enlace, compartir y borrar.</summary>
public sealed class CodesView : UserControl, IRefreshable
{
    readonly HomeScreen _home;
    BusinessSession S => _home.Session;
    readonly DockPanel _root = new();
    /// <summary>
    /// _codes is replaced with a new list, never mutated in place, so a saved reference (before,
    /// previous) can be put back as it was.
    /// </summary>
    IReadOnlyList<ClientCode> _codes = Array.Empty<ClientCode>();
    string? _error;
    /// <summary>
    /// A value of None means locations are usable; only then is the add button shown.
    /// </summary>
    StaffLocationsEmpty _notice;
    /// <summary>
    /// Starts true so the first Render shows a loading box until the first snapshot or error
    /// arrives.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// Id of the single card whose delete is armed. Null means no card is armed.
    /// </summary>
    string? _confirmDelete;
    readonly DispatcherTimer _confirmTimer = new() { Interval = TimeSpan.FromSeconds(4) };

    public CodesView(HomeScreen home)
    {
        _home = home;
        Content = _root;
        // Stopping inside Tick makes the timer a one-shot. After 4 s without a confirm, the armed
        // card goes back to its plain delete icon.
        _confirmTimer.Tick += (_, _) => { _confirmTimer.Stop(); _confirmDelete = null; Render(); };
        // The handler is attached on Loaded and detached on Unloaded, so the session stops calling
        // into a view that is no longer shown.
        Loaded += (_, _) => S.LocationsChanged += OnLocations;
        Unloaded += (_, _) => S.LocationsChanged -= OnLocations;
        // Rendering before Refresh shows the loading box at once rather than an empty panel.
        Render();
        Refresh();
    }

    string CodesHost => S.Brand.CodesHost;

    /// <summary>
    /// BeginInvoke queues the re-render on the UI thread without blocking the raiser. Cards read
    /// location names and currencies from S.Locations, so they must be rebuilt.
    /// </summary>
    void OnLocations() => Dispatcher.BeginInvoke(Render);

    /// <summary>
    /// The task is discarded. Errors are shown by LoadAsync itself, and a cancellation only ends
    /// the task.
    /// </summary>
    public void Refresh() { _ = LoadAsync(); }

    async Task LoadAsync()
    {
        try
        {
            // Dispatcher.Invoke runs each delivered snapshot synchronously on the UI thread. A
            // snapshot that carries a Failure still replaces the list, so the error banner and its
            // cards can show together.
            await S.Codes.LoadAsync(snap => Dispatcher.Invoke(() =>
            {
                _codes = snap.Value;
                _notice = S.Codes.Notice;
                _error = snap.Failure is { } f ? ReadFailures.Text(f) : null;
                _loading = false;
                Render();
            }), S.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation through S.Life is excluded by the filter, so closing the session shows
            // no error.
            _error = ReadFailures.Text(ex); _loading = false; Render();
        }
    }

    /// <summary>
    /// Controls are docked at the top in a fixed order: the add button, then the error banner.
    /// After them comes exactly one of these: loading box, location notice, empty state, or card
    /// list. The last child fills the rest of the panel.
    /// </summary>
    void Render()
    {
        _root.Children.Clear();
        if (_notice == StaffLocationsEmpty.None)
        {
            var add = Ux.Button("＋ " + BusinessStrings.CodesAdd, "add-code", () => _ = EditAsync(null), ButtonKind.Primary, true);
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            add.Margin = new Thickness(12, 8, 12, 8);
            DockPanel.SetDock(add, Dock.Top);
            _root.Children.Add(add);
        }
        if (_error is not null)
        {
            var b = new StateBanner { Kind = StateBannerKind.Error, Text = _error, Command = new RelayCommand(Refresh) };
            DockPanel.SetDock(b, Dock.Top);
            _root.Children.Add(b);
        }
        // The loading box appears only while the list is empty. Cached codes stay visible during a
        // reload.
        if (_codes.Count == 0 && _loading) { _root.Children.Add(new LoadingBox()); return; }
        // The location notice replaces the list only when there are no codes. With codes present,
        // the cards are shown and only the add button is hidden.
        if (_codes.Count == 0 && _notice != StaffLocationsEmpty.None)
        {
            var empty = Ux.Column(8,
                new EmptyState
                {
                    Concept = "codes",
                    Title = _notice == StaffLocationsEmpty.NoLocations ? UiStrings.StaffNoLocations : UiStrings.StaffLocationsFailed,
                });
            // Retry is offered only for a failed read. NoLocations gets no button, since reloading
            // codes cannot create a location.
            if (_notice == StaffLocationsEmpty.ReadFailed)
            {
                var retry = Ux.Button(UiStrings.Retry, "codes-retry", Refresh);
                retry.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                empty.Children.Add(retry);
            }
            empty.VerticalAlignment = VerticalAlignment.Center;
            _root.Children.Add(empty);
            return;
        }
        if (_codes.Count == 0)
        {
            _root.Children.Add(new EmptyState { Concept = "codes", Title = BusinessStrings.CodesEmpty });
            return;
        }
        var wrap = new WrapPanel { Margin = new Thickness(12, 0, 12, 12) };
        foreach (var code in _codes)
            wrap.Children.Add(Card(code));
        _root.Children.Add(new ScrollViewer { Content = wrap, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("codes-list"));
    }

    UIElement Card(ClientCode code)
    {
        // The QR is rendered at 240 px and shown at 80 px inside an 88 px white frame.
        var qr = QrImage.Render(code.QrContent(CodesHost), 240);
        // El QR en blanco, como código impreso.
        var qrBox = new Border
        { Background = Brushes.White, CornerRadius = new CornerRadius(8), Padding = new Thickness(4), Width = 88, Height = 88, Child = QrImage.View(qr!, 80) };
        var info = Ux.Column(2,
            Ux.Text(string.IsNullOrWhiteSpace(code.Name) ? code.Id.ToUpperInvariant() : code.Name!, "Garvora.Text.Title", bold: true));
        // A stored LocationName wins. Otherwise the location is looked up by id ignoring case. If
        // neither gives a name, the caption is left out.
        var locName = string.IsNullOrWhiteSpace(code.LocationName) ? S.Locations.FirstOrDefault(l => string.Equals(l.Id, code.LocationId, StringComparison.OrdinalIgnoreCase))?.DisplayName : code.LocationName;
        if (!string.IsNullOrWhiteSpace(locName)) info.Children.Add(Ux.Caption(locName!));
        var hostText = Ux.Caption(CodesHost + "/" + code.Id.ToUpperInvariant());
        hostText.FontFamily = new FontFamily("Consolas");
        info.Children.Add(hostText);
        info.Margin = new Thickness(12, 0, 0, 0);

        // The whole QR-and-info row is one button that opens the edit dialog for this code.
        var btn = Ux.CardButton(Ux.Row(qrBox, info), null, code.Name, () => _ = EditAsync(code));

        var badges = Ux.Wrap();
        foreach (var b in Badges(code)) badges.Children.Add(WithRight(Ux.Pill(b)));

        var actions = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        actions.Children.Add(Ux.IconButton("\uE8C8", BusinessStrings.CodesCopyLink, $"copy-code-{code.Id}", () => CopyLink(code)));
        actions.Children.Add(Ux.IconButton("\uE72D", BusinessStrings.CodesShare, $"share-code-{code.Id}", () => SavePng(code, qr!)));
        // The armed card shows a danger Delete that really deletes. Arming another card moves the
        // arm to it and restarts the timer, giving a full 4 s.
        if (_confirmDelete == code.Id)
            actions.Children.Add(Ux.Button(BusinessStrings.Delete, $"confirm-delete-code-{code.Id}", () => _ = DeleteAsync(code), ButtonKind.Danger, true));
        else
            actions.Children.Add(Ux.IconButton("\uE74D", BusinessStrings.Delete, $"delete-code-{code.Id}", () =>
            {
                _confirmDelete = code.Id; _confirmTimer.Stop(); _confirmTimer.Start(); Render();
            }));

        var content = Ux.Column(6, btn);
        if (badges.Children.Count > 0) content.Children.Add(badges);
        content.Children.Add(Ux.Divider());
        content.Children.Add(actions);

        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            BorderThickness = new Thickness(1),
            Width = 380,
            Margin = new Thickness(0, 0, 10, 10),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return Ux.Group($"code-card-{code.Id}", card, name: code.Name);
    }

    /// <summary>
    /// Badges are yielded in a fixed order and only for the features that are on. A percentage fee
    /// of 12.5 gives "+12.5%". Any other fee type gives "+3" plus the location's currency, e.g. "+3
    /// EUR".
    /// </summary>
    IEnumerable<string> Badges(ClientCode code)
    {
        if (code.ServiceFeeEnabled)
            yield return code.ServiceFeeType == "percentage" ? $"+{Num(code.ServiceFeeValue)}%" : $"+{Num(code.ServiceFeeValue)} {CurrencyOf(code)}";
        if (code.HasCustomMenu) yield return BusinessStrings.CodesBadgeCustomMenu;
        if (code.HasDeliveryOverride) yield return BusinessStrings.CodesBadgeDelivery;
        if (code.MenuLanguagesEnabled) yield return "🌐";
        if (!code.IsActive) yield return BusinessStrings.CodesInactive;
        // A usage count of 7 shows as "7×". Zero shows nothing.
        if (code.UsageCount > 0) yield return $"{code.UsageCount}×";
    }

    /// <summary>
    /// The id match here is exact and case-sensitive, unlike the lookup in Card. An unknown
    /// location yields an empty currency.
    /// </summary>
    string CurrencyOf(ClientCode c) => S.Locations.FirstOrDefault(l => l.Id == c.LocationId)?.Currency ?? "";

    void CopyLink(ClientCode code)
    {
        // A clipboard failure surfaces as ExternalException; its message is shown as a toast.
        try { Clipboard.SetText(code.PublicUrl(CodesHost)); _home.Toast(BusinessStrings.CodesLinkCopied); }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException) { _home.Toast(ex.Message); }
    }

    void SavePng(ClientCode code, BitmapSource small)
    {
        // The export is rendered at 1200 px. If that returns null, the small card image is used
        // instead.
        var big = QrImage.Render(code.QrContent(CodesHost), 1200) ?? small;
        if (big is null) return;
        // The name, or the id when the name is blank, is split on invalid file-name characters and
        // joined with underscores. "Mesa 1/2" with id ab12 suggests "Mesa 1_2-AB12.png".
        var safe = string.Join("_", (string.IsNullOrWhiteSpace(code.Name) ? code.Id : code.Name!).Split(System.IO.Path.GetInvalidFileNameChars()));
        var dlg = new Microsoft.Win32.SaveFileDialog { FileName = $"{safe}-{code.Id.ToUpperInvariant()}.png", Filter = "PNG|*.png" };
        if (dlg.ShowDialog() != true) return;
        // Only IO and access errors are caught here. They are reported as a toast and nothing is
        // written.
        try { System.IO.File.WriteAllBytes(dlg.FileName, QrImage.Png(big)!); _home.Toast(BusinessStrings.SavedToast); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { _home.Toast(ex.Message); }
    }

    async Task DeleteAsync(ClientCode code)
    {
        // The arm is cleared first so the re-render below shows no confirm button.
        _confirmTimer.Stop(); _confirmDelete = null;
        var before = _codes;
        // The card is removed before the service call. On failure the saved list comes back. A
        // toast reports the result either way.
        _codes = _codes.Where(c => c.Id != code.Id).ToList(); Render();
        var result = await S.Codes.DeleteCodeAsync(code.Id, S.Life);
        if (!result.Success) { _codes = before; Render(); }
        _home.ToastResult(result);
    }

    async Task EditAsync(ClientCode? code)
    {
        var isNew = code is null;
        var locs = S.Locations;
        // The default location is the first active one, then the first of any kind, then empty.
        var firstLocId = locs.FirstOrDefault(l => l.Active)?.Id ?? locs.FirstOrDefault()?.Id ?? "";

        var stack = new StackPanel { MinWidth = 440 };
        if (code is not null)
        {
            var qr = QrImage.Render(code.QrContent(CodesHost), 360);
            var qrBox = new Border
            { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(6), Width = 192, Height = 192, Child = QrImage.View(qr!, 180) };
            qrBox.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            stack.Children.Add(qrBox);
            var link = Ux.Caption(CodesHost + "/" + code.Id.ToUpperInvariant());
            link.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
            stack.Children.Add(link);
            var copyBtn = Ux.Button(BusinessStrings.CodesCopyLink, onClick: () => CopyLink(code));
            var shareBtn = Ux.Button(BusinessStrings.CodesShare, onClick: () => SavePng(code, qr!));
            shareBtn.Margin = new Thickness(8, 0, 0, 0);
            var row = Ux.Row(copyBtn, shareBtn); row.HorizontalAlignment = System.Windows.HorizontalAlignment.Center; row.Margin = new Thickness(0, 8, 0, 16);
            stack.Children.Add(row);
        }

        var nameBox = new TextBox { Text = code?.Name ?? "", Padding = new Thickness(6) }.TestId("code-name");
        stack.Children.Add(Ux.Caption(BusinessStrings.CodesName));
        stack.Children.Add(nameBox);

        var location = new ComboBox { Margin = new Thickness(0, 2, 0, 12), MinHeight = 36 }.TestId("code-location");
        foreach (var l in locs)
            location.Items.Add(new ComboBoxItem { Content = l.DisplayName + (l.Active ? "" : $" ({BusinessStrings.Archived})"), Tag = l.Id });
        var current = string.IsNullOrEmpty(code?.LocationId) ? firstLocId : code!.LocationId!;
        // FindIndex gives -1 when the current id is missing, and Math.Max turns that into 0, so
        // the first location is preselected.
        location.SelectedIndex = Math.Max(0, locs.ToList().FindIndex(l => l.Id == current));
        stack.Children.Add(Ux.Caption(BusinessStrings.NavLocations));
        stack.Children.Add(location);

        // Service fee.
        var feeOn = new CheckBox { Content = BusinessStrings.CodesServiceFee, IsChecked = code?.ServiceFeeEnabled ?? false, Margin = new Thickness(0, 4, 0, 4) }.TestId("code-fee-toggle");
        // A zero fee is shown as an empty box rather than "0".
        var feeValue = new TextBox { Text = code is not null && code.ServiceFeeValue != 0 ? Num(code.ServiceFeeValue) : "", Padding = new Thickness(6), MaxWidth = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left }.TestId("code-fee-value");
        var feeType = code?.ServiceFeeType ?? "fixed";
        // Any stored type other than "percentage", including null, selects Fixed.
        var fixedRb = new RadioButton { Content = BusinessStrings.CodesFeeFixed, GroupName = "fee", IsChecked = feeType != "percentage", Margin = new Thickness(0, 6, 12, 0) };
        var pctRb = new RadioButton { Content = BusinessStrings.CodesFeePercent, GroupName = "fee", IsChecked = feeType == "percentage", Margin = new Thickness(0, 6, 0, 0) };
        var feeBox = Ux.Column(4, Ux.Caption(BusinessStrings.CodesServiceFeeValue), feeValue, Ux.Row(fixedRb, pctRb));
        // Visibility follows the checkbox live, both at first and through the Checked and
        // Unchecked handlers.
        feeBox.Visibility = feeOn.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        feeOn.Checked += (_, _) => feeBox.Visibility = Visibility.Visible;
        feeOn.Unchecked += (_, _) => feeBox.Visibility = Visibility.Collapsed;
        stack.Children.Add(feeOn);
        stack.Children.Add(feeBox);

        var langs = new CheckBox { Content = BusinessStrings.CodesMenuLanguages, IsChecked = code?.MenuLanguagesEnabled ?? false, Margin = new Thickness(0, 12, 0, 0) }.TestId("code-langs-toggle");
        stack.Children.Add(langs);
        stack.Children.Add(Ux.Caption(BusinessStrings.CodesMenuLanguagesHint));

        // Custom menus and delivery overrides cannot be edited in this dialog, so a note is shown
        // when the code has either.
        if (code is { HasCustomMenu: true } or { HasDeliveryOverride: true })
        {
            var webOnly = Ux.Caption(BusinessStrings.CodesWebOnlyNote);
            webOnly.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(webOnly);
        }

        // dlg is declared before the delete button because its lambda must close the dialog.
        // Closing reports false, so deleteRequested tells a delete apart from a cancel.
        var deleteRequested = false;
        GarvoraDialog? dlg = null;
        if (!isNew)
        {
            var del = Ux.Button(BusinessStrings.Delete, onClick: () => { deleteRequested = true; dlg?.RequestClose(false); }, kind: ButtonKind.Danger);
            del.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            del.Margin = new Thickness(0, 16, 0, 0);
            stack.Children.Add(del);
        }

        dlg = new GarvoraDialog { Title = isNew ? BusinessStrings.CodesAdd : BusinessStrings.CodesEdit, Content = new ScrollViewer { Content = stack, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, PrimaryText = BusinessStrings.Save, SecondaryText = BusinessStrings.Cancel, PrimaryTestId = "code-save" };

        var ok = await GarvoraDialogs.ShowAsync(this, dlg);
        // This is checked before ok because a delete closes the dialog with false.
        if (deleteRequested && code is not null) { await DeleteAsync(code); return; }
        if (!ok) return;

        // Validation happens after the dialog has closed. Invalid input shows a toast and the
        // entries are dropped, with no second prompt.
        var locId = (location.SelectedItem as ComboBoxItem)?.Tag as string ?? "";
        if (string.IsNullOrWhiteSpace(nameBox.Text) || locId.Length == 0)
        {
            _home.Toast($"{BusinessStrings.CodesName} / {BusinessStrings.ChooseLocation}");
            return;
        }
        // A comma is accepted as the decimal mark, so "2,5" becomes 2.5. Text that cannot be
        // parsed, including an empty box, becomes 0.
        var fee = double.TryParse(feeValue.Text.Replace(',', '.'), System.Globalization.NumberStyles.Float,
                                  System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0;
        var type = pctRb.IsChecked == true ? "percentage" : "fixed";

        if (code is null)
        {
            // The new code goes after the current highest order, with a missing order counted as
            // 0. Orders 0, 3 and null give 4.
            var sort = _codes.Count == 0 ? 0 : _codes.Max(c => c.SortOrder ?? 0) + 1;
            var (id, result) = await S.Codes.CreateCodeAsync(nameBox.Text.Trim(), locId, sort,
                feeOn.IsChecked == true, fee, type, langs.IsChecked == true,
                _codes.Select(c => c.Id).ToHashSet(), S.Life);
            if (result.Success)
            {
                // The list is copied into a new array, so the earlier list reference is never
                // changed.
                var list = _codes.ToArray();
                Array.Resize(ref list, list.Length + 1);
                list[^1] = new ClientCode
                {
                    Id = id,
                    Name = nameBox.Text.Trim(),
                    LocationId = locId,
                    LocationName = S.Locations.FirstOrDefault(l => l.Id == locId)?.DisplayName,
                    SortOrder = sort,
                    ServiceFeeEnabled = feeOn.IsChecked == true,
                    ServiceFeeValue = fee,
                    ServiceFeeType = type,
                    MenuLanguagesEnabled = langs.IsChecked == true,
                };
                _codes = list;
                Render();
            }
            _home.ToastResult(result);
        }
        else
        {
            var previous = _codes;
            // The edit is applied locally through a record copy before the call. If the chosen
            // location cannot be found, the old LocationName is kept.
            _codes = _codes.Select(c => c.Id == code.Id ? (c with
            {
                Name = nameBox.Text.Trim(),
                LocationId = locId,
                LocationName = S.Locations.FirstOrDefault(l => l.Id == locId)?.DisplayName ?? c.LocationName,
                ServiceFeeEnabled = feeOn.IsChecked == true,
                ServiceFeeValue = fee,
                ServiceFeeType = type,
                MenuLanguagesEnabled = langs.IsChecked == true,
            }) : c).ToList();
            Render();
            // The original code is passed along with the new values. A failed result brings back
            // the list from before the edit.
            var result = await S.Codes.UpdateCodeAsync(code, nameBox.Text.Trim(), locId, feeOn.IsChecked == true, fee, type, langs.IsChecked == true, S.Life);
            if (!result.Success) { _codes = previous; Render(); }
            _home.ToastResult(result);
        }
    }

    static FrameworkElement WithRight(FrameworkElement e) { e.Margin = new Thickness(0, 0, 6, 6); return e; }
    /// <summary>
    /// Whole numbers print with no decimals, others with up to two, always with a dot: 5.0 gives
    /// "5", 2.456 gives "2.46".
    /// </summary>
    static string Num(double v) => v % 1 == 0 ? v.ToString("0", System.Globalization.CultureInfo.InvariantCulture) : v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
}
