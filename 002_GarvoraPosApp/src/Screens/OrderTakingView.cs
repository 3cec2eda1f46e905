/*
 * Part of the order-taking screen that covers three things: design-editor helpers, picking an
 * appointment to bill, and the tile-arrange mode for the menu grid. The design helpers expose
 * command labels and drawability, button references built from the loaded categories and quick
 * tiles, and web links read for the current location. Appointment picking collects its state in an
 * AppointmentPick object, shows it in a dialog and then hands the chosen reservation to
 * OpenVisitAsync. Arrange mode is a command that ArrangeRun toggles; while it is armed, ArrangeTap
 * turns taps into pick-and-move steps. TileOrderNow decides between the cloud tile order and a
 * locally held order, and Arranged applies the result to the visible menu. DisarmArrange stops any
 * running save debounce and flushes it at once, so an exit from the mode does not lose a pending
 * order.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Garvora.Auth.UI;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Design.Library;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Hall.Waitlist;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Scan;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.Arrange;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Service.KitchenPause;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Service.QuickMenu;
using Garvora.Pos.Service.Upsell;
using Garvora.Pos.Service.WebLinks;
using Garvora.Pos.ShiftTasks;
using Garvora.Pos.Taking;
using Garvora.Pos.TimeClock;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Timer = Avalonia.Threading.DispatcherTimer;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    // Дебаунс записи раскладки плиток в облако.
    private const int TileOrderSaveDelayMs = 800;

    /// <summary>Включена «доработка экрана».</summary>
    private bool _arrangeOn;
    /// <summary>Первая плитка выбранной пары.</summary>
    private string? _arrangePicked;
    /// <summary>
    /// Tile order kept locally, tagged with the location it was read or edited for. TileOrderNow
    /// prefers it over the cloud order until the two match and nothing is pending or saving.
    /// </summary>
    private (string Loc, IReadOnlyList<string> Ids)? _tileLocal;
    /// <summary>
    /// Location for which the pending store was last read. TileOrderNow reads the store again only
    /// when the location id changes.
    /// </summary>
    private string? _tilePendingChecked;

    /// <summary>
    /// Save debounce for tile order. DisarmArrange treats a running timer as an unsaved change and
    /// flushes it directly.
    /// </summary>
    private Timer? _tileOrderTimer;
    /// <summary>
    /// The TileWriter property creates this on first use.
    /// </summary>
    private PosTileOrderWriter? _tileWriter;
    /// <summary>
    /// The TilePending property creates this on first use. It is backed by a JSON file under the
    /// session data root.
    /// </summary>
    private PosTileOrderPending? _tilePending;
    private bool _tileNetWired;
    /// <summary>
    /// While this is true, TileOrderNow keeps returning the local order even when it already equals
    /// the cloud order.
    /// </summary>
    private bool _tileSaving;

    private (string Id, Point At)? _dragFrom;

    /// <summary>
    /// Maps tile buttons to item ids. Because the table is weak, a button dropped by a rerender is
    /// not kept alive by this lookup.
    /// </summary>
    private readonly ConditionalWeakTable<Button, string> _arrangeTiles = new();

    /// <summary>
    /// Set to the id of a tile that was just dragged. ArrangeTap swallows the next tap on that id
    /// once and clears the field, so the release that ends a drag is not counted as a pick.
    /// </summary>
    private string? _arrangeDragged;

    // Порог сдвига зажима: меньше — всё ещё тап, дальше — перетаскивание.
    private const double ArrangeDragDistance = 4d;

    /// <summary>Дебаунс записи раскладки категорий в облако.</summary>
    private const int CategoryOrderSaveDelayMs = 600;

    private string? _catPicked;
    private string? _catFocus;
    private PosCategoryOrderLocal? _catLocal;
    private PosCategoryOrderSync? _catSync;
    private Timer? _catTimer;
    private bool _catSaving;
    private bool _catNetWired;
    private string? _catRetryChecked;
    private CategoryOrderSaveKind? _catLast;
    private (string Id, Point At)? _catDragFrom;
    private string? _catDragged;
    private readonly ConditionalWeakTable<Control, string> _catTargets = new();
    private int _catRev;
    private (string Loc, int Rev, IReadOnlyList<CategoryOrderChange> Delta,
             IReadOnlyDictionary<string, IReadOnlyList<string>> Live)? _catDisk;
    private (string Loc, IReadOnlyDictionary<string, IReadOnlyList<string>> Live,
             IReadOnlyDictionary<string, IReadOnlyList<string>> Held)? _catHeld;
    private (TakingUi Ui, string Sig, TakingUi Raw)? _catMemo;
    private const string GripTag = "pos-category-grip:";
    private bool _advanceBusy;
    private (string LocationId, IReadOnlyList<string> Methods, DateTime LoadedAt, bool Inflight)? _bnpl;
    private PosGiftCardLoadModel? _gcLoad;

    private (string Room, DateTime At, bool Pending)? _folioRead;
    private bool _hotelWired;
    private PosKeypadStore _keypadStore = null!;
    private PosKeypadMatcher _keypadMatcher = null!;
    private readonly HashSet<string> _keypadHeld = new(StringComparer.Ordinal);
    private bool _keypadHooked;
    private (PosKitchenSetup Setup, DateTime At, bool Pending)? _kitchen;
    private PosLayawayModel? _layModel;
    private bool _layOpen;
    private TaskCompletionSource<LayawayDepositDone?>? _layWait;
    private IReadOnlyDictionary<string, string>? _lsNames;
    private int _lsPerformers;
    private string? _lsRosterFor;
    private PosMembershipSaleModel? _mbs;
    private bool _mbsOpen;
    private readonly HashSet<string> _orMarked = new();
    private (string Loc, Garvora.Pos.Money.PayLink.PayLinkView View, DateTime At, bool Busy)? _payLink;
    private string? _payLinkWhy;
    private bool _itemInfoArmed;
    private (string Key, CustomerCredit Credit, bool Failed, DateTime At, bool Loading)? _credit;
    private PosQuickMenuWriter? _qmWriter;
    private bool _stickyWatch;
    private PosSchoolPayModel? _schoolPay;
    private bool _itemCardsWatch;
    private int _pqWaiting;
    private DateTime _pqPolledAt;
    private bool _pqPolling;
    private bool _adForbidden;
    private bool _serviceHooked;
    private PosTimeClockFlow? _timeClock;
    private PosShiftTasksFlow? _shiftTasks;
    private PosTaxFreeModel? _taxFree;
    private Action? _trainingChanged;
    private bool _trainingBusy;
    private WaitlistSummary _waitlistShown;
    private bool _waitlistSubscribed;
    internal const string DesignPlatform = "linux";
    private (object Key, PosDesignHostState State)? _designCache;
    private PosEqualSplitPay? _equalPay;
    private KitchenPauseClient? _kpClient;
    private DateTimeOffset _kpPolledAt;
    private bool _kpPolling;
    private string? _lcNoJournalLocation;
    private LastCallerClient? _lcClient;
    private bool _lcOutcomeSending;
    private bool _savingBill;
    private PosBirthdayGiftModel? _bdayModel;
    private string? _bdayOrderKey;
    private bool _chipTargetWired;
    private const string OtherKey = "\u0001other";
    private IReadOnlyList<PosCommandHandler>? _commandHandlers;
    private bool _refreshing;
    private const double TopMaxShare = 0.6;
    private const double TopMinHeight = 64d;
    private const double ShortHeight = 560d;
    private const double TopMaxShareShort = 0.45;
    private const double BarExtrasShareShort = 0.25;
    private readonly PosShell _shell;
    private readonly PosTaking _taking;
    private readonly ContentControl _head = new() { IsTabStop = false, Focusable = false };
    private Control? _headLine;
    private readonly ContentControl _top = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _menu = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _menuNumpad = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _side = new() { IsTabStop = false, Focusable = false };
    private readonly ContentControl _bar = new() { IsTabStop = false, Focusable = false };
    private readonly Border _sideBorder;
    private readonly Grid _body = new();
    private readonly DockPanel _menuPane = new() { LastChildFill = true };
    private PosTakingLayout? _lay;
    private ColumnDefinition? _ticketColumn;
    private readonly Timer _searchTimer = new() { Interval = TakingScreen.SearchDebounce };
    // Menu schedules and prices by time of day are checked once a minute.
    private readonly Timer _scheduleTimer = new() { Interval = TimeSpan.FromMinutes(1) };
    private TakingUi _ui = new();
    private bool _renderQueued;
    private bool _wide;
    private Func<TakingUi, TakingUi>? _designView;
    private bool _printingBill;
    private string? _foreignAsking;
    private (bool, bool, bool, bool)? _geomKey;
    private readonly PosQtyEntry _qtyEntry = new();
    private readonly PosQtyArm _qtyArm = new();
    private readonly ScanTonePlayer _scanTones = new(ScanWav.Play);
    private bool _qtyApplying;
    private bool _keyTaken;
    private const string KeyboardGlyph = "\uE765";
    private string? _lineMoreId;
    private readonly TextBox _search;
    private bool _searchOpen;
    private string _query = "";
    private string? _activeCatId;
    private bool _subtree;
    private TakingMenuArea? _area;
    private MenuKey? _menuKey;
    private (IReadOnlyList<CdnCategory> Source, IReadOnlyDictionary<string, string> Index)? _searchIndex;
    private ItemOptionsView? _options;
    private readonly Dictionary<string, Action<double>> _qtySinks = new();
    private IReadOnlyDictionary<string, double>? _shownQty;
    private ScrollViewer? _menuScroll;
    private MenuKey? _menuView;
    private IReadOnlyList<CdnCategory>? _prefetched;
    private int _listCols;
    private double _tileW;
    private double _tileK;
    private bool _tileDark;
    private const double MenuScrollBarAllowance = 18d;
    private Grid? _searchBox;
    private bool _searchPadded;
    private int? _searchRefocus;
    private string? _searchPick;
    private readonly Dictionary<string, List<Control>> _pickTargets = new();
    private List<(string Id, Action<double> Sink)>? _sinkScope;
    private readonly Dictionary<Control, List<(string Id, Action<double> Sink)>> _rowSinks = new();
    private readonly Dictionary<string, double> _virtualShapes = new();
    internal const double TileNameLeading = 1.35;
    private TextBlock? _clock;
    private Timer? _clockTimer;
    private TextBlock? _searchHint;
    private Timer? _searchHintTimer;
    private bool _searchHintWired;
    private IReadOnlyList<TicketLine>? _hintLines;
    private string? _hintTicket;
    private TakingMenuPanel.LastAdded? _lastAdded;
    private Control? _searchIcon;
    private TextBox? _numField;
    private DateTime? _numFieldLeft;
    private PosNumpadPad? _numpadMenu;
    private PosNumpadPad? _numpadTicket;
    private Popup? _numpadPopup;
    private PosNumpadPad? _numpadPopupPad;
    private TextBox? _numpadDismissedFor;
    private int? _quickActive;
    private string? _quickStartKey;
    private string? _quickSig;
    private TextBox? _tabName;
    private bool _syncingTab;
    private string? _staleHiddenKey;
    private PosSharedSavePlan? _sharedPlan;
    private PosItemStopWriter? _stopWriter;
    private (PosScreenView View, double Width, bool Wide, PosScreenView Fit)? _scrFit;
    private (bool, bool, string)? _rowsFit;
    private PosStopListUi? _stopUi = new();
    private PosStopListSheet? _stopSheet;
    private readonly TextBox _orderNotes;
    private readonly Timer _undoTimer = new() { Interval = TakingScreen.UndoWindow };
    private bool _syncingNotes;
    private IReadOnlyDictionary<string, IReadOnlyList<string>>? _allergyMatches;
    private (TicketLine Line, int Index)? _undo;
    private TicketSheetView? _ticketSheet;
    private string? _selectedLineId;
    private bool _sentExpanded;
    private ScrollViewer? _barExtras;
    private ScrollViewer? _ticketScroll;
    private const double BarExtrasMin = 96d;
    private (object Key, PosListLook Look)? _linesLook;
    internal const double LineRemoveGap = 16d;
    private Timer? _tableTimerTick;
    private TextBox? _tipInput;
    private bool _headerMore;
    private bool _compositionOpen;
    private bool _extrasOpen;
    private bool _upsellOpen;
    private int _upsellFoldCount;
    private const double Gap = 8d;
    private const double DockGap = 8d;
    private PosStockSnapshotRepository? _stockRepo;
    private PosStockSnapshotRepository.Result? _stock;
    private InventoryIndex? _stockIndex;
    private string? _stockLoc;
    private Timer? _stockTimer;
    private bool _stockLoading;
    private IReadOnlyList<UpsellSuggestion>? _upsell;
    private UpsellAnchor? _upsellAnchor;
    private IReadOnlyDictionary<string, double>? _upsellSeen;
    private CopurchaseClient? _copurchase;
    private string? _upsellTicket;
    private (string Loc, IReadOnlyList<string> Providers, DateTime At, bool Busy)? _qrProviders;

    internal string DesignLabel(string id) => CommandLabel(id);

    /// <summary>
    /// An unknown id is never drawable. A command counts as drawable only when it is supported and
    /// has a state in the current command context. Any other element must be a drawn block, and
    /// CommandLabel must return something other than the id itself.
    /// </summary>
    internal bool DesignDrawable(string id)
    {
        PosDesignElement? element = PosDesignCatalog.SaleElement(id);
        if (element is null)
            return false;
        if (element.Kind == "command")
            return PosScreenCommands.IsSupported(id) && PosScreenCommands.State(id, CommandContext()) != null;
        // If CommandLabel echoes the id back, no real label exists, so the block is treated as not
        // drawable.
        return PosDesignLibraryRules.DrawnBlocks.Contains(id) && CommandLabel(id) != id;
    }

    /// <summary>
    /// Collects references for the design editor from the loaded menu. Categories are listed in
    /// load order. Items are deduplicated by id, so an item that sits in two categories appears
    /// once, under the first category that holds it.
    /// </summary>
    internal PosDesignCbRefs DesignButtonRefs()
    {
        List<PosDesignCbRef> items = new();
        List<PosDesignCbRef> categories = new();
        HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (CdnCategory category in _ui.Categories)
        {
            categories.Add(new PosDesignCbRef(category.Id, category.Name, null));
            foreach (CdnMenuItem item in category.Items)
            {
                if (seen.Add(item.Id))
                    items.Add(new PosDesignCbRef(item.Id, item.Name, category.Name));
            }
        }
        List<PosDesignCbRef> quick = new();
        // A quick tile whose computed title is empty falls back to its key, so every reference
        // still gets a visible name.
        foreach (var (key, tile) in _ui.View.QuickTiles)
        {
            CdnMenuItem? item = MenuItemById(tile.ItemId);
            string title = PosQuickTiles.Title(tile, item?.Name ?? "", Ctl.QuickTileNames);
            quick.Add(new PosDesignCbRef(key, string.IsNullOrEmpty(title) ? key : title, null));
        }
        return new PosDesignCbRefs(items, categories, quick, null, false);
    }

    /// <summary>
    /// With no location known from either the screen or the session, the result is an empty list.
    /// Null is returned only on cancellation or a caught network, IO or core failure, which lets
    /// callers tell "no links" apart from "could not load".
    /// </summary>
    internal async Task<IReadOnlyList<PosDesignCbRef>?> DesignLinksAsync()
    {
        string? locationId = _ui.Location?.Id ?? Session.CurrentLocation?.Id;
        if (locationId == null)
            return Array.Empty<PosDesignCbRef>();
        try
        {
            PosWebLinkSet set = await new PosWebLinksRepository(Session.Storage, Session.Auth.Sessions, null)
                .ReadAsync(locationId, Session.Life);
            // A link with a blank label is shown by its URL instead.
            return [.. set.Links.Select(l =>
                new PosDesignCbRef(l.Id, string.IsNullOrWhiteSpace(l.Label) ? l.Url : l.Label, l.Url))];
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or GarvoraCoreException)
        {
            return null;
        }
    }

    internal string? DesignBusinessType => _ui.Location?.BusinessType;

    /// <summary>
    /// Builds the appointment texts for the current locale again on every access.
    /// </summary>
    private PosAppointmentTexts ApptTexts => PosAppointmentTexts.ForLocale(Session.Locale);

    /// <summary>
    /// Fills the picker state, shows its dialog and opens the visit only when the dialog returns
    /// true and a reservation was picked. Without a location it returns before building any UI. The
    /// time zone comes from the location's point rules.
    /// </summary>
    private async Task AppointmentPickAsync()
    {
        AppointmentPick pick = new()
        {
            Owner = this,
            Texts = PosPaymentCommandsTexts.ForLocale(Session.Locale),
            Location = _ui.Location ?? Session.CurrentLocation,
        };
        if (pick.Location == null)
            return;
        pick.Zone = PosAppointmentCheckout.Zone(pick.Location.PointRules?.Timezone);
        pick.Categories = _ui.Categories;
        // These fields are reset explicitly before Render and Load run. Dialog is still null
        // during those calls and is assigned only afterwards.
        pick.List = null;
        pick.Staff = Array.Empty<EmployeeEntry>();
        pick.Failed = false;
        pick.Picked = null;
        pick.Dialog = null;
        pick.Search = Ux.Input(Ux.Id("pos-appointment-search"), pick.Texts.VisitSearch, "", false, false, 80);
        pick.Body = new ContentControl { IsTabStop = false, Focusable = false };
        // The search handler is attached before the first Render and Load, so typing during
        // loading is already seen.
        pick.Search.TextChanged += pick.OnSearchChanged;
        pick.Render();
        pick.Load();
        pick.Dialog = new GarvoraDialog
        {
            Title = "🕑 " + pick.Texts.VisitTitle,
            Content = Ux.Column(8, [pick.Search, pick.Body]),
            ShowSecondary = false,
            PrimaryText = UiStrings.Close,
            PrimaryTestId = "pos-appointment-close",
        };
        if (!await GarvoraDialogs.ShowAsync(this, pick.Dialog.TestId("pos-appointment-picker")) || pick.Picked == null)
            return;
        // The catalog lookup and staff list come from the picker object, filled while it was
        // loading.
        await OpenVisitAsync(pick.Picked, pick.Location, pick.Catalog, pick.Staff);
    }

    /// <summary>
    /// Any failure other than cancellation is logged and shown as a load error. Cancellation
    /// propagates to the caller. Each listed outcome shows a flash message, and an outcome not
    /// listed in the switch does nothing here.
    /// </summary>
    private async Task OpenVisitAsync(Reservation r, LocationInfo loc, Func<string, VisitCatalogHit> catalog,
        IReadOnlyList<EmployeeEntry> staff)
    {
        PosAppointmentTexts texts = ApptTexts;
        // Staff are matched by an equal Sub and ResourceId. A reservation with an empty ResourceId
        // matches no one, so the offerings are built from a null entry.
        IReadOnlyList<ProviderOffering> offerings = PosAppointmentCheckout.Offerings(
            staff.FirstOrDefault(e => !string.IsNullOrEmpty(r.ResourceId) && e.Sub == r.ResourceId));
        VisitOpenResult res;
        try
        {
            res = await Ctl.OpenAppointmentVisitAsync(r, loc.Id, catalog, offerings, Session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("appointment-visit", "открыть визит", ex);
            Session.ShowFlash(texts.VisitLoadError);
            return;
        }
        switch (res.Outcome)
        {
            case VisitOpenOutcome.NotBillable:
                Session.ShowFlash(texts.VisitNotBillable);
                break;
            case VisitOpenOutcome.AlreadyPaid:
                Session.ShowFlash(texts.VisitAlreadyPaid);
                break;
            case VisitOpenOutcome.NotFound:
            case VisitOpenOutcome.Failed:
                Session.ShowFlash(texts.VisitLoadError);
                break;
            case VisitOpenOutcome.NeedsDeposit:
            {
                string url = await Ctl.VisitWebCheckoutUrlAsync(r.Id, loc.Id,
                    Session.Auth.Sessions.Brand.AdminWebBase, Session.Locale, Session.Life);
                // The deposit is held in minor units and divided by 100, so a DepositMinor of 2500
                // is shown as 25 in the location currency.
                Session.ShowFlash($"{texts.DepositLine}: {BillMoney.Format(res.DepositMinor / 100d, loc.Currency)} · {texts.CheckoutHint}");
                // If the system browser cannot open the checkout page, the URL is flashed instead
                // so staff still have it.
                if (!new SystemBrowser(_shell.Window.Log).Open(url))
                    Session.ShowFlash(PosAppStrings.WinDesignBrowserFailed(url));
                break;
            }
        }
    }

    private PosTileOrderPending TilePending =>
        _tilePending ??= new PosTileOrderPending(Path.Combine(Session.DataRoot, "tile-order-pending.json"));

    /// <summary>
    /// The data bucket is passed as a delegate that reads the session brand, not as a fixed value.
    /// </summary>
    private PosTileOrderWriter TileWriter =>
        _tileWriter ??= new PosTileOrderWriter(Session.Storage, () => Session.Auth.Sessions.Brand.DataBucket,
            Session.SendCloudFrame, null, null);

    /// <summary>
    /// Bundles the arrange facts, label, run action and hint into one command handler for the
    /// screen's command system.
    /// </summary>
    private PosCommandHandler ArrangeCommands() =>
        new(ArrangeFacts, ArrangeLabel, ArrangeRun, ArrangeHint);

    /// <summary>
    /// Publishes three flags to the command context: this screen supports arranging, whether the
    /// layout is tiles, and whether arrange mode is armed.
    /// </summary>
    private PosCommandContext ArrangeFacts(PosCommandContext c) =>
        c.With("arrange.screen", true)
         .With("arrange.tiles", Layout == PosLayout.Tiles)
         .With("arrange.armed", _arrangeOn);

    private string? ArrangeLabel(string id)
    {
        if (id != "arrange")
            return null;
        // While armed, the button reads as a done action with a check mark. Otherwise it offers to
        // start arranging.
        return _arrangeOn ? "✓ " + Kp.Done : "✥ " + Kp.ArrangeTiles;
    }

    /// <summary>
    /// Hints appear only while the mode is off. An admin on the tiles layout gets none; an admin on
    /// another layout is told arranging works only with tiles; anyone without hall-admin rights is
    /// told they need the right. Once armed, no hint is shown.
    /// </summary>
    private string? ArrangeHint(string id)
    {
        if (id == "arrange" && !_arrangeOn)
        {
            if (Session.CanHallAdmin)
                return Layout == PosLayout.Tiles ? null : Kp.ArrangeTilesOnly;
            return Kp.NeedRight;
        }
        return null;
    }

    /// <summary>
    /// Handles only the "arrange" id and returns true for both directions. Arming first closes the
    /// ticket sheet and turns off item-info mode, so taps reach ArrangeTap. It also clears any
    /// half-made pair and resets category arranging with false, where disarming passes true.
    /// </summary>
    private bool ArrangeRun(string id)
    {
        if (id != "arrange")
            return false;
        if (_arrangeOn)
        {
            DisarmArrange();
        }
        else
        {
            CloseTicketSheet();
            _itemInfoArmed = false;
            _arrangeOn = true;
            _arrangePicked = null;
            ResetCategoryArrange(false);
            QueueRender();
        }
        return true;
    }

    /// <summary>
    /// Returns false when the mode is already off, so callers can tell whether anything changed.
    /// </summary>
    private bool DisarmArrange()
    {
        if (!_arrangeOn)
            return false;
        _arrangeOn = false;
        _arrangePicked = null;
        ResetCategoryArrange(true);
        // A running debounce means an edit has not been saved yet. The timer is stopped and the
        // flush starts right away without being awaited.
        if (_tileOrderTimer is { IsEnabled: true } timer)
        {
            timer.Stop();
            _ = FlushTileOrderAsync();
        }
        QueueRender();
        return true;
    }

    /// <summary>
    /// Works out the tile order the screen should use. Without a location, the cloud order is used
    /// as is. On a location change, the pending store is read once; a stored order becomes the
    /// local order, and a retry flag also wires the retry. If there is no local order and a
    /// category change on disk resets tile order, an empty order is returned, which leaves the
    /// menu's own order in place.
    /// </summary>
    private IReadOnlyList<string> TileOrderNow()
    {
        IReadOnlyList<string> cloud = _ui.View.TileOrder;
        string? loc = _ui.Location?.Id;
        if (loc == null)
            return cloud;
        if (_tilePendingChecked != loc)
        {
            _tilePendingChecked = loc;
            IReadOnlyList<string>? pending = TilePending.Get(loc);
            _tileLocal = pending == null ? null : (loc, pending);
            if (_tileLocal.HasValue && TilePending.Retry(loc))
                WireTileRetry(true);
        }
        if (!_tileLocal.HasValue && CatDisk(loc).Item1.Any(c => c.Reset && c.TileOrder))
            return Array.Empty<string>();
        // A local order for another location never applies here.
        if (_tileLocal is not { } local || local.Loc != loc)
            return cloud;
        // Drops the local copy once the cloud has caught up: no save in flight, no debounce
        // running, the same ids in the same order, and nothing left in the pending store. For
        // example, with local [a,b] and cloud [b,a], the result stays [a,b] until the saved order
        // arrives from the cloud.
        if (!_tileSaving && _tileOrderTimer is not { IsEnabled: true }
            && cloud.SequenceEqual(local.Ids) && TilePending.Get(loc) == null)
        {
            _tileLocal = null;
            return cloud;
        }
        return local.Ids;
    }

    /// <summary>
    /// The order is applied only when the search query is blank, so search results keep their own
    /// order. A null or empty order leaves the area unchanged.
    /// </summary>
    private TakingMenuArea Arranged(TakingMenuArea area)
    {
        if (_query.Trim().Length <= 0)
        {
            IReadOnlyList<string> order = TileOrderNow();
            if (order != null && order.Count > 0)
                return area with { Shown = PosTileOrder.Apply(area.Shown, order) };
        }
        return area;
    }

    /// <summary>
    /// Joins the armed flag, the picked tile, the effective tile order and the category arrange key
    /// into one string. A change in any of these gives a different string.
    /// </summary>
    private string ArrangeKey() =>
        $"{_arrangeOn}|{_arrangePicked}|{string.Join(",", TileOrderNow())}|{CategoryArrangeKey()}";

    /// <summary>
    /// Returns true when arrange mode consumed the tap, so the item is not added to the ticket. If
    /// the layout is no longer tiles, the mode is disarmed and the tap goes through as a normal
    /// one.
    /// </summary>
    private bool ArrangeTap(CdnMenuItem item)
    {
        if (!_arrangeOn)
            return false;
        if (Layout != PosLayout.Tiles)
        {
            DisarmArrange();
            return false;
        }
        if (_arrangeDragged == item.Id)
        {
            _arrangeDragged = null;
            return true;
        }
        // The first tap picks a tile and a second tap on the same tile unpicks it. A tap on
        // another tile passes both ids to MoveTile and clears the pick. For example, tapping A and
        // then C moves A relative to C, while tapping A and then A again leaves nothing picked.
        if (_arrangePicked == null || _arrangePicked == item.Id)
        {
            _arrangePicked = _arrangePicked == null ? item.Id : null;
        }
        else
        {
            MoveTile(_arrangePicked, item.Id);
            _arrangePicked = null;
        }
        QueueRender();
        return true;
    }

    private sealed partial class AppointmentPick
    {
        public OrderTakingView Owner = null!;
        public PosPaymentCommandsTexts Texts = null!;
        public LocationInfo? Location;
        public TimeZoneInfo Zone = null!;
        public IReadOnlyList<CdnCategory> Categories = [];
        public IReadOnlyList<Reservation>? List;
        public IReadOnlyList<EmployeeEntry> Staff = [];
        public bool Failed;
        /// <summary>
        /// Read after the dialog closes. It must be non-null for a visit to be opened.
        /// </summary>
        public Reservation? Picked;
        public GarvoraDialog? Dialog;
        public TextBox Search = null!;
        public ContentControl Body = null!;
    }
}
