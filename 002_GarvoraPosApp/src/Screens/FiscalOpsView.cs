/*
 * Presents a two-page fiscal operations sheet over a PosFiscalOpsModel: a main page with register
 * status, report, shift, cash, Z-report, cancel-receipt and terminal-settlement actions, and a
 * cash page for entering one cash-in or cash-out. All amounts and busy/result state come from the
 * model's observable State. Each change to that state repaints the sheet through the UI
 * dispatcher. The view keeps only navigation state: the current page, the cash sign, a validation
 * error and the Enter-key action. Two TextBoxes are reused across repaints so typed text survives
 * a rebuild.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Screens;

/// <summary>The FISCAL OPERATIONS sheet (blueprint-pos-client §9, spec 181)
/// as a PosSheet over PosFiscalOpsModel: live status + Last-Z reminder, the
/// daily kit (X-report, open shift, cash-in/out → result, §11.8), Z-report
/// behind a damage-transcript confirmation, cancel-receipt crash recovery,
/// and card-terminal settlement. Amounts/state live in the model; confirms
/// are injected through <c>ConfirmAsync</c> so the model never references
/// Avalonia.</summary>
public sealed class FiscalOpsView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosFiscalOpsModel _model;
    private readonly StackPanel _body = new();
    private Page _page = Page.Main;
    /// <summary>
    /// +1 for cash-in and -1 for cash-out; the button that opens the cash page sets it, and Submit
    /// passes it to the model with a positive cent amount.
    /// </summary>
    private int _cashSign = 1;
    private readonly TextBox _amount;
    private readonly TextBox _cashText;
    /// <summary>
    /// Validation message for the cash page; cleared by Go and by a successful parse.
    /// </summary>
    private string? _cashError;
    /// <summary>
    /// Enter-key action for the current repaint; Render resets it to null and only CashPage sets
    /// it, so Main never has one.
    /// </summary>
    private Action? _primary;

    public FiscalOpsView(PosShell shell)
    {
        _shell = shell;
        // The model receives ConfirmAsync as a delegate and asks the user through it before
        // irreversible steps.
        _model = new PosFiscalOpsModel(shell.Session, shell.Models.Operator, ConfirmAsync);
        _amount = MoneyUx.AmountField(Ux.Input(Ux.Id("fiscal-ops-cash-amount"),
            PosFiscalGuide.Fill(P("cashAmountLabel"), ("currency", _model.State.Value.LocationId is { } loc ? shell.Session.CurrencyOf(loc) : "")), "", false, true));
        _cashText = Ux.Input(Ux.Id("fiscal-ops-cash-text"),
            PosFiscalGuide.Label("cashTextLabel", shell.Session.Locale),
            "", false, false, 30);
        Content = PosSheet.Frame(T.Title, _body,
            () => shell.Close(this), "fiscal-ops-sheet");
        // Subscription lives only while the control is in the tree; each load repaints once and
        // starts a status refresh without awaiting it.
        Loaded += (_, _) =>
        {
            _model.State.Changed += OnState;
            Render();
            _ = _model.RefreshStatusAsync();
        };
        Unloaded += (_, _) => _model.State.Changed -= OnState;
    }

    private string Lang => _shell.Session.Locale;
    private string P(string key) => PosFiscalGuide.Panel(key, Lang);
    private PosFiscalOpsTexts T => PosFiscalOpsTexts.For(Lang);

    private Task<bool> ConfirmAsync(string title, string message, string ok) =>
        Garvora.UI.Controls.GarvoraDialogs.ConfirmIrreversibleAsync(
            this, title, message, ok, Ux.Id("fiscal-ops-confirm"));

    /// <summary>
    /// State may change on a non-UI thread, so rendering is queued on the shell's dispatcher
    /// instead of run inline.
    /// </summary>
    private void OnState(FiscalOpsUiState _) =>
        DispatcherCompat.BeginInvoke(_shell.Dispatcher, Render);

    /// <summary>
    /// While the model is busy the sheet refuses to close.
    /// </summary>
    public bool CanDismiss => !_model.State.Value.Busy; // mid-Z stays open

    // Hardware-Back backs out of the cash-entry page first (a cash page is a
    // navigation step, not the root) — blueprint "Back always steps out of
    // an error".
    public bool OnBack()
    {
        if (_page == Page.Main) return false; // Main: close as designed
        Go(Page.Main);
        return true;
    }

    // Tablet "Keep": the CASH-PAGE submit button's exact action (the shortcut
    // equivalence rule) — not while busy or on the Main page.
    public bool OnEnter()
    {
        // Render clears _primary on every repaint and CashPage sets it only while the submit
        // button is enabled, so busy and Main both fall through to false here.
        if (_primary is null) return false;
        _primary();
        return true;
    }

    private void Go(Page page)
    {
        _page = page;
        // Each page switch clears the old validation error and dismisses the model's last result,
        // so a banner from one page never carries over; entering the cash page also empties both
        // fields.
        _cashError = null;
        if (page == Page.Cash) { _amount.Text = ""; _cashText.Text = ""; }
        _model.DismissResult();
        Render();
    }

    private void Add(Control el) => _body.Children.Add(el);

    private void Render()
    {
        var st = _model.State.Value;
        // A full rebuild: children are cleared and rebuilt from the current state.
        _body.Children.Clear();
        _primary = null;
        if (_page == Page.Cash) { CashPage(st); return; }
        MainPage(st);
    }

    private void ResultLine(FiscalOpsUiState st)
    {
        var r = st.Result;
        if (r is null) return;
        // Any tone other than Ok or Warning is shown as an error banner.
        var tone = r.Tone switch
        {
            FiscalOpTone.Ok => BannerTone.Success,
            FiscalOpTone.Warning => BannerTone.Warning,
            _ => BannerTone.Error,
        };
        var stack = new StackPanel();
        stack.Children.Add(MoneyUx.ToneLine(r.Text, tone, "Pos.Text.Body"));
        if (r.Guide is { } g)
        {
            stack.Children.Add(Ux.Caption(g.Cause));
            if (g.AtRegister)
                stack.Children.Add(MoneyUx.ToneLine(
                    "⚠️ " + PosFiscalGuide.Label("atRegister", Lang), BannerTone.Warning, "Pos.Text.Caption"));
            // Guide steps are numbered from 1 in the order the guide lists them.
            int step = 0;
            foreach (var s in g.Steps)
                stack.Children.Add(Ux.Caption($"{++step}. {s}"));
        }
        stack.Margin = new Avalonia.Thickness(0, 4, 0, 8);
        Add(Ux.Group("fiscal-ops-result", stack, r.Text));
    }

    private void MainPage(FiscalOpsUiState st)
    {
        if (st.LocationName is { } loc)
            Add(Ux.Caption(loc));
        Add(Ux.Section(T.KktGroup));
        var status = new StackPanel { Margin = new Avalonia.Thickness(0, 4, 0, 8) };
        // Status shows in priority order: loading text, then the status itself, then the error;
        // the refresh button is disabled only while loading.
        if (st.StatusLoading)
            status.Children.Add(Ux.Muted(P("statusLoading")));
        else if (st.Status is { } s)
        {
            status.Children.Add(Ux.Text(
                P("statusShift") + ": " + s.Shift,
                "Garvora.Text.Body", bold: true));
            status.Children.Add(Ux.Caption(
                P("statusLastZ") + ": " + (s.LastZ ?? P("lastZNone"))));
            if (s.ReceiptOpen)
                status.Children.Add(MoneyUx.ToneLine(P("receiptOpen"), BannerTone.Warning, "Pos.Text.Caption"));
        }
        else if (st.StatusError is { } err)
            status.Children.Add(MoneyUx.ToneLine(err, BannerTone.Warning, "Pos.Text.Caption"));
        status.Children.Add(Ux.Button(P("refresh"), Ux.Id("fiscal-ops-refresh"),
            () => _ = _model.RefreshStatusAsync(), ButtonKind.Quiet, enabled: !st.StatusLoading));
        Add(Ux.Group("fiscal-ops-status", status, P("statusShift")));
        ResultLine(st);
        // Every action button below is disabled while the model is busy, so two fiscal operations
        // cannot be started from this sheet at once.
        var busy = st.Busy;
        Add(Ux.Caption(P("groupReports")));
        Add(Ux.Wide(Ux.Button(P("xReport"), Ux.Id("fiscal-ops-x"),
            () => _ = _model.XReportAsync(), enabled: !busy), marginBottom: 8));
        Add(Ux.Wide(Ux.Button(T.OpenShift, Ux.Id("fiscal-ops-open-shift"),
            () => _ = _model.OpenShiftAsync(), enabled: !busy), marginBottom: 8));
        Add(Ux.Wide(Ux.Button(P("cashIn"), Ux.Id("fiscal-ops-cash-in"),
            () => { _cashSign = 1; Go(Page.Cash); }, enabled: !busy), marginBottom: 8));
        Add(Ux.Wide(Ux.Button(P("cashOut"), Ux.Id("fiscal-ops-cash-out"),
            () => { _cashSign = -1; Go(Page.Cash); }, enabled: !busy), marginBottom: 8));
        Add(Ux.Caption(P("groupClose")));
        Add(Ux.Muted(P("closeHint")));
        Add(Ux.Wide(Ux.Button(P("zReport"), Ux.Id("fiscal-ops-z"),
            () => _ = _model.ZReportAsync(), ButtonKind.Danger, enabled: !busy), marginBottom: 8));
        // The cancel-receipt button appears when the status reports an open receipt or when the
        // last result's guide carries the "receipt_open" code.
        if (st.Status?.ReceiptOpen == true
            || st.Result?.Guide?.Code == "receipt_open")
            Add(Ux.Wide(Ux.Button(P("cancelReceipt"), Ux.Id("fiscal-ops-cancel-receipt"),
                () => _ = _model.CancelReceiptAsync(), ButtonKind.Danger, enabled: !busy), marginBottom: 8));
        Add(Ux.Section(T.TerminalGroup));
        Add(Ux.Wide(Ux.Button(P("terminalSettle"), Ux.Id("fiscal-ops-terminal-settle"),
            () => _ = _model.SettleAsync(), enabled: !busy), marginBottom: 8));
        if (busy) Add(Ux.Muted(PosFiscalGuide.Label("working", Lang)));
    }

    private void CashPage(FiscalOpsUiState st)
    {
        bool inn = _cashSign > 0;
        Add(Ux.SheetTitle(P(inn ? "cashInTitle" : "cashOutTitle")));
        Add(Ux.Muted(P(inn ? "cashInHint" : "cashOutHint")));
        var cur = st.LocationId is { } loc ? _shell.Session.CurrencyOf(loc) : "";
        Add(Ux.Labeled(PosFiscalGuide.Fill(P("cashAmountLabel"), ("currency", cur)),
            Detach(_amount)));
        Add(Ux.Labeled(PosFiscalGuide.Label("cashTextLabel", Lang), Detach(_cashText)));
        if (_cashError is not null)
            Add(MoneyUx.ToneLine(_cashError, BannerTone.Error, "Pos.Text.Caption"));
        ResultLine(st);
        var submit = Ux.Button(P(inn ? "cashInSubmit" : "cashOutSubmit"),
            Ux.Id("fiscal-ops-cash-submit"), Submit, ButtonKind.Primary, enabled: !st.Busy);
        Add(Ux.Wide(submit, marginBottom: 8));
        // Enter triggers Submit only when the button itself would be clickable.
        _primary = submit.IsEnabled ? Submit : null;
        Add(Ux.Wide(Ux.Button(P("cancel"), Ux.Id("fiscal-ops-back"),
            () => Go(Page.Main), ButtonKind.Quiet), marginBottom: 0));
        void Submit()
        {
            var n = CashShiftMath.ParseMovementAmount(_amount.Text ?? "");
            // Null, zero and negative amounts are all rejected; the direction comes only from
            // _cashSign.
            if (n is null or <= 0)
            {
                _cashError = P("cashInvalid");
                Render();
                return;
            }
            _cashError = null;
            // Converts units to cents, rounding halves away from zero: 0.125 gives 12.5, which
            // becomes 13.
            long cents = (long)Math.Round(n.Value * 100,
                MidpointRounding.AwayFromZero);
            // The continuation runs on the thread pool and so hops back to the dispatcher before
            // touching the UI. It leaves the cash page only on an Ok result, and only if the user
            // is still on that page. _page is set directly rather than through Go, so the result
            // is not dismissed and stays visible on Main. Any other outcome keeps the cash page,
            // with its result line shown.
            _ = _model.CashAsync(_cashSign, cents, _cashText.Text).ContinueWith(_ =>
                DispatcherCompat.BeginInvoke(_shell.Dispatcher, () =>
                {
                    // Ok: back to the countable Main page, banner there
                    // (blueprint "density modal").
                    if (_model.State.Value.Result?.Tone == FiscalOpTone.Ok && _page == Page.Cash)
                    {
                        _page = Page.Main;
                        Render();
                    }
                }), TaskScheduler.Default);
        }
    }

    private static T Detach<T>(T el) where T : Control
    {
        // A control can have only one parent; it is removed from the Panel of the previous render
        // before it is re-added.
        if (el.Parent is Panel p) p.Children.Remove(el);
        return el;
    }

    private enum Page { Main, Cash }
}
