/*
 * Runs one point-of-sale session. The constructor builds every part and links them: a local
 * on-disk copy, a storage wrapper that passes through the copy port, a sync runtime with an RPC
 * transport for cash-shift and receipt commands, the orders monitor, the LAN layer, the hall panel
 * and the order-taking controller. Startup happens in two steps. StartLocalAsync works from disk,
 * and StartNetworkAsync then loads the staff identity and role permissions, reports the identity
 * change to sync and publishes the sync status. State cells hold the values the UI reads, and
 * journal status events and operator changes write back into them. DisposeAsync cancels the life
 * token before it tears the parts down.
 */
using System.IO;
using Garvora.Auth;
using Garvora.Auth.Orders;
using Garvora.Core.Net;
using Garvora.Core.Platform;
using Garvora.Core.Staff;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Data;
using Garvora.Orders.Logic;
using Garvora.Orders.Pay;
using Garvora.Orders.State;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Data;
using Garvora.Pos.Money;
using Garvora.Pos.Offline;
using Garvora.Pos.Sync;
using Garvora.Pos.Hall;
using Garvora.Pos.Host;
using Garvora.Device;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Sync;
using Garvora.Sync.Autonomy;
using Garvora.UI.Localization;
using Garvora.UI.Strings;

namespace Garvora.Pos.App.Session;

/// <summary>Живой сеанс кассы: вход, машинная копия, фоновая синхронизация,
/// монитор заказов, зал и приём заказов.</summary>
public sealed partial class PosSession : IAsyncDisposable
{
    private readonly ICoreLog _log;
    /// <summary>
    /// Cancelled at the start of DisposeAsync. Its token is passed to the identity, permission and
    /// table-code reads so they stop when the session ends.
    /// </summary>
    private readonly CancellationTokenSource _life = new();
    private readonly LocalCopy _copy;
    private readonly SessionLocalCopy _copyPort;
    /// <summary>
    /// Stays null until StartNetworkAsync or ResumeCloudAsync loads it. The controller's
    /// Permissions callback loads on demand while it is null. A failed load returns the earlier
    /// value instead of clearing it.
    /// </summary>
    private PosPermissionsConfig? _permissions;
    private readonly string _dataRoot;
    /// <summary>
    /// Unix milliseconds of the last time the journal's waiting count dropped while no auth was
    /// required. It stays null until the first drop and is passed to the sync health snapshot.
    /// </summary>
    private long? _journalReplyAt;
    public PosSession(AuthServices auth, AppDataLayout layout, PosPrefs prefs, PosBridge bridge, ICoreLog log)
    {
        Auth = auth;
        Life = _life.Token;
        _log = log;
        _dataRoot = layout.Root;
        Prefs = prefs;
        Bridge = bridge;
        Text = new PosText(k => PosAppStrings.Table[k]);
        DeviceId = SyncRuntime.LoadInstallationId(layout);
        DataRoot = layout.Root;
        // The copy is opened before anything reads Storage. The copy port's session view reads
        // StationMode each time it is asked, so switching station mode later changes what the port
        // sees without rebuilding it.
        _copy = LocalCopyRuntime.Open(layout, log: log);
        _copyPort = LocalCopyRuntime.Port(
            _copy,
            new PosSessionView(auth.Sessions, () => StationMode.Value),
            log);
        // Every repository below gets this wrapper, which is given the copy port, instead of the
        // raw auth storage.
        Storage = new CopyingStorage(auth.Storage, _copyPort);
        // Route names map to URLs under the brand API base, and one trailing '/' is trimmed. For a
        // base ending in '/', "receipts" becomes base-without-slash + "/receipts". Any other route
        // maps to null. The ID token is fetched again on each call.
        ShiftRpc = new RpcHttpTransport(
            route => route switch
            {
                "cash-shift" => auth.Sessions.Brand.ApiBase.TrimEnd('/') + "/cash-shift",
                "receipts" => auth.Sessions.Brand.ApiBase.TrimEnd('/') + "/receipts",
                _ => null,
            },
            async () => await auth.Sessions.CurrentIdTokenAsync(),
            new OpsReceiptHttp(new SessionReceiptAuth(auth.Sessions)),
            ShiftJournal.Ids);

        // Commands whose target starts with "rpc:" go to ShiftRpc, with a 6000 ms deferral budget.
        // This session view always gets true from its callback, while the copy port's view follows
        // StationMode.
        Sync = new SyncRuntime(
            "pos",
            layout,
            Storage,
            new PosSessionView(auth.Sessions, () => true),
            Program.Version,
            transports:
            [
                ("rpc:", ShiftRpc),
            ],
            deferralBudgetMs: 6000L);
        // Both journals reach Sync.Engine through a delegate and read it at call time, because the
        // engine can be null. Both take their replies from ShiftRpc with a value of 4000.
        Shifts = new ShiftJournal(() => Sync.Engine, ShiftRpc.TakeResponse, 4000L);
        ReceiptCommands = new ReceiptsJournal(() => Sync.Engine, ShiftRpc.TakeResponse, 4000L);
        Network = new PosNetworkMonitor();
        StaffApi = new StaffApi(
            auth.Http,
            apiBase: async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
            idToken: ct => auth.Sessions.CurrentIdTokenAsync(ct));
        Money = MoneyApi.Of(StaffApi);

        // When the live list needs the aggregate without a cache, it uses
        // ReadAggregateDirectAsync.
        var live = new OrdersLiveList(
            new SessionOrdersListAuth(auth.Sessions),
            new SwrOrdersStore(auth.Cache),
            ct => ReadAggregateDirectAsync(ct),
            auth.Http,
            log);
        OrdersLive = live;
        // The fetch lambda reads the Lan property at call time. Lan is assigned further down in
        // this constructor, so any fetch made before that assignment goes straight to the live
        // list.
        var orders = new OrdersRepository(
            Storage,
            auth.Sessions,
            fetch: ct => Lan is null
                ? live.FetchAggregateTextAsync(ct)
                : Lan.FetchAggregateAsync(live.FetchAggregateTextAsync, ct),
            peek: live.PeekAggregateTextAgedAsync);
        Orders = orders;
        Locations = new LocationsRepository(Storage, auth.Sessions, ct => auth.StaffScope(Storage, ct));
        Actions = new OrderActionsRepository(
            Storage,
            () => auth.Sessions.Brand.OrdersBucket,
            Sync.Signals);
        Staff = new StaffRepository(Storage, auth.Sessions);
        // The web socket client exists only if cloud WS is enabled at construction. When it is
        // null, the monitor gets no live feed and the fiscal channel gets no hardware relay.
        var ws = auth.Sessions.CloudWsEnabled
            ? new GarvoraWebSocketClient(auth.Sessions, () => auth.Sessions.WsUrl, null, null, log)
            : null;
        Monitor = new OrdersMonitorController(
            orders,
            Locations,
            new MenuNamesRepository(Storage, auth.Sessions),
            Actions,
            new OrdersText(k => OrdersStrings.Table[k]),
            new OrdersMonitorOptions(History: false, Alerts: true, LocationFilter: true, CancelOne: true),
            liveFeed: ws is null ? null : new WebSocketLiveFeed(ws),
            writerTrust: (refresh, ct) => auth.Sessions.WriterTrustAsync(refresh, ct),
            feedEnabled: () => auth.Sessions.CloudWsEnabled,
            log: log);
        // The station signer is set only when sync has a journal. The journal then signs with the
        // autonomy signer.
        Autonomy = PosAutonomy.Create(auth, DeviceId, log);
        if (Sync.Journal is { } legacyJournal)
        {
            legacyJournal.StationSigner = Autonomy.Signer();
        }
        // Lan reads Autonomy.Active through a callback each time it asks. DocReader is set right
        // after, because it needs Lan to exist.
        Lan = new PosLan(auth, layout, Sync, Monitor, log, () => Autonomy.Active);
        orders.DocReader = Lan.ReadOrderDocAsync;
        Hall = HallPanelController.For(
            Monitor,
            new HallPanelData(
                new TablesRepository(Storage, auth.Sessions),
                new FloorPlanRepository(Storage, auth.Sessions),
                new ReservationsRepository(Storage, auth.Sessions, Sync.Signals)),
            m => log.Info("hall", m));

        // One cache directory is shared by the receipts database and the guest directory.
        var cacheDir = Path.Combine(layout.Root, "cache");
        // Settings JSON is read through ReadSettingsTextAsync, which throws IOException when
        // neither the network nor the copy has the key. Warnings are logged under "taking".
        TakingSettings = new TakingLocationSettings(
            ownerOf: async ct => await auth.Sessions.CurrentOwnerIdAsync(ct),
            readJson: async (key, ct) => await ReadSettingsTextAsync(key, ct),
            onWarning: e => log.Warn("taking", "настройки точки", e));
        Tables = new TablesRepository(Storage, auth.Sessions);
        // Many services here are delegates that read session state at call time. Staff returns
        // Acting. HomeLocationId uses the current location, otherwise the shift location from
        // prefs. ReceiptsJournal returns null while Sync.Engine is null. IsOnline treats station
        // mode as offline. Permissions uses the cached config or loads it.
        Controller = new PosOrderController(
            new PosControllerServices
            {
                Orders = new OrdersMonitorPosHost(Monitor),
                Post = Money,
                Cloud = StaffApi,
                PaymentAdjustDebtsPath = Path.Combine(layout.Root, "payment-adjust-debts.json"),
                FiscalFirstPath = Path.Combine(layout.Root, "fiscal-first.json"),
                CurrentShift = new CashShiftApi(auth.Http, async ct => (await auth.Sessions.BrandAsync(ct)).ApiBase,
                    ct => auth.Sessions.CurrentIdTokenAsync(ct)).CurrentAsync,
                OwnerId = async ct => await auth.Sessions.CurrentOwnerIdAsync(ct),
                Staff = () => Acting,
                Menu = new MenuRepositorySource(new MenuRepository(Storage, auth.Sessions, auth.Cache)),
                Products = new ProductsRepositorySource(new ProductsRepository(Storage, auth.Sessions)),
                Fiscal = new PosFiscalChannel(
                    bridge.FiscalSaleAsync,
                    bridge.FiscalStatusAsync,
                    ws is null ? null : new WsHardwareRelay((text, ct) => ws.SendTextAsync(text, ct))),
                ViewSettings = new DeviceViewSettingsSource(new ViewSettingsRepositorySource(new PosViewSettingsRepository(Storage, auth.Sessions)), Prefs.WorkspaceChoice, DeviceId, () => FormFactor),
                FormFactor = PosDeviceClass.Detect(),
                PaymentUnreconciled = PosJournalPorts.PaymentUncertainOf(() => Sync.Engine),
                ShiftJournal = () => new ShiftJournalCommands(Shifts),
                ReceiptsJournal = () => Sync.Engine is not null ? ReceiptCommands : null,
                RefundSagas = RefundSagaStore.CreateDefault(layout.Root),
                IsOnline = CloudReachable,
                Copy = _copyPort,
                ReceiptsDb = (loc, ct) => OpenReceiptsDbAsync(auth, cacheDir, loc, ct),
                Guests = new GuestDirectory(
                    ct => Task.FromResult(auth.Sessions.CloudWsEnabled),
                    async ct => await auth.Sessions.CurrentOwnerIdAsync(ct),
                    (bucket, key, ct) => auth.Sessions.Storage().GetBytesAsync(bucket, key, ct),
                    Money,
                    cacheDir) { Bucket = () => auth.Sessions.Brand.DataBucket },
                Permissions = async ct => _permissions ?? await LoadPermissionsAsync(ct),
                OfflineRefs = new OfflineRefIssuer(
                    OfflineNumbering.DevicePrefix(DeviceId),
                    new PrefsOfflineSeq(prefs)),
                VoidPolicyOf = TakingSettings.PolicyOf,
                StaffMealPolicyOf = TakingSettings.StaffMealPolicyAsync,
                SaveStaffMealPolicy = (loc, policy, ct) => TakingSettings.SaveStaffMealPolicyAsync(loc, policy,
                    (key, bytes, c) => Storage.PutBytesAsync(auth.Sessions.Brand.DataBucket, key, bytes, c), ct),
                StationId = DeviceId,
                HomeLocationId = () => CurrentLocation?.Id ?? Prefs.ShiftLocationId,
                Tables = (loc, ct) => Tables.FetchTableCodesAsync(loc, ct),
            },
            new PosControllerOptions { Locale = Locale, Text = Text, OnError = (e, m) => log.Warn("pos", m, e) });
        // Moves and OrderFiles are set after construction because the controller options object
        // does not take them.
        Controller.Moves = Monitor.Moves;
        Controller.OrderFiles = Actions;
        SettingsLive = PosSettingsLive.Of(Controller, Monitor.LiveFeed);

        // A change in orders may change the known locations, so listeners are told and the LAN is
        // bound again to the current location.
        Monitor.OrdersChanged += _ =>
        {
            LocationsChanged?.Invoke();
            BindLan();
        };
        // Each taking change records the taking location. When there is one, settings are warmed,
        // and then the continuation sets Prefs.WorkSite on the default scheduler. The continuation
        // has no options, so it runs whether warming succeeded or failed. The LAN is bound again
        // in either case.
        Controller.Taking.Changed += t =>
        {
            TakingLocationId = t.Location?.Id;
            if (t.Location?.Id is { } takingLocation)
            {
                // Правила работы точки (автопереход после оплаты и др.) — из её настроек.
                _ = TakingSettings.WarmAsync(takingLocation).ContinueWith(_ => Prefs.WorkSite = TakingSettings.WorkSiteOf(takingLocation),
                    TaskScheduler.Default);
            }
            BindLan();
        };
        // Journal status changes republish sync state and notify the LAN.
        if (Sync.Journal is { } journal)
        {
            journal.StatusChanged += OnJournalStatus;
        }
    }

    public AuthServices Auth { get; }
    /// <summary>Настройки на диске.</summary>
    public PosPrefs Prefs { get; }
    public PosBridge Bridge { get; }
    public PosText Text { get; }
    public IS3Storing Storage { get; }
    public SyncRuntime Sync { get; }
    public PosAutonomy Autonomy { get; }
    public PosLan Lan { get; }

    /// <summary>
    /// Binds to the resolved current location, otherwise to the shift location from prefs. Both can
    /// be null.
    /// </summary>
    private void BindLan() => Lan.Bind(CurrentLocation?.Id ?? Prefs.ShiftLocationId);

    public RpcHttpTransport ShiftRpc { get; }
    public ShiftJournal Shifts { get; }
    public ReceiptsJournal ReceiptCommands { get; }
    public PosNetworkMonitor Network { get; }
    /// <summary>
    /// In station mode this is false even when the network monitor reports online.
    /// </summary>
    public bool CloudReachable() => Network.IsOnline() && !StationMode.Value;
    public StaffApi StaffApi { get; }
    public MoneyPost Money { get; }
    public PosOrderController Controller { get; }
    public OrdersRepository Orders { get; }
    public LocationsRepository Locations { get; }
    public OrderActionsRepository Actions { get; }
    public StaffRepository Staff { get; }
    public OrdersMonitorController Monitor { get; }
    public HallPanelController Hall { get; }
    /// <summary>
    /// Shared with the copy port view and with RefreshWorkingSetAsync, which both read it when they
    /// are called.
    /// </summary>
    public StateCell<bool> StationMode { get; } = new(false);
    public StateCell<StaffIdentity> Me { get; } = new(null);
    public StateCell<WorkingSetSummary?> WorkingSet { get; } = new(null);
    public CopyRead<PosPermissionsConfig>? PermissionsSource { get; private set; }
    public StateCell<OperatorUiState> Operator { get; } = new(new OperatorUiState(null, null));
    /// <summary>Кто работает на кассе: вошедший по PIN, иначе учётная запись кассы.</summary>
    public StaffIdentity? Acting => Operator.Value.Operator is { } op ? new StaffIdentity { Sub = op.Sub, Name = op.Name, Role = op.Role } : Me.Value;
    public StateCell<SyncStatus> SyncStatus { get; } = new(new SyncStatus());
    /// <summary>
    /// Starts empty and is replaced whole after each journal snapshot.
    /// </summary>
    public StateCell<IReadOnlyList<SyncQueueItem>> SyncItems { get; } = new(Array.Empty<SyncQueueItem>());
    public StateCell<PosSyncHealth.Snapshot?> SyncHealth { get; } = new(null);
    public StateCell<string?> Flash { get; } = new(null);
    public TakingLocationSettings TakingSettings { get; }
    public TablesRepository Tables { get; }
    public string? TakingLocationId { get; set; }
    public event Action? LocationsChanged;

    public string Locale => Garvora.UI.Localization.GarvoraLanguage.Current;
    public IReadOnlyList<LocationInfo> AllLocations => Monitor.Orders.Locations;
    public LocationInfo Location(string id) => AllLocations.FirstOrDefault(l => l.Id == id);
    /// <summary>
    /// The empty reason is computed from the monitor's location count. A reason with no matching
    /// string falls back to the caller's text.
    /// </summary>
    public string NoLocationText(string fallback) => Locations.EmptyReason(Monitor.Orders.Locations.Count) switch
    {
        StaffLocationsEmpty.NoAssignedLocations => UiStrings.StaffNoLocations,
        StaffLocationsEmpty.LocationsFailed => UiStrings.StaffLocationsFailed,
        _ => fallback,
    };

    /// <summary>
    /// Combines four inputs: the taking location, the shift location from prefs, the monitor's
    /// location filter and all known locations.
    /// </summary>
    public ShiftLocationResolution ResolveLocation()
        => ShiftLocationResolution.Resolve(TakingLocationId, Prefs.ShiftLocationId, Monitor.Orders.LocationFilter, AllLocations);
    /// <summary>
    /// null unless resolution gives Resolved, for example when it is ambiguous or nothing matches.
    /// </summary>
    public LocationInfo? CurrentLocation => ResolveLocation() is ShiftLocationResolution.Resolved ok ? ok.Location : null;

    /// <summary>Валюта точки: <see cref="LocationInfo.Currency"/>, если есть; иначе пустая строка.</summary>
    public string CurrencyOf(string locationId)
        => Location(locationId)?.Currency ?? "";

    public PosPermissionsConfig? Permissions => _permissions;

    /// <summary>
    /// The account role wins first: "owner" or "manager" is enough. Otherwise only a PIN operator
    /// with the role "manager" qualifies. For example, a "cashier" account with a "manager" PIN
    /// operator gives true.
    /// </summary>
    public bool CanHallAdmin
    {
        get
        {
            var role = Me.Value?.Role;
            if (role is "owner" or "manager")
            {
                return true;
            }
            return Operator.Value.Operator?.Role == "manager";
        }
    }

    /// <summary>Взят при создании: экран, переживший выход, читает отменённый токен, а не уничтоженный источник.</summary>
    public CancellationToken Life { get; }

    public ICoreLog Log => _log;
    public string DataRoot { get; }
    public string DeviceId { get; }

    /// <summary>
    /// Order matters. The copy port is bound before sync starts.
    /// </summary>
    public async Task StartLocalAsync()
    {
        Network.Start();
        await _copyPort.BindCurrentAsync();
        await Sync.StartAsync();
        // Order taking starts from what is on disk; StartTakingAsync waits for locations itself.
        BindLan();
        StartTakingAsync();
    }

    /// <summary>
    /// The network part of the start, run in the background after the shell is shown. Order
    /// matters: identity before permissions, and permissions before the sync identity change. A
    /// failed identity read leaves Me null and the session keeps going.
    /// </summary>
    public async Task StartNetworkAsync()
    {
        // The monitor starts with the locale before identity is known. Its own sub and acting
        // staff are filled in once the identity read succeeds.
        await Monitor.StartAsync(Locale);
        try
        {
            // On success, Me, the monitor's own sub and the name used for cancellations all come
            // from this identity.
            var identity = await Staff.IdentityAsync(_life.Token);
            Me.Value = identity;
            Monitor.SetMySub(identity.Sub);
            Monitor.ActingStaff = new CancelledBy(identity.Sub, identity.Name);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("session", "не удалось прочитать сотрудника", e);
        }
        // Loaded after identity so that RecomputePermissions can use Me's role. Sync hears of the
        // identity change only after permissions are in place, and Kick then starts a drain pass.
        _permissions = await LoadPermissionsAsync(_life.Token);
        RecomputePermissions();
        await Sync.OnIdentityChangedAsync();
        Sync.Kick();
        await PublishSyncAsync();
        // The probe and the overlay refresh are not awaited, so StartNetworkAsync returns before
        // they finish.
        Bridge.ProbeLocalAsync(_life.Token);
        BindLan();
        Lan.RefreshOverlayAsync();
        _deviceLogs?.Resume();
    }

    /// <summary>
    /// Leaves station mode first, so that rebinding the copy port sees the cloud mode. It then runs
    /// the same identity, permission and sync steps as the network start. The monitor and overlay
    /// refreshes are not awaited.
    /// </summary>
    public async Task ResumeCloudAsync()
    {
        StationMode.Value = false;
        await _copyPort.BindCurrentAsync();
        try
        {
            var identity = await Staff.IdentityAsync(_life.Token);
            Me.Value = identity;
            Monitor.SetMySub(identity.Sub);
            Monitor.ActingStaff = new CancelledBy(identity.Sub, identity.Name);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("session", "не удалось прочитать сотрудника", e);
        }
        _permissions = await LoadPermissionsAsync(_life.Token);
        RecomputePermissions();
        await Sync.OnIdentityChangedAsync();
        Sync.Kick();
        await PublishSyncAsync();
        Monitor.RefreshAsync();
        Lan.RefreshOverlayAsync();
    }

    /// <summary>
    /// Table codes are fetched for all locations (null) first, and a failure is only logged. The
    /// method then waits up to 40 × 200 ms = 8 s for locations to appear. Cancellation returns
    /// quietly. If locations are still empty after 8 s, it goes on anyway.
    /// </summary>
    private async Task StartTakingAsync()
    {
        try
        {
            IReadOnlyList<Garvora.Orders.Hall.TableCode> tableCodes = await Tables.FetchTableCodesAsync(null, _life.Token);
            Controller.SetTableCodes(tableCodes);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("taking", "коды столов", e);
        }
        try
        {
            for (var i = 0; i < 40 && AllLocations.Count == 0; i++)
            {
                await Task.Delay(200, _life.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        // An order the user already opened is not replaced.
        if (Controller.Taking.Value.Active)
        {
            return;
        }
        // Uses the resolved location when there is one, otherwise the shift location from prefs,
        // which may be null.
        string? preferred = ResolveLocation() is ShiftLocationResolution.Resolved location
            ? location.Location.Id
            : Prefs.ShiftLocationId;
        Controller.StartNewOrder(null, preferred);
    }

    /// <summary>
    /// Reads the owner's permissions document from the data bucket with a canonical read that
    /// defaults to Parse(null). PermissionsSource is recorded even when the read has no value. The
    /// fallbacks come in order: the read value, then the earlier _permissions, then the role
    /// defaults. The finally block always refreshes the working set, even on cancellation.
    /// </summary>
    private async Task<PosPermissionsConfig> LoadPermissionsAsync(CancellationToken ct)
    {
        try
        {
            try
            {
                var owner = await Auth.Sessions.CurrentOwnerIdAsync(ct);
                var read = await PosCanonRead.ReadAsync(
                    Storage, Auth.Sessions.Brand.DataBucket, PosPermissions.PathOf(owner),
                    PosPermissions.Parse(null), PosPermissions.Parse, null, ct);
                PermissionsSource = read;
                if (read.Value is { } config)
                {
                    return config;
                }
                _log.Warn("session", $"права ролей: ни сети, ни копии — {(_permissions is null ? "умолчания ролей" : "прежние права")}",
                    read.Error);
                return _permissions ?? PosPermissions.Parse(null);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Warn("session", "права ролей", e);
                return _permissions ?? PosPermissions.Parse(null);
            }
        }
        finally
        {
            await RefreshWorkingSetAsync();
        }
    }

    /// <summary>
    /// An unavailable copy state becomes an exception, so TakingSettings logs a warning instead of
    /// parsing absent text.
    /// </summary>
    private async Task<string> ReadSettingsTextAsync(string key, CancellationToken ct)
    {
        var read = await CanonRead.ReadAsync(Storage, Auth.Sessions.Brand.DataBucket, key, null, ct);
        if (read.State == CopyState.Unavailable)
        {
            throw new IOException("настройки точки: ни сети, ни копии");
        }
        return read.Text;
    }

    /// <summary>
    /// Looks up the cache identity through a view that follows StationMode, then summarises the
    /// copy port's working sets for that identity's key. The summary is stored even when it is
    /// null.
    /// </summary>
    public async Task RefreshWorkingSetAsync()
    {
        try
        {
            var identity = await Garvora.Sync.CacheIdentity.CurrentAsync(
                new PosSessionView(Auth.Sessions, () => StationMode.Value));
            var summary = WorkingSetSummary.Of(
                await _copyPort.WorkingSetsAsync(),
                identity?.Key());
            if (summary?.Damaged == true)
            {
                // Warns only when the state goes from not damaged to damaged. Repeated refreshes
                // of a damaged set stay quiet.
                if (WorkingSet.Value?.Damaged != true)
                {
                    _log.Warn("local-copy",
                        "рабочий набор точки повреждён — касса работает по предыдущему целому поколению");
                }
            }
            WorkingSet.Value = summary;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("local-copy", "сводка рабочего набора", e);
        }
    }

    /// <summary>
    /// The PIN operator's role wins over the account role. A blank role leaves the permissions
    /// null. For example, with no operator and Me.Role "cashier", the permissions become
    /// Of("cashier", _permissions).
    /// </summary>
    public void RecomputePermissions()
    {
        var role = Operator.Value.Operator?.Role ?? Me.Value?.Role;
        Operator.Update(o => o with
        {
            Permissions = string.IsNullOrWhiteSpace(role) ? null : PosPermissions.Of(role, _permissions),
        });
    }

    /// <summary>null снимает оператора по PIN (<see cref="PosOperatorModel.Reset"/>).</summary>
    public void SetOperator(PinOperator? op)
    {
        // The operator is stored before RecomputePermissions runs, so the recompute uses the new
        // operator's role.
        Operator.Update(o => o with { Operator = op });
        // Снятый оператор уходит и со станции: её выбор снова просит PIN.
        if (op is null) Autonomy.Lock();
        Controller.SetActiveOperator(op);
        RecomputePermissions();
    }

    public void ShowFlash(string text) => Flash.Value = text;

    /// <summary>
    /// The status argument is not used. PublishSyncAsync reads Sync.Status itself. Neither task is
    /// awaited.
    /// </summary>
    private void OnJournalStatus(SyncStatus status)
    {
        _ = PublishSyncAsync();
        _ = Lan.OnJournalChangedAsync();
    }

    private async Task PublishSyncAsync()
    {
        SyncStatus st = Sync.Status;
        // Compares against the value published last time, so this must run before SyncStatus is
        // overwritten. For example, Waiting going from 5 to 3 with no auth requirement stamps the
        // current time.
        if (st.Waiting < SyncStatus.Value.Waiting && !st.AuthRequired)
        {
            _journalReplyAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }
        // An unchanged status is not published again: each drain pass reports one, and every
        // publish redraws the order screen.
        if (st != SyncStatus.Value) SyncStatus.Value = st;
        // Stays null when there is no journal or the snapshot fails. Health is still published
        // with null records.
        IReadOnlyList<CommandRecord>? records = null;
        if (Sync.Journal is { } journal)
        {
            try
            {
                records = await journal.SnapshotAsync();
                SyncItems.Value = SyncQueueView.Items(records);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _log.Warn("sync", "снимок журнала", e);
            }
        }
        PublishSyncHealth(records, st);
    }

    public Task RefreshSyncHealthAsync() => PublishSyncAsync();

    /// <summary>
    /// Each input is gathered on its own, and a failure leaves its default. The window defaults to
    /// "none". The free bytes stay null, and IO, access and argument errors are dropped without a
    /// log. The bridge set stays null.
    /// </summary>
    private void PublishSyncHealth(IReadOnlyList<CommandRecord>? records, SyncStatus status)
    {
        var autonomyWindow = new PosSyncHealth.Window("none", null, null);
        try
        {
            var readiness = Autonomy.Station?.Readiness();
            if (readiness is not null)
            {
                // The window counts as active only when the station is provisioned and the device
                // is not revoked. The clock counts as uncertain when any uncertainty entry is
                // present.
                autonomyWindow = PosSyncHealth.WindowOf(
                    readiness.Provisioned && !readiness.DeviceRevoked,
                    readiness.BundleExp,
                    readiness.BundleSyncUntil,
                    readiness.ClockUncertain.Length > 0);
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("sync", "готовность автономии для сводки", e);
        }
        long? freeBytes = null;
        try
        {
            // Free space on the drive that holds the data root. The path is made full first so
            // that a relative root still has a drive root.
            freeBytes = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_dataRoot))!).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
        }
        IReadOnlySet<string>? bridgeHeld = null;
        try
        {
            bridgeHeld = Lan.Runtime?.BridgeHeld();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("sync", "мост точки для сводки", e);
        }
        SyncHealth.Value = PosSyncHealth.FromJournal(
            records,
            status,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            CurrentLocation?.Id ?? Prefs.ShiftLocationId,
            DeviceId,
            "linux",
            bridgeHeld,
            _journalReplyAt,
            autonomyWindow,
            PosSyncHealth.StorageOf(freeBytes, null));
    }

    /// <summary>
    /// Rejected items are acknowledged and conflicts are resolved. Any other kind does nothing and
    /// gives false.
    /// </summary>
    public Task SyncAcknowledgeAsync(SyncQueueItem item) => SyncActionAsync(j => item.Kind switch
    {
        SyncQueueKind.Rejected => j.AcknowledgeAsync(item.OperationId),
        SyncQueueKind.Conflict => j.ResolveConflictAsync(item.OperationId),
        _ => Task.FromResult(false),
    });

    /// <summary>
    /// Kick after the retry, so the command is resent now instead of at the next scheduled pass.
    /// </summary>
    public Task SyncRetryAsync(SyncQueueItem item) => SyncActionAsync(async j =>
    {
        var retried = await j.RetryNowAsync(item.OperationId);
        Sync.Kick();
        return retried;
    });

    public Task SyncDiscardAsync(SyncQueueItem item) => SyncActionAsync(j => j.DiscardQuarantinedAsync(item.OperationId));

    /// <summary>
    /// Without a journal, nothing happens. A failed action is logged, but the refresh and republish
    /// still run, so the UI list matches the journal's real state.
    /// </summary>
    private async Task SyncActionAsync(Func<CommandJournal, Task<bool>> action)
    {
        if (Sync.Journal is not { } journal)
        {
            return;
        }
        try
        {
            await action(journal);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("sync", "действие с записью журнала", e);
        }
        try
        {
            await journal.RefreshAsync();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.Warn("sync", "обновление журнала", e);
        }
        await PublishSyncAsync();
    }

    /// <summary>
    /// Returns null when the owner is blank or the object is not found. Other storage errors
    /// propagate to the caller. The key is built from the owner and the location.
    /// </summary>
    private static async Task<IReceiptsDb?> OpenReceiptsDbAsync(AuthServices auth, string cacheDir, string locationId, CancellationToken ct)
    {
        var owner = await auth.Sessions.CurrentOwnerIdAsync(ct);
        if (string.IsNullOrWhiteSpace(owner))
        {
            return null;
        }
        byte[] bytes;
        try
        {
            bytes = await auth.Sessions.Storage().GetBytesAsync("db.receipts.example", SqliteReceiptsDb.KeyOf(owner, locationId), ct);
        }
        catch (Exception e) when (Garvora.Auth.Storage.StorageErrors.IsNotFound(e))
        {
            return null;
        }
        return SqliteReceiptsDb.FromBytes(bytes, cacheDir, locationId);
    }

    /// <summary>
    /// Goes to Auth.Storage directly rather than the copy-wrapped Storage, and downloads the
    /// per-owner orders document from the data bucket.
    /// </summary>
    private async Task<string> ReadAggregateDirectAsync(CancellationToken ct)
    {
        var brand = await Auth.Sessions.BrandAsync(ct);
        var owner = await Auth.Sessions.CurrentOwnerIdAsync(ct);
        return await Auth.Storage.DownloadTextAsync(brand.DataBucket, "users/" + owner + "/orders.user.json", ct);
    }

    /// <summary>
    /// Skipped when offline or when there is no sync engine. Otherwise it runs one drain pass and
    /// waits up to 10 s. The pass uses CancellationToken.None, so it does not depend on the life
    /// token. Only timeout, IO and invalid-operation errors are logged; others propagate.
    /// </summary>
    public async Task DrainBeforeSignOutAsync()
    {
        if (!Network.IsOnline() || Sync.Engine is not { } engine)
        {
            return;
        }
        try
        {
            await engine.DrainOnceAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(10));
        }
        catch (Exception e) when (e is TimeoutException or IOException or InvalidOperationException)
        {
            _log.Warn("sync", "досылка перед выходом", e);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Cancels first, so in-flight work sees the token before its components go away. The local
        // copy is disposed after Sync, whose Storage passes through the copy port. The token
        // source is disposed last.
        await _life.CancelAsync();
        Network.Dispose();
        WifiSignal.Dispose();
        await Controller.DisposeAsync();
        await Monitor.DisposeAsync();
        await Lan.DisposeAsync();
        await Autonomy.DisposeAsync();
        Sync.Dispose();
        _copy.Dispose();
        _life.Dispose();
    }

    /// <summary>
    /// Keeps the offline order sequence in PosPrefs. Each call advances it synchronously and
    /// returns a completed task.
    /// </summary>
    private sealed class PrefsOfflineSeq : IOfflineSeqCounter
    {
        private readonly PosPrefs _prefs;

        public PrefsOfflineSeq(PosPrefs prefs)
        {
            _prefs = prefs;
        }

        public Task<int> NextAsync() => Task.FromResult(_prefs.NextOfflineSeq());
    }
}
