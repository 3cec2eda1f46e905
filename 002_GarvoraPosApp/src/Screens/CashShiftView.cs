/*
 * Runs the point-of-sale cash-shift sheet. It picks its first page from the entry point, rebuilds
 * its body from the shift model's state on every change, and sends each confirm action back to
 * PosShiftModel. Every render clears _body and builds it again from State.Value. The long-lived
 * text boxes and count grids are detached from their old parent and reused, so typed text and
 * focus carry over. Open, Move and Close each register one confirm button through Confirmed, and
 * the footer, the Enter key and UpdateLive all share it. Movements can also be posted through the
 * ККТ, and a recorded Z can order the ККТ's own Z; both rely on status probes whose answers are
 * dropped once a newer probe or another shift has overtaken them.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.ShiftClose;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The shift sheet with its in-sheet pages: Main, Open, Move, Close and History,
/// each action page with a confirm and a back, closing into the Z-report preview.
/// Counting can go by denomination — a grid that writes the one amount — when
/// enabled and a table exists for the currency, with free entry as an explicit mode.
/// </summary>
public sealed class CashShiftView : UserControl, IPosSheet
{
    /// <summary>
    /// The page RenderCore builds when neither a pending report nor a location choice takes over
    /// the sheet.
    /// </summary>
    private enum Page { Main, Open, Move, Close, History }

    private readonly PosShell _shell;
    private readonly PosShiftModel _model;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Set by the constructor and afterwards only by Go, which also resets that page's inputs.
    /// </summary>
    private Page _page;
    private string? _lastShiftId;   // detect an open/close to step back to Main

    // open / move / close inputs
    private readonly TextBox _float;
    private readonly TextBox _openNote;
    private readonly TextBox _moveAmount;
    private readonly TextBox _moveReason;
    private readonly TextBox _supplier;
    private readonly TextBox _supplierDoc;
    private readonly StackPanel _supplierOptions = new();
    private string? _category;        // selected movement category — never defaulted
    private string? _supplierId;      // a saved supplier's id, when linked
    /// <summary>
    /// _settingSupplier mutes OnSupplierTyped while PickSupplier writes the name. Once
    /// _suppliersUnavailable is set, no later keystroke starts a lookup for the rest of this view's
    /// life.
    /// </summary>
    private bool _settingSupplier, _suppliersUnavailable;
    /// <summary>
    /// Bumped on each keystroke and each pick. A delayed lookup whose captured number no longer
    /// matches is dropped, both before the search and again before it renders.
    /// </summary>
    private int _supplierSeq;
    private bool _printSlip;          // the petty-cash slip print toggle
    private readonly TextBox _counted;
    private readonly TextBox _closeNote;

    // denomination counting — one grid per count surface, kept across navigation.
    private readonly CountGrid _openGrid;
    private readonly CountGrid _closeGrid;
    /// <summary>
    /// The chosen discrepancy reason. Go(Close) clears it, and AddReasons drops it when the model's
    /// reason list no longer contains it.
    /// </summary>
    private string? _reason;
    /// <summary>
    /// The last CloseRecount instance OnState saw. It is compared by reference, so only a new
    /// recount object empties the counts, not every state echo that carries the same one.
    /// </summary>
    private CloseRecount? _lastRecount;
    private CashMovementType _moveType;
    /// <summary>
    /// These three are reset by every RenderCore. Confirmed sets them together for Open, Move and
    /// Close; Main and the report page set only _primary.
    /// </summary>
    private Action? _primary;
    private Button? _confirm;
    private Func<bool>? _canConfirm;
    private bool? _kktOpen;          // whether the ККТ has a shift open; null until probed
    private string? _kktFor;       // the shift the probe was done for
    private string? _kktResult;     // last operation's line overriding the probe
    /// <summary>
    /// Blocks a second ККТ Z order while one is running and disables the ККТ Z button on later
    /// renders.
    /// </summary>
    private bool _kktBusy;
    private bool _moveKkt;              // also post this movement through the ККТ
    private bool? _moveKktConnected; // whether a ККТ answers, probed per page visit
    private int _moveKktProbe;       // drops a probe that a page change overtook
    private FiscalOpLine? _moveKktStatus; // the last movement's ККТ result
    /// <summary>
    /// Slot for the live discrepancy on Close. UpdateLive swaps only its content, so typing never
    /// rebuilds the page.
    /// </summary>
    private readonly ContentControl _live = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Holds the current confirm button outside the scrolling body. SetFooter also hides the
    /// footer's parent when the slot is empty.
    /// </summary>
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    private bool _bigDiffRecount;   // last confirm chose to recount

    /// <summary>
    /// The entry chooses both the page and the movement type. For example, PayOut gives Move with
    /// PayOut, and Close gives the Close page with the PayIn default, which matters only if the
    /// user later opens Move.
    /// </summary>
    public CashShiftView(PosShell shell, PosShiftModel model, CashShiftEntry entry)
    {
        _shell = shell;
        _model = model;
        _page = entry switch
        {
            CashShiftEntry.Open => Page.Open,
            CashShiftEntry.PayIn or CashShiftEntry.PayOut or CashShiftEntry.Drop => Page.Move,
            CashShiftEntry.Close => Page.Close,
            _ => Page.Main,
        };
        _moveType = entry switch
        {
            CashShiftEntry.PayOut => CashMovementType.PayOut,
            CashShiftEntry.Drop => CashMovementType.Drop,
            _ => CashMovementType.PayIn,
        };

        // Every input is created once here and reattached on each render, which is why typed
        // values survive a rebuild.
        _float = MoneyUx.AmountField(Ux.Input(Ux.Id("shift-opening-float-input"), PosAppStrings.PosOpeningFloat, allowDecimal: true));
        _openNote = Ux.Input(null, PosAppStrings.PosNoteOptional);
        _moveAmount = MoneyUx.AmountField(Ux.Input(Ux.Id("shift-move-amount-input"), PosAppStrings.PosAmount, allowDecimal: true));
        _moveReason = Ux.Input(Ux.Id("shift-move-reason-input"), PosAppStrings.PosReasonOptional);
        _supplier = Ux.Input(Ux.Id("shift-move-supplier-input"), PosAppStrings.CashShiftSupplier, maxLength: 120);
        _supplierDoc = Ux.Input(Ux.Id("shift-move-supplier-doc-input"), PosAppStrings.CashShiftSupplierDoc, maxLength: 60);
        _counted = MoneyUx.AmountField(Ux.Input(Ux.Id("shift-counted-cash-input"), PosAppStrings.PosCountedCash, allowDecimal: true));
        _closeNote = Ux.Input(null, PosAppStrings.PosNoteOptional);
        // The callbacks read the _openGrid field when they run. They fire only from grid input or
        // buttons, which exist only after Build, so the field is assigned by then.
        _openGrid = new CountGrid(
            OpenIds,
            () => OnGridChanged(_openGrid, _float),
            () => OnGridMode(_openGrid, _float));
        _closeGrid = new CountGrid(
            CloseIds,
            () => OnGridChanged(_closeGrid, _counted),
            () => OnGridMode(_closeGrid, _counted));
        // any input refreshes the live discrepancy and gates
        foreach (var box in new[] { _float, _moveAmount, _counted, _moveReason })
            box.TextChanged += (_, _) => UpdateLive();
        // Supplier text has its own handler because it drives the debounced lookup and unlinking,
        // not the confirm gate.
        _supplier.TextChanged += (_, _) => OnSupplierTyped();

        // The frame's close action closes this sheet through the shell. The confirm button lives
        // in _footer, not in _body.
        Content = PosSheet.Frame(PosAppStrings.PosShiftManagement, _body, () => shell.Close(this), "cash-shift-sheet", footer: _footer);

        // Seeding with the current shift id keeps the first OnState from treating the already-open
        // shift as a change and bouncing the page back to Main.
        _lastShiftId = model.State.Value.Current?.Id;
        // A cold start by URL lands here, past the gate: warm the count option
        // before the first paint so the open counting grid appears directly.
        if (_page == Page.Open) _model.WarmCountOptionAsync();
        // A start on the move page probes the ККТ before the first paint.
        if (_page == Page.Move) ProbeMoveKktAsync();
        // Subscribing on Loaded and unsubscribing on Unloaded means a detached sheet neither
        // receives nor renders state changes. The first Render also waits for Loaded.
        Loaded += (_, _) =>
        {
            model.State.Changed += OnState;
            Render();
        };
        Unloaded += (_, _) => model.State.Changed -= OnState;
    }

    /// <summary>
    /// All handling is posted to the UI thread because it reads and writes controls.
    /// </summary>
    private void OnState(CashShiftUiState _)
    {
        Dispatcher.UIThread.Post(() =>
        {
            var shiftId = _model.State.Value.Current?.Id;
            if (shiftId != _lastShiftId)
            {
                _lastShiftId = shiftId;
                // Step back to Main when the shift this page acts on changed:
                // a shift opening while on Open, or a shift ending (here or
                // from another device) while on Move/Close.
                var open = _page == Page.Open && shiftId != null;
                // For example, on Move when the shift closes elsewhere, shiftId is null, so the
                // second test holds and the page returns to Main. On Main or History a change of
                // shift id only re-renders.
                if (!open) open = _page is Page.Move or Page.Close && shiftId == null;
                if (open) Go(Page.Main);
            }
            // Only on Close, and only when a new recount object arrives, are the amount and the
            // close grid emptied.
            var recount = _model.State.Value.CloseRecount;
            if (recount != null && !ReferenceEquals(recount, _lastRecount) && _page == Page.Close)
            {
                // each required count starts empty so an echo cannot repeat either attempt.
                _counted.Text = "";
                _closeGrid.Clear();
            }
            // Stored on every pass, including null, so a later recount object is always compared
            // against the latest one seen.
            _lastRecount = recount;
            Render();
        });
    }

    /// <summary>The drawer's currency — the model's tag once loaded, the active
    /// location's before that.</summary>
    private string Currency =>
        _model.State.Value.LocationCurrency ?? _shell.Session.CurrencyOf(_model.State.Value.LocationId);

    /// <summary>
    /// Clears the model's error first so a failure from the previous page does not show on the new
    /// one. It resets the target page's inputs before Render so the rebuilt page shows them empty.
    /// </summary>
    private void Go(Page page)
    {
        _page = page;
        _model.ClearError();
        if (page == Page.Open)
        {
            _float.Text = "";
            _openNote.Text = "";
            _openGrid.Reset();
            // The pre-session warm did not know the shift's location; the fresh
            // open grid does, so the control tag is durable before the grid shows.
            _model.WarmCountOptionAsync();
        }
        if (page == Page.Move)
        {
            _moveAmount.Text = "";
            _moveReason.Text = "";
            // a page change re-enters with no category selected: the model never defaults it.
            _category = null;
            _supplierId = null;
            _printSlip = false;
            _supplier.Text = "";
            _supplierDoc.Text = "";
            _supplierOptions.Children.Clear();
        }
        // the link is per attempt: a stale row would leak across prompts.
        if (page == Page.Move) { _moveKkt = false; _moveKktStatus = null; _moveKktConnected = null; ProbeMoveKktAsync(); }
        // Clearing _reason matters because ConfirmClose refuses to close until a reason is picked
        // whenever the model lists reasons.
        if (page == Page.Close)
        {
            _counted.Text = "";
            _closeNote.Text = "";
            _closeGrid.Reset();
            _reason = null;
        }
        Render();
        PosSheet.FocusFirst(_body);
    }

    /// <summary>
    /// A shown report is dismissed before any page change. Returning false on Main leaves the key
    /// to the caller.
    /// </summary>
    public bool OnBack()
    {
        if (_model.State.Value.Report != null) { _model.DismissReport(); return true; }
        if (_page == Page.Main) return false;
        Go(Page.Main);
        return true;
    }

    /// <summary>
    /// On Close, with no report showing, Enter only moves focus to an enabled confirm button and
    /// never runs the close, so closing always takes a deliberate press. Elsewhere Enter runs the
    /// page's primary action.
    /// </summary>
    public bool OnEnter()
    {
        if (_primary == null) return false;
        if (_page == Page.Close && _model.State.Value.Report == null && _confirm != null)
        {
            if (_confirm.IsEnabled) _confirm.Focus();
            return true;
        }
        _primary();
        return true;
    }

    // ---- rendering ----

    /// <summary>Re-renders the open screen without stealing its focus: a refresh
    /// that lands mid-typing (a topic pull, the open-shift snapshot) must not
    /// kick the cursor out of the field being typed into. Keyboard entry still
    /// works after, because the focused field is reused, not re-built.</summary>
    private void Render()
    {
        // The focused text box is captured before the rebuild because the rebuild clears _body,
        // and with it the focus.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
        RenderCore();
        // A non-null Parent means the rebuild reattached the same box. Focus is given back at
        // Input priority, after the new tree is in place.
        if (focused != null && focused.Parent != null)
            Dispatcher.UIThread.Post(() => focused.Focus(), DispatcherPriority.Input);
    }

    private void RenderCore()
    {
        // The body, confirm registration, live slot and footer are all wiped so that no control or
        // gate from the previous page survives into the new one.
        var st = _model.State.Value;
        _body.Children.Clear();
        _primary = null;
        _confirm = null;
        _canConfirm = null;
        _live.Content = null;
        SetFooter(null);

        // A pending report, and then a pending location choice, take the whole sheet before the
        // selected page.
        if (st.Report is { } report) { ReportPage(report.Report, report.Kind, report.Provisional); return; }
        if (st.LocationChoices.Count > 0) { ChooseLocationPage(st); return; }
        switch (_page)
        {
            case Page.Open: OpenPage(st); break;
            case Page.Move: MovePage(st); break;
            case Page.Close: ClosePage(st); break;
            case Page.History: HistoryPage(st); break;
            default: MainPage(st); break;
        }
        // Runs after the page is built so the fresh confirm button starts with the right enabled
        // state and Close shows the discrepancy for text already typed.
        UpdateLive();
    }

    /// <summary>Updates the open screen without a rebuild or focus work: the
    /// confirm gate and, on Close, the live discrepancy.</summary>
    private void UpdateLive()
    {
        // The confirm stays disabled while the model is busy, whatever the page's own predicate
        // says.
        if (_confirm != null && _canConfirm != null) _confirm.IsEnabled = !_model.State.Value.Busy && _canConfirm();
        // A blind report withholds the expected cash, so no live discrepancy is shown for it.
        if (_page == Page.Close && _model.State.Value.CloseXReport is { Blind: false } x)
            _live.Content = Discrepancy(x);
    }

    private void Add(Control el) => _body.Children.Add(el);

    /// <summary>
    /// Used by background continuations: the state change and the re-render both run on the UI
    /// thread, in that order.
    /// </summary>
    private void DispatchRender(Action change)
    {
        Dispatcher.UIThread.Post(
            () =>
            {
                change();
                Render();
            });
    }

    private void PageTitle(string text)
    {
        var title = Ux.Text(text, classes: "Pos.Text.Title");
        title.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        Add(title);
    }

    private void ErrorLine(string? error)
    {
        // No error means nothing is added, so pages can call this unconditionally.
        if (error == null) return;
        var line = MoneyUx.ToneLine(error, BannerTone.Error, "Pos.Text.Caption", emphasize: false);
        line.Margin = new Avalonia.Thickness(0, 4, 0, 4);
        Add(Ux.Group("shift-error", line, error));
    }

    /// <summary>
    /// Back always returns to Main through Go, which clears the model error and resets the target
    /// page.
    /// </summary>
    private void Back() => Add(Ux.Wide(Ux.Button(PosAppStrings.PosBack, Ux.Id("shift-back-btn"), () => Go(Page.Main), ButtonKind.Quiet, true), 0));

    // ---- pages ----

    private void MainPage(CashShiftUiState st)
    {
        // The location and copy-age lines come first so the status that follows reads in their
        // context.
        if (st.LocationName is { } locName)
            Add(Ux.Group("shift-location", Ux.Caption(PosAppStrings.PosShiftLocationLabel + ": " + locName), locName));
        // A page opened from a persisted shift copy says its age instead of an
        // unqualified current state.
        if (st.CopyAtMs is { } copyAt)
        {
            var age = Ux.CopyFrom(copyAt);
            Add(Ux.Group("shift-copy-freshness", Ux.Caption(age), age));
        }

        // Loading wins over both chips, so a closed chip is never shown before the current shift
        // is known.
        if (st.Loading)
        {
            Add(Ux.Muted(PosAppStrings.PosLoading));
        }
        else if (st.Current is not { } current)
        {
            Add(StatusChip(PosAppStrings.PosShiftClosedChip, open: false));
        }
        else
        {
            Add(StatusChip(PosAppStrings.PosShiftOpenChip(_model.DrawerChipAmount(st, v => Ux.Price(v, Currency))), open: true));
            // A cashier with no name falls back to their Sub value.
            Add(Ux.Caption(PosAppStrings.PosShiftCashierLabel + ": " + (current.Cashier.Name ?? current.Cashier.Sub)));
            Add(Ux.Caption(PosAppStrings.PosShiftOpenedAt + ": " + Ux.IsoDateTime(current.OpenedAt)));
            if (current.Pending)
            {
                var waiting = MoneyUx.ToneLine(PosAppStrings.SyncShiftPendingSync, BannerTone.Warning, "Pos.Text.Caption", emphasize: false);
                Add(Ux.Group("shift-pending-sync", waiting, PosAppStrings.SyncShiftPendingSync));
            }
        }
        ErrorLine(st.Error);
        MoveKktStatus();

        // A fixed 12-unit spacer separating the status lines from the action buttons.
        Add(new Border { Height = 12 });
        if (st.Current == null)
        {
            var open = Ux.Button(PosAppStrings.PosOpenShift, Ux.Id("shift-open-btn"), () => Go(Page.Open), ButtonKind.Primary, !st.Busy && !st.Loading);
            Add(Ux.Wide(open));
            // Enter opens the shift only when the button is enabled, that is, when the model is
            // neither busy nor loading.
            _primary = open.IsEnabled ? () => Go(Page.Open) : null;
        }
        else
        {
            Add(Ux.Wide(Ux.Button(PosAppStrings.PosCashInOut, Ux.Id("shift-move-btn"), () => Go(Page.Move), ButtonKind.Primary, !st.Busy)));
            Add(Ux.Wide(Ux.Button(PosAppStrings.PosXReport, Ux.Id("shift-x-report-btn"), () => _model.XReportAsync(), ButtonKind.Normal, !st.Busy)));
            // PrepareCloseAsync is started without awaiting. The Close page shows the loading line
            // until CloseXReport or CloseOffline arrives in state.
            Add(Ux.Wide(Ux.Button(PosAppStrings.PosCloseShift, Ux.Id("shift-close-btn"), () => { _model.PrepareCloseAsync(); Go(Page.Close); }, ButtonKind.Danger, !st.Busy)));
        }
        // Fiscal operations need no open shift.
        Add(Ux.Wide(Ux.Button("🧮 " + PosFiscalOpsTexts.For(_shell.Session.Locale).OpenFromShift, Ux.Id("shift-fiscal-ops-btn"), _shell.OpenFiscalOps, ButtonKind.Normal, true)));
        // The history load starts before the page switch, and HistoryPage shows loading while
        // History is null.
        Add(Ux.Wide(Ux.Button(PosAppStrings.PosShiftHistory, Ux.Id("shift-history-btn"),
            () => { _model.LoadHistoryAsync(); Go(Page.History); }, ButtonKind.Normal, true)));
    }

    private void ChooseLocationPage(CashShiftUiState st)
    {
        Add(Ux.Text(PosAppStrings.PosShiftChooseLocation, classes: "Garvora.Text.Body"));
        Add(new Border { Height = 12 });
        // One button per offered location. Choosing one hands the id to the model, which then
        // drops LocationChoices so the normal pages return.
        foreach (var location in st.LocationChoices)
        {
            var id = location.Id;
            Add(Ux.Wide(Ux.Button(location.DisplayName, Ux.Id("shift-location-" + location.Id),
                () => _model.SelectLocationAsync(id), ButtonKind.Normal, !st.Busy)));
        }
    }

    private void OpenPage(CashShiftUiState st)
    {
        PageTitle(PosAppStrings.PosOpenShiftTitle);
        ErrorLine(st.Error);
        // The labels carry the drawer currency, for example "Opening float (USD)".
        Add(Ux.Labeled(PosAppStrings.PosOpeningFloat + " (" + Currency + ")", Detach(_float)));
        Add(Ux.Caption(PosAppStrings.PosOpeningFloatHint));
        AddGrid(st, _openGrid);
        Add(Ux.Labeled(PosAppStrings.PosNoteOptional, Detach(_openNote)));
        var confirmOpen = Ux.Button(PosAppStrings.PosOpenShift, Ux.Id("shift-confirm-open-btn"), ConfirmOpen, ButtonKind.Primary, true);
        Confirmed(confirmOpen, CanOpen, ConfirmOpen);

        Back();
        // The early return keeps execution out of the local function declared below it.
        return;

        void ConfirmOpen()
        {
            // The gate is checked again because Enter calls this directly through _primary,
            // bypassing the button's enabled state.
            if (!CanOpen() || Money.CashShiftMath.ParseOpeningFloat(_float.Text) is not { } floatAmount || _model.State.Value.Busy) return;
            // GridCount attaches denominations only when the grid is active and its total matches
            // the parsed float; otherwise the open carries the float alone.
            _ = _model.OpenAsync(floatAmount, Note(_openNote), GridCount(_openGrid, floatAmount));
        }
    }

    private void MovePage(CashShiftUiState st)
    {
        PageTitle(PosAppStrings.PosCashInOut);
        ErrorLine(st.Error);
        Add(Ux.Segmented(null, PosAppStrings.PosCashInOut,
        [
            (PosAppStrings.PosMovementPayIn, _moveType == CashMovementType.PayIn, () => SetType(CashMovementType.PayIn)),
            (PosAppStrings.PosMovementPayOut, _moveType == CashMovementType.PayOut, () => SetType(CashMovementType.PayOut)),
            (PosAppStrings.PosMovementDrop, _moveType == CashMovementType.Drop, () => SetType(CashMovementType.Drop)),
        ]));

        // no category is preselected.
        var names = PosShiftModel.CategoryNames();
        // Only categories valid for the current movement type are offered. A category with no
        // display name shows its raw key.
        Add(Ux.Labeled(PosAppStrings.CashShiftCategory, Ux.Segmented("shift-move-category", PosAppStrings.CashShiftCategory,
            [.. Money.CashMovementCategories.ForType(_moveType).Select(c =>
                (names.TryGetValue(c, out var n) ? n : c, _category == c, (Action)(() => SetCategory(c))))])));
        if (_category == null) Add(Ux.Muted(PosAppStrings.CashShiftCategoryRequired));

        Add(Ux.Labeled(PosAppStrings.PosAmount + " (" + Currency + ")", Detach(_moveAmount)));
        // The supplier field, its options and the link state appear only for categories that take
        // a counterparty.
        if (Money.CashMovementCategories.HasCounterparty(_moveType, _category))
        {
            Add(Ux.Labeled(PosAppStrings.CashShiftSupplier, Detach(_supplier)));
            // the autocomplete options sit beneath the field.
            Add(Detach(_supplierOptions));
            if (_supplierId != null)
                Add(Ux.Row(Ux.Muted(PosAppStrings.CashShiftSupplierLinked + ": " + _supplier.Text),
                    Ux.Button(PosAppStrings.CashShiftSupplierUnlink, Ux.Id("shift-move-supplier-unlink"),
                        () => { _supplierId = null; Render(); }, ButtonKind.Normal, true)));
            else
                Add(Ux.Muted(PosAppStrings.CashShiftSupplierHint));
        }
        // The document box appears only when the type and category require a document. Its
        // automation id, name and placeholder follow that document's kind.
        if (Money.CashMovementCategories.DocKind(_moveType, _category) is { } docKind)
        {
            // the label follows the required document's own kind.
            var deposit = docKind == MovementDocKind.Deposit;
            var docLabel = deposit ? PosAppStrings.CashShiftDepositDoc : PosAppStrings.CashShiftSupplierDoc;
            // The single document box switches its automation id, name and placeholder with the required document kind.
            AutomationProperties.SetAutomationId(_supplierDoc, deposit ? "shift-move-deposit-doc-input" : "shift-move-supplier-doc-input");
            AutomationProperties.SetName(_supplierDoc, docLabel);
            _supplierDoc.PlaceholderText = docLabel;
            Add(Ux.Labeled(docLabel, Detach(_supplierDoc)));
        }
        // a category that needs a comment makes the reason field the required slip comment.
        var needsComment = Money.CashMovementCategories.NeedsComment(_category);
        Add(Ux.Labeled(needsComment ? PosAppStrings.CashShiftSlipComment : PosAppStrings.PosReasonOptional, Detach(_moveReason)));
        if (needsComment) Add(Ux.Muted(PosAppStrings.CashShiftCommentRequired));
        // The checkbox is rebuilt on each render. Its state lives in _printSlip, so a re-render
        // keeps the choice.
        var slip = new CheckBox { Content = PosAppStrings.CashShiftPrintSlip, IsChecked = _printSlip, Margin = new Avalonia.Thickness(0, 8, 0, 0) };
        slip.Click += (_, _) => _printSlip = slip.IsChecked == true;
        Add(Ux.Group("shift-move-print-slip", slip, PosAppStrings.CashShiftPrintSlip));
        var kktTexts = ShiftMoveKkt.For(_shell.Session.Locale);
        // The ККТ link is offered only after the page's probe found a ККТ that answers. While the
        // probe is pending, or after it fails, no checkbox shows.
        if (_moveKktConnected == true)
        {
            var link = new CheckBox { Content = kktTexts.Label, IsChecked = _moveKkt, Margin = new Avalonia.Thickness(0, 4, 0, 0) };
            link.Click += (_, _) => _moveKkt = link.IsChecked == true;
            Add(Ux.Group("shift-move-kkt", link, kktTexts.Label));
        }
        MoveKktStatus();
        var addMovement = Ux.Button(PosAppStrings.PosAddMovement, Ux.Id("shift-confirm-move-btn"), ConfirmMovement, ButtonKind.Primary, true);
        Confirmed(addMovement, CanMove, ConfirmMovement);

        Back();
        return;

        void ConfirmMovement()
        {
            // Re-checked because Enter calls this directly.
            if (_category is not { } cat || !CanMove()) return;
            // The payout carries the supplier text, document and link exactly as the fields hold
            // them at confirm time.
            var payout = new SupplierPayout(_supplier.Text, _supplierDoc.Text, cat, _supplierId);
            if (Money.CashShiftMath.ParseMovementAmount(_moveAmount.Text) is not { } v || _model.State.Value.Busy) return;
            var type = _moveType;
            var reason = Note(_moveReason);
            // Posting through the ККТ needs both the user's tick and a connected result from the
            // latest probe.
            var linked = _moveKkt && _moveKktConnected == true;
            var text = ShiftMoveKkt.Text(reason, names.TryGetValue(cat, out var name) ? name : cat);
            var lang = _shell.Session.Locale;
            // RunAsync receives the recording step, which reports success as the model having no
            // error; whether to post through the ККТ; the ККТ step; and a callback told whether
            // the movement was recorded. Its task yields the ККТ result line, or nothing.
            _ = ShiftMoveKkt.RunAsync(
                        async () =>
                        {
                            await _model.MovementAsync(type, v, reason, payout, _printSlip);
                            return _model.State.Value.Error == null;
                        },
                        linked,
                        () => KktCashAsync(type, v, text),
                        lang,
                        recorded =>
                        {
                            // a recorded movement steps back to Main, showing the
                            // running ККТ line when the movement is linked.
                            Dispatcher.UIThread.Post(() =>
                            {
                                // Nothing happens if the movement failed or the user has already
                                // left Move. That way an error stays visible on the page that
                                // caused it.
                                if (!recorded || _page != Page.Move) return;
                                Go(Page.Main);
                                if (linked) { _moveKktStatus = ShiftMoveKkt.Running(lang); Render(); }
                            });
                        })
                    .ContinueWith(
                        t =>
                        {
                            // Only a task that completed with a line updates the status. A fault,
                            // a cancellation or a null result leaves the previous line.
                            if (t.Status == TaskStatus.RanToCompletion && t.Result is { } line)
                                // The outcome outlives a departure: the shift page shows the
                                // settled line on return.
                                DispatchRender(() => _moveKktStatus = line);
                        },
                        TaskScheduler.Default);
        }
    }

    /// <summary>
    /// For example, amount "500" with a chosen category that needs a comment and a blank reason
    /// gives false. An unparseable amount or no category also gives false.
    /// </summary>
    private bool CanMove() => Money.CashShiftMath.ParseMovementAmount(_moveAmount.Text) != null
                              && _category != null
                              && (!Money.CashMovementCategories.NeedsComment(_category) || !string.IsNullOrWhiteSpace(_moveReason.Text));

    /// <summary>
    /// Selecting the chosen category again clears it, which brings back the "category required"
    /// hint.
    /// </summary>
    private void SetCategory(string c)
    {
        // re-picking the selected category clears; required only at confirm.
        _category = _category == c ? null : c;
        Render();
    }

    /// <summary>Typing invalidates a linked supplier — the text must still name it
    /// — and schedules a lookup after a short pause, so a keystroke storm is one
    /// backend call, and a reply that outlived the text never renders.</summary>
    private void OnSupplierTyped()
    {
        // PickSupplier writes the text itself. Treating that write as typing would immediately
        // unlink the supplier it just linked.
        if (_settingSupplier) return;
        if (_supplierId != null) { _supplierId = null; Render(); }
        // Example: typing "Ab" bumps the sequence to, say, 5 and clears the options. After 250 ms
        // the search runs only if the sequence is still 5, and the results render only if it is
        // still 5 once the search returns.
        var q = (_supplier.Text ?? "").Trim();
        var seq = ++_supplierSeq;
        _supplierOptions.Children.Clear();
        // Fewer than two characters clears the options without a lookup. The sequence bump above
        // still cancels any pending one.
        if (_suppliersUnavailable || q.Length < 2) return;
        _ = Task.Delay(250).ContinueWith(async _ =>
        {
            if (seq != _supplierSeq) return;
            IReadOnlyList<SupplierCard> cards;
            try { cards = await _model.SearchSuppliersAsync(q); }
            // no lookup endpoint: the manual value remains the whole field's truth.
            catch (Exception e) when (e is not OperationCanceledException) { _suppliersUnavailable = true; return; }
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Checked again after the await because the user may have typed or picked a
                // supplier during the search.
                if (seq != _supplierSeq) return;
                _supplierOptions.Children.Clear();
                foreach (var card in cards)
                    _supplierOptions.Children.Add(Ux.Button(card.Name, Ux.Id("shift-move-supplier-option"), () => PickSupplier(card), ButtonKind.Normal, true));
            });
        }, TaskScheduler.Default);
    }

    /// <summary>Picking an option fills the manual value and links it.</summary>
    private void PickSupplier(SupplierCard card)
    {
        // The flag is raised around the text write so the TextChanged handler neither unlinks the
        // supplier nor starts a lookup.
        _settingSupplier = true;
        _supplier.Text = card.Name;
        _settingSupplier = false;
        _supplierId = card.Id;
        // Bumping the sequence discards any lookup still pending for the text typed before the
        // pick.
        _supplierSeq++;
        _supplierOptions.Children.Clear();
        Render();
    }

    private void SetType(CashMovementType t)
    {
        _moveType = t;
        // a category out of its own type no longer applies.
        if (_category != null && !Money.CashMovementCategories.ForType(t).Contains(_category)) _category = null;
        Render();
    }

    private void ClosePage(CashShiftUiState st)
    {
        // CloseXReport holds the system count the Z needs. CloseOffline lets the close go ahead
        // without it.
        var x = st.CloseXReport;
        PageTitle(PosAppStrings.PosCloseShiftTitle);
        ErrorLine(st.Error);

        // Z needs the system count; without it, say so and offer a retry.
        if (x == null && !st.CloseOffline)
        {
            // While busy this reads as loading. Otherwise it is a load error with a retry button
            // that re-runs PrepareCloseAsync.
            Add(Ux.Muted(st.Busy ? PosAppStrings.PosLoading : PosAppStrings.PosShiftLoadError));
            if (!st.Busy) Add(Ux.Wide(Ux.Button(PosAppStrings.PosTakingRetry, Ux.Id("shift-close-retry"),
                () => _model.PrepareCloseAsync(), ButtonKind.Primary, true)));
            Back();
            return;
        }

        void ConfirmClose()
        {
            if (!CanClose() || Money.CashShiftMath.ParseCountedCash(_counted.Text) is not { } counted || _model.State.Value.Busy) return;
            // When the model supplies discrepancy reasons, closing without one only flashes a
            // prompt and keeps the page as it is.
            if (_model.State.Value.CloseReasons is { Count: > 0 } && _reason == null)
            {
                _shell.Session.ShowFlash(PosAppStrings.CashShiftReasonRequired);
                return;
            }
            // The confirmation dialogs take over from here. The model's close runs only after one
            // of them agrees.
            _ = AskCloseAsync(counted);
        }

        var confirmClose = Ux.Button(PosAppStrings.PosConfirmClose, Ux.Id("shift-confirm-close-btn"), ConfirmClose, ButtonKind.Danger, true);
        if (x != null)
        {
            // local-first close: the report rides the system count already in hand.
            if (st.CloseXProvisional && !x.Blind)
                Add(Ux.Group("shift-close-local",
                    Ux.Caption(PosAppStrings.AutonomyShiftCloseLocal), PosAppStrings.AutonomyShiftCloseLocal));
            Add(Summary(x, showCounted: false));
            if (x.Blind) Add(BlindNote());
        }
        else
        {
            Add(Ux.Group("shift-close-offline", Ux.Text(PosAppStrings.SyncShiftCloseOffline, classes: "Garvora.Text.Body"), PosAppStrings.SyncShiftCloseOffline));
        }
        // The checklist appears only when something is pending.
        if (ChecklistBlock(st) is { } checklist) Add(checklist);
        if (st.CloseRecount is { } recount) Add(RecountBanner(recount));
        Add(Ux.Labeled(PosAppStrings.PosCountedCash + " (" + Currency + ")", Detach(_counted)));
        Add(Ux.Caption(PosAppStrings.PosCountedCashHint));
        AddGrid(st, _closeGrid);
        // The live slot sits after the count inputs. UpdateLive fills it, and only when the X
        // report is not blind.
        Add(_live);
        if (st.CloseReasons is { Count: > 0 } reasons) AddReasons(reasons);
        Add(Ux.Labeled(PosAppStrings.PosNoteOptional, Detach(_closeNote)));
        Confirmed(confirmClose, CanClose, ConfirmClose);
        Back();
    }

    /// <summary>
    /// Moves the button into the footer and registers its predicate and action. UpdateLive, OnEnter
    /// and the footer then all act on this one button.
    /// </summary>
    private void Confirmed(Button go, Func<bool> can, Action confirm)
    {
        go.Margin = new Avalonia.Thickness(0);
        SetFooter(Ux.Wide(go, 0));
        _confirm = go;
        _canConfirm = can;
        _primary = confirm;
    }

    private void SetFooter(Control? el)
    {
        // The previous frame's confirm must be detached before the slot
        // re-parents it, or adoption would steal the still-visible button.
        if (_footer.Content is Control old && !ReferenceEquals(old, el)) _footer.Content = null;
        _footer.Content = el;
        // The footer's parent is shown only while a confirm button is present, so pages without
        // one show no empty bar.
        if (_footer.Parent is Control scroll) scroll.IsVisible = el != null;
    }

    private Control BlindNote()
    {
        // Built fresh each time because the caller adds it to a body that is cleared on every
        // render.
        var box = MoneyUx.ToneBox(MoneyUx.ToneLine(PosAppStrings.CashShiftShiftBlindNote, BannerTone.Info, "Pos.Text.Body", emphasize: false), BannerTone.Info);
        box.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return Ux.Group("shift-blind-note", box, PosAppStrings.CashShiftShiftBlindNote);
    }

    /// <summary>The Z confirmation asks about every close; past the configured
    /// tolerance the big-discrepancy confirmation asks instead, and its
    /// secondary choice clears the count for a recount.</summary>
    private async Task AskCloseAsync(double counted)
    {
        // The X report is read once so both dialogs describe the same expected cash.
        var x = _model.State.Value.CloseXReport;
        // AskBigDiffAsync gives null inside the tolerance, true to close, and false to stay. False
        // clears the count only when the user chose the recount button and is still on Close.
        if (await AskBigDiffAsync(counted, x) is { } ok)
        {
            if (!ok && _bigDiffRecount && _page == Page.Close)
            {
                _counted.Text = "";
                _closeGrid.Clear();
            }
            // Busy and page are checked again after the dialog, because the state or the page may
            // have changed while it was open.
            if (ok && !_model.State.Value.Busy && _page == Page.Close)
                await _model.CloseAsync(counted, Note(_closeNote), GridCount(_closeGrid, counted), _model.State.Value.CloseReasons is { Count: > 0 } ? _reason : null);
            return;
        }
        // Example: counted 950 against 1000 expected adds "shortage" followed by 50 in the drawer
        // currency. A blind report shows only the counted sum.
        var body = PosAppStrings.PosCountedCash + ": " + Ux.Price(counted, Currency);
        if (x is { Blind: false })
        {
            var d = Money.CashShiftMath.Discrepancy(counted, x.ExpectedCash);
            body += d.Kind == DiscrepancyKind.Exact
                ? " · " + PosAppStrings.PosExactMatch
                : " · " + (d.Kind == DiscrepancyKind.Shortage ? PosAppStrings.PosShortage : PosAppStrings.PosOverage) + " " + Ux.Price(d.Amount, Currency);
        }
        var dialog = new GarvoraDialog
        {
            Title = PosAppStrings.CashShiftShiftCloseAsk,
            Content = GarvoraDialogs.Message(body),
            PrimaryText = PosAppStrings.PosConfirmClose,
            SecondaryText = PosAppStrings.CashShiftShiftCloseAskCancel,
            IsDestructive = true,
            PrimaryTestId = "shift-close-ask-confirm",
            SecondaryTestId = "shift-close-ask-cancel",
        }.TestId("shift-close-ask");
        // The close runs only on the primary choice, and only if the sheet is still idle and still
        // on Close.
        if (await GarvoraDialogs.ShowAsync(this, dialog) && !_model.State.Value.Busy && _page == Page.Close)
            await _model.CloseAsync(counted, Note(_closeNote), GridCount(_closeGrid, counted), _model.State.Value.CloseReasons is { Count: > 0 } ? _reason : null);
    }

    private CloseChecklistTexts CloseTexts => CloseChecklistTexts.ForLocale(_shell.Session.Locale);

    /// <summary>The checklist before closing over live state: open bills, unsynced
    /// sales, fiscal receipts and payment adjustments waiting, fiscal-first orders.
    /// A warning, not a guard — the confirmation dialog still honors the final choice.</summary>
    private Control? ChecklistBlock(CashShiftUiState st)
    {
        // Uses the report's location, falling back to the session's current location. A null
        // location is passed through to the controller queries.
        var locationId = st.LocationId ?? _shell.Session.CurrentLocation?.Id;
        IReadOnlyList<OrderSummary> bills;
        // If the open bills cannot be read, the failure is logged and the checklist goes on as if
        // there were no open bills.
        try { bills = _shell.Session.Controller.OpenBills(locationId); }
        catch (Exception e) { _shell.Session.Log.Warn("shift", "открытые счета для чек-листа закрытия", e); bills = Array.Empty<OrderSummary>(); }
        var sync = _shell.Session.SyncStatus.Value;
        var fiscalSales = _shell.Session.FiscalSales.Latest;
        // The latest pending fiscal sale counts when its location matches, or when no location is
        // known.
        var fiscal = fiscalSales != null && (locationId == null || fiscalSales.LocationId == locationId);
        var adjustDebts = _shell.Session.Controller.PaymentAdjustDebts(locationId).Count;
        // Fiscal and payment-adjustment items share one count. CloseChecklist.Items decides from
        // these numbers which lines appear.
        var items = CloseChecklist.Items(new CloseChecklistInput(
            bills.Count, 0, sync.Waiting, sync.Rejected + sync.Conflicts,
            (fiscal ? 1 : 0) + adjustDebts,
            0));
        var ffAwaiting = _shell.Session.Controller.FiscalFirstAwaiting(locationId);
        // Nothing pending gives no block at all.
        if (items.Count == 0 && ffAwaiting.Count == 0) return null;
        var t = CloseTexts;
        var col = new StackPanel();
        col.Children.Add(MoneyUx.ToneLine("⚠️ " + t.Title, BannerTone.Warning, "Pos.Text.Body", emphasize: true));
        foreach (var item in items)
        {
            var label = CloseChecklist.Label(item, t);
            Control body = MoneyUx.ToneLine(label, BannerTone.Warning, "Pos.Text.Body", emphasize: false);
            // Only the receipt-transition line gets an open button.
            if (item.Kind == CloseChecklistKind.ReceiptTransitions)
            {
                body = Ux.Split(body, Ux.Button(t.Open, Ux.Id("pos-close-checklist-open-fiscal"),
                    () =>
                    {
                        _shell.Close(this);
                        // The button closes the sheet first, then opens the fiscal error view when
                        // a fiscal sale is pending, and the receipts screen otherwise.
                        if (fiscal) FiscalErrorView.Show(_shell, null, "", null);
                        else _shell.OpenReceipts();
                    }, ButtonKind.Quiet, !st.Busy));
            }
            col.Children.Add(Ux.Group(
                "pos-close-checklist-" + CloseChecklist.Wire(item.Kind),
                body,
                label));
        }
        // fiscal-first orders waiting: one line, opening the first such open bill.
        if (ffAwaiting.Count > 0)
        {
            var ffLine = Money.FiscalFirst.PosFiscalFirstTexts.Fill(
                Money.FiscalFirst.PosFiscalFirstTexts.ForLocale(_shell.Session.Locale).Checklist,
                [("n", ffAwaiting.Count.ToString(System.Globalization.CultureInfo.InvariantCulture))]);
            Control ffBody = MoneyUx.ToneLine(ffLine, BannerTone.Warning, "Pos.Text.Body", emphasize: false);
            // Finds the first open bill whose order id matches an awaiting fiscal-first order,
            // ignoring case. With no match the line shows no button.
            var ffBill = bills.FirstOrDefault(o => ffAwaiting.Any(p => string.Equals(p.OrderId, o.OrderId, StringComparison.OrdinalIgnoreCase)));
            if (ffBill != null)
                ffBody = Ux.Split(ffBody, Ux.Button(t.Open, Ux.Id("pos-close-checklist-fiscal-first-open"), () =>
                {
                    _shell.Close(this);
                    _shell.Session.Controller.StartAddItems(ffBill);
                }, ButtonKind.Quiet, !st.Busy));
            col.Children.Add(Ux.Group("pos-close-checklist-fiscal-first", ffBody, ffLine));
        }
        if (bills.Count > 0)
        {
            // At most six bill chips. For example, eight open bills give six chips and a trailing
            // "…".
            var chips = bills.Take(6)
                .Select(o => (Control)Ux.Button("#" + CloseChecklist.BillLabel(o.OrderId, o.OrderNumber > 0 ? o.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : null),
                    Ux.Id("pos-close-checklist-bill-" + o.OrderId), () =>
                    {
                        _shell.Close(this);
                        _shell.Session.Controller.StartAddItems(o);
                    }, ButtonKind.Quiet, !st.Busy)).ToList();
            if (bills.Count > 6) chips.Add(Ux.Muted("…"));
            col.Children.Add(Ux.Wrap(chips.ToArray()));
        }
        // The hint closes the block, which is only a warning: the confirm still decides.
        col.Children.Add(Ux.Caption(t.Hint));
        var box = MoneyUx.ToneBox(col, BannerTone.Warning);
        box.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return Ux.Group("pos-close-checklist", box, t.Title);
    }

    /// <summary>The big-discrepancy Z confirmation: over the drawer's configured
    /// tolerance — the recount's, the taking settings' otherwise — it asks before
    /// closing and names the counted and expected sums. True = close now; false =
    /// stay in the count screen; null = inside tolerance.</summary>
    private async Task<bool?> AskBigDiffAsync(double counted, CashReport? x)
    {
        var t = CloseTexts;
        // A pending recount's tolerance comes first. Without one, the location's taking settings
        // supply it, and that may also be null.
        var tolerance = _model.State.Value.CloseRecount?.Tolerance ?? _shell.Session.TakingSettings.CountToleranceOf(_model.State.Value.LocationId);
        // No X report, or a difference that ConfirmDiff accepts, gives null so the ordinary
        // confirmation asks instead.
        if (x == null || !CloseChecklist.ConfirmDiff(counted, x.ExpectedCash, tolerance, x.Blind)) return null;
        var d = Money.CashShiftMath.Discrepancy(counted, x.ExpectedCash);
        var body = CloseChecklistTexts.Fill(t.DiffBody, [
            ("counted", Ux.Price(counted, Currency)),
            ("expected", Ux.Price(x.ExpectedCash, Currency)),
            ("kind", d.Kind == DiscrepancyKind.Shortage ? PosAppStrings.PosShortage : PosAppStrings.PosOverage),
            ("diff", Ux.Price(d.Amount, Currency)),
            ("tolerance", Ux.Price(tolerance.GetValueOrDefault(), Currency)),
        ]);
        var dialog = new GarvoraDialog
        {
            Title = t.DiffTitle,
            Content = GarvoraDialogs.Message(body),
            PrimaryText = t.DiffOk,
            SecondaryText = t.DiffBack,
            IsDestructive = true,
            PrimaryTestId = Tid("shift-close-confirm-diff-ok"),
            SecondaryTestId = Tid("shift-close-confirm-diff-back"),
        }.TestId(Tid("shift-close-confirm-diff"));
        var go = await GarvoraDialogs.ShowAsync(this, dialog);
        // A recount is only the explicit secondary choice. Any other way of dismissing the dialog
        // returns false with the counts left as they are.
        _bigDiffRecount = !go && dialog.SecondaryPicked;
        return go;
    }

    /// <summary>
    /// Returns the test id unchanged.
    /// </summary>
    private static string? Tid(string testId) => testId;

    /// <summary>Probes the ККТ for a shift's report screen: whether a shift is
    /// open there. A failed probe reads as not open.</summary>
    private async Task ProbeKktAsync(string loc, string shiftId)
    {
        // Any failure except cancellation logs and counts as no open ККТ shift. A cancellation
        // propagates and sets nothing.
        bool open;
        try
        {
            var result = await _shell.Session.FiscalOps.SendAsync(FiscalCommand.Status, loc, life: _shell.Session.Life);
            // Open only on an Ok result whose data CloseChecklist reads as an open shift.
            open = result is FiscalOpResult.Ok ok && CloseChecklist.KktShiftOpen(ok.Data);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _shell.Session.Log.Warn("shift", "статус ККТ для «Снять Z на ККТ»", e);
            open = false;
        }
        // the result applies only while the same shift is shown.
        DispatchRender(() =>
        {
            // If the report being shown has moved to another shift since the probe began, the
            // answer is dropped.
            if (_kktFor == shiftId) _kktOpen = open;
        });
    }

    /// <summary>The move page's probe: whether the terminal talks to a ККТ, once
    /// per page visit; a probe overtaken by a newer one is dropped.</summary>
    private async Task ProbeMoveKktAsync()
    {
        // Each call takes a new number. Only the call that still holds the latest number writes
        // its answer.
        var seq = ++_moveKktProbe;
        var locationId = _model.State.Value.LocationId;
        var ok = false;
        // Without a location no status is sent, and the answer is "not connected".
        if (locationId != null)
        {
            try
            {
                var result = await _shell.Session.FiscalOps.SendAsync(FiscalCommand.Status, locationId, life: _shell.Session.Life);
                ok = ShiftMoveKkt.Connected(result);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _shell.Session.Log.Warn("shift", "статус ККТ для «Также провести по ККТ»", e);
            }
        }
        DispatchRender(() =>
        {
            // A probe overtaken by a newer page visit writes nothing.
            if (seq == _moveKktProbe) _moveKktConnected = ok;
        });
    }

    /// <summary>Posts a recorded movement's cash in (+) or out (−) through the
    /// ККТ and returns the operation's result line.</summary>
    private async Task<FiscalOpLine> KktCashAsync(CashMovementType type, double amount, string text)
    {
        // A fresh ops model whose confirm callback always answers true, so the cash order shows no
        // dialog of its own.
        var model = new PosFiscalOpsModel(_shell.Session, _shell.Models.Operator, static (_, _, _) => Task.FromResult(true));
        // ShiftMoveKkt converts the movement type into the sign and the amount into minor units.
        await model.CashAsync(ShiftMoveKkt.Sign(type), ShiftMoveKkt.Minor(amount), text);
        return model.State.Value.Result!;
    }

    /// <summary>The last movement's ККТ result line: a failed order's own words
    /// stay on the page.</summary>
    private void MoveKktStatus()
    {
        // Nothing is shown until a linked movement has produced a line.
        if (_moveKktStatus is not { } line) return;
        var tone = line.Tone switch
        {
            FiscalOpTone.Ok => BannerTone.Success,
            FiscalOpTone.Warning => BannerTone.Warning,
            _ => BannerTone.Error,
        };
        var text = MoneyUx.ToneLine(line.Text, tone, "Pos.Text.Caption", emphasize: false);
        text.Margin = new Avalonia.Thickness(0, 4, 0, 4);
        Add(Ux.Group("shift-move-kkt-status", text, line.Text));
    }

    /// <summary>Orders the shift's Z through the ККТ: one confirmed operation,
    /// then the ККТ's shift state is re-probed.</summary>
    private async Task ZKktAsync(string loc, string shiftId)
    {
        // A second press while an order runs returns at once.
        if (_kktBusy) return;
        _kktBusy = true;
        // The ККТ Z goes through the irreversible-confirm dialog before anything is sent.
        var model = new PosFiscalOpsModel(_shell.Session, _shell.Models.Operator, (title, message, ok) =>
            GarvoraDialogs.ConfirmIrreversibleAsync(this, title, message, ok, "fiscal-ops-confirm"));
        // The busy flag is cleared even if the order throws. The exception then propagates and
        // skips the re-probe below.
        try { await model.ZReportAsync(); }
        finally { _kktBusy = false; }
        var line = model.State.Value.Result?.Text;
        DispatchRender(() =>
        {
            // With no result line, the previous one stays shown.
            if (line != null) _kktResult = line;
        });
        // Re-probes so the ККТ Z button disappears once the ККТ no longer reports an open shift.
        await ProbeKktAsync(loc, shiftId);
    }

    private Control Discrepancy(CashReport x)
    {
        if (Money.CashShiftMath.ParseCountedCash(_counted.Text) is not { } typed) return null!;
        // An exact match is shown in the success tone. A shortage or an overage is shown in the
        // error tone, with the amount from Discrepancy.
        var d = Money.CashShiftMath.Discrepancy(typed, x.ExpectedCash);
        var label = d.Kind switch { DiscrepancyKind.Exact => PosAppStrings.PosExactMatch, DiscrepancyKind.Shortage => PosAppStrings.PosShortage, _ => PosAppStrings.PosOverage };
        var tone = d.Kind == DiscrepancyKind.Exact ? BannerTone.Success : BannerTone.Error;
        var amount = MoneyUx.Amount(Ux.Price(d.Amount, Currency), "LineTotal", tone);
        amount.VerticalAlignment = VerticalAlignment.Center;
        var box = MoneyUx.ToneBox(Ux.Split(MoneyUx.ToneLine(label, tone, "Pos.Text.Body", emphasize: true), amount), tone);
        box.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return Ux.Group("shift-discrepancy", box, label + " " + Ux.Price(d.Amount, Currency));
    }

    // ---- closed-shift history ----

    private void HistoryPage(CashShiftUiState st)
    {
        PageTitle(PosAppStrings.PosShiftHistory);
        HistoryFilters(st);
        ErrorLine(st.Error);
        var history = st.History;
        // Null means the load is still running. An empty list with an active filter offers a
        // reset; an empty list without one says there are no closed shifts.
        if (history == null) { Add(Ux.Muted(PosAppStrings.PosLoading)); }
        else if (history.Count == 0 && st.HistoryFilter.Active)
        {
            Add(Ux.Group("shift-history-empty", Ux.Muted(PosAppStrings.CashShiftHistoryNoMatches), PosAppStrings.CashShiftHistoryNoMatches));
            // Reset goes back to the Recent period with every cashier.
            Add(Ux.Button(PosAppStrings.CashShiftHistoryReset, Ux.Id("shift-history-reset"), () => _model.LoadHistoryAsync(new ShiftHistoryFilter(ShiftHistoryPeriod.Recent, "")), ButtonKind.Normal, true));
        }
        else if (history.Count == 0) { Add(Ux.Muted(PosAppStrings.PosNoClosedShifts)); }
        else foreach (var shift in history) Add(HistoryRow(shift));
        Add(new Border { Height = 8 });
        Back();
    }

    /// <summary>Cashier and period chips; a refilter re-asks the backend rather
    /// than narrowing locally, because a chip must never show a partial answer.</summary>
    private void HistoryFilters(CashShiftUiState st)
    {
        // Every filter change triggers a new backend load; nothing is filtered in memory.
        void Apply(ShiftHistoryFilter next) => _ = _model.LoadHistoryAsync(next);
        Add(Ux.Caption(PosAppStrings.CashShiftHistoryCashier));
        var cashiers = new WrapPanel();
        // "All cashiers" is selected when CashierSub is empty.
        cashiers.Children.Add(Ux.Chip(PosAppStrings.CashShiftHistoryAllCashiers, st.HistoryFilter.CashierSub.Length == 0,
            Ux.Id("shift-history-cashier-all"), () => Apply(st.HistoryFilter with { CashierSub = "" })));
        foreach (var c in st.HistoryCashiers)
            cashiers.Children.Add(Ux.Chip(c.Name, st.HistoryFilter.CashierSub == c.Sub,
                Ux.Id("shift-history-cashier-" + c.Sub), () => Apply(st.HistoryFilter with { CashierSub = st.HistoryFilter.CashierSub == c.Sub ? "" : c.Sub })));
        Add(Ux.Group("shift-history-cashier", cashiers, PosAppStrings.CashShiftHistoryCashier));
        Add(Ux.Caption(PosAppStrings.CashShiftHistoryPeriod));
        var periods = new WrapPanel();
        foreach (var p in ShiftHistoryFilters.All)
            periods.Children.Add(Ux.Chip(HistoryPeriodLabel(p), st.HistoryFilter.Period == p,
                Ux.Id("shift-history-period-" + ShiftHistoryFilters.Id(p)), () => { if (st.HistoryFilter.Period != p) Apply(st.HistoryFilter with { Period = p }); }));
        Add(Ux.Group("shift-history-period", periods, PosAppStrings.CashShiftHistoryPeriod));
        // The match count shows only for an active filter whose results have arrived.
        if (st.HistoryFilter.Active && st.History is { } filtered)
        {
            var count = PosAppStrings.CashShiftHistoryCount(filtered.Count);
            Add(Ux.Group("shift-history-count", Ux.Caption(count), count));
        }
    }

    /// <summary>
    /// Any period without its own label, Recent included, reads as Recent.
    /// </summary>
    private static string HistoryPeriodLabel(ShiftHistoryPeriod p) => p switch
    {
        ShiftHistoryPeriod.Today => PosAppStrings.CashShiftHistoryPeriodToday,
        ShiftHistoryPeriod.Yesterday => PosAppStrings.CashShiftHistoryPeriodYesterday,
        ShiftHistoryPeriod.CurrentWeek => PosAppStrings.CashShiftHistoryPeriodWeek,
        ShiftHistoryPeriod.LastWeek => PosAppStrings.CashShiftHistoryPeriodLastWeek,
        ShiftHistoryPeriod.CurrentMonth => PosAppStrings.CashShiftHistoryPeriodMonth,
        _ => PosAppStrings.CashShiftHistoryPeriodRecent,
    };

    /// <summary>One closed shift: when it closed, for whom, the discrepancy if the
    /// kept report has one, and the kept Z report behind it. A row without a kept
    /// report is disabled.</summary>
    private Control HistoryRow(CashShiftRecord shift)
    {
        var rep = shift.Report;
        var top = new DockPanel();
        var when = Ux.Text(Ux.IsoDateTime(shift.ClosedAt), classes: "Garvora.Text.Body", emphasize: true);
        // A positive discrepancy is an overage in the warning tone, a negative one a shortage in
        // the error tone. Both show the absolute amount, and zero shows no flag.
        if (rep?.Discrepancy is { } d and not 0)
        {
            var over = d > 0;
            var flag = MoneyUx.Numeric(MoneyUx.ToneLine((over ? PosAppStrings.PosOverage : PosAppStrings.PosShortage) + ": " + Ux.Price(Math.Abs(d), Currency),
                over ? BannerTone.Warning : BannerTone.Error, "Pos.Text.Caption", emphasize: true));
            // The flag is docked right and added before the date, so the date, as the last child,
            // takes the remaining width.
            DockPanel.SetDock(flag, Dock.Right);
            top.Children.Add(flag);
        }
        top.Children.Add(when);
        var sub = Ux.Caption(PosAppStrings.PosShiftCashierLabel + ": " + (shift.Cashier.Name ?? shift.Cashier.Sub)
                                                                       + (rep != null ? " · " + PosAppStrings.PosGrossSales + ": " + Ux.Price(rep.GrossSales, Currency) : ""));
        var row = Ux.CardButton(Ux.Column(2, top, sub), Ux.Id("shift-history-row-" + shift.Id), Ux.IsoDateTime(shift.ClosedAt),
            () => { if (rep != null) _model.ShowReport(rep, ReportKind.Z); });
        // A row with no kept report cannot be pressed.
        row.IsEnabled = rep != null;
        row.Margin = new Avalonia.Thickness(0, 3);
        return row;
    }

    /// <summary>
    /// Both X and Z render here. The kind chooses the title, the print label, and whether the ККТ Z
    /// is offered.
    /// </summary>
    private void ReportPage(CashReport report, ReportKind kind, bool provisional = false)
    {
        PageTitle(kind == ReportKind.Z ? PosAppStrings.PosZReport : PosAppStrings.PosXReport);
        // the report rides the local count, so the cashier is told it is not final.
        if (provisional)
            Add(Ux.Group("shift-provisional", Ux.Caption(PosAppStrings.AutonomyShiftProvisionalReport),
                PosAppStrings.AutonomyShiftProvisionalReport));
        Add(Ux.Caption(PosAppStrings.PosShiftCashierLabel + ": " + (report.Cashier.Name ?? report.Cashier.Sub)));
        Add(Ux.Caption(PosAppStrings.PosShiftOpenedAt + ": " + Ux.IsoDateTime(report.OpenedAt)));
        if (report.ClosedAt != null) Add(Ux.Caption(PosAppStrings.PosShiftClosedAt + ": " + Ux.IsoDateTime(report.ClosedAt)));
        Add(Summary(report, showCounted: true));
        Add(new Border { Height = 8 });
        // print the recorded report, always under its own title.
        Add(Ux.Wide(Ux.Button(PosAppStrings.CashShiftPrintReport + ": " + (kind == ReportKind.Z ? PosAppStrings.PosZReport : PosAppStrings.PosXReport),
            Ux.Id("shift-report-print-btn"), () => _model.PrintReportAsync(), ButtonKind.Normal, true), 0));
        // A recorded Z offers the ККТ's own Z while the ККТ still has a shift open.
        if (kind == ReportKind.Z && report.ClosedAt != null)
        {
            // Same location fallback as the checklist. With no location the ККТ part is skipped.
            var locationId = _model.State.Value.LocationId ?? _shell.Session.CurrentLocation?.Id;
            if (locationId != null)
            {
                // One probe per shift id. Later renders of the same report reuse its answer and
                // any operation line.
                if (_kktFor != report.ShiftId)
                {
                    _kktFor = report.ShiftId;
                    _kktOpen = null;
                    _kktResult = null;
                    _ = ProbeKktAsync(locationId, report.ShiftId);
                }
                if (_kktResult != null) Add(Ux.Muted(_kktResult));
                // The ККТ Z button appears only after the probe found an open ККТ shift. It is
                // disabled while an order is in flight.
                if (_kktOpen == true)
                {
                    var t = CloseTexts;
                    Add(MoneyUx.ToneLine(t.ZKktHint, BannerTone.Warning, "Pos.Text.Body"));
                    var shiftId = report.ShiftId;
                    Add(Ux.Wide(Ux.Button(t.ZKkt, Ux.Id("shift-z-kkt"), () => _ = ZKktAsync(locationId, shiftId), ButtonKind.Danger, !_kktBusy)));
                }
            }
        }
        Add(Ux.Wide(Ux.Button(PosAppStrings.PosBack, Ux.Id("shift-back-btn"), _model.DismissReport, ButtonKind.Quiet, true), 0));
        // Enter dismisses the report.
        _primary = _model.DismissReport;
    }

    private Control Summary(CashReport r, bool showCounted)
    {
        var col = new StackPanel();
        // Bold rows use the body and LineTotal styles. Passing any id marks the row with the
        // expected-cash test id.
        static void Row(StackPanel col, string label, string value, bool bold = false, string? id = null)
        {
            col.Children.Add(MoneyUx.AmountRow(label, value, bold ? "Pos.Text.Body" : "Pos.Text.Label", bold ? "LineTotal" : null, bold, id == null ? null : Ux.Id("shift-expected-cash")));
        }
        Row(col, PosAppStrings.PosOpeningFloat, Ux.Price(r.OpeningFloat, Currency));
        // A blind report hides the cash sales total behind a dash, but keeps the count.
        Row(col, $"{PosAppStrings.PosSalesCash} ({r.Cash.Count})", r.Blind ? "—" : Ux.Price(r.Cash.Total, Currency));
        Row(col, $"{PosAppStrings.PosSalesCard} ({r.Card.Count})", Ux.Price(r.Card.Total, Currency));
        if (r.Other.Count > 0) Row(col, $"{PosAppStrings.PosSalesOther} ({r.Other.Count})", Ux.Price(r.Other.Total, Currency));
        // cash rounding and donation rows sit after the payment lines.
        AddCashRoundingRows(col, r);
        Row(col, $"{PosAppStrings.PosGrossSales} ({r.OrdersCount})", r.Blind ? "—" : Ux.Price(r.GrossSales, Currency), bold: true);
        if (r.Tips is { Total: > 0 } tips) Row(col, $"{PosAppStrings.CashShiftTips} ({tips.Count})", Ux.Price(tips.Total, Currency));
        // Tax and net rows appear only when the report has tax and NetSales yields a value.
        if (r.Tax is { } tax && Money.CashShiftMath.NetSales(r) is { } net)
        {
            Row(col, $"{PosAppStrings.CashShiftAddOnTax} ({tax.Count})", Ux.Price(tax.Total, Currency));
            Row(col, PosAppStrings.CashShiftNetSales, Ux.Price(net, Currency), bold: true);
        }
        if (r.Companion is { Total: > 0 } companion) Row(col, $"{PosAppStrings.CashShiftCompanionFees} ({companion.Count})", Ux.Price(companion.Total, Currency));
        if (r.ServiceCharge is { Total: > 0 } service) Row(col, $"{PosAppStrings.CashShiftServiceCharge} ({service.Count})", Ux.Price(service.Total, Currency));
        if (r.PayIn > 0) Row(col, PosAppStrings.PosPayInTotal, Ux.Price(r.PayIn, Currency));
        // Pay-outs and drops take a minus prefix because they lower the drawer.
        if (r.PayOut > 0) Row(col, PosAppStrings.PosPayOutTotal, "−" + Ux.Price(r.PayOut, Currency));
        if (r.Drops > 0) Row(col, PosAppStrings.PosDropsTotal, "−" + Ux.Price(r.Drops, Currency));
        // Expected cash is hidden on blind reports, as are counted cash and the discrepancy below.
        if (!r.Blind) Row(col, PosAppStrings.PosExpectedCash, Ux.Price(r.ExpectedCash, Currency), bold: true, id: "expected");
        if (showCounted && !r.Blind)
        {
            if (r.CountedCash is { } c) Row(col, PosAppStrings.PosCountedCash, Ux.Price(c, Currency));
            // A negative discrepancy is labelled a shortage and a positive one an overage, both
            // with the absolute amount. Zero adds no row.
            if (r.Discrepancy is { } d && d != 0)
                Row(col, d < 0 ? PosAppStrings.PosShortage : PosAppStrings.PosOverage, Ux.Price(Math.Abs(d), Currency), bold: true);
        }
        var surface = MoneyUx.Surface(col);
        surface.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        return Ux.Group("shift-report-summary", surface, r.Blind ? PosAppStrings.PosXReport : PosAppStrings.PosExpectedCash);
    }

    /// <summary>The cash rounding and donation rows, then the donations note
    /// when the report carries donations.</summary>
    private void AddCashRoundingRows(StackPanel col, CashReport r)
    {
        var t = PayOptionsTexts.ForLocale(_shell.Session.Locale);
        var rows = Money.CashRoundingReport.Rows(r, t.PaperReportRounding, t.PaperReportDonations,
            v => Ux.Price(v, Currency));
        foreach (var row in rows)
        {
            // Fund rows get the donation-fund id. Among the other rows, the first is the
            // cash-rounding row when the report has rounding entries, and every remaining one is a
            // donations row. For example, rounding plus donations gives rows[0] as rounding and
            // the next non-fund row as donations.
            var slot = !row.Fund ? (r.CashRounding is { Count: > 0 } && row == rows[0] ? "pos-report-cash-rounding" : "pos-report-donations") : "pos-report-donation-fund";
            // Fund rows carry no marker. Rounding and donation rows each get their own icon.
            var marker = row.Fund ? "" : slot == "pos-report-cash-rounding" ? "🪙 " : "💚 ";
            col.Children.Add(MoneyUx.AmountRow(marker + row.Label, row.Value, "Pos.Text.Label", valueTestId: Ux.Id(slot)));
        }
        if (r.Donations is { Count: > 0 })
            col.Children.Add(Ux.Group("pos-report-donations-note", Ux.Caption(t.PaperReportDonationsNote), t.PaperReportDonationsNote));
    }

    // ---- helpers ----

    private static Control StatusChip(string text, bool open)
    {
        // A closed shift shows a neutral pill, an open one a success pill, under the same test id.
        if (!open) return MoneyUx.NeutralPill(text, Ux.Id("shift-status-chip"));
        return Ux.Pill(text, BannerTone.Success, Ux.Id("shift-status-chip"));
    }
    /// <summary>The denomination-count option for the open drawer's currency.
    /// Not configured, no table for the currency, or free entry chosen → no
    /// option: the count rides the single amount field untouched.</summary>
    private CashCountTexts CountTexts => CashCountTexts.ForLocale(_shell.Session.Locale);

    /// <summary>
    /// The grid counts only when the setting is on, a denomination table exists for the drawer
    /// currency, and this grid is not in free entry.
    /// </summary>
    private bool GridActive(CountGrid g) =>
        _model.State.Value.CashDenominationCount
        && Money.CashCounting.DenominationsFor(Currency) != null
        && !g.Manual;

    /// <summary>
    /// The amount must parse. An active grid must also have a draft with no errors.
    /// </summary>
    private bool CanOpen() =>
        Money.CashShiftMath.ParseOpeningFloat(_float.Text) != null
        && (!GridActive(_openGrid) || !Money.CashCounting.Errors(_openGrid.Draft).Any);

    private bool CanClose() =>
        Money.CashShiftMath.ParseCountedCash(_counted.Text) != null
        && (!GridActive(_closeGrid) || !Money.CashCounting.Errors(_closeGrid.Draft).Any);

    /// <summary>The grid's sendable count when it is authoritative for this
    /// value: active, sendable, and it sums to the entered amount. Anything
    /// else sends no denominations at all.</summary>
    private Money.CashCount? GridCount(CountGrid g, double amount)
    {
        if (!GridActive(g)) return null;
        var count = Money.CashCounting.Sendable(g.Draft, Currency);
        // Example: a grid total of 1000.00 against an amount of 1000 sends the count. A total of
        // 999.99 differs by 0.01, which is at least 0.005, so no denominations are sent.
        return count != null && Math.Abs(count.Total - amount) < 0.005 ? count : null;
    }

    private void AddGrid(CashShiftUiState st, CountGrid g)
    {
        // With counting turned off, nothing is added. With no table for the currency, a note
        // naming the currency is shown instead of the grid.
        if (!st.CashDenominationCount) return;
        var t = CountTexts;
        if (Money.CashCounting.DenominationsFor(Currency) is not { } table)
        {
            Add(Ux.Muted(CashCountTexts.Fill(t.NoTable, "cur", Currency)));
            return;
        }
        Add(g.Build(table, Currency, t, _shell.Session.Locale, st.Busy));
    }

    /// <summary>Writes the count as the amount, so the stored amount equals the
    /// count. An invalid draft leaves the amount itself untouched; an empty
    /// count clears it.</summary>
    private void OnGridChanged(CountGrid g, TextBox amount)
    {
        // A draft with errors leaves the amount untouched. Otherwise the amount mirrors the total:
        // for example 1250.5 writes "1250.5", 1000 writes "1000", and an empty count writes "".
        if (!Money.CashCounting.Errors(g.Draft).Any)
        {
            var count = Money.CashCounting.FromDraft(g.Draft, Currency);
            amount.Text = Money.CashCounting.IsEmpty(count) ? "" : count.Total.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }
        // Refreshes the confirm gate and the live discrepancy after the amount changes.
        UpdateLive();
    }

    /// <summary>A mode change wipes free-entry residue from the amount so both
    /// modes start honest; the grid re-derives the amount from its draft.</summary>
    private void OnGridMode(CountGrid g, TextBox amount)
    {
        // The amount is always emptied. Grid mode then rewrites it from the draft, while free
        // entry starts blank.
        amount.Text = "";
        if (!g.Manual) OnGridChanged(g, amount);
        // Render swaps the grid and the free-entry button and reattaches the same inputs.
        Render();
    }

    private Control RecountBanner(CloseRecount r)
    {
        var tol = Ux.Price(r.Tolerance.GetValueOrDefault(), Currency);
        // A known gap shows its absolute amount next to the tolerance. A blind recount shows the
        // tolerance only.
        var body = r.Discrepancy is { } gap
            ? PosAppStrings.CashShiftRecountBody(Ux.Price(Math.Abs(gap), Currency), tol)
            : PosAppStrings.CashShiftRecountBodyBlind(tol);
        var col = new StackPanel();
        col.Children.Add(MoneyUx.ToneLine(PosAppStrings.CashShiftRecountTitle, BannerTone.Warning, "Pos.Text.Body", emphasize: true));
        col.Children.Add(MoneyUx.ToneLine(body, BannerTone.Warning, "Pos.Text.Body", emphasize: false));
        col.Children.Add(MoneyUx.ToneLine(PosAppStrings.CashShiftRecountFirst(Ux.Price(r.FirstCounted, Currency)), BannerTone.Warning, "Pos.Text.Body", emphasize: false));
        var box = MoneyUx.ToneBox(col, BannerTone.Warning);
        box.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        return Ux.Group("pos-close-recount-required", box, PosAppStrings.CashShiftRecountTitle + ". " + body);
    }

    private void AddReasons(IReadOnlyList<string> reasons)
    {
        // A stale reason is dropped before the chips are built so none appears selected by
        // mistake.
        if (_reason != null && !reasons.Contains(_reason)) _reason = null;
        Add(Ux.Labeled(PosAppStrings.CashShiftReasonLabel, Ux.Segmented("pos-close-discrepancy-reason", PosAppStrings.CashShiftReasonLabel,
            [.. reasons.Select(r => (r, _reason == r, (Action)(() =>
            {
                _reason = r;
                Render();
            })))])));
        if (_reason == null) Add(Ux.Muted(PosAppStrings.CashShiftReasonPlaceholder));
    }

    private static T Detach<T>(T el) where T : Control
    {
        // A Panel parent releases the control so another panel can adopt it. A control with any
        // other kind of parent is returned as it is.
        if (el.Parent is Panel p) p.Children.Remove(el);
        return el;
    }

    /// <summary>
    /// Blank or whitespace-only text becomes null, and anything else is trimmed.
    /// </summary>
    private static string? Note(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();

    /// <summary>The screen-local grid id sets: the two grids differ only in
    /// prefix, so the component stays shared and tests keep addressing every
    /// control.</summary>
    private static readonly CashShiftView.GridIds CloseIds = new(
        Panel: Ux.Id("pos-close-count"),
        Row: k => Ux.Id("pos-close-count-row-" + k),
        Input: k => Ux.Id("pos-close-count-input-" + k),
        Minus: k => Ux.Id("pos-close-count-minus-" + k),
        Plus: k => Ux.Id("pos-close-count-plus-" + k),
        Rest: Ux.Id("pos-close-count-rest"),
        Total: Ux.Id("pos-close-count-total"),
        Clear: Ux.Id("pos-close-count-clear"),
        ModeGrid: Ux.Id("pos-close-count-mode-grid"),
        ModeManual: Ux.Id("pos-close-count-mode-manual"));

    /// <summary>
    /// The key passed to each row function is the denomination key from CashCounting.Key.
    /// </summary>
    private static readonly CashShiftView.GridIds OpenIds = new(
        Panel: Ux.Id("pos-open-count"),
        Row: k => Ux.Id("pos-open-count-row-" + k),
        Input: k => Ux.Id("pos-open-count-input-" + k),
        Minus: k => Ux.Id("pos-open-count-minus-" + k),
        Plus: k => Ux.Id("pos-open-count-plus-" + k),
        Rest: Ux.Id("pos-open-count-rest"),
        Total: Ux.Id("pos-open-count-total"),
        Clear: Ux.Id("pos-open-count-clear"),
        ModeGrid: Ux.Id("pos-open-count-mode-grid"),
        ModeManual: Ux.Id("pos-open-count-mode-manual"));

    /// <summary>The automation ids of one count surface.</summary>
    private sealed record GridIds(
        string Panel,
        Func<string, string> Row,
        Func<string, string> Input,
        Func<string, string> Minus,
        Func<string, string> Plus,
        string Rest,
        string Total,
        string Clear,
        string ModeGrid,
        string ModeManual);

    /// <summary>Denomination count surface: a bills section, then a coins
    /// section, a rest amount, the total, and clear / free-entry controls. The
    /// owning screen passes its id set plus two callbacks.</summary>
    private sealed class CountGrid
    {
        /// <summary>
        /// The automation ids used for every control this grid builds.
        /// </summary>
        private readonly GridIds _ids;

        /// <summary>The draft changed — the owner writes the sendable total.</summary>
        private readonly Action _changed;

        /// <summary>The grid/free-entry mode changed.</summary>
        private readonly Action _modeChanged;

        /// <summary>
        /// The owner passes the two callbacks here. The grid calls them after each user change and
        /// each mode switch.
        /// </summary>
        public CountGrid(GridIds ids, Action changed, Action modeChanged)
        {
            _ids = ids;
            _changed = changed;
            _modeChanged = modeChanged;
        }

        /// <summary>Free-entry mode for this count surface.</summary>
        public bool Manual { get; private set; }
        /// <summary>
        /// The draft outlives Build calls, so counts survive re-renders and navigation until Reset
        /// or Clear.
        /// </summary>
        public Money.CashCountDraft Draft { get; private set; } = Money.CashCountDraft.Empty;

        /// <summary>
        /// Inputs are kept per denomination key and reattached on later builds, which keeps their
        /// text and focus.
        /// </summary>
        private readonly Dictionary<string, TextBox> _inputs = new(StringComparer.Ordinal);
        /// <summary>
        /// Rebuilt on each Build, so Refresh updates only the rows currently on screen.
        /// </summary>
        private readonly List<(double Value, TextBlock Amount, Button Minus)> _rows = [];
        private TextBox? _rest;
        private TextBlock? _total, _invalid;
        private Button? _clear;
        /// <summary>
        /// Raised while the grid writes into its own inputs, so their TextChanged handlers do not
        /// feed the write back into the draft.
        /// </summary>
        private bool _writing;
        private string _currency = "";

        /// <summary>
        /// Returns the grid to denomination mode and empties it.
        /// </summary>
        public void Reset() { Manual = false; Clear(); }

        public void Clear()
        {
            // The draft is emptied before the boxes so the guarded writes below leave it as is.
            // The owner is not notified: callers that need the amount rewritten call _changed
            // themselves.
            Draft = Money.CashCountDraft.Empty;
            _writing = true;
            foreach (var b in _inputs.Values) b.Text = "";
            if (_rest != null) _rest.Text = "";
            _writing = false;
            Refresh();
        }

        public Control Build(Money.Denominations d, string currency, CashCountTexts t, string locale, bool busy)
        {
            _currency = currency;
            // In free entry the whole surface is a single button back to the grid.
            if (Manual)
            {
                var back = Ux.Button(t.ByDenomination, _ids.ModeGrid, () => { Manual = false; _modeChanged(); }, ButtonKind.Quiet, !busy);
                back.HorizontalAlignment = HorizontalAlignment.Left;
                return back;
            }
            _rows.Clear();
            var col = new StackPanel { Margin = new Avalonia.Thickness(0, 4) };
            Section(t.Bills, d.Bills);
            // Coins come from CoinsBesideBills, not directly from the table.
            Section(t.Coins, Money.CashCounting.CoinsBesideBills(d));
            // The rest box is created once and then relabelled and re-enabled on each build.
            _rest ??= RestInput();
            AutomationProperties.SetName(_rest, t.Rest);
            ToolTip.SetTip(_rest, t.RestHint);
            _rest.IsEnabled = !busy;
            col.Children.Add(Ux.Labeled(t.Rest, Detach(_rest)));
            col.Children.Add(Ux.Caption(t.RestHint));
            // The error line, total and clear button are rebuilt each time and kept in fields so
            // Refresh can update them.
            _invalid = MoneyUx.ToneLine(t.Invalid, BannerTone.Error, "Pos.Text.Caption", emphasize: false);
            col.Children.Add(_invalid);
            _total = Ux.Text("", classes: "Garvora.Text.Body", emphasize: true);
            AutomationProperties.SetAutomationId(_total, _ids.Total);
            col.Children.Add(Ux.Split(Ux.Text(t.Total, classes: "Garvora.Text.Body", emphasize: true), _total));
            // Clearing notifies the owner, which then empties the amount field.
            _clear = Ux.Button(t.Clear, _ids.Clear, () => { Clear(); _changed(); }, ButtonKind.Quiet, !busy);
            _clear.HorizontalAlignment = HorizontalAlignment.Left;
            var manual = Ux.Button(t.Manual, _ids.ModeManual, () => { Manual = true; _modeChanged(); }, ButtonKind.Quiet, !busy);
            manual.HorizontalAlignment = HorizontalAlignment.Left;
            col.Children.Add(Ux.Row(_clear, manual));
            // Brings the new row sums, total, error line and clear button in line with the current
            // draft.
            Refresh();
            return Ux.Group(_ids.Panel, col, t.ByDenomination);

            void Section(string title, IEnumerable<double> values)
            {
                var list = values.ToList();
                // A section with no values adds no caption.
                if (list.Count == 0) return;
                var caption = Ux.Caption(title);
                caption.Margin = new Avalonia.Thickness(0, 6, 0, 2);
                col.Children.Add(caption);
                foreach (var value in list) col.Children.Add(RowOf(value, t, locale, busy));
            }
        }

        /// <summary>One row: the denomination, minus, the editable count, plus,
        /// and the row's sum on the right.</summary>
        private Control RowOf(double value, CashCountTexts t, string locale, bool busy)
        {
            var key = Money.CashCounting.Key(value);
            var caption = Money.CashCounting.FormatDenomination(value, locale);
            // The input for a denomination is created on its first build only, starting from the
            // draft's count.
            if (!_inputs.TryGetValue(key, out var input))
            {
                input = Ux.Input(_ids.Input(key), "", Draft.CountOf(value), true, false, 7);
                input.Width = 72;
                input.TextAlignment = Avalonia.Media.TextAlignment.Center;
                input.TextChanged += (_, _) =>
                {
                    if (_writing) return;
                    // The typed text goes through SetCount, then the rows refresh and the owner is
                    // told.
                    Draft = Money.CashCounting.SetCount(Draft, value, input.Text);
                    Refresh();
                    _changed();
                };
                _inputs[key] = input;
            }
            AutomationProperties.SetName(input, CashCountTexts.Fill(t.CountAria, "n", caption));
            ToolTip.SetTip(input, CashCountTexts.Fill(t.CountAria, "n", caption));
            // These refresh on every build so the busy state and the locale's labels stay current.
            input.IsEnabled = !busy;
            var label = Ux.Text(caption, classes: "Garvora.Text.Body", emphasize: true);
            label.Width = 80;
            label.TextAlignment = Avalonia.Media.TextAlignment.Right;
            label.VerticalAlignment = VerticalAlignment.Center;
            label.Margin = new Avalonia.Thickness(0, 0, 8, 0);
            var minus = Ux.Button("−", _ids.Minus(key), () => StepBy(value, -1), ButtonKind.Normal, !busy);
            AutomationProperties.SetName(minus, t.Minus + ": " + caption);
            var plus = Ux.Button("+", _ids.Plus(key), () => StepBy(value, 1), ButtonKind.Normal, !busy);
            AutomationProperties.SetName(plus, t.Plus + ": " + caption);
            foreach (var step in new[] { minus, plus })
            {
                step.MinWidth = 44;
                step.Margin = new Avalonia.Thickness(4, 0);
            }
            var amount = Ux.Text("", classes: "Garvora.Text.Body");
            amount.VerticalAlignment = VerticalAlignment.Center;
            // Recorded so Refresh can update this row's sum and minus button.
            _rows.Add((value, amount, minus));
            var row = Ux.Split(Ux.Row(label, minus, Detach(input), plus), amount);
            row.Margin = new Avalonia.Thickness(0, 2);
            return Ux.Group(_ids.Row(key), row, caption);
        }

        private TextBox RestInput()
        {
            var rest = Ux.Input(_ids.Rest, "", Draft.Rest, allowDecimal: true, maxLength: 12);
            rest.TextChanged += (_, _) =>
            {
                if (_writing) return;
                // The rest is kept as raw text in the draft. Parsing and validation happen in
                // CashCounting.
                Draft = Draft with { Rest = rest.Text ?? "" };
                Refresh();
                _changed();
            };
            return rest;
        }

        private void StepBy(double value, int delta)
        {
            // Step computes the new count. The box is then rewritten under the guard, so it is not
            // parsed a second time.
            Draft = Money.CashCounting.Step(Draft, value, delta);
            if (_inputs.TryGetValue(Money.CashCounting.Key(value), out var input))
            {
                _writing = true;
                input.Text = Draft.CountOf(value);
                _writing = false;
            }
            Refresh();
            _changed();
        }

        private void Refresh()
        {
            // Each row's sum and minus state come from the draft, not from the boxes.
            foreach (var (value, amount, minus) in _rows)
            {
                var raw = Draft.CountOf(value);
                var sum = Money.CashCounting.RowSum(value, raw);
                amount.Text = sum > 0 ? Ux.Price(sum, _currency) : "";
                // Minus stays enabled for a positive sum, or for any non-empty text other than
                // "0". For example, unparseable text leaves it enabled.
                minus.IsEnabled = sum > 0 || (raw.Length > 0 && raw != "0");
            }
            var e = Money.CashCounting.Errors(Draft);
            if (_invalid != null) _invalid.IsVisible = e.Any;
            // The total uses FromDraft without a currency, then formats the result in the grid's
            // currency.
            if (_total != null) _total.Text = Ux.Price(Money.CashCounting.FromDraft(Draft, null).Total, _currency);
            // Clear shows only while the draft holds some input.
            if (_clear != null) _clear.IsVisible = Draft.HasInput;
        }
    }
}
