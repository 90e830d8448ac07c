/*
 * Builds the account screen as one vertical stack inside a scroll viewer and rebuilds that whole
 * stack from scratch on every Render. The constructor renders once from session fallbacks, then
 * Refresh starts an async load. Each load snapshot is marshalled to the UI thread, stored in
 * _account and _error, and re-rendered. Buttons hand work to the home window (pushing screens,
 * switching mode, signing out) or to the account service, whose subscription URL is opened
 * externally. Theme and size choices are saved and applied to the live theme, while contour
 * choices write straight to the auth contour preferences.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Garvora.Auth.Contour;
using Garvora.Auth.UI.Account;
using BrareTec.Account;
using BrareTec.Data;
using BrareTec.Screens.Devices;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Storage;
using Garvora.UI.Controls;
using Garvora.UI.Preferences;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace BrareTec.Screens;

/// <summary>The account screen: who you are, language/theme/size, the connected device, the top-up +
/// plan balance, the tariffs, the server contour, the mode switch, sign out, and account deletion.</summary>
public sealed class AccountView : UserControl, IRefreshable
{
    private readonly HomeScreen _home;
    /// <summary>
    /// Holds every rendered element; Render clears and refills it, so anything added from outside
    /// Render is lost on the next re-render.
    /// </summary>
    private readonly StackPanel _col = new() { Margin = new Thickness(20, 12, 20, 24), MaxWidth = 680, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
    /// <summary>
    /// Stays null until the first snapshot arrives, so Render falls back to session values such as
    /// S.MyName and S.MyEmail.
    /// </summary>
    private AccountInfo? _account;
    private string? _error;

    public AccountView(HomeScreen home)
    {
        _home = home;
        Content = new ScrollViewer { Content = _col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // Rendering before the load starts shows fallback content at once; the load then
        // re-renders as snapshots come in.
        Render();
        Refresh();
    }

    private Session.BusinessSession S => _home.Session;
    /// <summary>
    /// The task is discarded, so callers never wait; LoadAsync catches its own failures except
    /// cancellation through S.Life.
    /// </summary>
    public void Refresh() => _ = LoadAsync();

    private async Task LoadAsync()
    {
        try
        {
            await S.Account.LoadAsync(snap =>
            {
                // Every snapshot replaces both fields, so a successful snapshot after a failed one
                // sets _error to null and removes the warning banner.
                Dispatcher.Invoke(() => { _account = snap.Value; _error = snap.Failure is { } f ? ReadFailures.Text(f) : null; Render(); });
            }, S.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // A thrown failure leaves _account untouched, so previously loaded data stays on
            // screen under the warning.
            _error = ReadFailures.Text(e);
            Render();
        }
    }

    private void Render()
    {
        _col.Children.Clear();
        var account = _account;

        // Language picker
        _col.Children.Add(LanguageRow(() => _home.Window.ShowCurrentAsync()));

        // The banner's command calls Refresh, which starts another full load.
        if (_error is not null)
            _col.Children.Add(new StateBanner { Kind = StateBannerKind.Warning, Text = _error, Command = new RelayCommand(Refresh) });

        // Identity.
        var identity = Ux.Column(2,
            Ux.Text(account?.Name ?? account?.Email ?? S.MyName ?? S.MyEmail ?? "—", "Garvora.Text.Title", bold: true));
        // Shown only when some email exists; for example, with no account yet and S.MyEmail set,
        // the session email appears under the title.
        if ((account?.Email ?? S.MyEmail) is { } email) identity.Children.Add(Ux.Muted(email));
        // The length pattern excludes both null and empty roles, so no bare "Role: " line is
        // shown.
        if ((account?.Role ?? S.Role) is { Length: > 0 } role) identity.Children.Add(Ux.Muted(BusinessStrings.Role + ": " + role));
        _col.Children.Add(Card(identity));

        // Preferences are reloaded on every render, so the combos always start from the stored
        // values.
        var pref = _home.Window.UiPreferences.Load();
        // The combo index is the enum's integer value in both directions, so the item order must
        // match the ThemeChoice and UiDensity numbering.
        var theme = Combo([UiStrings.ThemeSystem, UiStrings.ThemeLight, UiStrings.ThemeDark], (int)pref.Theme);
        var size = Combo([UiStrings.SizeNormal, UiStrings.SizeLarger], (int)pref.Density);
        // Both handlers read both combos, so changing one also saves the other's current value.
        // Math.Max maps an index of -1 (no selection) to the first option. The handlers are
        // attached after Combo sets SelectedIndex, so the initial selection does not trigger a
        // save.
        theme.SelectionChanged += (_, _) => ApplyViewPreferences(_home.Window.UiPreferences, (ThemeChoice)Math.Max(0, theme.SelectedIndex), (UiDensity)Math.Max(0, size.SelectedIndex));
        size.SelectionChanged += (_, _) => ApplyViewPreferences(_home.Window.UiPreferences, (ThemeChoice)Math.Max(0, theme.SelectedIndex), (UiDensity)Math.Max(0, size.SelectedIndex));
        _col.Children.Add(Card(Ux.Column(6,
            Ux.Text(UiStrings.ThemeTitle, "Garvora.Text.Body", bold: true), theme,
            Ux.Text(UiStrings.SizeTitle, "Garvora.Text.Body", bold: true), size)));

        // Each click pushes a new ConnectDeviceScreen instance.
        var connect = Ux.Button(ConnectDeviceStrings.PageTitle, "account-connect-device", () => _home.Window.Push(new ConnectDeviceScreen(_home), "connect-device"), ButtonKind.Normal, true);
        connect.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _col.Children.Add(Card(Ux.Column(6,
            Ux.Text(ConnectDeviceStrings.PageTitle, "Garvora.Text.Body", bold: true),
            Ux.Caption(ConnectDeviceStrings.SectionDescription),
            connect)));

        // Top-up & plan balance.
        var balanceLines = AccountFormat.BalanceLines(account);
        var balanceCol = Ux.Column(4, Ux.Text(BusinessStrings.Balance, "Garvora.Text.Body", bold: true));
        // Adds one headline per line from BalanceLines; an empty result leaves just the title and
        // the button.
        foreach (var line in balanceLines) balanceCol.Children.Add(Ux.Text(line, "Garvora.Text.Headline", wrap: true));
        // Passes no plan id, so the subscription URL is requested without a specific plan.
        var topUp = Ux.Button("↗ " + BusinessStrings.TopUp, "top-up", () => _ = OpenSubscriptionAsync(), ButtonKind.Normal, true);
        topUp.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        balanceCol.Children.Add(topUp);
        _col.Children.Add(Card(balanceCol));

        _col.Children.Add(Card(Ux.Column(4, Ux.Caption(BusinessStrings.CurrentPlan),
            Ux.Text(account is null ? BusinessStrings.PlanFree : AccountFormat.PlanName(account.CurrentPlan, BusinessStrings.PlanFree), "Garvora.Text.Title", bold: true))));

        // Connect a setup + connect this computer's plan.
        AccountBlocks.AddSetupAndPlan(_col, _home.Window, S, account?.CurrentPlan);

        // Tariffs.
        _col.Children.Add(Ux.Text(BusinessStrings.ChangePlan, "Garvora.Text.Title", bold: true));
        var open = Ux.Caption(BusinessStrings.OpenInBrowser);
        open.Margin = new Thickness(0, 0, 0, 8);
        _col.Children.Add(open);
        // Each tariff gets its own card, compared against the current plan to choose its pill or
        // button.
        foreach (var plan in Tariffs.Plans) _col.Children.Add(PlanCard(plan, account?.CurrentPlan));

        // Contour card.
        _col.Children.Add(ContourSection());

        // Mode switch.
        var mode = Ux.Button(BusinessStrings.ModeSwitchMode, null, () => _ = _home.Window.SwitchModeAsync(), ButtonKind.Normal, true);
        mode.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        mode.Margin = new Thickness(0, 8, 0, 8);
        _col.Children.Add(mode);

        var signOut = Ux.Button(BusinessStrings.SignOut, "sign-out", () => _ = SignOutAsync(), ButtonKind.Danger, true);
        signOut.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        _col.Children.Add(signOut);

        // Account deletion
        var deletion = _home.Window.CreateDeletionSection();
        deletion.Margin = new Thickness(0, 12, 0, 0);
        _col.Children.Add(deletion);

        // Footer with the program version and the session brand's domain.
        _col.Children.Add(Ux.Caption("Garvora Admin " + Program.Version + " · " + S.Brand.Domain));
    }

    /// <summary>The language menu button as a full-width row. The caller re-renders.</summary>
    internal static LanguageMenuButton LanguageRow(Action rebuild)
    {
        var button = new LanguageMenuButton { IsRow = true, HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch, Margin = new Thickness(0, 0, 0, 12) };
        // The handler only calls rebuild; here Render passes ShowCurrentAsync on the home window.
        button.LanguageChosen += (_, _) => rebuild();
        return button;
    }

    /// <summary>Apply + persist theme and density.</summary>
    internal static void ApplyViewPreferences(UiPreferencesStore store, ThemeChoice theme, UiDensity density)
    {
        // Load-then-with keeps every other stored field; the live theme is updated the same way,
        // so both keep their other settings.
        store.Save(store.Load() with { Theme = theme, Density = density });
        GarvoraTheme.Apply(GarvoraTheme.Preferences with { Theme = theme, Density = density });
    }

    private async Task OpenSubscriptionAsync(string? planId = null)
    {
        // Failures go to a toast rather than the screen banner, because this is a one-off action
        // and not the page load.
        try { External.Open(await S.Account.SubscriptionUrlAsync(S.Locale, planId, S.Life)); }
        catch (Exception e) when (e is not OperationCanceledException) { _home.Toast(ReadFailures.Text(e)); }
    }

    private async Task SignOutAsync()
    {
        var confirm = await GarvoraDialogs.ShowAsync(this,
            new GarvoraDialog { Title = BusinessStrings.SignOut, PrimaryText = BusinessStrings.SignOut, SecondaryText = BusinessStrings.Cancel, IsDestructive = true });
        // Signing out happens only when the primary button confirms the dialog.
        if (confirm) await _home.Window.SignOutAsync();
    }

    private UIElement PlanCard(Tariff plan, string? currentPlan)
    {
        var action = AccountFormat.ActionFor(plan, currentPlan);
        var header = Ux.Split(Ux.Text(plan.Name, "Garvora.Text.Body", bold: true), Ux.Text(AccountFormat.PlanPrice(plan, BusinessStrings.PlanFree, BusinessStrings.PerMonth), "Garvora.Text.Body", bold: true));
        var content = Ux.Column(6, header);
        foreach (var feature in plan.Features) content.Children.Add(Ux.Caption("• " + feature));
        // Any other PlanAction value adds neither a pill nor a button, leaving only the name,
        // price and features.
        switch (action)
        {
            case PlanAction.Current:
                content.Children.Add(Ux.Pill(BusinessStrings.CurrentPlan, 0x16A34Au));
                break;
            case PlanAction.Subscribe:
                var subscribeButton = Ux.Button("↗ " + BusinessStrings.Subscribe, "subscribe-" + plan.Id, () => _ = OpenSubscriptionAsync(plan.Id), ButtonKind.Primary, true);
                subscribeButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
                content.Children.Add(subscribeButton);
                break;
        }

        var card = Card(content);
        card.Margin = new Thickness(0, 0, 0, 8);
        // Uses the same colour value as the current-plan pill at 0.1 opacity, so the current
        // plan's card stands out.
        if (action == PlanAction.Current) card.Background = Ux.Rgb(0x16A34Au, 0.1);
        return card;
    }

    private UIElement ContourSection()
    {
        var prefs = S.Auth.Contour;
        var column = Ux.Column(4, Ux.Divider(), Ux.Text(BusinessDeviceStrings.ContourTitle, "Garvora.Text.Body", bold: true));
        (ContourMode Mode, string Label, string Id)[] modes =
        [
            (ContourMode.Auto, BusinessDeviceStrings.ContourAuto, "contour-mode-auto"),
            (ContourMode.International, BusinessDeviceStrings.ContourInternational, "contour-mode-aws"),
            (ContourMode.Russia, BusinessDeviceStrings.ContourRussia, "contour-mode-yc"),
        ];
        // The shared GroupName makes the three buttons mutually exclusive, so checking one
        // unchecks the others.
        foreach (var (mode, label, id) in modes)
        {
            var button = new RadioButton
            {
                Content = label,
                GroupName = "contour",
                IsChecked = prefs.Mode == mode,
                MinHeight = Ux.Touch,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            }.TestId(id);
            button.Checked += (_, _) =>
            {
                // IsChecked is set in the initializer before this handler is attached, so the
                // initial state never fires it. The guard still skips rewriting preferences when
                // the chosen mode is already the stored one.
                if (prefs.Mode == mode) return;
                // Changing the mode also clears the sticky state and the brand domain in the same
                // step.
                prefs.SetMode(mode);
                prefs.ClearSticky();
                prefs.SetBrandDomain(null);
            };
            column.Children.Add(button);
        }
        column.Children.Add(Ux.Caption(BusinessDeviceStrings.ContourHint));
        column.Margin = new Thickness(0, 4, 0, 12);
        return column;
    }

    private static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content, CornerRadius = new CornerRadius(10), Padding = new Thickness(16), Margin = new Thickness(0, 0, 0, 12),
            BorderThickness = new Thickness(1),
        };
        // Resource references rather than fixed brushes let a theme change recolour existing cards
        // without a re-render.
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        card.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        return card;
    }

    private static ComboBox Combo(string[] items, int selected)
    {
        var combo = new ComboBox { MinWidth = 260, Margin = new Thickness(0, 0, 0, 6), HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        foreach (var item in items) combo.Items.Add(item);
        // Clamping keeps an out-of-range stored value valid; for example, stored index 5 with two
        // items selects index 1.
        combo.SelectedIndex = Math.Clamp(selected, 0, items.Length - 1);
        return combo;
    }
}
