/*
 * Edits one location's delivery behaviour as a draft and saves only the difference from the last
 * loaded or saved state, while zone switches are written at once, one zone at a time. OpenAsync
 * builds the dialog, renders a loading state and starts LoadAsync. Each profile snapshot then goes
 * through Adopt on the UI thread, which sets the view, the saved base and, when nothing is
 * unsaved, the draft and field texts. Every user edit goes through Update, and Render rebuilds the
 * whole body from _view, _draft and the zone state, so the UI always follows these fields rather
 * than control state. Saving needs a network load and no bad field text, and closing with unsaved
 * changes goes through AskDiscardAsync. Zone toggles change the view optimistically, reread the
 * profile, write a planned patch and show an undo bar for eight seconds.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows.Controls;
using BrareTec.Data;
using BrareTec.Delivery;
using BrareTec.Locations;
using BrareTec.Session;
using BrareTec.Ui;
using Garvora.Core.Support;
using Garvora.Orders.Logic;
using Garvora.UI.Controls;
using static BrareTec.Ui.Ux;

namespace BrareTec.Screens.Locations;

/** Точка → настройки доставки: общие настройки доставки, зоны и тариф. */
public sealed class DeliverySettingsDialog
{
    private readonly BusinessSession _s;
    private readonly LocationInfo _loc;
    private readonly DeliverySettingsText _t;
    /// <summary>
    /// _dialog hosts _body inside a scroll viewer; Render only replaces _body's children, so the
    /// dialog and its buttons persist across rebuilds.
    /// </summary>
    private readonly GarvoraDialog _dialog;
    private readonly StackPanel _body;

    /// Что пришло из профиля; null — ещё не загружено.
    private DeliveryConfigView? _view;
    /// Последний сохранённый (или загруженный) черновик — база патча.
    private DeliveryBehaviorDraft _saved = new(false, null, false, null, "off", "optional");
    /// <summary>
    /// _draft is what the controls show and edit; Dirty and CanSave compare it with _saved, and
    /// both start from the same defaults so a fresh dialog is not dirty.
    /// </summary>
    private DeliveryBehaviorDraft _draft = new(false, null, false, null, "off", "optional");
    /// Профиль получен из сети; до этого сохранять нельзя.
    private bool _loadedFromNetwork;
    /// <summary>
    /// _loadFailed shows the retry banner only while no network load has succeeded; a later failed
    /// snapshot after a success does not bring it back.
    /// </summary>
    private bool _loadFailed;
    /// <summary>
    /// _saving disables every behaviour control and the primary button, and lets the dialog close
    /// without the discard question.
    /// </summary>
    private bool _saving;
    /// <summary>
    /// _saveError keeps the not-saved banner visible until the next edit through Update or the next
    /// save attempt clears it.
    /// </summary>
    private bool _saveError;
    /// Текст integer-полей отдельно от черновика: «33» → «33x» не должно сохранить
    /// «33».
    private string _retries = "";
    private string _retrySec = "";
    private string _waitMin = "";
    private string _offerSec = "";
    /// <summary>
    /// Holds the test ids of integer fields whose text is malformed or out of range; while it is
    /// non-empty the dialog counts as dirty and cannot save, even though the draft holds null for
    /// those fields.
    /// </summary>
    private readonly HashSet<string> _badText = new(StringComparer.Ordinal);
    /// <summary>
    /// Zone id drawn on the map with a thicker stroke and stronger fill; clicking the same row
    /// again clears it.
    /// </summary>
    private string? _selectedZone;
    private readonly ZoneToggleText _zt;
    /// <summary>
    /// Zone ids with a write in flight: their switches are disabled, repeat toggles are ignored,
    /// and Adopt keeps the current zones while any id is here so a snapshot does not overwrite the
    /// optimistic switch.
    /// </summary>
    private readonly HashSet<string> _zoneBusy = new(StringComparer.Ordinal);
    /// <summary>
    /// Shown as a red banner above the zone list; every new toggle clears it.
    /// </summary>
    private string? _zoneError;
    /// <summary>
    /// Last successful switch: zone id, display name and the state it was set to; the undo button
    /// applies the opposite state.
    /// </summary>
    private (string zoneId, string name, bool enabled)? _zoneUndo;
    private System.Windows.Threading.DispatcherTimer? _undoTimer;
    // Код поддержки для ссылки в веб; общий для всех диалогов, привязан к владельцу.
    private static (string owner, string code, DateTimeOffset at)? _supportCode;

    private DeliverySettingsDialog(BusinessSession s, LocationInfo loc)
    {
        _s = s;
        _loc = loc;
        _t = DeliverySettingsText.ForLocale(s.Locale);
        _zt = ZoneToggleText.ForLocale(s.Locale);
        _body = new StackPanel { MinWidth = 480 };
        _dialog = new GarvoraDialog
        {
            Title = _t.Title,
            Content = new ScrollViewer
            {
                MaxHeight = 620,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Padding = new System.Windows.Thickness(0, 0, 8, 0),
                Content = _body,
            },
            PrimaryText = _t.Save,
            SecondaryText = _t.Cancel,
            PrimaryTestId = "delivery-save",
            IsPrimaryEnabled = false,
            CloseOnBackdrop = false,
        };
        _dialog.TestId("delivery-settings");
        // The primary button never closes the dialog by itself; SaveAsync runs unawaited and
        // closes the dialog only after the server accepts the patch, so a failed save keeps the
        // edits on screen.
        _dialog.BeforePrimary = () => { SaveAsync(); return false; };
        _dialog.BeforeDismiss = () =>
        {
            // Closing goes ahead without asking when nothing is unsaved or a save is running;
            // otherwise the close is cancelled and the question dialog decides.
            if (!Dirty || _saving)
            {
                return true;
            }
            _ = AskDiscardAsync();
            return false;
        };
    }

    public static async System.Threading.Tasks.Task OpenAsync(System.Windows.DependencyObject anchor,
        BusinessSession s, LocationInfo loc)
    {
        // Render runs before LoadAsync so the loading line appears at once; LoadAsync is not
        // awaited, so the dialog is shown while the profile is still being read.
        var d = new DeliverySettingsDialog(s, loc);
        d.Render();
        d.LoadAsync();
        await GarvoraDialogs.ShowAsync(anchor, d._dialog);
    }

    /// Есть ли несохранённое: изменённый черновик или неверный ввод в поле.
    private bool Dirty => _loadedFromNetwork && !_draft.Equals(_saved) || _badText.Count > 0;

    /// <summary>
    /// A null patch from DeliveryConfigCodec.Patch is treated as nothing to save, so the button
    /// stays disabled when edits were set back to the saved values.
    /// </summary>
    private bool CanSave => _loadedFromNetwork && !_saving
        && _badText.Count == 0
        && DeliveryConfigCodec.Patch(_saved, _draft) is not null;

    // --- Загрузка ---

    private async System.Threading.Tasks.Task LoadAsync()
    {
        // Clearing the failure first lets the retry hide the error banner and bring back the
        // loading line while the new read runs.
        _loadFailed = false;
        Render();
        try
        {
            // Each snapshot passed to the callback is queued to the UI thread with BeginInvoke,
            // because Adopt changes dialog state and rebuilds controls.
            await _s.LocationsRepo.LoadProfileRawAsync(_loc.Id,
                snap => _dialog.Dispatcher.BeginInvoke(new Action(() => Adopt(snap))), _s.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught, so a read stopped by the session lifetime ends without a
            // log; other failures log only the exception type name and switch the body to the
            // retry banner.
            _s.Log.Warn("locations", $"настройки доставки: профиль точки не прочитан: {ex.GetType().Name}");
            await _dialog.Dispatcher.InvokeAsync(() => { _loadFailed = true; Render(); });
        }
    }

    /// Не затираем введённое, пока оно не сохранено.
    private void Adopt(Snapshot<JsonObject> snap)
    {
        var view = DeliveryConfigCodec.FromProfile(snap.Value);
        var networkLoaded = snap.Source == ReadSource.Network && snap.Failure is null;
        // Dirty is read before _loadedFromNetwork is set, so until the first network snapshot only
        // bad field text can keep the draft from being replaced.
        var wasDirty = Dirty;
        // While a zone write is in flight, the current zones, which carry the optimistic switch,
        // are kept and only the rest of the view comes from the snapshot.
        _view = _zoneBusy.Count > 0 && _view is { } current
            ? view with { Zones = current.Zones }
            : view;
        // Only an error-free network snapshot unlocks editing and saving; a snapshot with a
        // failure marks the load as failed, and any other snapshot leaves both flags as they were.
        if (networkLoaded)
        {
            _loadedFromNetwork = true;
        }
        else if (snap.Failure is not null)
        {
            _loadFailed = true;
        }
        // Without unsaved changes, base and draft both follow the snapshot and the field texts are
        // rebuilt. With unsaved changes only the base moves, so the user's input stays and the
        // next patch is the difference between it and the newest profile.
        if (!wasDirty)
        {
            _saved = view.Behavior; _draft = view.Behavior; SyncTexts();
        }
        else
        {
            _saved = view.Behavior;
        }
        Render();
    }

    private void SyncTexts()
    {
        // Numbers are written in invariant culture and null becomes an empty field; clearing
        // _badText means reloaded values are never flagged as bad.
        _retries = _draft.D.MaxRetries?.ToString(CultureInfo.InvariantCulture) ?? "";
        _retrySec = _draft.D.RetrySec?.ToString(CultureInfo.InvariantCulture) ?? "";
        _waitMin = _draft.D.WaitMin?.ToString(CultureInfo.InvariantCulture) ?? "";
        _offerSec = _draft.OfferSec?.ToString(CultureInfo.InvariantCulture) ?? "";
        _badText.Clear();
    }

    // --- Черновик ---

    /// render: false — вызов из TextChanged во время ввода (иначе секция перестраивается
    /// и курсор падает в начало поля); клик по переключателю/чипу — true.
    private void Update(DeliveryBehaviorDraft d, bool render = true)
    {
        // Any edit clears the save error, since the banner refers to the previous attempt.
        _draft = d;
        _saveError = false;
        if (render)
        {
            Render();
        }
        else
        {
            RefreshPrimary();
        }
    }

    private void RefreshPrimary()
    {
        // Runs on every Render and on each keystroke, so the save button follows CanSave and shows
        // the saving label while a save runs.
        _dialog.IsPrimaryEnabled = CanSave;
        _dialog.PrimaryText = _saving ? _t.Saving : _t.Save;
    }

    private async System.Threading.Tasks.Task SaveAsync()
    {
        // The check is repeated because AskDiscardAsync also calls this method; the patch is
        // rebuilt from _saved and _draft at the time of the click.
        if (!CanSave)
        {
            return;
        }
        var patch = DeliveryConfigCodec.Patch(_saved, _draft);
        if (patch is null)
        {
            return;
        }
        // Setting _saving before Render disables every control, so the draft cannot change while
        // the request runs.
        _saving = true;
        _saveError = false;
        Render();
        try
        {
            var r = await _s.LocationsRepo.SaveLocationAsync(_loc.Id, patch, _s.Life);
            if (!r.Success)
            {
                // A rejected save is turned into an exception so it takes the same path as a
                // network failure: only the type name is logged, the draft is kept and the red
                // banner is shown.
                throw new InvalidOperationException(r.Error ?? r.DeliveryStatus);
            }
            // _saved takes the draft before closing so Dirty is false and the dismiss check lets
            // the dialog go.
            _saved = _draft;
            _saving = false;
            _dialog.RequestClose(true);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Log.Warn("locations", $"настройки доставки не сохранились: {ex.GetType().Name}");
            _saving = false;
            _saveError = true;
            Render();
        }
    }

    /// Вопрос о несохранённом при закрытии: сохранить, сбросить или вернуться.
    private async System.Threading.Tasks.Task AskDiscardAsync()
    {
        // drop tells the discard button apart from Cancel, since both close the question with
        // false.
        var drop = false;
        GarvoraDialog? ask = null;
        var discard = Ux.Button(_t.DiscardDrop, "delivery-discard", () => { drop = true; ask?.RequestClose(false); },
            ButtonKind.Danger, true);
        discard.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        discard.Margin = new System.Windows.Thickness(0, 12, 0, 0);
        // Save in the question is enabled only when CanSave holds, so with bad field text the user
        // can only discard or go back.
        ask = new GarvoraDialog
        {
            Title = _t.DiscardTitle,
            Content = Column(4,
                GarvoraDialogs.Message(_t.DiscardText),
                discard),
            PrimaryText = _t.DiscardSave,
            SecondaryText = _t.Cancel,
            IsPrimaryEnabled = CanSave,
        };
        // A failed save leaves this dialog open with its error banner, because SaveAsync closes it
        // only on success.
        if (await GarvoraDialogs.ShowAsync(_dialog, ask))
        {
            await SaveAsync();
        }
        else if (drop)
        {
            // Discard resets the draft and the bad marks, then removes the dismiss hook so the
            // close below is not stopped by the same question again.
            _draft = _saved;
            _badText.Clear();
            _dialog.BeforeDismiss = null;
            _dialog.RequestClose(false);
        }
    }

    // --- Сборка UI ---
    // Каждый Render() перестраивает дерево целиком.

    private void Render()
    {
        // The zone error and undo state are read once, so the whole pass and the undo button work
        // with the same values.
        var zoneError = _zoneError;
        var undo = _zoneUndo;
        _body.Children.Clear();
        _body.Children.Add(Muted(DeliverySettingsText.Fill(_t.SaveTarget, ("name", _loc.DisplayName))));
        if (_saveError)
        {
            _body.Children.Add(Banner("delivery-save-error", _t.NotSaved, 0xFFDC2626u));
        }
        // The retry banner shows only until a network load succeeds; its button starts LoadAsync
        // again without awaiting it.
        if (_loadFailed && !_loadedFromNetwork)
        {
            var retry = Ux.Button(_t.Retry, "delivery-retry-load", () => _ = LoadAsync(),
                ButtonKind.Normal, true);
            retry.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _body.Children.Add(Column(4, Banner(null, _t.LoadError, 0xFFB45309u), retry));
        }

        // Until a snapshot arrives only the header, the banners and the loading line are shown;
        // after a failed load the loading line is left out.
        if (_view is not { } view)
        {
            if (!_loadFailed)
            {
                _body.Children.Add(Muted(_t.Loading));
            }
            RefreshPrimary();
            return;
        }

        if (!view.DeliveryEnabled)
        {
            _body.Children.Add(Banner("delivery-off-note", _t.OffNote, 0xFF6B7280u));
        }
        // locked is passed as the enabled flag of every behaviour control: it is true only after a
        // network load and while no save runs.
        var locked = _loadedFromNetwork && !_saving;

        _body.Children.Add(Head(_t.AutoTitle));
        _body.Children.Add(Toggle(_t.AutoToggle, "delivery-auto-dispatch", _draft.AutoDispatch, locked,
            on => Update(_draft with { AutoDispatch = on })));
        _body.Children.Add(Muted(_t.AutoHint));

        // Effective with an all-null draft yields the fallback values, shown under each dispatch
        // field as its default.
        var (dispRetries, dispSec, dispWait) = DispatchSettingsCodec.Effective(new DispatchSettingsDraft(null, null, null));
        _body.Children.Add(Head(_t.RetryTitle));
        _body.Children.Add(Muted(_t.RetryHint));
        // Each field keeps its raw text and puts the parsed value, or null when the text is bad,
        // into the draft without re-rendering, so the caret stays in place while typing.
        _body.Children.Add(IntField(_t.Retries, "delivery-retries", _retries, dispRetries,
            DispatchSettingsCodec.MaxRetriesRange, locked,
            (text, v) => { _retries = text; Update(_draft with { Dispatch = _draft.D with { MaxRetries = v } }, render: false); }));
        _body.Children.Add(IntField(_t.RetrySec, "delivery-retry-sec", _retrySec, dispSec,
            DispatchSettingsCodec.RetrySecRange, locked,
            (text, v) => { _retrySec = text; Update(_draft with { Dispatch = _draft.D with { RetrySec = v } }, render: false); }));
        _body.Children.Add(IntField(_t.WaitMin, "delivery-wait-min", _waitMin, dispWait,
            DispatchSettingsCodec.WaitRange, locked,
            (text, v) => { _waitMin = text; Update(_draft with { Dispatch = _draft.D with { WaitMin = v } }, render: false); }));
        _body.Children.Add(Muted(_t.WaitHint));

        _body.Children.Add(Head(_t.OfferTitle));
        _body.Children.Add(Toggle(_t.OfferToggle, "delivery-offer-mode", _draft.OfferMode, locked,
            on =>
            {
                var offerSec = _draft.OfferSec;
                if (!on && _badText.Remove("delivery-offer-sec"))
                {
                    offerSec = _saved.OfferSec;
                    _offerSec = offerSec?.ToString(CultureInfo.InvariantCulture) ?? "";
                }
                Update(_draft with { OfferMode = on, OfferSec = offerSec });
            }));
        _body.Children.Add(Muted(_t.OfferHint));
        // The warning appears when offers are on but automatic dispatch is off; saving is still
        // allowed.
        if (_draft.OfferMode && !_draft.AutoDispatch)
        {
            _body.Children.Add(Banner("delivery-offer-needs-auto", _t.NeedsAuto, 0xFFB45309u));
        }
        // The offer time field exists only while offer mode is on; turning the mode off leaves
        // OfferSec in the draft as it was, unless its text was bad, which resets it to the saved value.
        if (_draft.OfferMode)
        {
            _body.Children.Add(IntField(_t.OfferSec, "delivery-offer-sec", _offerSec, 45,
                DeliveryConfigCodec.OfferSecRange, locked,
                (text, v) => { _offerSec = text; Update(_draft with { OfferSec = v }, render: false); },
                hint: _t.OfferSecHint));
        }

        _body.Children.Add(Head(_t.PodTitle));
        _body.Children.Add(Muted(_t.PodHint));
        // PIN and photo proof offer the same three modes; each chip click goes through Update with
        // a full re-render.
        _body.Children.Add(PodChoice(_t.PodPin, pin: true, _draft.PodPin, locked,
            v => Update(_draft with { PodPin = v }), hint: _t.PodPinHint));
        _body.Children.Add(PodChoice(_t.PodPhoto, pin: false, _draft.PodPhoto, locked,
            v => Update(_draft with { PodPhoto = v }), hint: _t.PodPhotoHint));
        _body.Children.Add(Caption(_t.PodApplies));

        _body.Children.Add(Head(_t.ZonesTitle));
        _body.Children.Add(Muted(_t.ZonesHint));
        // The switch hint is shown only if at least one zone is not legacy, since legacy zones get
        // no switch.
        if (view.Zones.Any(z => !z.Legacy))
        {
            _body.Children.Add(Caption(_zt.Hint));
        }
        if (DeliveryZoneToggle.AllOff(view))
        {
            _body.Children.Add(Banner("delivery-zones-all-off", _zt.AllOff, 0xFFB45309u));
        }
        if (zoneError is not null)
        {
            _body.Children.Add(Banner("delivery-zone-error", zoneError, 0xFFDC2626u));
        }
        // The bar's button toggles the zone back with confirmed set, so undoing never asks the
        // last-zone question.
        if (undo is { } shown)
        {
            var verb = shown.enabled ? _zt.TurnedOn : _zt.TurnedOff;
            // {name} in the localized text is replaced with the zone name recorded when the switch
            // succeeded.
            var text = verb.Replace("{name}", shown.name, StringComparison.Ordinal);
            var back = Ux.Button(_zt.Undo, null, () => ToggleZoneAsync(shown.zoneId, !shown.enabled, true),
                ButtonKind.Normal, true);
            var bar = new Border
            {
                Background = Argb(0xFF374151, 0.10),
                CornerRadius = new System.Windows.CornerRadius(6),
                Padding = new System.Windows.Thickness(10, 4, 6, 4),
                Margin = new System.Windows.Thickness(0, 6, 0, 6),
                Child = Split(Text(text, "Garvora.Text.Body", null, false, true), back),
            };
            _body.Children.Add(Group("delivery-zone-undo-bar", bar, text));
        }
        _body.Children.Add(ZonesMap(view));
        _body.Children.Add(ZonesList(view));
        _body.Children.Add(Tariff(view.Tariff));
        var webBtn = Ux.Button("↗ " + _t.ZonesOpenWeb, "delivery-zones-open-web",
            () => _ = OpenZonesWebAsync(), ButtonKind.Normal, true);
        webBtn.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        webBtn.Margin = new System.Windows.Thickness(0, 8, 0, 8);
        _body.Children.Add(webBtn);
        RefreshPrimary();
    }

    private static TextBlock Head(string text)
    {
        var t = Text(text, "Garvora.Text.Body", null, true, true);
        t.Margin = new System.Windows.Thickness(0, 14, 0, 4);
        return t;
    }

    /// <summary>
    /// The background uses the given colour at 12% opacity and the text the same colour fully
    /// opaque; a banner with a test id is wrapped by Group, one without is returned as is.
    /// </summary>
    private static System.Windows.UIElement Banner(string? testId, string text, uint argb)
    {
        var b = new Border
        {
            Background = Argb(argb, 0.12),
            CornerRadius = new System.Windows.CornerRadius(6),
            Padding = new System.Windows.Thickness(10, 6, 10, 6),
            Margin = new System.Windows.Thickness(0, 6, 0, 6),
            Child = Text(text, "Garvora.Text.Body", Argb(argb, 1), false, true),
        };
        return testId is null ? b : Group(testId, b, text);
    }

    private static System.Windows.UIElement Toggle(string label, string testId, bool value, bool enabled,
        Action<bool> onChange)
    {
        // IsChecked is set before the handlers are attached, so building the row does not fire
        // onChange.
        var cb = new System.Windows.Controls.CheckBox { IsChecked = value, IsEnabled = enabled,
            VerticalAlignment = System.Windows.VerticalAlignment.Center, MinHeight = 32,
            Margin = new System.Windows.Thickness(8, 0, 0, 0) };
        cb.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(cb, label);
        // Each change calls onChange at once; most callers re-render, which replaces this check
        // box with a new one.
        cb.Checked += (_, _) => onChange(true);
        cb.Unchecked += (_, _) => onChange(false);
        var caption = Text(label, "Garvora.Text.Body", null, false, true);
        caption.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        var row = Split(caption, cb);
        row.MinHeight = 40;
        return row;
    }

    private System.Windows.UIElement IntField(string label, string testId, string text, int def,
        (int Min, int Max) range, bool enabled, Action<string, int?> onChange, string? hint = null)
    {
        // The range message is built once per field, and only its visibility changes while typing.
        var err = Text(DeliverySettingsText.Fill(_t.RangeError, ("min", range.Min), ("max", range.Max)),
            "Garvora.Text.Caption", Rgb(0xDC2626u, 1), false, true);
        var box = new System.Windows.Controls.TextBox { Text = text, Width = 120, Padding = new System.Windows.Thickness(6),
            MinHeight = 36, IsEnabled = enabled, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        box.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(box, label);
        err.Visibility = System.Windows.Visibility.Collapsed;
        // A field still marked bad from before the rebuild shows its error again, since Render
        // recreates the box with the raw text.
        if (_badText.Contains(testId))
        {
            err.Visibility = System.Windows.Visibility.Visible;
        }
        // The handler is attached after Text is set, so only user edits reach it.
        box.TextChanged += (_, _) =>
        {
            var (v, malformed) = DeliveryConfigCodec.ParseIntField(box.Text);
            // Text is bad when the parser flags it or the number lies outside the inclusive range.
            // With a range of 1 to 10, "33x" is malformed and "33" is out of range: both add the
            // test id to _badText and pass null to onChange, while "7" removes it and passes 7.
            var bad = malformed || (v is { } nv && (nv < range.Min || nv > range.Max));
            if (bad)
            {
                _badText.Add(testId);
            }
            else
            {
                _badText.Remove(testId);
            }
            err.Visibility = bad ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            onChange(box.Text, bad ? null : v);
        };
        // The line under the box is the given hint or, when none is given, the default value text
        // filled with def.
        var col = Column(2, Caption(label), box,
            Text(hint ?? DeliverySettingsText.Fill(_t.DefaultValue, ("n", def)),
                "Garvora.Text.Caption", null, false, true),
            err);
        col.Margin = new System.Windows.Thickness(0, 4, 0, 6);
        return col;
    }

    private System.Windows.UIElement PodChoice(string label, bool pin, string value, bool enabled,
        Action<string> onChange, string hint)
    {
        var chips = new System.Windows.Controls.WrapPanel();
        foreach (var (mode, mlabel) in new[] { ("off", _t.PodOff), ("optional", _t.PodOptional), ("required", _t.PodRequired) })
        {
            // Clicking the chip of the current mode leaves the draft unchanged and only rebuilds
            // the body, so the chips again show the mode held in the draft.
            var chip = Ux.Chip(mlabel, value == mode, null, () =>
            {
                if (value != mode)
                {
                    onChange(mode);
                }
                else
                {
                    Render();
                }
            });
            chip.TestId(pin ? $"delivery-pod-pin-{mode}" : $"delivery-pod-photo-{mode}");
            chip.IsEnabled = enabled;
            chip.Margin = new System.Windows.Thickness(0, 0, 6, 6);
            chips.Children.Add(chip);
        }
        var col = Column(2, Text(label, "Garvora.Text.Body", null, false, true), chips, Caption(hint));
        col.Margin = new System.Windows.Thickness(0, 4, 0, 6);
        return col;
    }

    // --- Зоны и тариф ---
    private System.Windows.UIElement ZonesMap(DeliveryConfigView view)
    {
        // Zones are fitted into a fixed 460 by 220 canvas; with no polygon points and no venue the
        // canvas stays empty.
        var canvas = new System.Windows.Controls.Canvas { Width = 460, Height = 220, ClipToBounds = true };
        // Bounds use every polygon point, including those of disabled and incomplete zones, plus
        // the venue.
        var pts = view.Zones.SelectMany(z => z.Polygon).ToList();
        if (view.Venue is { } v0)
        {
            pts.Add(v0);
        }
        if (pts.Count > 0)
        {
            // Longitudes are scaled by the cosine of the mean latitude so shapes are not stretched
            // east to west; at a mean latitude of 60° one degree of longitude counts as half a
            // degree.
            var k = Math.Cos(pts.Average(p => p.Lat) * Math.PI / 180);
            double X(double lng) => lng * k;
            var minX = pts.Min(p => X(p.Lng));
            var maxX = pts.Max(p => X(p.Lng));
            var minY = pts.Min(p => p.Lat);
            var maxY = pts.Max(p => p.Lat);
            // The larger of the two extents sets one scale for both axes, keeping the aspect
            // ratio; the 0.0001 floor avoids dividing by zero when all points coincide, as with
            // only a venue.
            var span = Math.Max(Math.Max(maxX - minX, maxY - minY), 0.0001);
            // The span is fitted into the smaller side minus 12 px on each edge: for a span of
            // 0.02 the scale is 196 / 0.02 = 9800 px per unit, and offX and offY centre the drawn
            // box.
            var scale = Math.Min(460d - 24, 220d - 24) / span;
            var offX = (460 - (maxX - minX) * scale) / 2;
            var offY = (220 - (maxY - minY) * scale) / 2;
            // Y is flipped because canvas Y grows downward while latitude grows northward.
            System.Windows.Point P((double Lat, double Lng) p) =>
                new((X(p.Lng) - minX) * scale + offX, 220 - ((p.Lat - minY) * scale + offY));
            uint[] zoneColors = [0xFF2563EB, 0xFF16A34A, 0xFFD97706, 0xFF9333EA, 0xFF0891B2, 0xFFDB2777];
            var zoneCount = 0;
            foreach (var z in view.Zones)
            {
                // The colour index advances before the completeness check, so a zone's colour
                // depends on its position in the list, not on how many zones are drawn.
                var fill = zoneColors[zoneCount++ % zoneColors.Length];
                if (!z.Complete)
                {
                    continue;
                }
                // Disabled zones are grey with a dashed outline; the selected zone gets a 3 px
                // stroke and 30% fill instead of 1.5 px and 14%.
                var stroke = new System.Windows.Shapes.Polygon
                {
                    Points = new System.Windows.Media.PointCollection(z.Polygon.Select(P)),
                    Stroke = Argb(z.Disabled ? 0xFF9CA3AF : fill, 1),
                    StrokeThickness = z.Id == _selectedZone ? 3 : 1.5,
                    StrokeDashArray = z.Disabled ? [4, 3] : null,
                    Fill = Argb(z.Disabled ? 0xFF9CA3AF : fill, z.Id == _selectedZone ? 0.30 : 0.14),
                };
                canvas.Children.Add(stroke);
            }
            if (view.Venue is { } v)
            {
                var p = P(v);
                var dot = new System.Windows.Shapes.Ellipse { Width = 12, Height = 12, Fill = Rgb(0xDC2626u, 1),
                    Stroke = System.Windows.Media.Brushes.White, StrokeThickness = 2 };
                // The 12 px dot is shifted by half its size so its centre sits on the venue point.
                System.Windows.Controls.Canvas.SetLeft(dot, p.X - 6);
                System.Windows.Controls.Canvas.SetTop(dot, p.Y - 6);
                canvas.Children.Add(dot);
            }
        }
        var mapFrame = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(0),
            Margin = new System.Windows.Thickness(0, 6, 0, 2),
            Child = canvas,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        };
        mapFrame.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return Column(2, Group("delivery-zones-map", mapFrame, _t.MapHint), Caption(_t.MapHint));
    }

    private System.Windows.UIElement ZonesList(DeliveryConfigView view)
    {
        var rows = new StackPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        if (view.Zones.Count == 0)
        {
            rows.Children.Add(Muted(_t.ZonesEmpty));
        }
        var n = 0;
        foreach (var z in view.Zones)
        {
            // n counts every zone, legacy ones included, so an unnamed zone is numbered by its
            // list position, the same number ToggleZoneAsync passes to ZoneName.
            n++;
            var name = z.Legacy ? _t.ZoneLegacy
                : string.IsNullOrWhiteSpace(z.Name) ? DeliverySettingsText.Fill(_t.ZoneUnnamed, ("n", n)) : z.Name;
            var meta = new List<string>();
            if (z.DeliveryFee is { } fee)
            {
                meta.Add($"{_t.ZoneFee} {Money(fee)}");
            }
            if (z.MinOrder is { } min)
            {
                meta.Add($"{_t.ZoneMin} {Money(min)}");
            }
            if (z.EtaMinutes is { } eta)
            {
                meta.Add($"{_t.ZoneEta} {eta} {_t.Minutes}");
            }
            var head = Row(Text(name, "Garvora.Text.Body", null, true, false));
            if (z.Disabled)
            {
                head.Children.Add(Pill(_t.ZoneOff, 0xFF6B7280u));
            }
            // Fee, minimum order and ETA are joined with dots; a zone with none of them shows the
            // not-set text.
            var card = Column(2, head,
                Caption(meta.Count > 0 ? string.Join(" · ", meta) : _t.NotSet));
            if (!z.Complete)
            {
                card.Children.Add(Text(_t.ZoneIncomplete, "Garvora.Text.Caption", Rgb(0xB45309u, 1), false, true));
            }
            if (z.Disabled && !z.Legacy)
            {
                card.Children.Add(Text(_zt.OffHint, "Garvora.Text.Caption", Rgb(0x6B7280u, 1), false, true));
            }
            var zoneId = z.Id;
            // Clicking a row selects its zone on the map, or clears the selection if that zone was
            // already selected.
            var row = Ux.CardButton(card, "delivery-zone-row-" + z.Id, name,
                () => { _selectedZone = _selectedZone == zoneId ? null : zoneId; Render(); });
            row.Margin = new System.Windows.Thickness(0, 0, 0, z.Legacy ? 6 : 0);
            rows.Children.Add(row);
            if (!z.Legacy)
            {
                // Legacy zones get no switch; a zone's switch is disabled until a network load and
                // while its own write runs, and a change starts ToggleZoneAsync without awaiting
                // it.
                var toggleRow = (System.Windows.FrameworkElement)Toggle(_zt.Enabled, "delivery-zone-enabled-" + z.Id,
                    !z.Disabled, _loadedFromNetwork && !_zoneBusy.Contains(z.Id),
                    on => ToggleZoneAsync(zoneId, on));
                toggleRow.Margin = new System.Windows.Thickness(8, 0, 0, 8);
                rows.Children.Add(toggleRow);
            }
        }
        return Group("delivery-zones-list", rows, _t.ZonesTitle);
    }

    private System.Windows.UIElement Tariff(DeliveryTariffView t)
    {
        Border tb;
        var rows = new StackPanel();
        // Adds a label and value pair, showing the not-set text for a null value.
        void Row(string label, string? value) =>
            rows.Children.Add(Split(Caption(label), Caption(value ?? _t.NotSet)));
        rows.Children.Add(Text(_t.TariffTitle, "Garvora.Text.Body", null, true, true));
        Row(_t.TariffFee, t.BaseFee is { } fee ? Money(fee) : null);
        Row(_t.TariffFree, t.FreeFrom is { } free ? Money(free) : null);
        Row(_t.TariffMin, t.MinOrder is { } min ? Money(min) : null);
        // Radius is shown with at most one decimal, so 5.0 appears as 5 and 2.5 as 2.5.
        Row(_t.TariffRadius, t.RadiusKm is { } km ? km.ToString("0.#", CultureInfo.InvariantCulture) + " " + _t.Km : null);
        // The per-km line appears only while distance pricing is on.
        if (t.DistancePricing)
        {
            Row(_t.TariffPerKm, t.PerKm is { } perKm ? Money(perKm) : null);
        }
        var box = new Border
        {
            CornerRadius = new System.Windows.CornerRadius(8), Padding = new System.Windows.Thickness(10), Margin = new System.Windows.Thickness(0, 6, 0, 0),
            Child = rows,
        };
        box.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        tb = box;
        return Group("delivery-tariff", tb, _t.TariffTitle);
    }

    /// Открывает зоны в вебе. Код поддержки берётся из кэша (до 24 ч) или
    /// запрашивается; без него ссылка всё равно открывается.
    private async Task OpenZonesWebAsync()
    {
        var cached = _supportCode;
        // The cached code is reused only for the same owner and for less than 24 hours; otherwise
        // a new one is requested.
        var code = cached is { owner: var owner, code: var c, at: var at }
                && owner == _s.OwnerSub
                && DateTimeOffset.UtcNow - at < TimeSpan.FromHours(24)
            ? c
            : null;
        if (code is null)
        {
            try
            {
                // The request stops after 8 seconds or when the session ends, whichever comes
                // first.
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(_s.Life);
                cts.CancelAfter(TimeSpan.FromSeconds(8));
                var resp = await _s.Env.ApiAsync(HttpMethod.Get, "/admin/account/support-code", null, cts.Token);
                if (resp.Ok)
                {
                    var parsed = DeliveryWebLink.ParseSupportCode(resp.Body);
                    if (parsed is not null)
                    {
                        code = parsed;
                        // Only a parsed code is cached, together with the owner and the time it
                        // arrived; a failed or unparsable response leaves the cache untouched.
                        _supportCode = (_s.OwnerSub, parsed, DateTimeOffset.UtcNow);
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !_s.Life.IsCancellationRequested)
            {
                _s.Log.Warn("locations", $"код поддержки для ссылки зон не получен: {ex.GetType().Name}");
            }
        }
        // The link carries the locale, owner, location and the code, which may be null.
        External.Open(DeliveryWebLink.ZonesUrl(_s.Brand.AdminWebBase, _s.Locale,
            _s.OwnerSub, _loc.Id, code));
    }

    /// <summary>
    /// All legacy zones share one label; other zones use their name or the unnamed text numbered n.
    /// </summary>
    private string ZoneName(DeliveryZoneView z, int n)
    {
        if (!z.Legacy)
        {
            return string.IsNullOrWhiteSpace(z.Name) ? DeliverySettingsText.Fill(_t.ZoneUnnamed, ("n", n)) : z.Name;
        }
        return _t.ZoneLegacy;
    }

    /// Переключение одной зоны: строка меняется сразу, запись идёт по свежему профилю;
    /// выключение последней зоны требует подтверждения, при сбое — откат и текст ошибки.
    private async System.Threading.Tasks.Task ToggleZoneAsync(string zoneId, bool enabled,
        bool confirmed = false)
    {
        // A second toggle of the same zone while its write runs is ignored.
        if (_view is not { } current || _zoneBusy.Contains(zoneId))
        {
            return;
        }
        var index = current.Zones.ToList().FindIndex(z => z.Id == zoneId);
        if (index < 0)
        {
            return;
        }
        var zone = current.Zones[index];
        var name = ZoneName(zone, index + 1);
        // The zone is marked busy and the switch is applied to the view before any request, so the
        // row changes at once and its switch stays disabled.
        _zoneBusy.Add(zoneId);
        _zoneError = null;
        _zoneUndo = null;
        _view = DeliveryZoneToggle.Optimistic(current, zoneId, enabled);
        Render();
        string? error = null;
        try
        {
            JsonObject? fresh = null;
            // A fresh network copy of the profile is read so the plan is built on the server's
            // current zones; a read that yields no error-free network snapshot leaves fresh null
            // and reports the switch as not saved.
            await _s.LocationsRepo.LoadProfileRawAsync(_loc.Id,
                snap => { if (snap.Source == ReadSource.Network && snap.Failure is null) fresh = snap.Value; },
                _s.Life);
            if (fresh is null)
            {
                error = _zt.NotSaved;
            }
            else
            {
                var plan = DeliveryZoneToggle.PlanFor(fresh, zone, enabled);
                // When NeedsLastZoneConfirm holds and the call is not confirmed, the optimistic
                // switch and busy mark are undone before asking; on confirmation the method calls
                // itself with confirmed set, which reads and plans again.
                if (!confirmed && DeliveryZoneToggle.NeedsLastZoneConfirm(plan, enabled))
                {
                    _zoneBusy.Remove(zoneId);
                    if (_view is { } now)
                    {
                        _view = DeliveryZoneToggle.Optimistic(now, zoneId, !enabled);
                    }
                    Render();
                    var fallback = DeliveryZoneToggle.FallbackTariffOf(DeliveryConfigCodec.FromProfile(fresh).Tariff);
                    var ask = new GarvoraDialog
                    {
                        Title = _zt.LastOffTitle,
                        Content = GarvoraDialogs.Message(DeliveryZoneToggle.LastZoneOffMessage(_zt, fallback, Money)),
                        PrimaryText = _zt.LastOffConfirm,
                        SecondaryText = _zt.LastOffCancel,
                        PrimaryTestId = "delivery-zone-last-off-apply",
                    }.TestId("delivery-zone-last-off-confirm");
                    if (await GarvoraDialogs.ShowAsync(_dialog, ask))
                    {
                        await ToggleZoneAsync(zoneId, enabled, true);
                    }
                    // Returning here skips the error handling below; finally still runs, and the
                    // nested call has already rendered its own result.
                    return;
                }
                switch (plan)
                {
                    case DeliveryZoneToggle.Plan.Write write:
                        // On a successful write the zones and tariff are taken from
                        // write.ProfileAfter and the undo bar is shown; a rejected write keeps the
                        // optimistic view until the revert below.
                        var r = await _s.LocationsRepo.SaveLocationAsync(_loc.Id, write.Patch, _s.Life);
                        if (!r.Success)
                        {
                            error = _zt.NotSaved;
                            break;
                        }
                        AdoptZones(write.ProfileAfter);
                        ShowUndo(zoneId, name, enabled);
                        break;
                    // The server already holds the requested state, so only the fresh zones are
                    // adopted and no undo is offered.
                    case DeliveryZoneToggle.Plan.AlreadySet:
                        AdoptZones(fresh);
                        break;
                    case DeliveryZoneToggle.Plan.NotFound:
                    // When the zone cannot be found or matched uniquely in the fresh profile, the
                    // fresh zones replace the optimistic ones and the gone message is shown.
                    case DeliveryZoneToggle.Plan.Ambiguous:
                        AdoptZones(fresh);
                        error = _zt.Gone;
                        break;
                    default:
                        error = _zt.NotSaved;
                        break;
                }
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _s.Log.Warn("locations", $"зона доставки не сохранилась: {ex.GetType().Name}");
            error = _zt.NotSaved;
        }
        finally
        {
            _zoneBusy.Remove(zoneId);
        }
        if (error is not null)
        {
            // Only the not-saved error reverts the optimistic switch; for a gone zone the view
            // already holds the fresh zones.
            if (error == _zt.NotSaved && _view is { } current2)
            {
                _view = DeliveryZoneToggle.Optimistic(current2, zoneId, !enabled);
            }
            // {name} in the message is replaced with the zone name taken before the switch.
            _zoneError = error.Replace("{name}", name, StringComparison.Ordinal);
        }
        Render();
    }

    private void AdoptZones(System.Text.Json.Nodes.JsonObject profile)
    {
        var view = DeliveryConfigCodec.FromProfile(profile);
        // Из свежего профиля берём только зоны и тариф; остальное в виде не трогаем.
        _view = _view is { } current
            ? current with { Zones = view.Zones, Tariff = view.Tariff }
            : view;
    }

    /// Панель отмены одна на все зоны; новый показ перезапускает таймер.
    private void ShowUndo(string zoneId, string name, bool enabled)
    {
        _zoneUndo = (zoneId, name, enabled);
        // The previous timer is stopped so its tick cannot clear a newer bar early.
        _undoTimer?.Stop();
        _undoTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        // After 8 seconds the bar is removed and the body rebuilt.
        _undoTimer.Tick += (_, _) =>
        {
            _undoTimer?.Stop();
            _zoneUndo = null;
            Render();
        };
        _undoTimer.Start();
    }

    /// <summary>
    /// Prices use the location's currency, or the session's currency for this location when that is
    /// blank.
    /// </summary>
    private string Money(double v) => OrderDisplay.FormatPrice(v,
        string.IsNullOrWhiteSpace(_loc.Currency) ? _s.CurrencyOf(_loc.Id) : _loc.Currency);
}
