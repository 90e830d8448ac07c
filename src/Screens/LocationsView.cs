/*
 * Shows the session's location list merged with locally held optimistic states, and runs create,
 * edit, archive and restore through the session's LocationsRepo. Each action first records an
 * override and redraws, then calls the repository. On success it asks the session to reload the
 * locations. On failure it drops the override, and a failed save reopens the editor. Merged
 * discards an override once the reloaded row matches it or it grows older than the TTL. The view
 * listens to LocationsChanged only while it is loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using BrareTec.Locations;
using BrareTec.Screens.Locations;
using BrareTec.Session;
using BrareTec.Strings;
using BrareTec.Ui;
using Garvora.Core.Staff;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using Garvora.UI.Theme;

namespace BrareTec.Screens;

/// <summary>Stores tab: lists locations and creates, edits, archives and
/// restores them. Every mutation shows the list optimistically; the override
/// lapses on the confirm or after 120s.</summary>
public sealed class LocationsView : UserControl, IRefreshable
{
    /// <summary>
    /// 120000 ms is 120 s. Merged discards an override older than this even if the server row never
    /// came to match it.
    /// </summary>
    const long OverrideTtlMs = 120000;
    readonly HomeScreen _home;
    readonly DockPanel _root = new();
    /// <summary>Pending optimistic states keyed by location id; (info, atMs,
    /// temp) — temp = no server id yet.</summary>
    readonly Dictionary<string, (LocationInfo Info, long AtMs, bool Temp)> _overrides = new();

    public LocationsView(HomeScreen home)
    {
        _home = home;
        Content = _root;
        // Subscribing on Loaded and unsubscribing on Unloaded keeps a detached view from being
        // redrawn by session events.
        Loaded += (_, _) => S.LocationsChanged += OnLocations;
        Unloaded += (_, _) => S.LocationsChanged -= OnLocations;
        Render();
        Refresh();
    }

    BusinessSession S => _home.Session;

    /// <summary>
    /// Queues Render on the view's dispatcher so it runs on the UI thread, whatever thread raised
    /// the event.
    /// </summary>
    void OnLocations() => Dispatcher.BeginInvoke(Render);

    /// <summary>
    /// The returned task is discarded, so Refresh returns at once without waiting for the reload.
    /// </summary>
    public void Refresh() => S.RefreshLocationsAsync();

    void Render()
    {
        // Render rebuilds everything each time. The add button always sits on top, then the error
        // banner with a retry when LocationsError is set, then the list or an empty or loading
        // state.
        _root.Children.Clear();
        var c = Ux.Button("＋ " + BusinessStrings.AddLocation, "add-location", () => CreateAsync(), ButtonKind.Primary, true);
        c.HorizontalAlignment = HorizontalAlignment.Stretch;
        c.Margin = new Thickness(12, 8, 12, 8);
        DockPanel.SetDock(c, Dock.Top);
        _root.Children.Add(c);
        if (S.LocationsError is { } err)
        {
            var band = new StateBanner { Kind = StateBannerKind.Error, Text = err, Command = new RelayCommand(Refresh) };
            DockPanel.SetDock(band, Dock.Top);
            _root.Children.Add(band);
        }
        var list = Merged();
        // Loading takes precedence over the empty message while the session is still fetching.
        if (list.Count == 0)
        {
            // An honest empty: a non-manager and a failed load both end with
            // nothing to show, but for opposite reasons that need opposite words.
            _root.Children.Add(S.LocationsLoading
                ? new LoadingBox()
                : new EmptyState
                  {
                      Concept = "locations",
                      Title = S.LocationsEmptyReason == StaffLocationsEmpty.NonManager
                          ? UiStrings.StaffNoLocations
                          : BusinessStrings.NoLocations
                  });
            return;
        }
        var stack = new StackPanel { Margin = new Thickness(0, 0, 0, 24) };
        foreach (var loc in list) stack.Children.Add(LocationRow(loc));
        _root.Children.Add(new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }.TestId("locations-list"));
    }

    /// <summary>Fold rows + held optimistic states (create-first), minus
    /// overrides that have confirmed (row matches) or lapsed (TTL).</summary>
    List<LocationInfo> Merged()
    {
        var now = S.Env.NowMs();
        // Iterates over a copy because removing entries from the dictionary while enumerating it
        // would throw.
        foreach (var (id, o) in _overrides.ToList())
        {
            var row = S.Locations.FirstOrDefault(l => l.Id == id);
            // For example, an override stored at 1000 ms is removed at 122001 ms because 121000 >
            // 120000. A matching row removes it earlier.
            if (now - o.AtMs > OverrideTtlMs || (row != null && Same(row, o.Info))) _overrides.Remove(id);
        }
        // Server order is kept, and an overridden row replaces its server row in place.
        var list = S.Locations.Select(l => _overrides.TryGetValue(l.Id, out var o) ? o.Info : l).ToList();
        // Temporary creates that the server list does not yet contain are appended after the
        // server rows.
        list.AddRange(_overrides.Values.Where(o => o.Temp && S.Locations.All(l => l.Id != o.Info.Id)).Select(o => o.Info));
        return list;
    }

    /// <summary>
    /// DomainName is not compared, so an override that changes only the domain is never matched and
    /// lasts until the TTL.
    /// </summary>
    static bool Same(LocationInfo a, LocationInfo b) => a.DisplayName == b.DisplayName && a.Currency == b.Currency && a.Active == b.Active;

    UIElement LocationRow(LocationInfo loc)
    {
        var title = Ux.Text(loc.DisplayName, loc.Active ? "Garvora.Text.Body" : "Garvora.Text.Muted", bold: true);
        var sub = Ux.Caption(loc.Currency + (loc.Active ? "" : " · " + BusinessStrings.Archived));
        var inner = new Border { Padding = new Thickness(16, 12, 16, 12), Child = Ux.Column(2, title, sub), BorderThickness = new Thickness(0, 0, 0, 1) };
        inner.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        // The click handler captures the row as rendered, which may be the overridden version.
        var row = Ux.CardButton(inner, null, loc.DisplayName, () => EditAsync(loc));
        ((Border)row.Content).Padding = new Thickness(0);
        ((Border)row.Content).BorderThickness = new Thickness(0);
        return row;
    }

    void Override(LocationInfo info, bool isNew = false)
    {
        // Writing the same id again replaces the entry and restarts its TTL clock.
        _overrides[info.Id] = (info, S.Env.NowMs(), isNew);
        Render();
    }

    void DropOverride(string id)
    {
        _overrides.Remove(id);
        Render();
    }

    async Task CreateAsync()
    {
        // Falls back to "GEL" and "GE" when the account info or its defaults are null.
        var input = await NewLocationDialog.AskAsync(this,
            S.AccountInfo?.DefaultCurrency ?? "GEL", S.AccountInfo?.DefaultCountry ?? "GE");
        if (input is null) return;
        try
        {
            var (id, result) = await S.LocationsRepo.CreateLocationAsync(input.Name, input.Currency, input.Country, S.Life);
            if (result.Success)
                Override(new(id, input.Name, id.ToUpperInvariant(), input.Currency.Length > 0 ? input.Currency : "GEL", null, true), isNew: true);
            _home.ToastResult(result);
            // The reload is requested only on success. Nothing was overridden on failure, so
            // nothing needs dropping.
            if (result.Success) S.RefreshLocationsAsync();
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _home.Toast(ReadFailures.Text(ex)); }
    }

    async Task EditAsync(LocationInfo loc, LocationDraft? resumeOriginal = null, LocationDraft? resumeDraft = null)
    {
        // LocationEditor (UI-free) owns edit state and the load; this method
        // only stages seams for the acts that need them (save / archive /
        // restore through the optimistic override).
        var result = await LocationEditor.OpenAsync(_home, this, loc, resumeOriginal, resumeDraft);
        switch (result.Action)
        {
            // A save proceeds only when both Original and Draft are present. Any other result,
            // including a cancel, does nothing.
            case LocationEditorAction.Save when result.Original is { } original && result.Draft is { } effective:
                await SaveAsync(loc, original, effective);
                break;
            case LocationEditorAction.Archive: await SetActiveAsync(loc, false); break;
            case LocationEditorAction.Restore: await SetActiveAsync(loc, true); break;
        }
    }

    /// <summary>Diff by value, optimistic, send. Failure reopens the form
    /// holding the user's edits.</summary>
    async Task SaveAsync(LocationInfo loc, LocationDraft original, LocationDraft draft)
    {
        var diff = LocationCodec.Diff(original, draft);
        // An empty diff sends no request but still confirms with the saved toast.
        if (diff.Count == 0) { _home.Toast(BusinessStrings.SavedToast); return; }
        // Blank draft fields keep the current values. Others are trimmed, and the domain is
        // upper-cased.
        Override(loc with
        {
            DisplayName = string.IsNullOrWhiteSpace(draft.Name) ? loc.DisplayName : draft.Name.Trim(),
            Currency = string.IsNullOrWhiteSpace(draft.Currency) ? loc.Currency : draft.Currency.Trim(),
            DomainName = string.IsNullOrWhiteSpace(draft.DomainName) ? loc.DomainName : draft.DomainName.Trim().ToUpperInvariant()
        });
        bool ok;
        try
        {
            var result = await S.LocationsRepo.SaveLocationAsync(loc.Id, diff, S.Life);
            _home.ToastResult(result);
            ok = result.Success;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { _home.Toast(ReadFailures.Text(ex)); ok = false; }
        // On success the override stays until the refreshed row matches it or the TTL lapses.
        if (ok) S.RefreshLocationsAsync();
        else
        {
            DropOverride(loc.Id);
            // Reopens the editor with the same original and draft so the user's edits survive.
            // Each further failure repeats this cycle.
            await EditAsync(loc, original, draft);
        }
    }

    async Task SetActiveAsync(LocationInfo loc, bool active)
    {
        // The archived or restored state shows at once and is dropped again on a failed result or
        // an exception.
        Override(loc with { Active = active });
        try
        {
            var result = active
                ? await S.LocationsRepo.RestoreLocationAsync(loc.Id, S.Life)
                : await S.LocationsRepo.ArchiveLocationAsync(loc.Id, S.Life);
            _home.ToastResult(result);
            if (result.Success) S.RefreshLocationsAsync();
            else DropOverride(loc.Id);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _home.Toast(ReadFailures.Text(ex));
            DropOverride(loc.Id);
        }
    }

}
