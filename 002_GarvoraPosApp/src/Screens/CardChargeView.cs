using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Card;
using Garvora.Pos.Money;
using Garvora.UI.Controls;
using Garvora.UI.Strings;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The attached sheet that charges a card. It renders the state of <see cref="CardChargeFlow"/>; the
/// operator's answers go back to the card model and the flow.
/// <see cref="StaysOnTop"/> gives way while the bridge setup is open on top of it.
/// </summary>
public sealed class CardChargeView : UserControl, IPosSheet
{
    private readonly PosCardModel _model;
    private readonly PosShell _shell;
    private readonly StackPanel _body;
    private readonly ContentControl _frame;
    private CardChargeSheetView? _view;
    private Action? _primary;
    private Control? _bridgeSheet;
    private bool _closed;

    private CardChargeView(PosShell shell, PosCardModel model) : base()
    {
        _body = new StackPanel();
        _frame = new ContentControl { IsTabStop = false, Focusable = false };
        _shell = shell;
        _model = model;
        Content = _frame;
    }

    /// <summary>Shows and hides the sheet as the flow does. The sheet is a view of the state, nothing more.</summary>
    public static void Attach(PosShell shell, PosCardModel model)
    {
        CardChargeView? open = null;
        // One sheet per Attach: `open` is shared across calls, and every state change is handled
        // on the shell dispatcher, in order.
        void Show(CardChargeState state) => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            var view = CardChargeSheetState.View(state, shell.Session.Text);
            // A sheet the operator closed is not drawn into again: the next view opens a new one.
            if (open is { _closed: true }) open = null;
            if (view is null)
            {
                // `open` is cleared before closing so a later state opens a new sheet. `_view` is
                // cleared so OnClosed does not send a dismiss action back into a flow that already
                // ended.
                if (open is not null) { var close = open; open = null; close._view = null; shell.Close(close); }
                return;
            }
            if (open is null)
            {
                open = new CardChargeView(shell, model);
                shell.Open(open, "card-charge", SheetPlacement.Center, 480);
            }

            // Must be set before Render, which reads it to decide whether to offer the void
            // button. Only a recovery waiting on the operator can be voided.
            open._voidable = state is CardChargeState.Recovery rec && rec.Stage == RecoveryStage.WaitingOperator ? rec.Entry : null;
            open.Render(view);
        });
        model.Flow.State.Changed += Show;
        // The last run's recovery is loaded before this subscription, so the current state is shown now.
        Show(model.Flow.State.Value);
    }

    /// <summary>Locked while a verdict is pending or a void is running - those must end.</summary>
    public bool CanDismiss => _view is not { Locked: true } && !_voiding;

    /// <summary>
    /// False while the bridge setup sheet is open above this one, so that sheet answers Esc first.
    /// It tests the sheet rather than a flag that follows it, so the answer cannot run ahead of the
    /// screen.
    /// </summary>
    public bool StaysOnTop => _bridgeSheet is null;

    /// <summary>Enter confirms the most prominent action, as everywhere else in this interface.</summary>
    public bool OnEnter()
    {
        // Returning false lets Enter fall through when there is no primary action, for example
        // while a void is running.
        if (_primary is null) return false;
        _primary();
        return true;
    }

    /// <summary>
    /// Closing the sheet runs its dismiss action unless the view is locked. The type of the action is
    /// the point, not whether its label says "cancel".
    /// </summary>
    public void OnClosed()
    {
        _closed = true;
        // A null `_view` also skips this, so a close caused by the flow itself never runs a
        // dismiss action.
        if (_view is { Locked: false, DismissAction: { } dismiss }) Run(dismiss);
    }

    /// <summary>The pending question renders again after every round trip to the bridge.</summary>
    private void Render(CardChargeSheetView view)
    {
        _view = view;
        _primary = null;
        _body.Children.Clear();

        var prefix = CardChargeTexts.ReasonPrefix(_shell.Session.Text);
        var technical = new List<string>();
        foreach (var line in view.Lines)
        {
            // Small lines that begin with the localized reason prefix and carry a technical reason
            // are moved into support details without the prefix. For example, with a prefix of
            // "Reason: ", the line "Reason: bridge not paired" becomes "bridge not paired".
            if (line.Small && line.Text.StartsWith(prefix, StringComparison.Ordinal)
                && IsTechnicalReason(line.Text[prefix.Length..]))
            {
                technical.Add(line.Text[prefix.Length..]);
                continue;
            }
            var text = line.Small ? Ux.Caption(line.Text) : Ux.Text(line.Text);
            text.Margin = new Thickness(0, 0, 0, 8);
            _body.Children.Add(LineId(line.TestId) is { } id ? Ux.Group(id, text, line.Text) : text);
        }
        if (NeedsBridge(_model.Flow.State.Value))
        {
            // This must be the exact reason string the flow uses. The same literal appears in
            // NeedsBridge and IsTechnicalReason.
            var pairing = _model.Flow.State.Value is CardChargeState.Declined { Reason: "card payments need a new pairing with the bridge (TLS, bridge 0.27+)" };
            var why = Ux.Text(pairing ? PosAppStrings.AppBridgeInsecure : PosAppStrings.WinBridgeCardNoBridge);
            why.Margin = new Thickness(0, 0, 0, 8);
            _body.Children.Add(why);
        }
        if (technical.Count > 0)
            _body.Children.Add(SupportDetails(string.Join("\n", technical)));
        if (view.Progress)
        {
            var progress = MoneyUx.Busy(6, new Thickness(0, 8, 0, 8));
            if (view.ProgressTestId is not null)
                AutomationProperties.SetAutomationId(progress, Ux.Id("card-charge-progress"));
            AutomationProperties.SetName(progress, view.Title);
            _body.Children.Add(progress);
        }

        var actions = new List<Control>();
        if (_voidable is not null)
        {
            var fiscal = PosFiscalOpsTexts.For(_shell.Session.Locale);
            actions.Add(Ux.Button(_voiding ? PosFiscalGuide.Label("working", _shell.Session.Locale) : fiscal.RecoveryVoid,
                Ux.Id("card-recovery-void"), () => _ = VoidAsync(), ButtonKind.Danger, !_voiding));
        }
        if (NeedsBridge(_model.Flow.State.Value))
            actions.Add(Ux.Button(RecoveryStrings.ConnectBridge, Ux.Id("card-charge-connect-bridge"), OpenBridge, ButtonKind.Normal, !_voiding));
        // OrderBy is stable and false sorts first, so primary buttons come last and keep their
        // relative order.
        foreach (var button in view.Buttons.OrderBy(b => b.Primary))
        {
            var action = button.Action;
            actions.Add(Ux.Button(button.Label, ButtonId(button.TestId), () => Run(action), button.Primary ? ButtonKind.Primary : ButtonKind.Normal, !_voiding));
            // While a void runs, Enter triggers nothing. If there are several primary buttons, the
            // last one wins.
            if (button.Primary && !_voiding)
                _primary = () => Run(action);
        }

        // `_body` is reused across renders, and an Avalonia control can have only one parent. It
        // must leave the old frame before the new frame takes it.
        if (_body.Parent is Decorator stale) stale.Child = null;
        _frame.Content = PosSheet.Frame(view.Title, _body,
            () => { if (!view.Locked && view.DismissAction is { } dismiss) Run(dismiss); },
            null,
            actions.Count > 0 ? PosSheet.Actions([.. actions]) : null);
    }

    private bool _voiding;
    private PosChargeJournalEntry? _voidable;

    /// <summary>A displaced charge may be voided only while the stage still waits; everything else is read-only.</summary>
    private async Task VoidAsync()
    {
        // This guards against a second click or Enter while a void is in flight, and against a
        // charge that is no longer voidable.
        if (_voiding || _voidable is null) return;
        var texts = PosFiscalOpsTexts.For(_shell.Session.Locale);
        if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, texts.RecoveryVoid, texts.RecoveryVoidConfirm, texts.RecoveryVoid, Ux.Id("card-recovery-void-confirm"))) return;
        _voiding = true;
        // Re-rendering before the await shows the "working" label and disables every button for
        // the duration of the void.
        if (_view is { } stale) Render(stale);
        FiscalOpResult result;
        try { result = await _model.VoidRecoveryAsync(); }
        finally { _voiding = false; }

        // A null result shows no flash. Any result other than Ok or Unknown counts as a failure, shown with the
        // terminal's reason.
        var success = result switch
        {
            FiscalOpResult.Ok => texts.RecoveryVoidDone,
            FiscalOpResult.Unknown => texts.RecoveryVoidUnknown,
            null => null,
            _ => texts.RecoveryVoidFailed + (result.ErrorText is { Length: > 0 } why ? ": " + why : "")
        };
        if (result is not FiscalOpResult.Ok and not null && result.ErrorText is { Length: > 0 } detail)
            _shell.Session.Log.Info("card", $"отмена списания: {detail}");
        if (success is not null) _shell.Session.ShowFlash(success);
        // Renders the latest view, which a state change may have replaced during the await.
        if (_view is { } fresh) Render(fresh);
    }

    /// <remarks>
    /// Bridge pairing details are support information, not a receipt. They remain one deliberate
    /// action away and can be copied.
    /// </remarks>
    private Control SupportDetails(string raw)
    {
        var body = Ux.Caption(raw);
        body.TextWrapping = TextWrapping.Wrap;
        var copy = Ux.Button(RecoveryStrings.CopyDetails, Ux.Id("card-charge-details-copy"),
            () => _ = CopyAsync(raw), ButtonKind.Quiet);
        copy.HorizontalAlignment = HorizontalAlignment.Left;
        copy.Margin = new Thickness(0, 6, 0, 0);
        var details = new Expander
        {
            Header = RecoveryStrings.SupportDetails,
            IsExpanded = false,
            Margin = new Thickness(0, 0, 0, 8),
            Content = new StackPanel { Children = { body, copy } },
        };
        AutomationProperties.SetAutomationId(details, Ux.Id("card-charge-details"));
        return details;
    }

    private async Task CopyAsync(string raw)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is not null) await clipboard.SetTextAsync(raw);
    }

    private void OpenBridge()
    {
        // Only one bridge sheet can be open at a time.
        if (_bridgeSheet is not null) return;
        var bridge = _shell.Session.Bridge;
        // `sheet` is declared first so the close callback captures the variable that is filled in
        // once Frame returns.
        Control? sheet = null;
        sheet = PosSheet.Frame(PosAppStrings.AppBridgeSection, new BridgeSettingsView(bridge),
            () => CloseBridge(sheet!), "pos-cmd-bridge-sheet");
        _bridgeSheet = sheet;
        // Only a pairing made from this sheet retries the charge.
        _retryAfterPair = true;
        // This handler is removed in CloseBridge, whichever way the bridge sheet closes.
        bridge.Pair.Changed += OnPairChanged;
        _shell.Open(sheet, "bridge", SheetPlacement.Right, 520);
    }

    private void CloseBridge(Control sheet)
    {
        _shell.Session.Bridge.Pair.Changed -= OnPairChanged;
        _bridgeSheet = null;
        _shell.Close(sheet);
    }

    /// <remarks>
    /// A changed pairing belongs to the charge only if this sheet was the one that opened it. An
    /// unpair, or a pairing restored at start-up, says nothing about this payment and must not start
    /// a card swipe the cashier did not ask for.
    /// </remarks>
    private bool _retryAfterPair;

    private void OnPairChanged(LanTerminalPair? pair)
    {
        // Pair changes are posted to the UI thread because the handler touches controls and the
        // fields of this view.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // An unpair, or a pair that still cannot charge, leaves the flag set. The flag is used
            // at most once per opening.
            if (pair is null || !pair.CanChargeCard || !_retryAfterPair) return;
            _retryAfterPair = false;
            // Once the bridge answers, the setup page has nothing left to say; the charge then runs
            // again exactly what Retry would run.
            if (_bridgeSheet is { } sheet) CloseBridge(sheet);
            // The state is checked again because the flow may have moved past the decline while
            // the bridge sheet was open.
            if (NeedsBridge(_model.Flow.State.Value))
                _ = _model.RetryAsync();
        });
    }

    private void Run(CardChargeAction action)
    {
        var flow = _model.Flow;
        switch (action)
        {
            case CardChargeAction.Retry: _ = _model.RetryAsync(); break;
            case CardChargeAction.OtherMethod: _model.OtherMethod(); break;
            case CardChargeAction.ConfirmPaid: _model.OperatorResolves(true); break;
            case CardChargeAction.ConfirmNotPaid: _model.OperatorResolves(false); break;
            case CardChargeAction.RecoveryOperatorPaid: flow.RecoveryOperatorPaid(); break;
            case CardChargeAction.RecoveryOperatorNotPaid: flow.RecoveryOperatorNotPaid(); break;
            case CardChargeAction.RecoveryDismissApproved: flow.RecoveryDismissApproved(); break;
            case CardChargeAction.RecoveryHide: flow.HideRecovery(); break;
            case CardChargeAction.RecoverySetAsideJournal: _ = flow.SetAsideCorruptJournalAsync(); break;
        }
    }

    /// <remarks>Button names are contract fixtures, not copy.</remarks>
    private static string? ButtonId(string id) => id switch
    {
        "card-charge-retry" => Ux.Id("card-charge-retry"),
        "card-charge-other" => Ux.Id("card-charge-other"),
        "card-operator-paid" => Ux.Id("card-operator-paid"),
        "card-operator-not-paid" => Ux.Id("card-operator-not-paid"),
        "card-recovery-ok" => Ux.Id("card-recovery-ok"),
        "card-recovery-dismiss" => Ux.Id("card-recovery-dismiss"),
        "card-recovery-record" => Ux.Id("card-recovery-record"),
        _ => null
    };

    /// <remarks>
    /// A retryable decline because the bridge is not paired, or needs a new secure pairing.
    /// </remarks>
    private static bool NeedsBridge(CardChargeState state) => state is CardChargeState.Declined { CanRetry: true } decline &&
        (decline.Reason is "bridge not paired"
            or "card payments need a new pairing with the bridge (TLS, bridge 0.27+)");

    /// <summary>
    /// This must match the reasons in NeedsBridge so those declines go to support details rather
    /// than the body. Any other reason counts only if LooksTechnical says so.
    /// </summary>
    private static bool IsTechnicalReason(string reason) =>
        reason is "bridge not paired" or "card payments need a new pairing with the bridge (TLS, bridge 0.27+)"
        || Auth.UI.UserErrorText.LooksTechnical(reason);

    /// <summary>
    /// Lines with an unknown id are added without an automation group.
    /// </summary>
    private static string? LineId(string id) => id switch
    {
        "card-recovery-tip" => Ux.Id("card-recovery-tip"),
        "card-recovery-tip-unknown" => Ux.Id("card-recovery-tip-unknown"),
        _ => null
    };
}
