using Garvora.Auth;
using Garvora.Auth.Orders;
using BrareTec.Account;
using BrareTec.Codes;
using BrareTec.Common;
using BrareTec.Data;
using BrareTec.Images;
using BrareTec.Labels;
using BrareTec.Locations;
using BrareTec.Menu;
using BrareTec.Yc;
using Garvora.Orders.Data;
using BrareTec.Strings;
using Garvora.Core;
using Garvora.Core.Config;
using Garvora.Core.Models;
using Garvora.Core.Platform;
using Garvora.Core.Session;
using Garvora.Core.Signal;
using Garvora.Core.Staff;
using Garvora.Core.Support;
using Garvora.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Orders.Signals;
using Garvora.Orders.State;
using Garvora.Sync;
using Garvora.UI.Localization;
using Garvora.UI.Strings;
using LocDataRepo = Garvora.Orders.Data.LocationsRepository;
using WsLiveFeed = Garvora.Orders.State.WebSocketLiveFeed;
using BizLocInfo = BrareTec.Locations.LocationInfo;
using BizLocRepo = BrareTec.Locations.LocationsRepository;
using WsClient = Garvora.Core.Net.GarvoraWebSocketClient;

namespace BrareTec.Session;

/// <summary>Мозг бизнес-приложения — Онлайн-режим. Бэкенд-сотрудник: тот же Garvora.Auth
/// (сессия/Cognito/хранилище), те же данные аккаунта (меню по языкам, метки, коды клиентов,
/// фото), монитор онлайн-заказов, SyncRuntime (события и сигналы в облако).</summary>
public sealed class BusinessSession : IAsyncDisposable
{
    readonly AuthServices _auth;
    readonly ICoreLog _log;
    readonly CancellationTokenSource _life = new();
    readonly HttpClient _http = new();
    IReadOnlyList<BizLocInfo> _locations = [];

    /// <summary>Сессия вошедшего (Garvora.Auth).</summary>
    public AuthServices Auth => _auth;
    public ICoreLog Log => _log;
    /// <summary>Все бэкенд-запросы привязаны к этому токену; отмена на DisposeAsync гасит
    /// долгоживущие подписки разом.</summary>
    public CancellationToken Life => _life.Token;
    public BusinessPrefs Prefs { get; }
    public AppDataLayout Layout { get; }
    /// <summary>Синхронизация с облаком (события, сигналы).</summary>
    public SyncRuntime Sync { get; }
    public SyncStatusModel SyncStatus { get; }
    public BusinessEnv Env { get; }
    public MenuRepository Menu { get; }
    public LabelsRepository Labels { get; }
    public ClientCodesRepository Codes { get; }
    public BizLocRepo LocationsRepo { get; }
    public ImageRepository Images { get; }
    public AccountRepository Account { get; }
    public OrdersMonitorController Monitor { get; }

    /// <summary>Какой язык сейчас выбрал пользователь.</summary>
    public string Locale => GarvoraLanguage.Current;

    /// <summary>BrandInfo текущей сессии (бакеты данных/заказов), после входа.</summary>
    public BrandInfo Brand => _auth.Sessions.Brand;

    /// <summary>sub вошедшего сотрудника (acting staff в сигналах заказов).</summary>
    public string MySub { get; private set; } = "";
    /// <summary>sub владельца аккаунта (users/{ownerSub}) — из клеймов токена.</summary>
    public string OwnerSub { get; private set; } = "";
    public string? MyName { get; private set; }
    public string? MyEmail { get; private set; }
    /// <summary>Роль из токена. Может быть null (тогда в <see cref="Me"/> — владелец).</summary>
    public string? Role { get; private set; }
    /// <summary>Вошедший — владелец аккаунта (его sub совпадает с sub владельца).</summary>
    public bool IsAccountOwner => MySub.Length > 0 && MySub == OwnerSub;


    /// <summary>Данные аккаунта (null до первой загрузки).</summary>
    public AccountInfo? AccountInfo { get; private set; }
    /// <summary>Данные аккаунта обновились.</summary>
    public event Action? AccountChanged;
    /// <summary>Языки контента аккаунта; если не заданы — языки по умолчанию.</summary>
    public IReadOnlyList<string> ContentLanguages =>
        AccountInfo?.EnabledLanguages is { Count: > 0 } al ? al : Languages.Defaults;

    /// <summary>Перечитывает данные аккаунта; ошибки чтения — в лог.</summary>
    public async Task RefreshAccountAsync()
    {
        try
        {
            await Account.LoadAsync(snap =>
            {
                AccountInfo = snap.Value;
                AccountChanged?.Invoke();
            }, _life.Token).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("account", "не удалось прочитать аккаунт", e);
        }
    }

    /// <summary>Вошедший сотрудник; null, пока sub не прочитан из клеймов.</summary>
    public StaffIdentity? Me => MySub.Length == 0 ? null
        : new StaffIdentity(MySub, string.IsNullOrWhiteSpace(MyName) ? MyEmail ?? "" : MyName!,
            Role ?? "owner");

    /// <summary>Владелец аккаунта или менеджерская роль.</summary>
    public bool IsManager => IsAccountOwner || OrderRules.IsManagerRole(Role);

    /// <summary>Валюта локации из монитора заказов; по умолчанию GEL.</summary>
    public string CurrencyOf(string locationId) =>
        Monitor.Orders.Locations.FirstOrDefault(l => l.Id == locationId)?.Currency ?? "GEL";

    // ===== Локации аккаунта =====
    public IReadOnlyList<BizLocInfo> Locations => _locations;
    public BizLocInfo? Selected { get; private set; }
    public string? LocationsError { get; private set; }
    /// <summary>Почему список локаций пуст.</summary>
    public StaffLocationsEmpty LocationsEmptyReason => LocationsRepo.EmptyReason(_locations.Count);
    public bool LocationsLoading { get; private set; } = true;
    /// <summary>Список/выбор локаций изменились.</summary>
    public event Action? LocationsChanged;

    public BusinessSession(AuthServices auth, AppDataLayout layout, BusinessPrefs prefs, ICoreLog log)
    {
        _auth = auth;
        _log = log;
        Layout = layout;
        Prefs = prefs;

        // Yc-сигналы: документы через presign (YcPresignDocIo); хранилище пишет
        // в бакет данных только в контуре владельца AWS.
        this.YcApplier = new BrareTec.Yc.YcSignalApplier(
            new YcPresignDocIo(auth.Sessions, _http), m => _log.Warn("yc-signal-apply", m));
        var ycStorage = new BrareTec.Yc.YcSignalStorage(auth.Storage,
            () => auth.Sessions.CurrentCircuit == BrandCircuit.AwsOwner,
            () => auth.Sessions.Brand.DataBucket, () => YcApplier);

        this.Sync = new SyncRuntime(
            device: "admin", layout, ycStorage,
            auth.Sessions, app: Program.Version);
        SyncStatus = new SyncStatusModel(Sync,
            SyncStrings.For(GarvoraLanguage.Current));

        // ===== Data-слой бизнеса: сессия, хранилище, сигналы синхронизации и HTTP-транспорт.
        Env = new BusinessEnv(auth.Sessions, auth.Storage, Sync.Signals, new BusinessTransport(auth.Sessions, _http));
        Menu = new MenuRepository(Env);
        Labels = new LabelsRepository(Env);
        // Коды клиентов и локации — в пределах локаций сотрудника.
        Codes = new ClientCodesRepository(Env, auth.StaffScope);
        LocationsRepo = new BizLocRepo(Env, auth.StaffScope);
        Images = new ImageRepository(Env);
        Account = new AccountRepository(Env);

        // Заказы: live-лист с SWR-кэшем, агрегат читается напрямую из бакета данных.
        var ordersList = new OrdersLiveList(new SessionOrdersListAuth(auth.Sessions),
            new SwrOrdersStore(auth.Cache), ReadAggregateDirectAsync,
            auth.Http, log);
        var ordersData = new OrdersRepository(auth.Storage, auth.Sessions, ordersList.FetchAggregateTextAsync, ordersList.PeekAggregateTextAgedAsync);
        // Действия над заказами уходят сигналами через синхронизацию.
        var ordersSignals = new OrderActionsRepository(auth.Storage, () => auth.Sessions.Brand.OrdersBucket, Sync.Signals);
        // WS-канал фида — только при включённом облачном WS.
        var wsLiveFeed = auth.Sessions.CloudWsEnabled
            ? new WsLiveFeed(new WsClient(auth.Sessions, () => auth.Sessions.WsUrl, log: log))
            : null;
        Monitor = new OrdersMonitorController(ordersData, new LocDataRepo(auth.Storage, auth.Sessions, auth.StaffScope),
            new MenuNamesRepository(auth.Storage, auth.Sessions), ordersSignals,
            new OrdersText(k => OrdersStrings.Table[k]),
            new OrdersMonitorOptions(AllLocations: true, CanCancelCashOtherStaff: true,
                BaristaPinCompanion: true, FilterByActingStaff: true, Cautious: false),
            wsLiveFeed,
            (refresh, ct) => auth.Sessions.WriterTrustAsync(refresh, ct),
            () => auth.Sessions.CloudWsEnabled, log: log);
    }

    /// <summary>Применяет Yc-сигналы; документы читаются/пишутся через presign.</summary>
    public YcSignalApplier YcApplier { get; }

    /// <summary>Запускает синхронизацию, читает клеймы сессии, стартует монитор заказов,
    /// затем грузит аккаунт и локации.</summary>
    public async Task StartAsync()
    {
        await Sync.StartAsync().ConfigureAwait(true);
        // Личность сотрудника — из клеймов токена.
        try
        {
            MySub = await _auth.Sessions.CurrentUserSubAsync(_life.Token).ConfigureAwait(true);
            OwnerSub = await _auth.Sessions.CurrentOwnerIdAsync(_life.Token).ConfigureAwait(true);
            MyName = await _auth.Sessions.CurrentNameAsync(_life.Token).ConfigureAwait(true);
            MyEmail = await _auth.Sessions.CurrentEmailAsync(_life.Token).ConfigureAwait(true);
            Role = await _auth.Sessions.CurrentRoleAsync(_life.Token).ConfigureAwait(true);
            Monitor.ActingStaff = new CancelledBy(MySub, string.IsNullOrWhiteSpace(MyName) ? MyEmail ?? "" : MyName!);
            Monitor.SetMySub(MySub);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("session", "не удалось прочитать клеймы сессии", e);
        }

        await Monitor.StartAsync(Locale).ConfigureAwait(true);
        _ = RefreshAccountAsync();
        await RefreshLocationsAsync().ConfigureAwait(true);
    }

    /// <summary>Загружает локации и восстанавливает выбор: текущий, сохранённый, первый активный, первый.</summary>
    public async Task RefreshLocationsAsync()
    {
        try
        {
            await LocationsRepo.LoadLocationsAsync(snap =>
            {
                _locations = snap.Value;
                LocationsError = snap.Failure is { } f
                    ? LocationsRepo.EmptyReason(0) == StaffLocationsEmpty.ReadFailed
                        ? UiStrings.StaffLocationsFailed : ReadFailures.Text(f)
                    : null;
                LocationsLoading = false;
                var saved = Prefs.SelectedLocationId;
                Selected = _locations.FirstOrDefault(l => l.Id == (Selected?.Id ?? saved))
                           ?? _locations.FirstOrDefault(l => l.Active)
                           ?? _locations.FirstOrDefault();
                LocationsChanged?.Invoke();
            }, _life.Token).ConfigureAwait(true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            LocationsError = e.Message;
            LocationsLoading = false;
            LocationsChanged?.Invoke();
        }
    }

    /// <summary>The company has just been created: the account and its locations are read again.</summary>
    public async Task ApplySignupResultAsync(Garvora.Auth.Account.BootstrapReply.Completed company)
    {
        _log.Info("signup", $"company ready for {company.OwnerId}");
        await RefreshAccountAsync().ConfigureAwait(true);
        await RefreshLocationsAsync().ConfigureAwait(true);
    }

    /// <summary>The data layer's way to the backend (dish photos, photo enhance).</summary>
    public BusinessEnv Api => Env;
    /// <summary>The app these calls come from, as the backend knows it.</summary>
    public string Host => "business";

    /// <summary>Выбирает локацию и запоминает её в настройках.</summary>
    public void SelectLocation(BizLocInfo loc)
    {
        Selected = loc;
        Prefs.SelectedLocationId = loc.Id;
        LocationsChanged?.Invoke();
    }

    /// <summary>Режим по умолчанию по типу бизнеса выбранной (или первой) точки.</summary>
    public AdminMode? SuggestedMode() =>
        BusinessTypes.SuggestedMode((Selected ?? Locations.FirstOrDefault())?.BusinessType);

    /// <summary>Читает агрегат заказов владельца прямо из бакета данных.</summary>
    async Task<string> ReadAggregateDirectAsync(CancellationToken ct)
    {
        var brand = await _auth.Sessions.BrandAsync(ct);
        var owner = await _auth.Sessions.CurrentOwnerIdAsync(ct);
        return await _auth.Storage.DownloadTextAsync(brand.DataBucket, $"users/{owner}/orders.user.json", ct);
    }

    public async ValueTask DisposeAsync()
    {
        await _life.CancelAsync();
        await Monitor.DisposeAsync();
        SyncStatus.Dispose();
        Sync.Dispose();
        _http.Dispose();
        _life.Dispose();
    }
}
