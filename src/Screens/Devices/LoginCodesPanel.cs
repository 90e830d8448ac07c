/*
 * Shows one kind of login code, device or admin, as a list of cards inside the connect-device
 * screen. It loads the access level and the codes from the repository the first time the control
 * is loaded. Every change to loading, error, access or the list is written to fields and then
 * Render rebuilds the whole column, so handlers only change state and call Render. Creating opens
 * a validated dialog, calls the repository and appends the new item locally. Deleting removes the
 * card at once and puts the previous list back if the repository fails or throws.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using BrareTec.Devices;
using BrareTec.Locations;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Microsoft.Win32;

namespace BrareTec.Screens.Devices;

/// <summary>Pane "Codes d'accès" d'une section du hub Connecter un appareil — une instance pour
/// les codes appareils, une pour les codes administrateur. Admin seulement ; sinon une bannière
/// d'information remplace la liste.</summary>
internal sealed class LoginCodesPanel : UserControl
{
    /// <summary>
    /// Owning screen, used for the session (brand host, locations, lifetime token) and for toasts.
    /// </summary>
    private readonly ConnectDeviceScreen _screen;
    private readonly LoginCodesRepository _repo;
    /// <summary>
    /// Which kind this instance shows; it filters the loaded codes and switches labels, test IDs
    /// and the fields in the create dialog.
    /// </summary>
    private readonly LoginCodeKind _kind;

    /// <summary>Les codes chargés, ou null si pas encore chargés.</summary>
    private IReadOnlyList<LoginCodeItem>? _codes;
    /// <summary>null = chargement en cours ; NotAdmin = pas admin ; NoSession = admin mais pas signé ; Allowed.</summary>
    private LoginCodesAccess? _access;
    /// <summary>
    /// Message shown as an error banner with a retry action; each load clears it before starting.
    /// </summary>
    private string? _error;
    /// <summary>
    /// True while LoadAsync runs; the Loaded handler checks it to avoid a second concurrent load,
    /// and Render uses it to choose the progress bar.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Single container that Render empties and refills; the constructor wraps it in the page only
    /// once.
    /// </summary>
    private readonly StackPanel _col = ConnectDeviceScreen.Column();

    public LoginCodesPanel(ConnectDeviceScreen screen, LoginCodesRepository repo, LoginCodeKind kind)
    {
        _screen = screen;
        _repo = repo;
        _kind = kind;
        Content = ConnectDeviceScreen.Page(_col);
        // Chargement paresseux : uniquement quand la section est ouverte. Le panel est de nouveau
        // Loaded quand on y revient — sans ce garde il rechargerait.
        Loaded += (_, _) => { if (_codes is null && !_loading) _ = LoadAsync(); };
        // First render before anything is loaded: _access is null, so the create button is shown
        // disabled and the list is empty.
        Render();
    }

    /// <summary>
    /// Same host is used in the QR content, the card caption and the enlarged link, so all three
    /// agree.
    /// </summary>
    private string CodesHost => _screen.Session.Brand.CodesHost;

    private async Task LoadAsync()
    {
        // Clearing the error before rendering removes any retry banner and shows the progress bar
        // while no codes are known yet.
        _loading = true; _error = null; Render();
        try
        {
            // Access is checked first and codes are fetched only when Allowed; for NotAdmin or
            // NoSession _codes stays null, so the Loaded guard loads again on the next visit.
            var access = await _repo.AccessAsync(_screen.Session.Life);
            _access = access;
            if (access == LoginCodesAccess.Allowed)
            {
                var all = await _repo.LoadAsync(_screen.Session.Life);
                // The repository returns codes of both kinds, so this keeps only the panel's kind;
                // three codes with one admin give two cards in the device panel.
                _codes = [.. all.Where(c => c.Kind == _kind)];
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _error = ConnectDeviceStrings.CodesLoadFailed; }
        finally { _loading = false; Render(); }
    }

    /// <summary>Reconstruit le panel sur place, sans naviguer.</summary>
    private void Render()
    {
        // Full rebuild: the kind-specific hint always comes first, whatever the state.
        _col.Children.Clear();
        _col.Children.Add(Ux.Muted(_kind == LoginCodeKind.Device
            ? ConnectDeviceStrings.DeviceCodesHint : ConnectDeviceStrings.AdminCodesHint));

        // Both denied states stop here, leaving only the hint and a banner, with no create button
        // and no list.
        if (_access == LoginCodesAccess.NotAdmin)
        { _col.Children.Add(ConnectDeviceScreen.Banner(ConnectDeviceStrings.CodesOwnerOnly, StateBannerKind.Info)); return; }
        if (_access == LoginCodesAccess.NoSession)
        { _col.Children.Add(ConnectDeviceScreen.Banner(ConnectDeviceStrings.ErrSessionNotAllowed, StateBannerKind.Info)); return; }

        // Enabled only when access is Allowed, so the button stays disabled while loading and
        // after a failure that happened before access was known.
        var create = Ux.Button("＋ " + (_kind == LoginCodeKind.Device
            ? ConnectDeviceStrings.NewDeviceCode : ConnectDeviceStrings.NewAdminCode),
            _kind == LoginCodeKind.Device ? "connect-device-new-device" : "connect-device-new-admin",
            () => _ = CreateAsync(), ButtonKind.Subtle, _access == LoginCodesAccess.Allowed);
        create.HorizontalAlignment = HorizontalAlignment.Left;
        create.Margin = new Thickness(0, 12, 0, 12);
        _col.Children.Add(create);

        // The banner's action reruns LoadAsync, which clears the error again.
        if (_error is not null)
            _col.Children.Add(ConnectDeviceScreen.Banner(_error, StateBannerKind.Error, () => _ = LoadAsync()));
        // The progress bar only replaces the list when no codes are held yet; a retry with codes
        // already present keeps showing them.
        if (_loading && _codes is null)
        { _col.Children.Add(new ProgressBar { IsIndeterminate = true, Width = 160, Height = 4, HorizontalAlignment = HorizontalAlignment.Left }); return; }
        // Only an empty loaded list shows the empty text; a null list, as after a failed load,
        // shows nothing here.
        if (_codes is { Count: 0 }) _col.Children.Add(Ux.Muted(ConnectDeviceStrings.EmptyCodes));

        var list = new StackPanel().TestId("connect-device-codes-list");
        foreach (var c in _codes ?? [])
            list.Children.Add(CodeRow(c));
        _col.Children.Add(list);
    }

    /// <summary>Une carte : QR + identité + méta-étiquettes + actions.</summary>
    private UIElement CodeRow(LoginCodeItem c)
    {
        // Rendered at 240 and shown at 80, which fills the 88-wide border minus 4 of padding on
        // each side.
        var bmp = QrImage.Render(c.QrContent(CodesHost), 240);
        var thumb = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(8), Padding = new Thickness(4), Width = 88, Height = 88 };
        thumb.Child = QrImage.View(bmp, 80);

        // The caption shows host/ID with the ID in upper case, the same form as the enlarged
        // dialog's link.
        var identity = Ux.Column(4,
            Ux.Text(c.Name, "Garvora.Text.Body", bold: true),
            Ux.Caption(CodesHost + "/" + c.Id.ToUpperInvariant()));
        var pills = Ux.Wrap();
        // The target pill exists only for device codes, and TargetName returns null for an empty
        // target, which adds no pill.
        if (_kind == LoginCodeKind.Device)
        {
            var target = TargetName(c.TargetPage);
            if (target is not null) pills.Children.Add(Ux.Pill(target, 0xFF2563EB));
        }
        // Every card gets one PIN pill: green with a lock when a PIN is set, amber otherwise.
        pills.Children.Add(c.HasPin ? Ux.Pill("🔒 " + ConnectDeviceStrings.PinBadge, 0xFF16A34A) : Ux.Pill(ConnectDeviceStrings.NoPinBadge, 0xFFD97706));
        if (c.ExpiresAt is { } dateIso)
        {
            // Expired only if the string parses and lies in the past; a date without an offset is
            // read as UTC, and an unparseable one gets the grey expiry label.
            var expired = DateTimeOffset.TryParse(dateIso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var d) && d < DateTimeOffset.UtcNow;
            pills.Children.Add(Ux.Pill(expired ? ConnectDeviceStrings.ExpiredOn(ConnectDeviceScreen.Date(dateIso)) : ConnectDeviceStrings.ExpiryOn(ConnectDeviceScreen.Date(dateIso)),
                expired ? 0xFFDC2626 : 0xFF6B7280));
        }
        // Location IDs are shown through LocationName, so an ID not found in the session appears
        // as is.
        if (c.LocationIds.Count > 0)
            pills.Children.Add(Ux.Pill(string.Join(", ", c.LocationIds.Select(LocationName)), 0xFF6B7280));
        identity.Children.Add(pills);
        identity.Margin = new Thickness(12, 0, 12, 0);

        var show = Ux.Button(ConnectDeviceStrings.ShowQr, null, () => _ = ShowQrAsync(c), ButtonKind.Normal);
        var delete = Ux.Button(ConnectDeviceStrings.Delete, "connect-device-code-delete-" + c.Id,
            () => _ = DeleteAsync(c), ButtonKind.Danger);
        delete.Margin = new Thickness(8, 0, 0, 0);
        var actions = Ux.Row(show, delete);
        actions.VerticalAlignment = VerticalAlignment.Center;

        // Thumbnail and actions are docked and added before the identity, so the identity, added
        // last, fills the middle space.
        var line = new DockPanel();
        DockPanel.SetDock(thumb, Dock.Left);
        DockPanel.SetDock(actions, Dock.Right);
        line.Children.Add(thumb);
        line.Children.Add(actions);
        line.Children.Add(identity);
        return ConnectDeviceScreen.Card(line).TestId("connect-device-code-" + c.Id);
    }

    /// <summary>
    /// Falls back to the raw ID when the session has no matching location.
    /// </summary>
    private string LocationName(string id)
        => _screen.Session.Locations.FirstOrDefault(l => l.Id == id)?.DisplayName ?? id;

    /// <summary>
    /// Maps a stored target to a label: null or empty gives null so no pill is shown, and any
    /// unknown value gives the generic label.
    /// </summary>
    private static string? TargetName(string? target) => target switch
    {
        null or "" => null,
        "orders-monitor" => ConnectDeviceStrings.TypeOrdersMonitor,
        "menu-management" => ConnectDeviceStrings.TypeMenuManagement,
        "kitchen-display" => ConnectDeviceStrings.TypeKitchenDisplay,
        "phone" => ConnectDeviceStrings.TypePhone,
        _ => ConnectDeviceStrings.TypeOther,
    };

    /// <summary>QR agrandi : code + nom + lien en texte. Partager enregistre le PNG.</summary>
    private async Task ShowQrAsync(LoginCodeItem c)
    {
        // Rendered at 900 and shown at 436, the 460 border minus 12 of padding on each side; the
        // same bitmap is handed to Share.
        var big = QrImage.Render(c.QrContent(CodesHost), 900);
        var panel = Ux.Column(8);
        var code = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(12), Width = 460, Height = 460 };
        code.Child = QrImage.View(big, 436);
        code.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(code.TestId("connect-device-qr-fullscreen"));
        var link = Ux.Text($"{c.Name} · {CodesHost}/{c.Id.ToUpperInvariant()}", "Garvora.Text.Body", bold: true);
        link.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(link);
        var hint = Ux.Caption(ConnectDeviceStrings.QrFullscreenHint);
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(hint);
        var save = Ux.Button(ConnectDeviceStrings.Share, null, () => SavePng(c, big), ButtonKind.Normal);
        save.HorizontalAlignment = HorizontalAlignment.Center;
        panel.Children.Add(save);
        // The dialog has only a close button, so its result is discarded.
        _ = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = c.Name, Content = panel,
            PrimaryText = ConnectDeviceStrings.Close, ShowSecondary = false,
            PrimaryTestId = "connect-device-qr-close"
        });
    }

    private void SavePng(LoginCodeItem c, BitmapSource? bmp)
    {
        // Without a bitmap nothing is saved and no file dialog opens.
        if (bmp is null) return;
        // Uses the name, or the ID when the name is blank, and replaces each run of invalid
        // file-name characters with an underscore, so "Caisse/1" becomes "Caisse_1".
        var safeName = string.Join("_", (string.IsNullOrWhiteSpace(c.Name) ? c.Id : c.Name).Split(System.IO.Path.GetInvalidFileNameChars()));
        var dlg = new SaveFileDialog { FileName = $"{safeName}-{c.Id.ToUpperInvariant()}.png", Filter = "PNG|*.png" };
        // Cancelling the file dialog writes nothing.
        if (dlg.ShowDialog() != true) return;
        // Only I/O and access errors become a toast; other exceptions propagate.
        try { System.IO.File.WriteAllBytes(dlg.FileName, QrImage.Png(bmp)); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { _screen.Toast(ex.Message); }
    }

    private async Task DeleteAsync(LoginCodeItem c)
    {
        // A refused confirmation leaves the list untouched.
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = ConnectDeviceStrings.DeleteConfirmTitle(c.Id.ToUpperInvariant()),
            Content = Ux.Text(ConnectDeviceStrings.DeleteConfirmText, "Garvora.Text.Body"),
            PrimaryText = ConnectDeviceStrings.Delete, SecondaryText = ConnectDeviceStrings.Cancel,
            IsDestructive = true,
            PrimaryTestId = "connect-device-code-delete-confirm"
        })) return;

        // Keeps the list as it was before the optimistic removal so that every failure path can
        // put it back.
        var before = _codes;
        // Removes the card before the server answers; a null list stays null.
        _codes = _codes?.Where(x => x.Id != c.Id).ToList();
        Render();
        try
        {
            var result = await _repo.DeleteAsync(c.Id, _screen.Session.Life);
            // An unsuccessful result restores the snapshot, re-renders and reports the failure
            // instead of the deletion.
            if (!result.Success)
            { _codes = before; Render(); _screen.Toast(ConnectDeviceStrings.SaveFailed); return; }
            _screen.Toast(ConnectDeviceStrings.CodeDeleted);
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _codes = before; Render(); _screen.Toast(ConnectDeviceStrings.SaveFailed); }
    }

    private async Task CreateAsync()
    {
        var stack = new StackPanel { MinWidth = 440 };
        // The error text stays collapsed until the user has edited a field.
        var error = Ux.Text("", "Garvora.Text.Body", Ux.Rgb(0xDC2626, 1));
        error.Visibility = Visibility.Collapsed;

        var name = new TextBox { Padding = new Thickness(6) }.TestId(
            _kind == LoginCodeKind.Device ? "connect-device-code-name" : "connect-device-admin-name");
        name.A11yName(ConnectDeviceStrings.CodeName);
        stack.Children.Add(Ux.Caption(ConnectDeviceStrings.CodeName));
        stack.Children.Add(name);

        // These controls exist only for device codes; the later null-forgiving uses are reached
        // only in the device branch.
        ComboBox? screenBox = null; ComboBox? expiryBox = null;
        var locChecks = new List<CheckBox>();
        var permChecks = new Dictionary<string, CheckBox>();
        StackPanel? permsPanel = null;
        if (_kind == LoginCodeKind.Device)
        {
            screenBox = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 2, 0, 12) };
            foreach (var t in DeviceTarget.All)
                screenBox.Items.Add(new ComboBoxItem { Content = TargetName(t.Wire), Tag = t });
            screenBox.SelectedIndex = 0;
            stack.Children.Add(Ux.Caption(ConnectDeviceStrings.ScreenLabel));
            stack.Children.Add(screenBox);
            // Droits de l'appareil : choisis à la création, ça reste le réglage de départ.
            permsPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            // Rebuilds the rights checkboxes for the selected target and clears permChecks, so
            // only the current target's keys are read at submit; a target without keys shows no
            // rights section.
            void RefreshPerms()
            {
                permsPanel.Children.Clear(); permChecks.Clear();
                if (screenBox.SelectedItem is not ComboBoxItem i || i.Tag is not DeviceTarget t || t.PermissionKeys.Count == 0)
                    return;
                permsPanel.Children.Add(Ux.Caption(ConnectDeviceStrings.RightsLabel));
                foreach (var key in t.PermissionKeys)
                {
                    // Each right starts checked when the target lists it in DefaultOn.
                    var cb = new CheckBox { Content = PermName(key), IsChecked = t.DefaultOn.Contains(key) };
                    cb.Margin = new Thickness(0, 4, 0, 0);
                    permChecks[key] = cb;
                    permsPanel.Children.Add(cb);
                }
            }
            RefreshPerms();
            // Changing the target discards the rights chosen for the previous one.
            screenBox.SelectionChanged += (_, _) => RefreshPerms();
            stack.Children.Add(permsPanel);
            var locs = _screen.Session.Locations;
            if (locs.Count > 0)
            {
                stack.Children.Add(Ux.Caption(ConnectDeviceStrings.LocationsLabel));
                var wrap = new WrapPanel { Margin = new Thickness(0, 2, 0, 12) };
                // "All" is checked by default; only individual site boxes produce IDs at submit,
                // so "all" saves an empty location list.
                var all = new CheckBox { Content = ConnectDeviceStrings.AllLocations, IsChecked = true, Margin = new Thickness(0, 4, 16, 0) };
                // Unchecking the sites fires their Unchecked handlers, which set "all" again; it
                // is already checked, so nothing else changes.
                all.Checked += (_, _) => { foreach (var cb in locChecks) cb.IsChecked = false; };
                wrap.Children.Add(all);
                foreach (var l in locs)
                {
                    var cb = new CheckBox { Content = l.DisplayName, Tag = l.Id, Margin = new Thickness(0, 4, 16, 0) };
                    // Picking a specific site turns "all" off.
                    cb.Checked += (_, _) => all.IsChecked = false;
                    // Décocher le dernier site réveille « tous » plutôt que d'enregistrer un code sans aucun site.
                    cb.Unchecked += (_, _) => { if (locChecks.All(x => x.IsChecked != true)) all.IsChecked = true; };
                    locChecks.Add(cb);
                    wrap.Children.Add(cb);
                }
                stack.Children.Add(wrap);
            }
            expiryBox = new ComboBox { MinHeight = 36, Margin = new Thickness(0, 2, 0, 12) };
            // Each option's Tag holds a day count, or null for no expiry; the codec turns it into
            // a date only at submit.
            foreach (var (Label, Days) in new[]
                     {
                         (ConnectDeviceStrings.ExpiryNone, (int?)null),
                         (ConnectDeviceStrings.Expiry30, (int?)30),
                         (ConnectDeviceStrings.Expiry90, (int?)90),
                         (ConnectDeviceStrings.Expiry365, (int?)365)
                     })
                expiryBox.Items.Add(new ComboBoxItem { Content = Label, Tag = Days });
            expiryBox.SelectedIndex = 0;
            stack.Children.Add(Ux.Caption(ConnectDeviceStrings.ExpiryLabel));
            stack.Children.Add(expiryBox);
        }

        var pinOn = new CheckBox { Content = ConnectDeviceStrings.RequirePin, IsChecked = true, Margin = new Thickness(0, 4, 0, 4) };
        // The field allows 4 characters for admin and 10 for device codes; whether the PIN is
        // valid is decided by the codec in Validate.
        var pin = new PasswordBox { Padding = new Thickness(6), MaxLength = _kind == LoginCodeKind.Admin ? 4 : 10, MaxWidth = 200, HorizontalAlignment = HorizontalAlignment.Left }.TestId(
            _kind == LoginCodeKind.Device ? "connect-device-code-pin" : "connect-device-admin-pin");
        pin.A11yName(ConnectDeviceStrings.PinLabel);
        var noPin = Ux.Caption(ConnectDeviceStrings.NoPinWarning);
        noPin.Foreground = Ux.Rgb(0xD97706, 1);
        pinOn.Checked += (_, _) => { pin.Visibility = Visibility.Visible; noPin.Visibility = Visibility.Collapsed; };
        // With the PIN turned off, the warning appears only for admin codes; device codes just
        // hide the field.
        pinOn.Unchecked += (_, _) => { pin.Visibility = Visibility.Collapsed; noPin.Visibility = _kind == LoginCodeKind.Admin ? Visibility.Visible : Visibility.Collapsed; };
        // Starting state matches the PIN checkbox, which begins checked.
        pin.Visibility = Visibility.Visible; noPin.Visibility = Visibility.Collapsed;
        stack.Children.Add(pinOn);
        stack.Children.Add(pin);
        stack.Children.Add(noPin);
        stack.Children.Add(error);

        var dialog = new GarvoraDialog
        {
            Title = _kind == LoginCodeKind.Device ? ConnectDeviceStrings.NewDeviceCode : ConnectDeviceStrings.NewAdminCode,
            // Le code appareil comporte l'écran cible + jusqu'à 6 droits : au-delà de la hauteur, on défile.
            Content = new ScrollViewer { Content = stack, MaxHeight = 620, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            PrimaryText = ConnectDeviceStrings.Create,
            SecondaryText = ConnectDeviceStrings.Cancel,
            PrimaryTestId = _kind == LoginCodeKind.Device ? "connect-device-code-create" : "connect-device-admin-create"
        };
        // Until the name or PIN is edited, errors stay hidden, yet the create button is already
        // disabled because an empty name fails validation.
        var touched = false;
        void Revalidate()
        {
            var msg = Validate(name.Text, pinOn.IsChecked == true, pin.Password);
            dialog.IsPrimaryEnabled = msg is null;
            error.Text = msg ?? ""; error.Visibility = touched && msg is not null ? Visibility.Visible : Visibility.Collapsed;
        }
        name.TextChanged += (_, _) => { touched = true; Revalidate(); };
        pin.PasswordChanged += (_, _) => { touched = true; Revalidate(); };
        // Toggling the PIN revalidates without marking the form as touched.
        pinOn.Checked += (_, _) => Revalidate(); pinOn.Unchecked += (_, _) => Revalidate();
        Revalidate();
        if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
        // Validation runs again after the dialog closes, and an invalid form sends nothing.
        if (Validate(name.Text, pinOn.IsChecked == true, pin.Password) is not null) return;

        // A null PIN means the code is saved without one.
        var pinDigits = pinOn.IsChecked == true ? pin.Password : null;
        // The repository receives the IDs already listed, compared without regard to case.
        var taken = new HashSet<string>((_codes ?? []).Select(c => c.Id), StringComparer.OrdinalIgnoreCase);
        try
        {
            (string Id, Garvora.Core.Models.SignalResult Result) result;
            NewDeviceCode? device = null;
            if (_kind == LoginCodeKind.Device)
            {
                // Falls back to the orders monitor when no target item can be read.
                var target = (screenBox!.SelectedItem as ComboBoxItem)?.Tag as DeviceTarget ?? DeviceTarget.OrdersMonitor;
                var locations = locChecks.Where(x => x.IsChecked == true).Select(x => (string)x.Tag!).ToList();
                var perms = permChecks.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToHashSet();
                // The expiry is computed from the chosen day count and the current UTC time.
                var expiresAt = LoginCodesCodec.ExpiresAt((expiryBox!.SelectedItem as ComboBoxItem)?.Tag as int?, DateTimeOffset.UtcNow);
                device = new NewDeviceCode(name.Text.Trim(), target, locations, expiresAt, pinDigits, perms);
                result = await _repo.CreateDeviceAsync(device, taken, _screen.Session.Life);
            }
            else result = await _repo.CreateAdminAsync(name.Text.Trim(), pinDigits, taken, _screen.Session.Life);
            // On failure only a toast is shown, and the list is not changed.
            if (!result.Result.Success) { _screen.Toast(ConnectDeviceStrings.SaveFailed); return; }
            _screen.Toast(ConnectDeviceStrings.CodeCreated(result.Id.ToUpperInvariant()));
            // The new item is built locally instead of reloading: creation time in round-trip "O"
            // format, and null device fields for admin codes; a list that was null becomes a list
            // holding just this item.
            _codes = [.. _codes ?? [], new LoginCodeItem(result.Id, _kind, name.Text.Trim(), DateTimeOffset.UtcNow.ToString("O"),
                device?.Target.Wire, device?.ExpiresAt, device?.LocationIds, pinDigits is not null, device?.Permissions)];
            Render();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _screen.Toast(ConnectDeviceStrings.SaveFailed); }
    }

    /// <summary>Léger, pur : le nom d'abord, puis le PIN selon le type de code.</summary>
    private string? Validate(string name, bool pinOn, string pin)
    {
        if (string.IsNullOrWhiteSpace(name)) return ConnectDeviceStrings.CodeNameRequired;
        if (!pinOn) return null;
        if (_kind == LoginCodeKind.Admin) return LoginCodesCodec.ValidAdminPin(pin) ? null : ConnectDeviceStrings.PinAdminInvalid;
        return LoginCodesCodec.ValidDevicePin(pin) ? null : ConnectDeviceStrings.PinDeviceInvalid;
    }

    /// <summary>
    /// Unknown permission keys are shown as the raw key.
    /// </summary>
    private static string PermName(string key) => key switch
    {
        "viewOrders" => ConnectDeviceStrings.PermViewOrders,
        "manageOrders" => ConnectDeviceStrings.PermManageOrders,
        "changeAvailability" => ConnectDeviceStrings.PermChangeAvailability,
        "manageStopStatus" => ConnectDeviceStrings.PermManageStopStatus,
        "changePrice" => ConnectDeviceStrings.PermChangePrice,
        "editMenu" => ConnectDeviceStrings.PermEditMenu,
        _ => key,
    };

}
