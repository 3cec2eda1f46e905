/*
 * Builds the cash-shift sheet as one Avalonia control whose body is cleared and rebuilt from the
 * shift model's current state each time that state or the local page changes. Which view is drawn
 * follows a fixed precedence: a report in the state wins, then a pending location choice, then the
 * local page. The form text boxes are created once and moved into each rebuilt tree, so typed text
 * survives every render, while UpdateLive adjusts only the confirm button and discrepancy line on
 * each keystroke. Actions start async model calls without awaiting them, and results come back
 * through the model's Changed broadcast, which is subscribed on Loaded and removed on Unloaded.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The cash-shift sheet. A page state machine in one control, not Push
/// stacking: a system Back must return a sub-view BEFORE exiting the sheet.
///
/// Page states: Main (status + actions); Open / Move / Close (action forms);
/// Report (X/Z with the shared payment-mix layout); History (last closed
/// shifts). Reports are DATA (model.Report), not a modal; an entry quick path
/// enters Open, Move or Close directly.
/// </summary>
public sealed class CashShiftView : UserControl, IPosSheet
{
    /// <summary>
    /// Used to close the sheet and as the fallback source of the location currency.
    /// </summary>
    private readonly PosShell _shell;
    /// <summary>
    /// Single source of state and the target of every action; the view reads State.Value on each
    /// render rather than caching it.
    /// </summary>
    private readonly PosShiftModel _model;
    /// <summary>
    /// Cleared and refilled on every render; all page builders append to it through Add.
    /// </summary>
    private readonly StackPanel _body = new();
    /// <summary>
    /// Only consulted when the state holds neither a report nor location choices; changed by the
    /// constructor and by Go.
    /// </summary>
    private Page _page;

    /// <summary>Id of the shift the LAST render reflected; the page resets
    /// to Main when it changes (a close from this screen, a close elsewhere,
    /// or a sync merge deleted the row).</summary>
    private string? _lastShiftId;

    // Open form.
    private readonly TextBox _float;
    private readonly TextBox _openNote;
    // Movement form.
    private readonly TextBox _moveAmount;
    private readonly TextBox _moveReason;
    /// <summary>
    /// Go(Page.Move) resets this to PayIn, so the quick-entry preselection survives only because
    /// the constructor sets the page directly without calling Go.
    /// </summary>
    private CashMovementType _moveType = CashMovementType.PayIn;
    // Close form.
    private readonly TextBox _counted;
    private readonly TextBox _closeNote;

    /// <summary>
    /// These three hooks are nulled at the start of each render and set again only by the page that
    /// is drawn, so a previous page's action can never fire.
    /// </summary>
    private Action? _primary;  // Enter → the page's main button
    private Button? _confirm;  // the page's confirm button (disabled-state tracked live)
    private Func<bool>? _canConfirm;
    /// <summary>
    /// One persistent host for the live discrepancy line on the Close page; it is kept out of the
    /// tab and focus order and its content is swapped in place.
    /// </summary>
    private readonly ContentControl _live = new() { IsTabStop = false, Focusable = false };

    /// <summary><paramref name="entry"/> is the quick path straight to that
    /// action's page.</summary>
    public CashShiftView(PosShell shell, PosShiftModel model, CashShiftEntry entry)
    {
        _shell = shell;
        _model = model;
        // Any entry value not matched here, including a main entry, starts on the Main page.
        _page = entry switch
        {
            CashShiftEntry.Open => Page.Open,
            CashShiftEntry.PayIn or CashShiftEntry.PayOut or CashShiftEntry.Drop => Page.Move,
            CashShiftEntry.Close => Page.Close,
            _ => Page.Main,
        };
        // Preselect the requested reason for a direct movement quick entry.
        _moveType = entry switch
        {
            CashShiftEntry.PayOut => CashMovementType.PayOut,
            CashShiftEntry.Drop => CashMovementType.Drop,
            _ => CashMovementType.PayIn,
        };

        // The inputs are built once here, never per render, which is what lets entered text
        // outlive the body rebuilds.
        _float = Ux.Input(Ux.Id("shift-opening-float-input"), PosAppStrings.PosOpeningFloat, "", numeric: true);
        _openNote = Ux.Input(null, PosAppStrings.PosNoteOptional);
        _moveAmount = Ux.Input(Ux.Id("shift-move-amount-input"), PosAppStrings.PosAmount, "", numeric: true);
        _moveReason = Ux.Input(Ux.Id("shift-move-reason-input"), PosAppStrings.PosReasonOptional);
        _counted = Ux.Input(Ux.Id("shift-counted-cash-input"), PosAppStrings.PosCountedCash, "", numeric: true);
        _closeNote = Ux.Input(null, PosAppStrings.PosNoteOptional);
        // Only the three amount boxes drive confirm enablement and the discrepancy line; the note
        // and reason boxes do not affect either, so they get no handler.
        foreach (var box in new[] { _float, _moveAmount, _counted })
        {
            box.TextChanged += (_, _) => UpdateLive();
        }

        // The frame's close action removes this sheet through the shell.
        Content = PosSheet.Frame(PosAppStrings.PosShiftManagement, _body, onClose: () => shell.Close(this), "cash-shift-sheet");
        // Seeding the id keeps the first broadcast from looking like a shift change; for example,
        // entering through Close with open shift A leaves the Close page in place when the first
        // state for A arrives.
        _lastShiftId = model.State.Value.Current?.Id;
        // Subscribing only while loaded means a sheet taken off screen stops receiving broadcasts,
        // and the first render waits until the control is in a visual tree.
        Loaded += (_, _) =>
        {
            model.State.Changed += OnState;
            Render();
        };
        Unloaded += (_, _) => model.State.Changed -= OnState;
    }

    private void OnState(CashShiftUiState _)
    {
        // The handler ignores its argument and rereads State.Value inside the posted action, so
        // the work runs on the UI thread against the latest state.
        Dispatcher.UIThread.Post(() =>
        {
            var id = _model.State.Value.Current?.Id;
            if (id != _lastShiftId)
            {
                _lastShiftId = id;
                // A vanished or replaced open shift clears the stale sub-form
                // (a close outside this screen included).
                var subForm = _page == Page.Open && id is not null || (_page is Page.Move or Page.Close) && id is null;
                if (subForm)
                {
                    Go(Page.Main);
                }
            }
            // Rendered even without an id change so busy, error, report and history updates show.
            Render();
        });
    }

    /// <summary>The location's currency code (from the state, else the session).</summary>
    private string Currency => _model.State.Value.LocationCurrency ?? _shell.Session.CurrencyOf(_model.State.Value.LocationId);

    /// <summary>Enter a page with a fresh form (a prior attempt's entered
    /// text is not carried into a new action).</summary>
    private void Go(Page page)
    {
        _page = page;
        // Clearing the error keeps a failure from one form from appearing under the next page.
        _model.ClearError();
        if (page == Page.Open)
        {
            _float.Text = "";
            _openNote.Text = "";
        }

        if (page == Page.Move)
        {
            _moveAmount.Text = "";
            _moveReason.Text = "";
            // A fresh movement form always starts on PayIn regardless of the last choice.
            _moveType = CashMovementType.PayIn;
        }

        if (page == Page.Close)
        {
            _counted.Text = "";
            _closeNote.Text = "";
        }

        // The body is rebuilt before focusing so FocusFirst sees the new page's controls.
        Render();
        PosSheet.FocusFirst(_body);
    }

    /// <summary>
    /// System Back: a sub-view returns to Main BEFORE the sheet exits.
    /// The Z/X report page is a sub-view too: dismissing it resumes
    /// Main/History.
    /// </summary>
    public bool OnBack()
    {
        // A report is drawn over any page, so Back dismisses it first; _page is untouched, so the
        // view returns to whatever page lay beneath, such as Main or History.
        if (_model.State.Value.Report is not null)
        {
            _model.DismissReport();
            return true;
        }

        if (_page == Page.Main)
        {
            // Returning false on Main lets the host exit the sheet.
            return false;
        }

        Go(Page.Main);
        return true;
    }

    public bool OnEnter()
    {
        // A null action leaves Enter unhandled, for example on Main with an open shift or while
        // the Open button is disabled.
        if (_primary is null)
        {
            return false;
        }

        // Enter always runs the action set by the last render.
        _primary();
        return true;
    }

    /// <summary>
    /// Rebuilds the body but keeps a focused input alive: a model broadcast
    /// mid-typing must not steal the caret.
    /// </summary>
    private void Render()
    {
        // Focus must be captured before RenderCore clears the body and detaches the focused box.
        var focused = TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement() as TextBox;
        RenderCore();
        if (focused is not null && focused.Parent is not null)
        {
            // The refocus is posted at Input priority so it runs after the rebuild in progress,
            // returning the caret to the same box.
            Dispatcher.UIThread.Post(() => focused.Focus(), DispatcherPriority.Input);
        }
    }

    private void RenderCore()
    {
        var st = _model.State.Value;
        // Every render starts from an empty body with no Enter action, no tracked confirm button
        // and an empty discrepancy host.
        _body.Children.Clear();
        _primary = null;
        _confirm = null;
        _canConfirm = null;
        _live.Content = null;
        // A report outranks location selection, and both outrank the local page.
        if (st.Report is { } view)
        {
            ReportPage(view.Report, view.Kind);
        }
        else if (st.LocationChoices.Count > 0)
        {
            // Explicit location selection, never an auto choice.
            ChooseLocationPage(st);
        }
        else
        {
            switch (_page)
            {
                case Page.Open: OpenPage(st); break;
                case Page.Move: MovePage(st); break;
                case Page.Close: ClosePage(st); break;
                case Page.History: HistoryPage(st); break;
                default: MainPage(st); break;
            }
        }

        // Runs after the page is built so the new confirm button and discrepancy line reflect the
        // text already typed.
        UpdateLive();
    }

    /// <summary>Confirm enablement + the live discrepancy line track the
    /// model busy state and the (locally typed) counted value — no board
    /// rebuild on every keystroke.</summary>
    private void UpdateLive()
    {
        if (_confirm is not null && _canConfirm is not null)
        {
            // Busy disables confirm even when the typed value parses.
            _confirm.IsEnabled = !_model.State.Value.Busy && _canConfirm();
        }

        // Without a pre-close X report (such as an offline close) the host stays empty from
        // RenderCore. A counted value that does not parse makes Discrepancy return null, which
        // clears the line.
        if (_page == Page.Close && _model.State.Value.CloseXReport is { } x)
        {
            _live.Content = Discrepancy(x);
        }
    }

    private void Add(Control el) => _body.Children.Add(el);

    private void PageTitle(string text)
    {
        var t = Ux.Text(text, "Garvora.Text.Title", bold: true, wrap: true);
        t.Margin = new Thickness(0, 0, 0, 8);
        Add(t);
    }

    /// <summary>The action's error — under the form it failed.</summary>
    private void ErrorLine(string? error)
    {
        if (error is null)
        {
            return;
        }

        // Errors render as a red caption grouped under the id shift-error, with the error text as
        // the group's label.
        var t = Ux.Text(error, "Garvora.Text.Caption", Ux.Rgb(0xB91C1C), wrap: true);
        t.Margin = new Thickness(0, 4, 0, 4);
        Add(Ux.Group("shift-error", t, error));
    }

    /// <summary>
    /// Going back through Go clears the form that was just left.
    /// </summary>
    private void Back() => Add(Ux.Wide(Ux.Button(PosAppStrings.PosBack, Ux.Id("shift-back-btn"), () => Go(Page.Main), ButtonKind.Normal), 0));

    // -- main page ----------------------------------------------------

    private void MainPage(CashShiftUiState st)
    {
        if (st.LocationName is { } loc)
        {
            // Location and copy-freshness captions appear only when the state provides them.
            Add(Ux.Group("shift-location", Ux.Caption(PosAppStrings.PosShiftLocationLabel + ": " + loc), loc));
        }

        if (st.CopyAtMs is { } fresh)
        {
            Add(Ux.Group("shift-copy-freshness", Ux.Caption(Ux.CopyFrom(fresh)), Ux.CopyFrom(fresh)));
        }

        var cur = st.Current;
        // Loading is checked before the shift so no open or closed verdict is shown until the
        // first answer arrives.
        if (st.Loading)
        {
            // Until the first answer the OPEN/CLOSED verdict is UNKNOWN —
            // never show "No shift open"/"Open shift" as truth.
            Add(Ux.Muted(PosAppStrings.PosLoading));
        }
        else if (cur is null)
        {
            Add(StatusChip(PosAppStrings.PosShiftClosedChip, open: false));
        }
        else
        {
            Add(StatusChip(PosAppStrings.PosShiftOpenChip(Ux.Price(cur.OpeningFloat, Currency)), open: true));
            // The cashier's Name is used when present, otherwise Sub.
            Add(Ux.Caption(PosAppStrings.PosShiftCashierLabel + ": " + (cur.Cashier.Name ?? cur.Cashier.Sub)));
            Add(Ux.Caption(PosAppStrings.PosShiftOpenedAt + ": " + Ux.IsoDateTime(cur.OpenedAt)));
            // A shift flagged Pending gets an amber notice grouped as shift-pending-sync.
            if (cur.Pending)
            {
                var pending = Ux.Text(
                    PosAppStrings.SyncShiftPendingSync,
                    "Garvora.Text.Caption",
                    Ux.Rgb(0xB45309),
                    wrap: true);
                Add(Ux.Group("shift-pending-sync", pending, PosAppStrings.SyncShiftPendingSync));
            }
        }

        ErrorLine(st.Error);
        Add(new Border { Height = 12 });
        if (cur is null)
        {
            // Open stays disabled while busy or loading, and _primary mirrors that state so Enter
            // cannot bypass the disabled button.
            var openBtn = Ux.Button(PosAppStrings.PosOpenShift, Ux.Id("shift-open-btn"), () => Go(Page.Open), ButtonKind.Primary, enabled: !st.Busy && !st.Loading);
            Add(Ux.Wide(openBtn));
            _primary = openBtn.IsEnabled ? () => Go(Page.Open) : null;
        }
        else
        {
            // With a shift open, the action buttons are disabled while busy, and no Enter action
            // is set on this branch.
            Add(Ux.Wide(Ux.Button(PosAppStrings.PosCashInOut, Ux.Id("shift-move-btn"), () => Go(Page.Move), ButtonKind.Primary, enabled: !st.Busy)));
            Add(Ux.Wide(Ux.Button(PosAppStrings.PosXReport, Ux.Id("shift-x-report-btn"), () => _ = _model.XReportAsync(), ButtonKind.Normal, enabled: !st.Busy)));
            Add(Ux.Wide(Ux.Button(PosAppStrings.PosCloseShift, Ux.Id("shift-close-btn"), () =>
            {
                // Close preparation starts without being awaited; the Close page shows loading
                // until CloseXReport arrives in a later state broadcast.
                _ = _model.PrepareCloseAsync();
                Go(Page.Close);
            }, ButtonKind.Danger, enabled: !st.Busy)));
        }

        Add(Ux.Wide(Ux.Button(PosAppStrings.PosShiftHistory, Ux.Id("shift-history-btn"), () =>
        {
            // History loading starts without being awaited; the History page shows loading while
            // History is null.
            _ = _model.LoadHistoryAsync();
            Go(Page.History);
        }, ButtonKind.Normal)));
    }

    private void ChooseLocationPage(CashShiftUiState st)
    {
        Add(Ux.Text(PosAppStrings.PosShiftChooseLocation, "Garvora.Text.Body", wrap: true));
        Add(new Border { Height = 12 });
        foreach (var loc in st.LocationChoices)
        {
            var id = loc.Id;
            // The id is copied into a local so each button's closure selects its own location.
            Add(Ux.Wide(Ux.Button(loc.DisplayName, Ux.Id("shift-location-" + loc.Id), () => _ = _model.SelectLocationAsync(id), ButtonKind.Normal, enabled: !st.Busy)));
        }
    }

    // -- open page ----------------------------------------------------

    private void OpenPage(CashShiftUiState st)
    {
        PageTitle(PosAppStrings.PosOpenShiftTitle);
        ErrorLine(st.Error);
        // Detach moves the long-lived box out of its previous wrapper so it can be placed in the
        // new one with its text intact.
        Add(Ux.Labeled(PosAppStrings.PosOpeningFloat + " (" + Currency + ")", Detach(_float)));
        Add(Ux.Caption(PosAppStrings.PosOpeningFloatHint));
        Add(Ux.Labeled(PosAppStrings.PosNoteOptional, Detach(_openNote)));
        var go = Ux.Button(PosAppStrings.PosOpenShift, Ux.Id("shift-confirm-open-btn"), SubmitOpen, ButtonKind.Primary);
        // Confirm is enabled only while the float parses; SubmitOpen parses again at submit time.
        Confirmed(go, () => CashShiftMath.ParseOpeningFloat(_float.Text) is not null, SubmitOpen);
        Back();
    }

    // -- movement page ------------------------------------------------

    private void MovePage(CashShiftUiState st)
    {
        PageTitle(PosAppStrings.PosCashInOut);
        ErrorLine(st.Error);
        // Selecting a segment calls SetType, which re-renders so the highlighted option follows
        // _moveType.
        Add(Ux.Segmented(null, PosAppStrings.PosCashInOut,
            (PosAppStrings.PosMovementPayIn, _moveType == CashMovementType.PayIn, () => SetType(CashMovementType.PayIn)),
            (PosAppStrings.PosMovementPayOut, _moveType == CashMovementType.PayOut, () => SetType(CashMovementType.PayOut)),
            (PosAppStrings.PosMovementDrop, _moveType == CashMovementType.Drop, () => SetType(CashMovementType.Drop))));
        Add(Ux.Labeled(PosAppStrings.PosAmount + " (" + Currency + ")", Detach(_moveAmount)));
        Add(Ux.Labeled(PosAppStrings.PosReasonOptional, Detach(_moveReason)));
        var go = Ux.Button(PosAppStrings.PosAddMovement, Ux.Id("shift-confirm-move-btn"), SubmitMove, ButtonKind.Primary);
        Confirmed(go, () => CashShiftMath.ParseMovementAmount(_moveAmount.Text) is not null, SubmitMove);
        Back();
    }

    private void SetType(CashMovementType t)
    {
        _moveType = t;
        // A full render is needed because the segment highlight is decided when the page is built.
        Render();
    }

    // -- close page ---------------------------------------------------

    private void ClosePage(CashShiftUiState st)
    {
        var x = st.CloseXReport;
        // An offline close has no expected-cash figures — show the queued
        // state instead of a summary.
        PageTitle(PosAppStrings.PosCloseShiftTitle);
        ErrorLine(st.Error);
        // No X report and no offline close means preparation is either still running, shown as
        // loading, or has failed, shown as the load error; no count form appears then.
        if (x is null && !st.CloseOffline)
        {
            Add(Ux.Muted(st.Busy ? PosAppStrings.PosLoading : PosAppStrings.PosShiftLoadError));
            Back();
            return;
        }

        if (x is not null)
        {
            // The pre-close summary omits counted cash because nothing has been counted yet.
            Add(Summary(x, showCounted: false));
        }
        else
        {
            Add(Ux.Group("shift-close-offline", Ux.Text(PosAppStrings.SyncShiftCloseOffline, "Garvora.Text.Body", wrap: true), PosAppStrings.SyncShiftCloseOffline));
        }

        Add(Ux.Labeled(PosAppStrings.PosCountedCash + " (" + Currency + ")", Detach(_counted)));
        Add(Ux.Caption(PosAppStrings.PosCountedCashHint));
        // The live discrepancy host sits directly below the counted-cash field it compares.
        Add(_live);
        Add(Ux.Labeled(PosAppStrings.PosNoteOptional, Detach(_closeNote)));
        var go = Ux.Button(PosAppStrings.PosConfirmClose, Ux.Id("shift-confirm-close-btn"), SubmitClose, ButtonKind.Danger);
        Confirmed(go, () => CashShiftMath.ParseCountedCash(_counted.Text) is not null, SubmitClose);
        Back();
    }

    /// <summary>Layout + single point of confirm tracking for a form page.</summary>
    private void Confirmed(Button go, Func<bool> can, Action confirm)
    {
        // The button is added to the body and registered as the page's confirm button, its
        // enablement check and its Enter action.
        go.Margin = new Thickness(0, 12, 0, 8);
        Add(Ux.Wide(go));
        _confirm = go;
        _canConfirm = can;
        _primary = confirm;
    }

    /// <summary>Expected versus typed counted (see <see cref="CashShiftMath.Discrepancy"/>).</summary>
    private Control? Discrepancy(CashReport x)
    {
        // A counted value that does not parse yields no line at all.
        if (CashShiftMath.ParseCountedCash(_counted.Text) is not { } counted)
        {
            return null;
        }

        var d = CashShiftMath.Discrepancy(counted, x.ExpectedCash);
        var label = d.Kind switch
        {
            DiscrepancyKind.Exact => PosAppStrings.PosExactMatch,
            DiscrepancyKind.Shortage => PosAppStrings.PosShortage,
            _ => PosAppStrings.PosOverage,
        };
        // Exact is green; shortage and overage both use red.
        uint color = d.Kind == DiscrepancyKind.Exact ? 0x15803Du : 0xB91C1Cu;
        var row = Ux.Split(Ux.Text(label, "Garvora.Text.Body", Ux.Rgb(color), bold: true, wrap: true), Ux.Text(Ux.Price(d.Amount, Currency), "Garvora.Text.Body", Ux.Rgb(color), bold: true, wrap: true));
        var card = new Border { Child = row, Background = Ux.Rgb(color, 0.1), CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
        return Ux.Group("shift-discrepancy", card, label + " " + Ux.Price(d.Amount, Currency));
    }

    // -- history page -------------------------------------------------

    private void HistoryPage(CashShiftUiState st)
    {
        PageTitle(PosAppStrings.PosShiftHistory);
        ErrorLine(st.Error);
        var history = st.History;
        if (history is null)
        {
            Add(Ux.Muted(PosAppStrings.PosLoading));
        }
        else if (history.Count == 0)
        {
            Add(Ux.Muted(PosAppStrings.PosNoClosedShifts));
        }
        else
        {
            foreach (var shift in history)
            {
                Add(HistoryRow(shift));
            }
        }

        Add(new Border { Height = 8 });
        Back();
    }

    private Control HistoryRow(CashShiftRecord shift)
    {
        var rep = shift.Report;
        var head = new DockPanel();
        var closedAt = Ux.Text(Ux.IsoDateTime(shift.ClosedAt), "Garvora.Text.Body", bold: true, wrap: true);
        // A null or zero discrepancy shows nothing. A negative value is a red shortage and a
        // positive one an amber overage, shown as an absolute amount; for example, -5 reads as
        // Shortage followed by the price of 5.
        if (rep is not null && rep.Discrepancy is { } disc && disc != 0)
        {
            var d = Ux.Text(
                (disc < 0 ? PosAppStrings.PosShortage : PosAppStrings.PosOverage) + ": " + Ux.Price(Math.Abs(disc), Currency),
                "Garvora.Text.Caption",
                Ux.Rgb(disc < 0 ? 0xB91C1Cu : 0xB45309u),
                bold: true,
                wrap: true);
            DockPanel.SetDock(d, Dock.Right);
            head.Children.Add(d);
        }

        // Added after the right-docked label, so the closing time takes the DockPanel's remaining
        // space.
        head.Children.Add(closedAt);
        var gross = rep is not null ? " · " + PosAppStrings.PosGrossSales + ": " + Ux.Price(rep.GrossSales, Currency) : "";
        var inner = Ux.Column(2, head, Ux.Caption(PosAppStrings.PosShiftCashierLabel + ": " + (shift.Cashier.Name ?? shift.Cashier.Sub) + gross));
        var row = Ux.CardButton(inner, Ux.Id("shift-history-row-" + shift.Id), Ux.IsoDateTime(shift.ClosedAt), () =>
        {
            if (rep is not null)
            {
                _model.ShowReport(rep, ReportKind.Z);
            }
        });
        // Rows without a report are disabled, and the click handler checks for a report as well.
        row.IsEnabled = rep is not null;
        row.Margin = new Thickness(0, 3, 0, 3);
        return row;
    }

    // -- Z / X report page ---------------------------------------------

    private void ReportPage(CashReport report, ReportKind kind)
    {
        // One layout serves both kinds; only the title differs.
        PageTitle(kind == ReportKind.Z ? PosAppStrings.PosZReport : PosAppStrings.PosXReport);
        Add(Ux.Caption(PosAppStrings.PosShiftCashierLabel + ": " + (report.Cashier.Name ?? report.Cashier.Sub)));
        Add(Ux.Caption(PosAppStrings.PosShiftOpenedAt + ": " + Ux.IsoDateTime(report.OpenedAt)));
        if (report.ClosedAt is { } closedAt)
        {
            Add(Ux.Caption(PosAppStrings.PosShiftClosedAt + ": " + Ux.IsoDateTime(closedAt)));
        }

        Add(Summary(report, showCounted: true));
        Add(new Border { Height = 8 });
        // Both the Back button and Enter dismiss the report.
        Add(Ux.Wide(Ux.Button(PosAppStrings.PosBack, Ux.Id("shift-back-btn"), _model.DismissReport, ButtonKind.Normal), 0));
        _primary = _model.DismissReport;
    }

    /// <summary>
    /// The shared payment-mix layout: opening float, counter rows with
    /// exact counts, gross, cash movements, expected cash, and (when asked)
    /// the counted cash with its discrepancy.
    /// </summary>
    private Control Summary(CashReport r, bool showCounted)
    {
        var col = new StackPanel();
        Row(col, PosAppStrings.PosOpeningFloat, Ux.Price(r.OpeningFloat, Currency));
        Row(col, $"{PosAppStrings.PosSalesCash} ({r.Cash.Count})", Ux.Price(r.Cash.Total, Currency));
        Row(col, $"{PosAppStrings.PosSalesCard} ({r.Card.Count})", Ux.Price(r.Card.Total, Currency));
        // Cash and card rows always appear; the other-payments row appears only when it has
        // entries.
        if (r.Other.Count > 0)
        {
            Row(col, $"{PosAppStrings.PosSalesOther} ({r.Other.Count})", Ux.Price(r.Other.Total, Currency));
        }

        Row(col, $"{PosAppStrings.PosGrossSales} ({r.OrdersCount})", Ux.Price(r.GrossSales, Currency), bold: true);
        // Movement rows appear only for positive totals; pay-outs and drops are prefixed with a
        // minus sign because they reduce expected cash.
        if (r.PayIn > 0)
        {
            Row(col, PosAppStrings.PosPayInTotal, Ux.Price(r.PayIn, Currency));
        }

        if (r.PayOut > 0)
        {
            Row(col, PosAppStrings.PosPayOutTotal, "−" + Ux.Price(r.PayOut, Currency));
        }

        if (r.Drops > 0)
        {
            Row(col, PosAppStrings.PosDropsTotal, "−" + Ux.Price(r.Drops, Currency));
        }

        // Passing any id wraps the value in the shift-expected-cash group; only this row passes
        // one.
        Row(col, PosAppStrings.PosExpectedCash, Ux.Price(r.ExpectedCash, Currency), bold: true, id: "expected");
        if (showCounted)
        {
            if (r.CountedCash is { } counted)
            {
                Row(col, PosAppStrings.PosCountedCash, Ux.Price(counted, Currency));
            }

            // Counted-cash and discrepancy rows appear only in the report view, and a zero
            // discrepancy is left out.
            if (r.Discrepancy is { } disc && disc != 0)
            {
                Row(col, disc < 0 ? PosAppStrings.PosShortage : PosAppStrings.PosOverage, Ux.Price(Math.Abs(disc), Currency), bold: true);
            }
        }

        var card = new Border { Child = col, CornerRadius = new CornerRadius(8), Padding = new Thickness(10), Margin = new Thickness(0, 8, 0, 0) };
        // The background comes from a theme resource rather than a fixed color.
        Ux.Res(card, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return Ux.Group("shift-report-summary", card, PosAppStrings.PosExpectedCash);
    }

    private static Control StatusChip(string text, bool open)
    {
        // Green for an open shift, gray for a closed one.
        var color = open ? 0x15803D : 0x6B7280u;
        return Ux.Pill(text, Ux.Rgb(color), Ux.Rgb(color, 0.12), Ux.Id("shift-status-chip"));
    }

    /// <summary>A child control can have only one logical parent: re-parenting
    /// a field out of its host first keeps its typed content.</summary>
    private static T Detach<T>(T el)
        where T : Control
    {
        // Only a Panel parent is removed; a control hosted by any other kind of parent is returned
        // unchanged.
        if (el.Parent is Panel p)
        {
            p.Children.Remove(el);
        }

        return el;
    }

    /// <summary>
    /// A blank or whitespace note becomes null; otherwise the text is trimmed.
    /// </summary>
    private static string? Note(TextBox t) => string.IsNullOrWhiteSpace(t.Text) ? null : t.Text.Trim();

    private void SubmitOpen()
    {
        // The value is parsed again at submit because Enter reaches this method without clicking
        // the button.
        if (CashShiftMath.ParseOpeningFloat(_float.Text) is not { } v)
        {
            return;
        }

        // The busy check keeps a repeated Enter from starting a second open.
        if (!_model.State.Value.Busy)
        {
            // No navigation happens here: when the new shift id appears, OnState moves the Open
            // page back to Main.
            _ = _model.OpenAsync(v, Note(_openNote));
        }
    }

    private void SubmitMove()
    {
        if (CashShiftMath.ParseMovementAmount(_moveAmount.Text) is not { } v)
        {
            return;
        }

        if (!_model.State.Value.Busy)
        {
            // A movement does not change the shift id, so OnState never leaves this page. The
            // continuation posts back to the UI thread and returns to Main only when no error is
            // set and the view is still on Move.
            _ = _model.MovementAsync(_moveType, v, Note(_moveReason)).ContinueWith(
                _ => Dispatcher.UIThread.Post(() =>
                {
                    if (_model.State.Value.Error is null && _page == Page.Move)
                    {
                        Go(Page.Main);
                    }
                }), TaskScheduler.Default);
        }
    }

    private void SubmitClose()
    {
        if (CashShiftMath.ParseCountedCash(_counted.Text) is not { } v)
        {
            return;
        }

        if (!_model.State.Value.Busy)
        {
            // When the shift id turns null after a successful close, OnState returns the view to
            // Main.
            _ = _model.CloseAsync(v, Note(_closeNote));
        }
    }

    private static void Row(StackPanel col, string label, string value, bool bold = false, string? id = null)
    {
        var t = Ux.Text(value, "Garvora.Text.Caption", bold: bold, wrap: true);
        // The id acts only as a flag; its value is not used in the group name.
        Control dataValue = id is not null ? Ux.Group("shift-expected-cash", t, value) : t;
        var row = Ux.Split(Ux.Text(label, "Garvora.Text.Caption", bold: bold, wrap: true), dataValue);
        row.Margin = new Thickness(0, 2, 0, 2);
        col.Children.Add(row);
    }

    /// <summary>
    /// Local pages only; the report and location views are chosen from state and have no entry
    /// here.
    /// </summary>
    private enum Page
    {
        Main,
        Open,
        Move,
        Close,
        History,
    }
}
