/*
 * Shows one pending void consent from the gate as a centred sheet and sends back exactly one
 * answer: a composed reply on confirm, or null on cancel or any other close. Attach listens to the
 * gate's ask on the UI dispatcher and opens, replaces or closes the sheet. The constructor adds
 * the reason chips and input only when the policy requires a reason, and the waste/return radios
 * only when it offers that choice. Refresh rebuilds chips, radios and footer on every reason edit,
 * and the _answered flag guards every path so the gate hears from a sheet at most once.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Screens;

/// <summary>The POS′ answer to a void consent: which dishes, the reason when the policy requires one, and the
/// waste/return split only when the policy offers it; "return to stock" is the default. Closing by any other means
/// is a decline.</summary>
public sealed class VoidAskView : UserControl, IPosSheet
{
    private readonly TakingVoidGate _gate;
    private readonly VoidAsk _ask;
    /// <summary>
    /// Null when the policy requires no reason; ReasonText then reads as an empty string.
    /// </summary>
    private readonly TextBox? _reason;
    private readonly WrapPanel _chips = new();
    private readonly StackPanel _dispositions = new();
    private readonly ContentControl _footer;
    private readonly IReadOnlyList<string> _reasonChips;
    private VoidDisposition _disposition = VoidDisposition.ReturnToStock;
    /// <summary>
    /// Set before each Answer call, and by Attach when the ask is replaced, so later Confirm,
    /// Cancel or OnClosed calls do nothing.
    /// </summary>
    private bool _answered;

    private VoidAskView(TakingVoidGate gate, VoidAsk ask, IReadOnlyList<string> reasonChips)
    {
        _gate = gate;
        _ask = ask;
        _reasonChips = reasonChips;
        _footer = new ContentControl { IsTabStop = false, Focusable = false };

        var body = new StackPanel();
        body.Children.Add(Ux.Text(string.Join(", ", ask.Names), "Garvora.Text.Body", wrap: true, selectable: true));

        if (ask.Policy.RequireReason)
        {
            body.Children.Add(Heading(PosAppStrings.VoidReasonLabel));
            body.Children.Add(_chips);
            _reason = Ux.Input(Ux.Id("void-ask-reason"), PosAppStrings.VoidReasonLabel, "", false, false, 200);
            // Each keystroke re-renders, so the chip matching the typed text lights up and the
            // confirm button tracks CanConfirm.
            _reason.TextChanged += (_, _) => Refresh();
            body.Children.Add(_reason);
        }

        if (ask.Policy.WasteChoice)
        {
            _dispositions.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(_dispositions);
        }

        Content = PosSheet.Frame(PosAppStrings.VoidTitle, body, Cancel, id: "void-ask-sheet", footer: _footer);
        // Focus goes to the reason box when there is one; otherwise nothing is focused.
        Loaded += (_, _) => _reason?.Focus();
        Refresh();
    }

    /// <summary>One-shot bounce-back to the UI loop: a consent opens the sheet and its closing by ANY other means declines
    /// — like the other core sheets; a vanished ask closes whatever is open.</summary>
    public static void Attach(PosShell shell, PosTaking taking)
    {
        VoidAskView? open = null;
        taking.VoidGate.Ask.Changed += ask => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            // A different ask, including null, while a sheet is open means the earlier consent is
            // gone, and that sheet is closed without answering.
            if (open is { } live && !ReferenceEquals(live._ask, ask))
            {
                open = null;
                live._answered = true; // the gate has moved on — closing the stray must not answer again
                shell.Close(live);
            }
            // A repeated notice for the ask already shown does not open a second sheet.
            if (ask is null || open is not null) return;
            var session = taking.Session;
            // The chip labels come from ReasonChips, given the reasons configured for the current
            // location (Location may be null), the session locale and five built-in reason
            // strings.
            var chips = TakingVoidGate.ReasonChips(session.TakingSettings.ReasonsOf(taking.Controller.Taking.Value.Location?.Id),
                session.Locale, new[] { PosAppStrings.PosReasonCashierError, PosAppStrings.PosReasonGuestDecline,
                    PosAppStrings.PosReasonDishDefect, PosAppStrings.PosReasonLongWait, PosAppStrings.PosReasonTestTraining });
            open = new VoidAskView(taking.VoidGate, ask, chips);
            shell.Open(open, "void-ask", SheetPlacement.Center, width: 520); // centered, never a full-height column
        });
    }

    /// <summary>
    /// Enter always reports handled, so an Enter that cannot confirm leaves the sheet open.
    /// </summary>
    public bool OnEnter() { Confirm(); return true; }

    public void OnClosed()
    {
        if (_answered) return;
        _answered = true;
        _gate.Answer(null); // every other close is a cancel
    }

    private string ReasonText => _reason?.Text ?? "";

    private void Confirm()
    {
        // The same CanConfirm rule that enables the button also guards Enter, so an input it
        // rejects is never answered.
        if (_answered || !TakingVoidGate.CanConfirm(_ask.Policy, ReasonText)) return;
        _answered = true;
        _gate.Answer(TakingVoidGate.Compose(_ask.Policy, ReasonText, _disposition));
    }

    private void Cancel()
    {
        if (_answered) return;
        _answered = true;
        _gate.Answer(null);
    }

    private static TextBlock Heading(string text)
    {
        var t = Ux.Caption(text);
        t.Margin = new Thickness(0, 12, 0, 4);
        return t;
    }

    private void Refresh()
    {
        if (_reason is not null) // the preset reasons as a chip wall
        {
            _chips.Children.Clear();
            foreach (var label in _reasonChips)
                _chips.Children.Add(Ux.Chip(label, ReasonText == label, onTap: () => _reason.Text = label));
        }

        if (_ask.Policy.WasteChoice)
        {
            _dispositions.Children.Clear();
            foreach (var (disposition, title, hint) in new (VoidDisposition, string, string)[]
            {
                (VoidDisposition.Waste, PosAppStrings.VoidWasteOption, PosAppStrings.VoidWasteHint),
                (VoidDisposition.ReturnToStock, PosAppStrings.VoidReturnOption, PosAppStrings.VoidReturnHint),
            })
            {
                var d = disposition;
                var rb = new RadioButton { GroupName = "void-disposition", IsChecked = _disposition == d, MinHeight = 48,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Content = Ux.Column(0, Ux.Text(title, "Garvora.Text.Body", selectable: true), Ux.Caption(hint)) };
                AutomationProperties.SetAutomationId(rb, "void-ask-" + VoidDispositions.Wire(d));
                AutomationProperties.SetName(rb, title);
                // The radios are rebuilt on each Refresh; their checked state comes from
                // _disposition and a tick writes back to it, so the choice survives reason edits.
                rb.IsCheckedChanged += (_, _) => { if (rb.IsChecked == true) _disposition = d; };
                _dispositions.Children.Add(rb);
            }
        }

        // Cancel stays enabled at all times; confirm follows the same CanConfirm rule that Confirm
        // checks.
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.PosCancel, onTap: Cancel),
            Ux.Button(PosAppStrings.VoidConfirm, Ux.Id("void-ask-confirm"), Confirm, kind: ButtonKind.Primary,
                enabled: TakingVoidGate.CanConfirm(_ask.Policy, ReasonText)));
    }
}
