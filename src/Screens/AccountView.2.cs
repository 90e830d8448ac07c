/*
 * Builds the account screen as one column inside a scroll viewer, and rebuilds that column from
 * scratch on every Render call. Refresh starts an account load, and the load runs its callback for
 * each snapshot it reports. Each snapshot is passed to the UI thread, stored along with any
 * failure text, and followed by a full re-render. The language, theme and density controls read
 * and write the window's UI preferences and apply them at once. The top-up and subscribe buttons
 * ask the account service for a subscription URL and open it externally, and the contour radio
 * buttons write straight into the auth contour preferences.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Contour;
using BrareTec.Account;
using BrareTec.Session;
using BrareTec.Data;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Storage;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;
using Garvora.UI.Theme;
using BrareTec.Screens.Devices;

namespace BrareTec.Screens;
/// <summary>
/// <para> Account: profile · balance · top-up · plans · contour. </para>
/// <para> Аккаунт: профиль · баланс · пополнение · тарифы · контур. </para>
/// </summary>
public sealed class AccountView : UserControl, IRefreshable
{
    private readonly HomeScreen _home;
    /// <summary>
    /// The only content host. Render clears and refills it, so any control taken from it is stale
    /// after the next render.
    /// </summary>
    private readonly StackPanel _col = new StackPanel { Margin = new Thickness(20, 12, 20, 24), MaxWidth = 680, HorizontalAlignment = HorizontalAlignment.Left };
    /// <summary>
    /// Last loaded snapshot value. Null until a load delivers one, and Render then falls back to
    /// session fields and the free plan.
    /// </summary>
    private AccountInfo? _account;
    /// <summary>
    /// Failure text shown as an error banner above the profile card. Null hides the banner.
    /// </summary>
    private string? _error;

    public AccountView(HomeScreen home)
    {
        _home = home;
        Content = new ScrollViewer { Content = _col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Render runs before the load starts, so the screen shows session-based placeholders until
        // the first snapshot arrives.
        Render();
        Refresh();
    }

    private BusinessSession S => _home.Session;
    /// <summary>
    /// The task is discarded. LoadAsync catches its own exceptions, so nothing is lost unobserved.
    /// </summary>
    public void Refresh() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            // The callback can touch _col only on the UI thread, hence Dispatcher.Invoke. S.Life
            // cancels the load, and that cancellation is swallowed below.
            await S.Account.LoadAsync(snap => Dispatcher.Invoke(() =>
            {
                _account = snap.Value;
                // A snapshot without a failure sets _error back to null, so a successful reload
                // removes an earlier banner.
                _error = snap.Failure is { } failure ? ReadFailures.Text(failure) : null;
                Render();
            }), S.Life);
        }
        catch (System.OperationCanceledException) { }
        catch (System.Exception ex) { _error = ReadFailures.Text(ex); Render(); }
    }

    private void Render()
    {
        // Every render creates fresh controls and handlers, and the old ones are dropped together
        // with their subscriptions.
        _col.Children.Clear();
        var account = _account;

        // Offline / failed-fetch notice above the PROFILE card.
        if (_error != null)
            _col.Children.Add(new StateBanner { Kind = StateBannerKind.Error, Text = _error, Command = new RelayCommand(Refresh) });

        // Profile
        {
            // Title fallback chain. With no account, no session name and session email "a@b", the
            // title is "a@b". If every source is null it is "—".
            var profile = Ux.Column(2, Ux.Text(account?.Name ?? account?.Email ?? S.MyName ?? S.MyEmail ?? "—", "Garvora.Text.Title", bold: true));
            // The email line is added whenever an email exists, even when the title already shows
            // it.
            if ((account?.Email ?? S.MyEmail) is { } e) profile.Children.Add(Ux.Muted(e));
            // The role line appears only for a non-empty role, so an empty string adds nothing.
            if ((account?.Role ?? S.Role) is { Length: > 0 } role)
                profile.Children.Add(Ux.Muted(BusinessStrings.Role + ": " + role));
            _col.Children.Add(Card(profile));
        }

        // Interface language (4.1)
        var current = GarvoraLanguage.Current;
        var langRow = Ux.Wrap();
        // Three fixed chips. The one whose code equals the current language is marked selected.
        foreach (var (code, label) in new (string code, string label)[] {
            ("en", "English"), ("ru", "Русский"), ("ka", "ქართული") })
            langRow.Children.Add(Ux.Chip(label, current == code, $"lang-{code}", () => SetLanguage(code)));
        var uiPrefs = _home.Window.UiPreferences.Load();
        var langPick = new ComboBox { MinWidth = 260, Margin = new Thickness(0, 4, 0, 8), HorizontalAlignment = HorizontalAlignment.Left };
        langPick.Items.Add(new ComboBoxItem { Content = UiStrings.LanguageSystem, Tag = null });
        foreach (var l in GarvoraLanguages.All)
            langPick.Items.Add(new ComboBoxItem { Content = l.Name, Tag = l.Code });
        // Index 0 is the "system" item, so list positions are shifted by one. A stored code
        // missing from the list gives FindIndex -1, which lands back on index 0.
        langPick.SelectedIndex = uiPrefs.Language is null ? 0 : System.Array.FindIndex(GarvoraLanguages.All, l => l.Code == uiPrefs.Language) + 1;
        // Subscribed after the initial selection, so building the screen never writes preferences.
        // Picking "system" passes a null Tag and clears the explicit language.
        langPick.SelectionChanged += (_, _) => SetLanguage((langPick.SelectedItem as ComboBoxItem)?.Tag as string);
        // Theme + density pickers sit inline with the language row: appearance is a
        // preference, so it belongs in this card, not in a separate one below.
        var theme = Combo(new[] { UiStrings.ThemeSystem, UiStrings.ThemeLight, UiStrings.ThemeDark }, (int)uiPrefs.Theme);
        // The enum values are used directly as combo indexes. Combo clamps them into range.
        var size = Combo(new[] { UiStrings.SizeNormal, UiStrings.SizeLarger }, (int)uiPrefs.Density);
        void Apply()
        {
            // Preferences are reloaded instead of reusing uiPrefs, so a language saved since this
            // render is kept. Max(0, …) turns a -1 "no selection" into the first choice.
            var updated = _home.Window.UiPreferences.Load() with
            {
                Theme = (ThemeChoice)System.Math.Max(0, theme.SelectedIndex),
                Density = (UiDensity)System.Math.Max(0, size.SelectedIndex),
            };
            _home.Window.UiPreferences.Save(updated);
            GarvoraTheme.Apply(updated);
        }
        // Both combos share Apply, so changing either one saves and applies theme and density
        // together.
        theme.SelectionChanged += (_, _) => Apply();
        size.SelectionChanged += (_, _) => Apply();
        _col.Children.Add(Card(Ux.Column(6,
            Ux.Text(BusinessStrings.Language, "Garvora.Text.Body", bold: true),
            langRow, langPick,
            Ux.Caption(UiStrings.LanguageHint),
            Ux.Text(UiStrings.ThemeTitle, "Garvora.Text.Body", bold: true), theme,
            Ux.Text(UiStrings.SizeTitle, "Garvora.Text.Body", bold: true), size)));

        // Connect a device.
        Button deviceLaunch = Ux.Button(ConnectDeviceStrings.PageTitle, "account-connect-device",
            () => _home.Window.Push(new ConnectDeviceScreen(_home, null), "connect-device"));
        deviceLaunch.HorizontalAlignment = HorizontalAlignment.Left;
        _col.Children.Add(Card(Ux.Column(6,
            Ux.Text(ConnectDeviceStrings.PageTitle, "Garvora.Text.Body", bold: true),
            Ux.Caption(ConnectDeviceStrings.SectionDescription),
            deviceLaunch)));

        // Balance + top-up 6.5
        var bal = Ux.Column(4, Ux.Text(BusinessStrings.Balance, "Garvora.Text.Body", bold: true));
        // BalanceLines is given the account even when it is null, and adds one headline per
        // returned line.
        foreach (var line in AccountFormat.BalanceLines(account))
            bal.Children.Add(Ux.Text(line, "Garvora.Text.Headline"));
        // No plan id is passed, so the subscription URL is requested without a plan.
        var topUp = Ux.Button("↗ " + BusinessStrings.TopUp, "top-up", () => OpenSubscriptionAsync());
        topUp.HorizontalAlignment = HorizontalAlignment.Left;
        bal.Children.Add(topUp);
        _col.Children.Add(Card(bal));

        // Current plan
        _col.Children.Add(Card(Ux.Column(4,
            Ux.Caption(BusinessStrings.CurrentPlan),
            Ux.Text(account == null ? BusinessStrings.PlanFree : AccountFormat.PlanName(account.CurrentPlan, BusinessStrings.PlanFree),
                "Garvora.Text.Title", bold: true))));

        // Plans
        _col.Children.Add(Ux.Text(BusinessStrings.ChangePlan, "Garvora.Text.Title", bold: true));
        var hint = Ux.Caption(BusinessStrings.OpenInBrowser);
        hint.Margin = new Thickness(0, 0, 0, 8);
        _col.Children.Add(hint);
        foreach (var plan in Tariffs.Plans)
            _col.Children.Add(PlanCard(plan, account?.CurrentPlan));

        // Connectivity contour 5.2
        _col.Children.Add(ContourSection());

        // The null test id leaves this button without one, unlike the neighbouring buttons.
        Button switchMode = Ux.Button(BusinessStrings.ModeSwitchMode, null, () => _home.Window.SwitchModeAsync());
        switchMode.HorizontalAlignment = HorizontalAlignment.Left;
        switchMode.Margin = new Thickness(0, 8, 0, 8);
        _col.Children.Add(switchMode);
        // Sign-out goes through a confirmation dialog first; see SignOutAsync.
        Button signOut = Ux.Button(BusinessStrings.SignOut, "sign-out", () => _ = SignOutAsync(), ButtonKind.Danger);
        signOut.HorizontalAlignment = HorizontalAlignment.Right;
        _col.Children.Add(signOut);
        // Brand footer (6.7): product/version/domain under the sign-out.
        _col.Children.Add(Ux.Caption("Garvora Admin " + Program.Version + " · " + S.Brand.Domain));
    }

    /// <summary>
    /// Saves the chosen language (null means follow the system), applies it with the current theme
    /// settings, and asks the window to show its current screen again.
    /// </summary>
    private void SetLanguage(string? code)
    {
        var prefs = _home.Window.UiPreferences.Load();
        // Re-picking the same language returns early, so nothing is saved and the screen is not
        // reshown.
        if (prefs.Language == code) return;
        var next = prefs with { Language = code };
        _home.Window.UiPreferences.Save(next);
        GarvoraTheme.Apply(next);
        // The returned task is not awaited.
        _home.Window.ShowCurrentAsync();
    }

    private async Task OpenSubscriptionAsync(string? planId = null)
    {
        try
        {
            // The URL depends on the session locale and the optional plan id, and S.Life can
            // cancel the request. Any failure other than cancellation becomes a toast.
            External.Open(await S.Account.SubscriptionUrlAsync(S.Locale, planId, S.Life));
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            _home.Toast(ReadFailures.Text(ex));
        }
    }

    private async Task SignOutAsync()
    {
        // Only the primary, destructive choice yields true. Cancel or closing the dialog leaves
        // the session signed in.
        var ok = await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
        {
            Title = BusinessStrings.SignOut,
            PrimaryText = BusinessStrings.SignOut,
            SecondaryText = BusinessStrings.Cancel,
            IsDestructive = true,
        });
        if (ok) await _home.Window.SignOutAsync();
    }

    private UIElement PlanCard(Tariff plan, string? currentPlan)
    {
        // The action picks the extras. Current adds a green pill and a tinted background,
        // Subscribe adds a button, and any other action adds neither.
        var action = AccountFormat.ActionFor(plan, currentPlan);
        var body = Ux.Column(6, Ux.Split(
            Ux.Text(plan.Name, "Garvora.Text.Body", bold: true),
            Ux.Text(AccountFormat.PlanPrice(plan, BusinessStrings.PlanFree, BusinessStrings.PerMonth), "Garvora.Text.Body", bold: true)));
        foreach (var f in plan.Features)
            body.Children.Add(Ux.Caption("• " + f));
        if (action == PlanAction.Current)
            body.Children.Add(Ux.Pill(BusinessStrings.CurrentPlan, 0x16A34Au));
        else if (action == PlanAction.Subscribe)
        {
            var subscribe = Ux.Button("↗ " + BusinessStrings.Subscribe, "subscribe-" + plan.Id,
                () => _ = OpenSubscriptionAsync(plan.Id), ButtonKind.Primary);
            subscribe.HorizontalAlignment = HorizontalAlignment.Right;
            body.Children.Add(subscribe);
        }
        var card = Card(body);
        card.Margin = new Thickness(0, 0, 0, 8);
        // Same green as the pill, at 10% opacity.
        if (action == PlanAction.Current) card.Background = Ux.Rgb(0x16A34Au, 0.10);
        return card;
    }

    private UIElement ContourSection()
    {
        var panel = Ux.Column(4,
            Ux.Divider(),
            Ux.Text(BusinessDeviceStrings.ContourTitle, "Garvora.Text.Body", bold: true));
        // This one preferences object is read for the initial checks and written by every handler
        // below.
        var prefs = S.Auth.Contour;
        foreach (var (mode, label, testId) in new (ContourMode mode, string label, string testId)[]
        {
            (ContourMode.Auto,     BusinessDeviceStrings.ContourAuto,          "contour-mode-auto"),
            (ContourMode.Aws,      BusinessDeviceStrings.ContourInternational, "contour-mode-aws"),
            (ContourMode.Yandex,   BusinessDeviceStrings.ContourRussia,        "contour-mode-yc"),
        })
        {
            // The shared GroupName makes the three buttons mutually exclusive. IsChecked is set
            // before the handler is attached, so building the list does not fire it.
            var rb = new RadioButton
            {
                Content = label,
                GroupName = "contour",
                IsChecked = prefs.Mode == mode,
                MinHeight = 48,
                VerticalContentAlignment = VerticalAlignment.Center,
            }.TestId(testId);
            rb.Checked += (_, _) =>
            {
                // Guards against re-selecting the mode already stored, which would otherwise clear
                // the sticky choice and the domain for no change.
                if (prefs.Mode == mode) return;
                prefs.SetMode(mode);
                // 6.6 caveat #3: an old Aws sticky must not survive a switch to Yandex.
                prefs.ClearSticky();
                // Re-resolve the contour immediately, don't wait for restart.
                prefs.SetBrandDomain(null);
            };
            panel.Children.Add(rb);
        }
        panel.Children.Add(Ux.Caption(BusinessDeviceStrings.ContourHint));
        panel.Margin = new Thickness(0, 4, 0, 12);
        return panel;
    }

    /// <summary>
    /// Background and border are resource references, so they follow later theme applies without a
    /// re-render.
    /// </summary>
    private static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1),
        };
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return card;
    }

    private static ComboBox Combo(string[] items, int selected)
    {
        var c = new ComboBox { MinWidth = 260, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var item in items) c.Items.Add(item);
        // The clamp keeps a stored value in range. With two items, 5 becomes 1 and -3 becomes 0.
        c.SelectedIndex = System.Math.Clamp(selected, 0, items.Length - 1);
        return c;
    }
}
