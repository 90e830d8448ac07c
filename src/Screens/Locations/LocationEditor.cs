/*
 * Builds and runs a modal editor for one location's profile. The profile is loaded into an
 * immutable draft, changed by tab widgets through record copies, and handed back to the caller as
 * an original/draft pair when the user saves. OpenAsync shows the dialog and starts loading. Adopt
 * installs each loaded snapshot, and Render and RenderTab rebuild only the selected tab's controls
 * from the current draft. Payment provider connect and disconnect calls go to the server at once
 * and are written into both the original and the draft. Every other edit waits for the caller to
 * persist it. Archive and restore do nothing here; they close the dialog and report the chosen
 * action.
 */
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BrareTec.Data;
using BrareTec.Locations;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Storage;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using WBrush = System.Windows.Media.Brush;
using WButton = System.Windows.Controls.Button;
using WColors = System.Windows.Media.Colors;
using WOrientation = System.Windows.Controls.Orientation;
using WTextBox = System.Windows.Controls.TextBox;

namespace BrareTec.Screens.Locations;

/// <summary>The single-location profile dialog — seven tabs over <see cref="LocationDraft"/>. Edits stay
/// in the draft until the caller saves them; the integrations tab acts immediately on the server.
/// Passing a previous original/draft pair resumes an unsaved edit.</summary>
public sealed class LocationEditor
{
    /// <summary>
    /// Host screen; supplies the session and the toast notifications used for upload and payment
    /// errors.
    /// </summary>
    private readonly HomeScreen _home;
    private readonly LocationInfo _loc;
    /// <summary>
    /// Modal shell. Its primary button result decides in OpenAsync whether a save is reported.
    /// </summary>
    private readonly GarvoraDialog _dialog;
    private readonly DockPanel _root;
    /// <summary>
    /// Row above the tab content that holds the refresh-failure warning, if there is one.
    /// </summary>
    private readonly StackPanel _banner;
    /// <summary>
    /// Shows the loading box, the error box or the tab control, depending on load state.
    /// </summary>
    private readonly ContentControl _host;
    private readonly TabControl _tabs;
    /// <summary>
    /// One scroll viewer reused across every tab. RenderTab moves it into whichever TabItem is
    /// selected, so its scroll offset can be carried across re-renders.
    /// </summary>
    private readonly ScrollViewer _scroll;

    /// <summary>
    /// Decoded previews of images uploaded in this session, keyed by image kind ("hero", "logo",
    /// "background"). They are shown in place of the server URL preview.
    /// </summary>
    private readonly Dictionary<string, BitmapSource> _localImages = new();
    /// <summary>
    /// Image kinds with an upload in flight. It blocks a second upload of the same kind and drives
    /// the busy state in ImageBlock.
    /// </summary>
    private readonly HashSet<string> _uploading = [];
    /// <summary>
    /// Passed to the managed-link widgets. These sets belong to the editor, so they outlive each
    /// rebuild of the tab.
    /// </summary>
    private readonly HashSet<string> _addedLinks = [];
    private readonly HashSet<string> _addedCodes = [];

    /// <summary>
    /// Snapshot the draft is diffed against. Adopt replaces it only while there are no pending
    /// edits.
    /// </summary>
    private LocationDraft? _original;
    private LocationDraft? _draft;
    /// <summary>
    /// A load failure before any draft exists; it replaces the tabs with a retry box.
    /// </summary>
    private string? _loadError;
    /// <summary>
    /// A failure while a draft already exists; it shows as a warning banner and leaves the edits in
    /// place.
    /// </summary>
    private string? _refreshError;
    private LocationEditorAction _action = LocationEditorAction.None;
    /// <summary>
    /// Index of the tab last built, or -1 for none. RenderTab keeps the scroll offset only when it
    /// rebuilds this same index.
    /// </summary>
    private int _renderedTab = -1;
    /// <summary>
    /// Set once the dialog has returned. Late load callbacks, upload completions and payment
    /// retries check it so they stop touching the UI.
    /// </summary>
    private bool _closed;

    private LocationEditor(HomeScreen home, LocationInfo loc)
    {
        _home = home;
        _loc = loc;
        // DockPanel fills with its last child, so the banner docks on top and the host takes the
        // remaining space.
        _root = new() { MinWidth = 500 };
        _banner = new();
        _host = new();
        _tabs = new();
        // The order of these headers must match the index switch in RenderTab: 0 general through 6
        // integrations.
        foreach (var name in new[]
        {
            BusinessStrings.LocTabGeneral, BusinessStrings.LocTabContacts,
            BusinessStrings.LocTabOrdering, BusinessStrings.LocTabWeb,
            BusinessStrings.LocTabHours, BusinessStrings.LocTabMarketing,
            BusinessStrings.LocTabIntegrations,
        })
            _tabs.Items.Add(new TabItem
            {
                Header = name,
                MinHeight = 40,
            });
        // The tabs carry no content yet. RenderTab fills only the selected tab, and only once a
        // draft exists.
        _tabs.SelectedIndex = 0;
        _scroll = new()
        {
            MaxHeight = 640,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new(4, 8, 12, 8),
        };
        _tabs.SelectionChanged += (_, e) =>
        {
            if (!Equals(e.OriginalSource, _tabs)) return; // ignore bubbled selections of inner tab rows
            RenderTab();
        };
        DockPanel.SetDock(_banner, Dock.Top);
        _root.Children.Add(_banner);
        _root.Children.Add(_host);
        // Save starts disabled and is enabled by UpdatePrimary once a draft with a name exists.
        // Backdrop clicks can't dismiss the dialog and drop edits.
        _dialog = new()
        {
            Title = BusinessStrings.EditLocation,
            Content = _root,
            PrimaryText = BusinessStrings.Save,
            SecondaryText = BusinessStrings.Cancel,
            PrimaryTestId = "location-save",
            CloseOnBackdrop = false,
            IsPrimaryEnabled = false,
        };
    }

    private Session.BusinessSession S => _home.Session;

    /// <summary>
    /// Dispatcher of the editor's own visuals. It marshals repository callbacks onto the UI thread
    /// and defers scroll restoration.
    /// </summary>
    private System.Windows.Threading.Dispatcher Ui => _root.Dispatcher;

    /// <summary>Shows the dialog and resolves to the outcome: on save the pair
    /// (<see cref="LocationEditorResult.Original"/> is the snapshot the edit was made against,
    /// <see cref="LocationEditorResult.Draft"/> the edit); on archive/restore only the action. The result
    /// carries nothing on cancel or for an editor that never loaded.</summary>
    public static async Task<LocationEditorResult> OpenAsync(HomeScreen home, FrameworkElement anchor, LocationInfo loc,
        LocationDraft? resumeOriginal = null, LocationDraft? resumeDraft = null)
    {
        // A resume pair is used only when both halves are given; with one alone, the editor loads
        // fresh.
        var ed = new LocationEditor(home, loc);
        if (resumeOriginal is not null && resumeDraft is not null)
        {
            ed._original = resumeOriginal;
            ed._draft = resumeDraft;
        }
        // The dialog is shown before the first render so the loading box appears inside it. The
        // load is not awaited, so the dialog stays responsive. A resumed editor already has a
        // draft and skips loading.
        var shown = GarvoraDialogs.ShowAsync(anchor, ed._dialog);
        ed.Render();
        if (ed._draft is null) ed.LoadAsync();
        var primary = await shown;
        // From here on, pending async work sees the editor as closed.
        ed._closed = true;
        // Archive and restore take precedence over the button result, because CloseWith closes
        // with a false primary. A save is reported only if the user pressed Save, a draft was
        // loaded and it still has a name. For example, Save with both names cleared returns None.
        return ed._action is LocationEditorAction.Archive or LocationEditorAction.Restore
            ? new(ed._action)
            : primary && ed._original is { } original && ed._draft is { } draft && ed.CanSave(draft)
                ? new(LocationEditorAction.Save, original, draft)
                : new(LocationEditorAction.None);
    }

    /// <summary>
    /// At least one of the internal name or the display name must be non-blank. Adopt and
    /// UpdatePrimary both depend on this rule.
    /// </summary>
    private bool CanSave(LocationDraft d) =>
        !string.IsNullOrWhiteSpace(d.Name) || !string.IsNullOrWhiteSpace(d.DisplayName);

    // ---------------- loading --------------------------------------------

    private async Task LoadAsync()
    {
        // Clearing the error first makes Render show the loading box again when this runs as a
        // retry.
        _loadError = null;
        Render();
        try
        {
            // The repository may call back more than once, for example with cached and then fresh
            // data. Each snapshot is adopted on the UI thread. Cancellation through the session
            // lifetime is not caught and propagates to the discarded task.
            await S.LocationsRepo.LoadProfileRawAsync(_loc.Id, snap => Ui.Invoke(() => Adopt(snap)), S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (_closed) return;
            // Before anything loaded, the failure replaces the content with a retry box. After a
            // draft exists, it becomes a banner so the user's edits stay visible.
            if (_draft is null) _loadError = ReadFailures.Text(e);
            else _refreshError = ReadFailures.Text(e);
            Render();
        }
    }

    /// <summary>Takes a loaded profile snapshot: an untouched editor adopts it as both the original and
    /// the draft; an editor with pending edits keeps them and only refreshes the banner.</summary>
    private void Adopt(Snapshot<JsonObject?> snap)
    {
        if (_closed) return;
        // The profile JSON may be null. LocationCodec.FromProfile turns whatever arrives into a
        // draft.
        var fresh = LocationCodec.FromProfile(snap.Value);
        // A profile with no names at all falls back to the list entry's display name, so a freshly
        // loaded location can be saved.
        if (string.IsNullOrWhiteSpace(fresh.Name) && string.IsNullOrWhiteSpace(fresh.DisplayName))
            fresh = fresh with { Name = _loc.DisplayName };
        // The draft counts as untouched when nothing is loaded yet or it differs from the original
        // in no field. In that case a newer snapshot can replace both without losing work.
        var untouched = _draft is null || _original is null || LocationCodec.Diff(_original, _draft).Count == 0;
        // A snapshot can carry data and a failure together. A clean snapshot clears any earlier
        // warning.
        _refreshError = snap.Failure is { } f ? ReadFailures.Text(f) : null;
        if (untouched)
        {
            _original = fresh;
            _draft = fresh;
            // Forgetting the rendered tab makes the rebuild start at the top, because the content
            // may have changed under the reader.
            _renderedTab = -1;
            Render();
        }
        else RenderBanner();
    }

    private void Render()
    {
        RenderBanner();
        // Three states: no draft with an error shows a retry box, no draft without an error shows
        // the loading box, and a draft shows the tab control.
        if (_draft is null)
            _host.Content = _loadError is { } err
                ? new ErrorBox { Message = err, RetryCommand = new RelayCommand(() => _ = LoadAsync(), null) }
                : new LoadingBox { Text = BusinessStrings.Loading };
        else
        {
            _host.Content = _tabs;
            RenderTab();
        }
        UpdatePrimary();
    }

    private void RenderBanner()
    {
        _banner.Children.Clear();
        // The warning only appears over loaded content. Its action retries the same load.
        if (_draft is not null && _refreshError is { } refresh)
            _banner.Children.Add(new StateBanner
            {
                Kind = StateBannerKind.Warning,
                Text = refresh,
                Command = new RelayCommand(() => _ = LoadAsync(), null),
            });
    }

    /// <summary>
    /// Called after every edit so the Save button follows CanSave as names are typed or cleared.
    /// </summary>
    private void UpdatePrimary() => _dialog.IsPrimaryEnabled = _draft is not null && CanSave(_draft);

    // ---------------- tabs ------------------------------------------------

    private void RenderTab()
    {
        if (_draft is null) return;
        // SelectedIndex can be -1 while WPF changes the selection, so the index is clamped to the
        // first tab.
        var i = Math.Max(0, _tabs.SelectedIndex);
        // Keep the position only when rebuilding the tab already shown, as after a toggle. A tab
        // switch or a fresh adopt starts at 0.
        var offset = i == _renderedTab ? _scroll.VerticalOffset : 0;
        // A WPF element can have only one logical parent, so the shared scroll viewer is detached
        // from its previous TabItem before being attached to the selected one.
        foreach (TabItem t in _tabs.Items) if (Equals(t.Content, _scroll)) t.Content = null;
        var p = new StackPanel { Margin = new(0, 0, 0, 24) };
        switch (i)
        {
            case 0: GeneralTab(p); break;
            case 1: ContactsTab(p); break;
            case 2: OrderingTab(p); break;
            case 3: WebTab(p); break;
            case 4: HoursTab(p); break;
            case 5: MarketingTab(p); break;
            // Index 6 and any unexpected index build the integrations tab.
            default: IntegrationsTab(p); break;
        }
        _scroll.Content = p;
        ((TabItem)_tabs.Items[i]).Content = _scroll;
        _renderedTab = i;
        // Re-layout first, then put the reader back where the edit kept them: only the book-keeping
        // re-render passes the offset through, so the tab switch still opens on top and the superseded
        // layout never scrolls the new one.
        Ui.BeginInvoke(new Action(() => _scroll.ScrollToVerticalOffset(offset)), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Replaces the draft with the function's copy. No rebuild by default, so a text box being
    /// typed in keeps its focus and caret. Does nothing before a draft exists.
    /// </summary>
    private void Edit(Func<LocationDraft, LocationDraft> f, bool rerender = false)
    {
        if (_draft is null) return;
        _draft = f(_draft);
        UpdatePrimary();
        if (rerender) RenderTab();
    }

    /// <summary>
    /// Used for flags and choices whose value changes which controls or selection states appear.
    /// Turning tips on, for example, must rebuild the tab to show the tip fields.
    /// </summary>
    private void Toggle(Func<LocationDraft, LocationDraft> f) => Edit(f, rerender: true);

    /// <summary>
    /// Valid only inside the tab builders and widget callbacks, which run only after RenderTab has
    /// checked that a draft exists.
    /// </summary>
    private LocationDraft D => _draft!;

    // ---------------- images ----------------------------------------------

    /// <summary>Uploads a picked image and puts the version the server returns into the draft; the
    /// decoded bitmap is kept as a local preview for that kind.</summary>
    private async Task UploadImageAsync(string kind, string label, PhotoPicker.Picked? picked)
    {
        // A null pick means the user cancelled or the picker failed. A kind already uploading is
        // ignored so two uploads of one image can't race.
        if (picked is null || _uploading.Contains(kind)) return;
        _uploading.Add(kind);
        // Rebuilding now lets ImageBlock show the busy state for this kind.
        RenderTab();
        try
        {
            // The image goes to the server at once. The draft only records the version number the
            // server returns.
            var ver = await S.Images.UploadLocationImageAsync(_loc.Id, kind, picked.Bytes, picked.Ext, S.Life);
            // The preview is kept only if the bytes decode locally; otherwise the server URL for
            // the new version is shown.
            if (LocWidgets.Decode(picked.Bytes) is { } bmp) _localImages[kind] = bmp;
            // Only the three known kinds map to a draft field; any other kind leaves the draft
            // unchanged.
            Edit(d => kind switch
            {
                "hero" => d with { HeroImageVersion = ver },
                "logo" => d with { LogoImageVersion = ver },
                "background" => d with { BackgroundImageVersion = ver },
                _ => d,
            });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _home.Toast($"{label}: {ReadFailures.Text(e)}");
        }
        finally
        {
            // The busy flag is cleared on success, on a toasted failure and on cancellation. The
            // tab is then rebuilt to show the result, unless the dialog is gone.
            _uploading.Remove(kind);
            if (!_closed) RenderTab();
        }
    }

    /// <summary>
    /// Picker errors are toasted with the image's label. A successful pick flows into the same
    /// upload path as a dropped image.
    /// </summary>
    private void PickImage(string kind, string label) =>
        _ = UploadImageAsync(kind, label, PhotoPicker.Pick(err => _home.Toast($"{label}: {err}")));

    // ---------------- payments --------------------------------------------

    private async Task ConnectPaymentAsync(PaymentProvider p, PaymentConnectDialog.Input? prefill = null)
    {
        // A null input means the user cancelled the connect dialog.
        var input = await PaymentConnectDialog.AskAsync(_scroll, p, prefill);
        if (input is null) return;
        try
        {
            // The connection is made on the server now, not on save. ApplyProvider then writes it
            // into both the original and the draft, so it never shows up as a pending difference.
            await S.LocationsRepo.ConnectPaymentAsync(_loc.Id, p.Id, input.Values, input.Mode, S.Life);
            ApplyProvider(p.Id, new PaymentProviderState(Connected: true, input.Mode));
            _home.Toast(BusinessStrings.SavedToast);
            // The location list is refreshed without waiting, so the home screen reflects the new
            // payment state.
            _ = S.RefreshLocationsAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _home.Toast($"{p.Name}: {ReadFailures.Text(e)}");
            // After a failure the dialog reopens, prefilled with what the user entered. This
            // repeats until the connect succeeds, the user cancels or the editor closes.
            if (!_closed) await ConnectPaymentAsync(p, input);
        }
    }

    private async Task DisconnectPaymentAsync(PaymentProvider p)
    {
        try
        {
            // Like connect, this takes effect on the server immediately, with its own success and
            // error toasts.
            await S.LocationsRepo.DisconnectPaymentAsync(_loc.Id, p.Id, S.Life);
            ApplyProvider(p.Id, null);
            _home.Toast(BusinessStrings.SavedToast);
            _ = S.RefreshLocationsAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _home.Toast($"{p.Name}: {ReadFailures.Text(e)}");
        }
    }

    private void ApplyProvider(string id, PaymentProviderState? st)
    {
        // Copies the provider map before changing it, so earlier drafts that share the old map are
        // not altered. A null state removes the provider and a value adds or replaces it.
        static LocationDraft With(LocationDraft d, string id, PaymentProviderState? st)
        {
            var m = new Dictionary<string, PaymentProviderState>(d.Payments.Providers);
            if (st is null) m.Remove(id);
            else m[id] = st;
            return d with { Payments = d.Payments with { Providers = m } };
        }
        // Both snapshots are updated, so the Original-to-Draft diff stays free of a change the
        // server already has, and Adopt still treats an otherwise unedited draft as untouched.
        if (_original is not null) _original = With(_original, id, st);
        if (_draft is not null) _draft = With(_draft, id, st);
        if (!_closed) RenderTab();
    }

    // ---------------- archive ---------------------------------------------

    private void CloseWith(LocationEditorAction action)
    {
        // The action is recorded before closing, because OpenAsync reads it after the dialog task
        // finishes. The false primary result keeps this close from counting as Save.
        _action = action;
        _dialog.RequestClose(false);
    }

    private TranslatableField Translatable(string label, string value,
        IReadOnlyDictionary<string, string> translations,
        Action<string, Dictionary<string, string>> onChange, int minLines = 1, string? baseLanguage = null)
    {
        // The field is set up with the session's content languages and locale. baseLanguage, when
        // given, names the language of the base text.
        var tf = new TranslatableField(label, value, translations, S.ContentLanguages, S.Locale, minLines: minLines, baseLanguage: baseLanguage);
        // The translations are copied into a new dictionary, so the draft never holds the field's
        // own live collection.
        tf.Changed += () => onChange(tf.Base, new(tf.Translations));
        return tf;
    }

    // ---------------- tab: general ----------------------------------------

    private void GeneralTab(StackPanel p)
    {
        var d = D;
        p.Children.Add(LocWidgets.Field(BusinessStrings.LocationName, d.Name,
            v => Edit(x => x with { Name = v }), testId: "location-name"));
        // The first edit of a display name with no recorded language stamps the session locale as
        // its language. An existing language is kept.
        p.Children.Add(Translatable(BusinessStrings.LocDisplayName, d.DisplayName, d.DisplayNameTranslations,
            (b, t) => Edit(x => x with { DisplayName = b, DisplayNameTranslations = t, DisplayNameLanguage = x.DisplayNameLanguage ?? S.Locale }),
            baseLanguage: d.DisplayNameLanguage));

        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocRegional));
        p.Children.Add(LocWidgets.Field(BusinessStrings.Currency, d.Currency,
            v => Edit(x => x with { Currency = v })));
        p.Children.Add(LocWidgets.Field(BusinessStrings.Country, d.Country,
            v => Edit(x => x with { Country = v })));
        p.Children.Add(LocWidgets.Field(BusinessStrings.Timezone, d.Timezone,
            v => Edit(x => x with { Timezone = v })));
        p.Children.Add(LocWidgets.Select(BusinessStrings.MenuLanguage, d.MenuLanguage, LocWidgets.MenuLanguages,
            v => Edit(x => x with { MenuLanguage = v }), "menu-language"));

        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.ServiceMode));
        // Chips use Toggle, so the selected highlight moves as soon as a mode is picked.
        p.Children.Add(Ux.Wrap(
            Ux.Chip(BusinessStrings.ModeTable, d.PosServiceMode == "table", null, () => Toggle(x => x with { PosServiceMode = "table" })),
            Ux.Chip(BusinessStrings.ModeBar, d.PosServiceMode == "bar", null, () => Toggle(x => x with { PosServiceMode = "bar" }))));
        p.Children.Add(LocWidgets.Field(BusinessStrings.ServiceCharge, d.ServiceCharge,
            v => Edit(x => x with { ServiceCharge = v }), numeric: true));
        p.Children.Add(Ux.Caption(BusinessStrings.ChargeType));
        p.Children.Add(Ux.Wrap(
            Ux.Chip(BusinessStrings.ChargePercentage, d.ServiceChargeType == "percentage", null, () => Toggle(x => x with { ServiceChargeType = "percentage" })),
            Ux.Chip(BusinessStrings.ChargeFixed, d.ServiceChargeType == "fixed", null, () => Toggle(x => x with { ServiceChargeType = "fixed" }))));

        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.Tips));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.Tips, d.TipsEnabled, on => Toggle(x => x with { TipsEnabled = on })));
        if (d.TipsEnabled)
        {
            p.Children.Add(LocWidgets.Field(BusinessStrings.SuggestedTips, d.TipPresets,
                v => Edit(x => x with { TipPresets = v })));
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.AllowCustomTip, d.AllowCustomTip,
                on => Toggle(x => x with { AllowCustomTip = on })));
        }

        p.Children.Add(Ux.Divider());
        // The domain field holds the menu's name under the brand's domain (letters, digits, '-').
        if (_loc.DomainName is { } domain)
        {
            var open = Ux.Button(BusinessStrings.OpenWebMenu, onClick: () => External.Open($"https://{(domain.Contains('.') ? domain : $"{domain.ToLowerInvariant()}.{S.Brand.Domain}")}"));
            open.Margin = new(0, 0, 0, 8);
            p.Children.Add(open);
        }
        // An active location offers archive and an inactive one offers restore. Either way the
        // dialog closes and the action goes back to the caller.
        p.Children.Add(_loc.Active
            ? Ux.Button(BusinessStrings.ArchiveLocation, onClick: () => CloseWith(LocationEditorAction.Archive), kind: ButtonKind.Danger)
            : Ux.Button(BusinessStrings.RestoreLocation, onClick: () => CloseWith(LocationEditorAction.Restore)));
    }

    // ---------------- tab: contacts ---------------------------------------

    private void ContactsTab(StackPanel p)
    {
        var d = D;
        p.Children.Add(Translatable(BusinessStrings.Address, d.Address, d.AddressTranslations,
            (b, t) => Edit(x => x with { Address = b, AddressTranslations = t })));
        p.Children.Add(LocWidgets.Field(BusinessStrings.Phone, d.Phone,
            v => Edit(x => x with { Phone = v })));
        p.Children.Add(LocWidgets.Field(BusinessStrings.Email, d.Email,
            v => Edit(x => x with { Email = v })));

        // Three columns: latitude, an 8-pixel gap, and longitude in the third column. Latitude
        // stays in the default first column.
        var coords = new Grid();
        coords.ColumnDefinitions.Add(new());
        coords.ColumnDefinitions.Add(new() { Width = new(8) });
        coords.ColumnDefinitions.Add(new());
        var lat = LocWidgets.Field(BusinessStrings.LocLatitude, d.Latitude,
            v => Edit(x => x with { Latitude = v }), numeric: true);
        var lon = LocWidgets.Field(BusinessStrings.LocLongitude, d.Longitude,
            v => Edit(x => x with { Longitude = v }), numeric: true);
        Grid.SetColumn(lon, 2);
        coords.Children.Add(lat);
        coords.Children.Add(lon);
        p.Children.Add(coords);

        p.Children.Add(Ux.Divider());
        // The widget reads links through a getter on the current draft rather than this render's
        // copy. It calls RenderTab itself when rows are added or removed.
        p.Children.Add(LocWidgets.ManagedLinks(BusinessStrings.LocSocialLinks, LocationDraft.SocialLinkKeys,
            () => D.SocialLinks, m => Edit(x => x with { SocialLinks = m }), _addedLinks,
            BusinessStrings.LocAddLink, RenderTab));
    }

    // ---------------- tab: ordering ---------------------------------------

    private void OrderingTab(StackPanel p)
    {
        var d = D;
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.DineIn, d.DineIn, on => Toggle(x => x with { DineIn = on })));

        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.Delivery, d.Delivery, on => Toggle(x => x with { Delivery = on })));
        // ETA and scheduling fields exist only while their channel is on. Toggle rebuilds the tab
        // so they appear and disappear.
        if (d.Delivery)
        {
            p.Children.Add(LocWidgets.Field(BusinessStrings.EtaMinutes, d.DeliveryEta,
                v => Edit(x => x with { DeliveryEta = v }), numeric: true));
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.AllowScheduled, d.DeliveryScheduled,
                on => Toggle(x => x with { DeliveryScheduled = on })));
        }

        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.Pickup, d.Pickup, on => Toggle(x => x with { Pickup = on })));
        if (d.Pickup)
        {
            p.Children.Add(LocWidgets.Field(BusinessStrings.EtaMinutes, d.PickupEta,
                v => Edit(x => x with { PickupEta = v }), numeric: true));
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.AllowScheduled, d.PickupScheduled,
                on => Toggle(x => x with { PickupScheduled = on })));
        }

        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.WhatsappOrdering, d.WhatsappEnabled,
            on => Toggle(x => x with { WhatsappEnabled = on })));
        if (d.WhatsappEnabled)
            p.Children.Add(LocWidgets.Field(BusinessStrings.WhatsappNumber, d.WhatsappNumber,
                v => Edit(x => x with { WhatsappNumber = v })));

        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.Reviews, d.Reviews, on => Toggle(x => x with { Reviews = on })));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.CallWaiter, d.CallWaiter, on => Toggle(x => x with { CallWaiter = on })));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.OrderingDisabled, d.OrderingDisabled,
            on => Toggle(x => x with { OrderingDisabled = on })));
    }

    // ---------------- tab: web --------------------------------------------

    private void WebTab(StackPanel p)
    {
        var d = D;
        // Domain: upper-cased letters, digits and '-' only; anything else is dropped as typed.
        var domain = LocWidgets.Field(BusinessStrings.LocDomainName, d.DomainName, _ => { });
        if (FindTextBox(domain) is { } box)
            box.TextChanged += (_, _) =>
            {
                // For example, typing "my cafe!" becomes "MYCAFE": lowercase letters are
                // uppercased and the space and '!' are dropped.
                var clean = new string(box.Text.ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == '-').ToArray());
                // Writing the cleaned text raises TextChanged again. On that second pass the text
                // already matches, so the draft is updated exactly once, with the cleaned value.
                if (clean != box.Text)
                {
                    // The caret is clamped to the shorter text so it stays valid after characters
                    // are removed.
                    var caret = Math.Min(box.CaretIndex, clean.Length);
                    box.Text = clean;
                    box.CaretIndex = caret;
                }
                else Edit(x => x with { DomainName = clean });
            };
        p.Children.Add(domain);
        p.Children.Add(Ux.Muted(BusinessStrings.LocDomainHint));
        p.Children.Add(new Border { Height = 8 });

        p.Children.Add(Translatable(BusinessStrings.LocPageTitle, d.PageTitle, d.PageTitleTranslations,
            (b, t) => Edit(x => x with { PageTitle = b, PageTitleTranslations = t })));

        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocVisibility));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.ShowCategoryMenu, d.ShowCategoryMenu,
            on => Toggle(x => x with { ShowCategoryMenu = on })));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.ShowPausedItems, d.ShowPausedItems,
            on => Toggle(x => x with { ShowPausedItems = on })));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.ShowStoplistItems, d.ShowStoplistItems,
            on => Toggle(x => x with { ShowStoplistItems = on })));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocCookiesEnabled, d.CookiesEnabled,
            on => Toggle(x => x with { CookiesEnabled = on })));
        // Card layouts use their id as the display label. Fonts, corners and background modes
        // below get labels from LocWidgets.
        p.Children.Add(LocWidgets.Select(BusinessStrings.LocCardLayout, d.CardLayout,
            LocationDraft.CardLayouts.Select(c => (c, c)).ToList(), v => Edit(x => x with { CardLayout = v }), null));

        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocAppearance));
        var a = d.WebAppearance;
        p.Children.Add(LocWidgets.ColorField(BusinessStrings.LocAccentColor, a.AccentColor,
            v => Edit(x => x with { WebAppearance = x.WebAppearance with { AccentColor = v } })));
        p.Children.Add(LocWidgets.ColorField(BusinessStrings.LocPageBackground, a.PageBackground,
            v => Edit(x => x with { WebAppearance = x.WebAppearance with { PageBackground = v } })));
        p.Children.Add(LocWidgets.Select(BusinessStrings.LocFontFamily, a.FontFamily,
            LocationDraft.FontPresetIds.Select(f => (f, LocWidgets.FontLabel(f))).ToList(),
            v => Edit(x => x with { WebAppearance = x.WebAppearance with { FontFamily = v } }), null));
        p.Children.Add(LocWidgets.Select(BusinessStrings.LocCornerStyle, a.CornerStyle,
            LocationDraft.CornerStyles.Select(c => (c, LocWidgets.CornerLabel(c))).ToList(),
            v => Edit(x => x with { WebAppearance = x.WebAppearance with { CornerStyle = v } }), null));
        p.Children.Add(Translatable(BusinessStrings.LocWelcomeText, a.WelcomeText, a.WelcomeTextTranslations,
            (b, t) => Edit(x => x with { WebAppearance = x.WebAppearance with { WelcomeText = b, WelcomeTextTranslations = t } }),
            minLines: 2));

        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocImages));
        // Each block previews the current version for its kind from the draft, or the local bitmap
        // once an upload has happened.
        p.Children.Add(ImageBlock("hero", BusinessStrings.LocHeroImage, d.HeroImageVersion));
        p.Children.Add(ImageBlock("logo", BusinessStrings.LocLogoImage, d.LogoImageVersion));
        p.Children.Add(ImageBlock("background", BusinessStrings.LocBackgroundImage, d.BackgroundImageVersion));
        p.Children.Add(LocWidgets.Select(BusinessStrings.LocBackgroundDisplayMode, d.BackgroundDisplayMode,
            LocationDraft.BgDisplayModes.Select(m => (m, LocWidgets.BgModeLabel(m))).ToList(),
            v => Edit(x => x with { BackgroundDisplayMode = v }), null));
    }

    private FrameworkElement ImageBlock(string kind, string label, long? version)
    {
        // No version means no server image yet and no URL. Otherwise the URL points to the "large"
        // size of that version under the location's storage prefix.
        var url = version is { } v ? S.Images.LocationImageUrl(_loc.S3Prefix, kind, v, sizeKey: "large") : null;
        // There are two ways into the upload: the pick button opens the file picker, and the
        // second callback takes an image the widget already has, such as a dropped file.
        return LocWidgets.ImageField(label, url, _localImages.GetValueOrDefault(kind),
            _uploading.Contains(kind), () => PickImage(kind, label),
            picked => _ = UploadImageAsync(kind, label, picked),
            err => _home.Toast($"{label}: {err}"));
    }

    /// <summary>The TextBox inside a <see cref="LocWidgets.Field"/> control, found depth-first through
    /// nested panels.</summary>
    private static WTextBox? FindTextBox(DependencyObject root)
    {
        // Only Panel children are searched, so a TextBox wrapped in a Border or another non-Panel
        // container is not found and null is returned.
        if (root is WTextBox tb) return tb;
        if (root is Panel panel)
            foreach (var child in panel.Children.Cast<DependencyObject>())
                if (FindTextBox(child) is { } found) return found;
        return null;
    }

    // ---------------- tab: hours ------------------------------------------

    private void HoursTab(StackPanel p)
    {
        var d = D;
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.SpecifyHours, d.HoursEnabled,
            on => Toggle(x => x with { HoursEnabled = on, WorkingHours = on && x.WorkingHours.Count == 0 ? LocWidgets.DefaultHours() : x.WorkingHours })));
        if (d.HoursEnabled)
        {
            p.Children.Add(LocWidgets.WorkingHours(
                () => D.WorkingHours.Count == 0 ? LocWidgets.DefaultHours() : D.WorkingHours,
                h => Edit(x => x with { WorkingHours = h }), RenderTab));
        }

        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocScheduleExceptions, BusinessStrings.LocScheduleExceptionsHint));
        // Exceptions are listed regardless of the hours toggle. The widget rebuilds the tab when
        // rows change.
        p.Children.Add(LocWidgets.ScheduleExceptions(() => D.ScheduleExceptions,
            l => Edit(x => x with { ScheduleExceptions = l }), RenderTab));
    }

    // ---------------- tab: marketing --------------------------------------

    private void MarketingTab(StackPanel p)
    {
        var d = D;
        p.Children.Add(LocWidgets.ManagedLinks(BusinessStrings.LocTrackingCodes, LocationDraft.TrackingCodeKeys,
            () => D.TrackingCodes, m => Edit(x => x with { TrackingCodes = m }), _addedCodes,
            BusinessStrings.LocAddCode, RenderTab));
        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.MultiSelectChips(BusinessStrings.LocSharePlatforms,
            LocationDraft.SharePlatforms.Select(s => (s, LocWidgets.PlatformLabel(s))).ToList(),
            d.SharePlatformsSelected, pl => Toggle(x =>
            {
                var l = x.SharePlatformsSelected.ToList();
                // Flips membership: a platform that was present is removed; otherwise it is added.
                // The list is a copy, so the previous draft's selection stays as it was.
                if (!l.Remove(pl)) l.Add(pl);
                return x with { SharePlatformsSelected = l };
            })));
    }

    // ---------------- tab: integrations -----------------------------------

    private void IntegrationsTab(StackPanel p)
    {
        var d = D;

        // payments
        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocPayments));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocOnlinePayments, d.Payments.OnlineEnabled,
            on => Toggle(x => x with { Payments = x.Payments with { OnlineEnabled = on } })));
        // Providers are listed for the draft's current country. A country changed on the general
        // tab changes this list the next time the tab is built.
        foreach (var pr in PaymentProviders.ForCountry(d.Country))
        {
            var prov = pr;
            // A provider counts as connected when the draft's map has its id, which ApplyProvider
            // keeps up to date after server calls.
            var connected = d.Payments.Providers.ContainsKey(prov.Id);
            // An unconnected provider reads "not connected" when it is live and "not tested" when
            // it isn't.
            var status = Ux.Caption(connected ? BusinessStrings.LocConnected
                : prov.Live ? BusinessStrings.LocNotConnected : BusinessStrings.LocNotTested);
            if (connected) status.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Success.Brush");
            // These buttons call the server directly instead of editing the draft; each finishes
            // with its own toast.
            var act = connected
                ? Ux.Button(BusinessStrings.LocDisconnect, onClick: () => _ = DisconnectPaymentAsync(prov), kind: ButtonKind.Normal)
                : Ux.Button(BusinessStrings.LocConnect, onClick: () => _ = ConnectPaymentAsync(prov), kind: ButtonKind.Normal);
            if (connected) act.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            act.VerticalAlignment = VerticalAlignment.Center;
            var row = Ux.Split(Ux.Column(0, Ux.Text(prov.Name), status), act);
            row.Margin = new(0, 3, 0, 3);
            p.Children.Add(row);
        }

        // telegram shop
        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocTelegramShop));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocEnabled, d.Telegram.Enabled,
            on => Toggle(x => x with { Telegram = x.Telegram with { Enabled = on } })));
        // Bot credentials are only edited while the shop is on. Turning it off hides them but
        // keeps their values in the draft.
        if (d.Telegram.Enabled)
        {
            p.Children.Add(LocWidgets.Field(BusinessStrings.LocTelegramBotToken, d.Telegram.BotToken,
                v => Edit(x => x with { Telegram = x.Telegram with { BotToken = v } })));
            p.Children.Add(LocWidgets.Field(BusinessStrings.LocTelegramBotUsername, d.Telegram.BotUsername,
                v => Edit(x => x with { Telegram = x.Telegram with { BotUsername = v } })));
        }

        // kiosk
        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocKiosk));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocEnabled, d.Kiosk.Enabled,
            on => Toggle(x => x with { Kiosk = x.Kiosk with { Enabled = on } })));
        // Kiosk options follow the same rule: hidden while the kiosk is off, values kept.
        if (d.Kiosk.Enabled)
        {
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocKioskRequirePayment, d.Kiosk.RequirePayment,
                on => Toggle(x => x with { Kiosk = x.Kiosk with { RequirePayment = on } })));
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocKioskPayAtCounter, d.Kiosk.PayAtCounter,
                on => Toggle(x => x with { Kiosk = x.Kiosk with { PayAtCounter = on } })));
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocKioskAskName, d.Kiosk.AskName,
                on => Toggle(x => x with { Kiosk = x.Kiosk with { AskName = on } })));
            p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocKioskTipPrompt, d.Kiosk.TipPrompt,
                on => Toggle(x => x with { Kiosk = x.Kiosk with { TipPrompt = on } })));
            p.Children.Add(LocWidgets.Field(BusinessStrings.LocKioskIdleTimeout, d.Kiosk.IdleTimeoutSec,
                v => Edit(x => x with { Kiosk = x.Kiosk with { IdleTimeoutSec = v } }), numeric: true));
            p.Children.Add(LocWidgets.Field(BusinessStrings.LocKioskExitPin, d.Kiosk.ExitPin,
                v => Edit(x => x with { Kiosk = x.Kiosk with { ExitPin = v } })));
        }

        // marketplace opt-ins
        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocMarketplace));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocMpSupplierShop, d.Marketplace.SupplierShop,
            on => Toggle(x => x with { Marketplace = x.Marketplace with { SupplierShop = on } })));
        p.Children.Add(LocWidgets.ToggleRow(BusinessStrings.LocMpEmbedding, d.Marketplace.Embedding,
            on => Toggle(x => x with { Marketplace = x.Marketplace with { Embedding = on } })));

        // handoffs — the web admin performs these writes
        p.Children.Add(Ux.Divider());
        p.Children.Add(LocWidgets.SectionHeader(BusinessStrings.LocMoreIntegrations, BusinessStrings.LocMoreIntegrationsHint));
        var webUrl = $"{S.Brand.AdminWebBase.TrimEnd('/')}/{S.Locale}/locations";
        // Both handoff buttons open the same admin page; only their labels differ.
        foreach (var label in new[] { BusinessStrings.LocGoogleBusiness, BusinessStrings.LocAdMonitor })
        {
            var btn = Ux.Button(label, onClick: () => External.Open(webUrl), kind: ButtonKind.Normal);
            btn.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            btn.Margin = new(0, 0, 0, 6);
            p.Children.Add(btn);
        }
    }
}
