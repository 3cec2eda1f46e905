/*
 * Shows a modal sheet explaining a failed fiscal operation on a sale and offers recovery actions,
 * all driven by a PosFiscalErrorModel built from the session, sale record, raw error and optional
 * context. Every state change is marshalled onto the shell's dispatcher and either rebuilds the
 * body and footer from the model's current state or, once the state reports done, announces the
 * printed receipt and closes the sheet. The footer's applicable primary action is also stored so
 * the Enter key can trigger it. The view listens for state changes only while it is loaded.
 */
using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Pure view over <see cref="PosFiscalErrorModel"/>. Nothing here decides:
/// it renders the model's state and fires its intents.
/// </summary>
public sealed class FiscalErrorView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosFiscalErrorModel _model;
    private readonly StackPanel _body = new();
    private readonly StackPanel _footer = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Action the Enter key fires; null means Enter is not handled. It is reset on each render, and
    /// when several recovery blocks apply the last one set wins.
    /// </summary>
    private Action? _primary;
    private readonly Action<string>? _printed;

    private string Lang => _shell.Session.Locale;

    public FiscalErrorView(PosShell shell, FiscalSaleRecord? record, string rawError, string? context, Action<string>? printed = null)
    {
        _shell = shell;
        _printed = printed;
        // The two delegates are confirmation prompts the model can await, one for the Z report and
        // one for cancelling; each opens an irreversible-action dialog owned by this view with its
        // own automation id.
        _model = new PosFiscalErrorModel(shell.Session, record, rawError, context,
            (title, msg, ok) => GarvoraDialogs.ConfirmIrreversibleAsync(this, title, msg, ok,
                automationId: Ux.Id("pos-fiscal-error-z-confirm")),
            (title, msg, ok) => GarvoraDialogs.ConfirmIrreversibleAsync(this, title, msg, ok,
                automationId: Ux.Id("pos-fiscal-error-cancel-confirm")));
        // Render runs before the frame is built so the body and footer already hold content; the
        // title comes from the guide at this point and later renders do not change it.
        Render();

        Content = PosSheet.Frame(_model.State.Value.Guide.Title, _body,
            () => { if (CanDismiss) shell.Close(this); },
            "pos-fiscal-error-modal", footer: _footer, closeId: "pos-fiscal-error-close");

        // Tying the subscription to Loaded and Unloaded means the model only drives this view
        // while it is in the visual tree.
        Loaded += (_, _) => _model.State.Changed += OnState;
        Unloaded += (_, _) => _model.State.Changed -= OnState;
    }

    /// <param name="printed">Told the receipt line once a retry prints the receipt (the paid panel shows it).</param>
    public static void Show(PosShell shell, string? orderId, string rawError, string? context, Action<string>? printed = null)
    {
        // A non-empty order id looks up that sale; null or empty falls back to the latest fiscal
        // sale. Either lookup may yield null, which the constructor accepts.
        var rec = orderId is { Length: > 0 } id ? shell.Session.FiscalSales.Find(id)
            : shell.Session.FiscalSales.Latest;
        shell.Open(new FiscalErrorView(shell, rec, rawError, context, printed), "fiscal-error",
            SheetPlacement.Center, 560);
    }

    public bool OnEnter()
    {
        // Returning false lets the caller handle Enter elsewhere when no primary action is set, as
        // while an operation is busy.
        if (_primary is null) return false;
        _primary();
        return true;
    }

    /// <summary>Dismissable only while no operation is running.</summary>
    public bool CanDismiss => _model.State.Value.Busy == FiscalErrorBusy.None;

    private void OnState(FiscalErrorUiState st)
    {
        // Model operations are asynchronous, so UI work is queued on the shell's dispatcher rather
        // than run on the thread that raised the change.
        DispatcherCompat.BeginInvoke(_shell.Dispatcher, () =>
        {
            if (st.Done)
            {
                // A completed retry dismisses, announcing the new receipt.
                var t = _shell.Session.Controller.Texts;
                // For example, Printed "123" yields the printed text plus " #123"; a null or empty
                // value adds nothing.
                var line = t.FiscalPrinted + (string.IsNullOrEmpty(st.Printed) ? "" : " #" + st.Printed);
                _shell.Session.ShowFlash(line);
                _printed?.Invoke(line);
                _shell.Close(this);
            }
            else Render();
        });
    }

    private void Add(Control el) => _body.Children.Add(el);

    private void Render()
    {
        var st = _model.State.Value;
        var g = st.Guide;
        // Clearing both panels and the Enter action makes every render a full rebuild, so buttons
        // from an earlier state never linger.
        _body.Children.Clear();
        _footer.Children.Clear();
        _primary = null;

        if (_model.Context is { } context) Add(Ux.Caption(context));

        // Reassurance first: the sale is safe.
        Add(Ux.Group("pos-fiscal-error-safe",
            MoneyUx.ToneLine(_model.L("saleIsSafe"), BannerTone.Success, "Pos.Text.Body"),
            _model.L("saleIsSafe")));

        if (st.ZTaken)
        {
            // While a retry runs the tail says it is retrying; if a retry button is shown the tail
            // is empty because the button speaks for itself; otherwise it says no retry follows.
            var tail = st.Busy == FiscalErrorBusy.Retry ? _model.L("zDoneRetrying")
                : _model.ShowRetry ? ""
                : _model.L("zDoneNoRetry");
            // An empty tail adds no trailing space to the line.
            var line = "✅ " + _model.ZDoneText() + (tail.Length > 0 ? " " + tail : "");
            Add(Ux.Group("pos-fiscal-error-zdone",
                MoneyUx.ToneLine(line, BannerTone.Success, "Pos.Text.Body", true), line));
        }
        if (st.ZIssue is { } zi)
        {
            // An unknown Z outcome is shown as a warning; any other stage as an error.
            var unknown = zi == ZRetryStage.ZUnknown;
            var zLine = _model.L(unknown ? "zUnknown" : "zFailed");
            Add(Ux.Group(unknown ? "pos-fiscal-error-zunknown" : "pos-fiscal-error-zfailed",
                MoneyUx.ToneLine(zLine, unknown ? BannerTone.Warning : BannerTone.Error, "Pos.Text.Body"),
                zLine));
        }

        if (st.CancelFailed)
            Add(MoneyUx.ToneLine(_model.L("cancelFailed"), BannerTone.Error, "Pos.Text.Body"));
        if (st.OpenShiftFailed)
            Add(MoneyUx.ToneLine(PosFiscalOpsTexts.For(Lang).OpenShiftFailed + ". " + _model.L("whatToDo"),
                BannerTone.Error, "Pos.Text.Body"));

        Add(Ux.Section(_model.L("whatHappened")));
        Add(Ux.Text(g.Cause, wrap: true));
        Add(Ux.Section(_model.L("whatToDo")));
        if (g.AtRegister)
            Add(MoneyUx.ToneLine("⚠️ " + _model.L("atRegister"), BannerTone.Warning, "Pos.Text.Body"));

        var steps = new StackPanel();
        int n = 0;
        // Pre-increment numbers steps from 1, so the first reads "1. ...".
        foreach (var s in g.Steps) steps.Children.Add(Ux.Text($"{++n}. {s}", wrap: true));
        Add(Ux.Group("pos-fiscal-error-steps", steps, _model.L("whatToDo")));

        // Raw detail is available to copy/inspect — never thrown at the cashier first.
        if (g.Raw.Length > 0)
        {
            var t = Ux.Caption(g.Raw);
            t.TextWrapping = TextWrapping.Wrap;
            // Copied to a local so the copy button's closure keeps the text of this render.
            var raw = g.Raw;
            var copy = Ux.Button(PosAppStrings.WinBridgeCopy, "pos-fiscal-error-details-copy",
                () => _ = CopyAsync(raw), ButtonKind.Quiet);
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            copy.Margin = new Thickness(0, 6, 0, 0);
            var details = new Expander { Header = _model.L("details"), IsExpanded = false,
                Margin = new Thickness(0, 8, 0, 0),
                Content = new StackPanel { Children = { t, copy } } };
            AutomationProperties.SetAutomationId(details, "pos-fiscal-error-details");
            Add(details);
        }

        // Every footer button is enabled only when idle, so nothing can start while an operation
        // runs.
        bool idle = st.Busy == FiscalErrorBusy.None;
        string work = _model.L("working");

        // Close comes first; the primary call-to-action is stated last so it
        // reads as the decision (and is selectable by keyboard).
        Foot(Ux.Button(_model.L("close"), Ux.Id("pos-fiscal-error-dismiss"),
            () => _shell.Close(this), ButtonKind.Quiet, idle));

        if (_model.ShowZ) Foot(Ux.Button(
            st.Busy == FiscalErrorBusy.Z ? work : _model.L("zReport"),
            Ux.Id("pos-fiscal-error-zreport"), () => _ = _model.ZAsync(),
            ButtonKind.Normal, idle));

        if (_model.ShowRetry)
        {
            // Retry is the primary button only when no combined recovery action is offered;
            // otherwise a combined action takes the primary style and the Enter key, and the retry
            // button keeps its plain label even while busy.
            bool primary = !_model.ShowZThenRetry && !_model.ShowCancelThenRetry && !_model.ShowOpenShiftThenRetry;
            Foot(Ux.Button(st.Busy == FiscalErrorBusy.Retry && primary ? work : _model.L("retry"),
                Ux.Id("pos-fiscal-error-retry"), () => _ = _model.RetryAsync(),
                primary ? ButtonKind.Primary : ButtonKind.Normal, idle));
            if (primary && idle) _primary = () => _ = _model.RetryAsync();
        }

        if (_model.ShowZThenRetry)
        {
            // Unlike the plain retry button, this label switches to the working text whenever any
            // operation is busy.
            Foot(Ux.Button(idle ? _model.L("zAndRetry") : work,
                Ux.Id("pos-fiscal-error-z-retry"), () => _ = _model.ZAsync(),
                ButtonKind.Primary, idle));
            if (idle) _primary = () => _ = _model.ZAsync();
        }

        if (_model.ShowCancelThenRetry)
        {
            Foot(Ux.Button(idle ? _model.L("cancelAndRetry") : work,
                Ux.Id("pos-fiscal-error-cancel-retry"), () => _ = _model.CancelThenRetryAsync(),
                ButtonKind.Primary, idle));
            if (idle) _primary = () => _ = _model.CancelThenRetryAsync();
        }

        // Open shift recovery: retry open-shift, then retry sale.
        if (_model.ShowOpenShiftThenRetry)
        {
            Foot(Ux.Button(idle ? _model.OpenShiftThenRetryLabel : work,
                "pos-fiscal-error-open-shift-retry",
                () => _ = _model.OpenShiftThenRetryAsync(),
                ButtonKind.Primary, idle));
            if (idle) _primary = () => _ = _model.OpenShiftThenRetryAsync();
        }
    }

    private async Task CopyAsync(string raw)
    {
        // If the view has no top level or no clipboard, copying silently does nothing.
        if (TopLevel.GetTopLevel(this)?.Clipboard is IClipboard cb)
            await cb.SetTextAsync(raw);
    }

    private void Foot(Control b)
    {
        // The left margin spaces buttons apart inside the right-aligned horizontal footer.
        b.Margin = new Thickness(8, 0, 0, 0);
        _footer.Children.Add(b);
    }
}
