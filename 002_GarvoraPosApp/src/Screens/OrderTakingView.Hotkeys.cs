/*
 * Handles typed keys and the ticket-line extras on the order-taking screen. Typed text goes
 * through HandleTyped: digits are buffered in the quantity entry, and any other key is resolved to
 * a PosHotkey that Run dispatches. A taken quantity either sets the selected line's count right
 * away or is armed until a new line appears, and ApplyArmedQty then posts the change. Gated
 * hotkeys check PosScreenCommands state first and show a toast when the command is closed. The
 * file also builds the hotkey legend and its sheet, plus each line's ⋯ toggle, tray and render
 * key, all from the facts gathered in LineMoreFacts.
 */
using System;

using System.Collections.Generic;

using System.Linq;

using Avalonia;

using Avalonia.Controls;

using Avalonia.Layout;

using Avalonia.LogicalTree;

using Avalonia.Media;

using Avalonia.Automation;

using Avalonia.Input;

using Avalonia.Threading;

using Garvora.Orders.Hall;

using Garvora.Orders.Taking;

using Garvora.Pos.App.Session;

using Garvora.Pos.App.Strings;


using Garvora.Pos.App.Ui;


using Garvora.Pos.Controller;

using Garvora.Pos.Catalog;

using Garvora.Pos.Host;

using Garvora.Pos.Service.Keypad;

using Garvora.Pos.Taking;

using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>Scrolls the ticket so the given line is visible.</summary>
    void BringLineIntoView(string lineId)
    {
        // The lookup is posted at Background priority so it runs after pending UI work, when the
        // line's row may already be in the side panel's logical tree.
        Dispatcher.UIThread.Post(() =>
        {
            // The line is found through its remove control's automation id, "pos-line-remove-"
            // plus lineId. The nearest Border ancestor (the row) is scrolled into view, or the
            // control itself when there is no Border.
            var remove = (_side.Content as Control)?.GetLogicalDescendants().OfType<Control>()
                .FirstOrDefault(c => AutomationProperties.GetAutomationId(c) == "pos-line-remove-" + lineId);
            // If the side content is not a Control or the line is not rendered, nothing scrolls.
            if (remove is null) return;
            (remove.GetLogicalAncestors().OfType<Border>().FirstOrDefault() ?? remove).BringIntoView();
        }, DispatcherPriority.Background);
    }

    void OnTyped(object sender, TextInputEventArgs e)
    {
        // The event is marked handled only when a hotkey actually ran, so digits and unmatched
        // text pass on.
        if (HandleTyped(e.Text)) e.Handled = true;
    }

    /// <summary>
    /// Typed text on the taking screen: digits feed the quantity buffer, other
    /// keys resolve to hotkeys. A key already taken by the tender, an open sheet
    /// or a focused field leaves the text alone.
    /// </summary>
    bool HandleTyped(string text)
    {
        // _keyTaken is one-shot: it skips exactly this text event and clears itself, so the next
        // event is processed normally.
        if (_keyTaken)
        {
            _keyTaken = false;
            return false;
        }
        if (_shell.HasSheets) return false;
        // With hotkeys off, any partly typed quantity is dropped so stale digits cannot join later
        // ones.
        if (!HotkeysOn)
        {
            _qtyEntry.Reset();
            return false;
        }
        // Past this check the field is always None, so ResolveTypedTaking below only ever receives
        // None.
        var field = FieldOf(Focused());
        if (field != PosKeyField.None) return false;
        // A digit is buffered with a millisecond tick stamp, but false is returned so the text
        // itself stays unhandled.
        if (PosHotkeys.TypedDigit(text) is int digit)
        {
            _qtyEntry.Digit(digit, Environment.TickCount64);
            return false;
        }
        // Text that maps to no hotkey also clears the quantity buffer.
        if (PosHotkeys.ResolveTypedTaking(text, field) is not PosHotkey key)
        {
            _qtyEntry.Reset();
            return false;
        }
        var ran = Run(key);
        // The shell's Hid session is reset only after a hotkey was consumed.
        if (ran) ForgetTypedCode();
        return ran;
    }

    /// <summary>
    /// Returns whether the key was consumed: Search, CashShift, Charge and both pay keys always
    /// return true, while gated, quantity, step and remove keys report their own outcome.
    /// </summary>
    bool Run(PosHotkey action)
    {
        switch (action)
        {
            case PosHotkey.Search:
                OpenSearch();
                return true;
            case PosHotkey.ReceiptsHistory:
                return RunGated("receiptsHistory", action);
            case PosHotkey.Park:
                return RunGated("parkTicket", action);
            case PosHotkey.CashShift:
                _shell.OpenCashShift(false);
                return true;
            case PosHotkey.Charge:
                // Chooses between Pay and Submit from TakingScreen.SendsWithoutPay for the current
                // ui and ServiceMode.
                if (TakingScreen.SendsWithoutPay(_ui, ServiceMode)) Pay();
                else Submit();
                return true;
            case PosHotkey.PayCash:
            case PosHotkey.PayCard:
                PayKey(PosHotkeys.MethodOf(action));
                return true;
            case PosHotkey.Quantity:
                return TakeQuantity();
            case PosHotkey.StepUp:
                _qtyEntry.Reset();
                return StepSelected(1);
            case PosHotkey.StepDown:
                _qtyEntry.Reset();
                return StepSelected(-1);
            // Any hotkey not listed above, Remove included, falls through to RemoveSelected after
            // clearing the quantity buffer.
            default:
                _qtyEntry.Reset();
                return RemoveSelected();
        }
    }

    /// <summary>
    /// The name shown in a closed-command toast is "&lt;hint&gt; · &lt;label&gt;" for the key.
    /// </summary>
    bool RunGated(string id, PosHotkey key) =>
        RunGated(id, PosHotkeys.Hint(key) + " · " + HotkeyLabel(key));

    /// <summary>Runs a screen command; a closed one toasts why instead.</summary>
    bool RunGated(string id, string name)
    {
        // A null state, meaning no such command, counts as closed just like a disabled one.
        var state = PosScreenCommands.State(id, CommandContext());
        if (state is null || !state.Enabled)
        {
            // ClosedFor receives whether the command exists and whether the ticket is empty. True
            // is still returned, so the key is consumed and only the toast explains why nothing
            // ran.
            GarvoraToasts.Show(this, HotkeysTexts.ClosedFor(name, state is not null, _ui.Lines.Count == 0), null, null);
            return true;
        }
        RunCommand(id);
        return true;
    }

    bool RunGated(string id)
    {
        var state = PosScreenCommands.State(id, CommandContext());
        // This overload stays silent: a closed command returns false and no toast is shown.
        if (state is null || !state.Enabled) return false;
        RunCommand(id);
        return true;
    }

    PosHotkeysTexts HotkeysTexts => PosHotkeysTexts.For(Session.Locale);

    void PayKey(string method)
    {
        var checkout = _shell.Checkout;
        if (checkout is null) return;
        // The precondition depends on the mode: CanPay when the ticket sends without pay,
        // otherwise CanSubmitNow. When it fails, the key does nothing.
        if (TakingScreen.SendsWithoutPay(_ui, ServiceMode) ? !TakingScreen.CanPay(_ui) : !CanSubmitNow) return;
        // An open ticket sheet is closed before checkout starts.
        if (_ticketSheet is { } sheet) _shell.Close(sheet);
        // The quick confirm for the method is armed before CheckoutWith is called, so the payment
        // flow that follows can see it.
        PaymentView.ArmQuickConfirm(method);
        checkout.CheckoutWith(method);
    }

    /// <summary>
    /// Applies the typed quantity: to the selected line right away, otherwise
    /// armed for the next line that lands on the ticket.
    /// </summary>
    bool TakeQuantity()
    {
        // An empty buffer returns false, so the key is not consumed.
        if (_qtyEntry.Take(Environment.TickCount64) is not int qty) return false;
        var id = _selectedLineId;
        // Companion lines are never targets, even when selected.
        var line = id is not null ? _ui.Lines.FirstOrDefault(l => l.LineId == id && !l.IsCompanion) : null;
        if (line is not null)
        {
            // Lines sold by weight ignore the typed count, but the key still counts as consumed.
            if (line.SoldByWeight) return true;
            // The typed number sets an absolute count through a delta. Typing 5 on a line of 2
            // gives a delta of +3, and 2.4 rounds to 2 first. Math.Round rounds halves to even, so
            // 2.5 also becomes 2.
            var delta = qty - (int)Math.Round(line.Quantity);
            if (delta != 0) Ctl.ChangeLineQty(line.LineId, delta);
            return true;
        }
        // With no target line, the quantity is armed against the current lines so a later line can
        // be detected. QueueRender then shows the armed chip.
        _qtyArm.Arm(qty, _ui.Lines);
        QueueRender();
        return true;
    }

    void ApplyArmedQty(TakingUi ui)
    {
        // _qtyApplying blocks a second posted change while one is still pending.
        if (_qtyApplying || !_qtyArm.Pending.HasValue) return;
        // OnLines yields a tuple of line id (Item1) and quantity delta (Item2). A missing hit or a
        // delta of zero or less applies nothing.
        if (_qtyArm.OnLines(ui.Lines) is not { } hit) return;
        if (hit.Item2 <= 0) return;
        _qtyApplying = true;
        // The change runs on a later dispatcher pass, and finally clears the guard even if
        // ChangeLineQty throws.
        Dispatcher.UIThread.Post(() =>
        {
            try
            {
                Ctl.ChangeLineQty(hit.Item1, hit.Item2);
            }
            finally
            {
                _qtyApplying = false;
            }
        });
    }

    void ForgetTypedCode()
    {
        // The reset is posted at Background priority, after the current input has been handled.
        Dispatcher.UIThread.Post(() => _shell.Hid.Session.Reset(), DispatcherPriority.Background);
    }

    Control ArmedQtyChip()
    {
        // Returns null when no quantity is armed. Clicking the chip disarms the quantity and
        // re-renders.
        if (_qtyArm.Pending is not int qty) return null;
        var chip = Ux.Chip($"× {qty}", true, Ux.Id("pos-qty-armed"), () =>
        {
            _qtyArm.Disarm();
            QueueRender();
        });
        ToolTip.SetTip(chip, $"{PosAppStrings.PosQuantity}: {qty} · {PosHotkeys.Hint(PosHotkey.Quantity)}");
        chip.Margin = new Thickness(10, 0, 0, 0);
        return chip;
    }

    /// <summary>
    /// The typed buffer is always cleared. True is returned only when an armed quantity was
    /// actually dropped.
    /// </summary>
    bool DisarmQty()
    {
        _qtyEntry.Reset();
        if (!_qtyArm.Pending.HasValue) return false;
        _qtyArm.Disarm();
        QueueRender();
        return true;
    }

    Button HotkeysLegendButton()
    {
        var legend = HotkeysLegend();
        // The button's tooltip text is the full legend, and a click opens the hotkeys sheet.
        var button = Ux.IconButton("\uE765", legend, Ux.Id("pos-hotkeys-legend"), OpenHotkeysSheet);
        ToolTip.SetShowDelay(button, 100);
        return button;
    }

    /// <summary>
    /// Labels are localized per key; the default arm covers Remove and any other key.
    /// </summary>
    string HotkeyLabel(PosHotkey key)
    {
        var tx = HotkeysTexts;
        return key switch
        {
            PosHotkey.Search => PosAppStrings.PosSearch,
            PosHotkey.ReceiptsHistory => PosAppStrings.PosReceiptsHistory,
            PosHotkey.CashShift => PosAppStrings.PosShiftManagement,
            PosHotkey.PayCash => PosAppStrings.PosPaymentCash + ": " + PosAppStrings.CashTenderExact,
            PosHotkey.PayCard => PosAppStrings.PosPaymentCard,
            PosHotkey.Park => PosAppStrings.WinCmdPark,
            PosHotkey.Charge => PosAppStrings.PosCharge,
            PosHotkey.Quantity => PosAppStrings.PosQuantity + ": " + tx.Quantity,
            PosHotkey.StepUp => tx.StepUp,
            PosHotkey.StepDown => tx.StepDown,
            _ => tx.Remove
        };
    }

    string HotkeysLegend() =>
        string.Join("\n", LegendRows().Select(r => r.Item1 + " — " + r.Item2));

    /// <summary>
    /// Concatenates the screen's hotkey rows, labelled by HotkeyLabel, with the ticket rows.
    /// </summary>
    IReadOnlyList<(string, string)> LegendRows() =>
        [.. PosHotkeys.LegendRows(HotkeyLabel, HotkeysTexts), .. PosHotkeys.TicketLegendRows(HotkeysTexts)];

    void OpenHotkeysSheet()
    {
        // The sheet never opens on top of another sheet.
        if (_shell.HasSheets) return;
        // Keypad bindings are kept only when PosKeypad.Runs accepts them. An empty or null action
        // name falls back to the raw ActionId.
        var keypad = KeypadStore.Load()
            .Where(PosKeypad.Runs)
            .Select(b =>
            {
                var trigger = PosKeypad.Label(b.Trigger);
                var action = Kp.Action(b.ActionId);
                return (trigger, string.IsNullOrEmpty(action) ? b.ActionId : action);
            })
            .ToList();
        var sheet = new PosHotkeysSheet(_shell, HotkeysTexts, LegendRows(), keypad, Kp.Title);
        _shell.Open(sheet, "pos-hotkeys-sheet", SheetPlacement.Center, ShortHeight);
    }

    PosLineMoreTexts LineMoreTexts => PosLineMoreTexts.ForLocale(Session.Locale);

    PosLineMoreFacts LineMoreFacts(TicketLine line)
    {
        // The order counts as locked while submitting or when its status is paid, cancelled or
        // completed. The lock only hides discount actions.
        var locked = _ui.Submitting || _ui.TargetOrder?.Status is "paid" or "cancelled" or "completed";
        // The arguments are positional, so their order must match the PosLineMoreFacts
        // constructor.
        return new PosLineMoreFacts(
            PosLineMore.Cancelled(line),
            _ui.TargetOrder is not null,
            Session.CanHallAdmin,
            LineNotesOn && LineShows(TicketLinesLook, "note"),
            PosTicketWeb.Flag(_ui.View, "showDiscounts") && !locked,
            Garvora.Pos.Scan.ScanGatesBuilder.MenuItemOf(_ui.Categories, line.ItemId) is not null,
            line.Held,
            _ui.SavedLines.Any(l => l.LineId == line.LineId),
            line.LineDiscount != null);
    }

    /// <summary>The line's ⋯ state as a render key: open or closed, the actions, the status.</summary>
    string LineMoreShape(TicketLine line)
    {
        // Companions return an empty key, and lines without actions return "|more:-". Otherwise
        // the key is "|more:" plus "o" or "c" glued to the comma-joined items, then ":" and the
        // workflow status. A change in open state, actions or status therefore gives a new key.
        if (line.IsCompanion) return "";
        var items = PosLineMore.Items(LineMoreFacts(line));
        if (items.Count != 0)
            return "|more:" + (_lineMoreId == line.LineId ? "o" : "c") + string.Join(",", items) + ":" + line.WorkflowStatus;
        return "|more:-";
    }

    /// <summary>The ⋯ toggle in the row's action column; selects the line and opens or folds its tray.</summary>
    Button LineMoreButton(TicketLine line)
    {
        // Returns null for companions and for lines whose facts PosLineMore.Shown rejects.
        if (line.IsCompanion || !PosLineMore.Shown(LineMoreFacts(line))) return null;
        var open = _lineMoreId == line.LineId;
        var lineId = line.LineId;
        var name = LineMoreTexts.More + ": " + line.Name;
        var button = Ux.Button("⋯", Ux.Id("pos-line-workflow-toggle-" + line.LineId), () =>
        {
            _selectedLineId = lineId;
            // Clicking the open line closes its tray; clicking another line moves the single
            // _lineMoreId there, which folds the previous tray.
            _lineMoreId = _lineMoreId == lineId ? null : lineId;
            RenderTicket();
        }, open ? ButtonKind.Accent : ButtonKind.Quiet, true);
        ToolTip.SetTip(button, name);
        AutomationProperties.SetName(button, name);
        // The expanded or collapsed state is exposed to automation as the item status.
        AutomationProperties.SetItemStatus(button, open ? "expanded" : "collapsed");
        button.Padding = new Thickness(0);
        Ux.Res(button, Layoutable.MinWidthProperty, "Pos.Size.Target");
        Ux.Res(button, Layoutable.MinHeightProperty, "Pos.Size.Target");
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Margin = new Thickness(0, 0, 4, 0);
        return button;
    }

    /// <summary>
    /// The ⋯ More tray of the ticket line — open under exactly that row when it
    /// is this line's. Different lines may carry different action sets, so a
    /// discounted line shows «Remove discount» while a plain line shows «Item
    /// discount». Nothing for a companion or when no action is available.
    /// </summary>
    Control LineMoreTray(TicketLine line)
    {
        // Only the line matching _lineMoreId gets a tray, so at most one tray is open at a time.
        if (_lineMoreId != line.LineId || line.IsCompanion) return null;
        var tx = LineMoreTexts;
        var facts = LineMoreFacts(line);
        var items = PosLineMore.Items(facts);
        if (items.Count == 0) return null;
        var lineId = line.LineId;
        var body = Ux.Column(6, System.Array.Empty<Control>());
        foreach (var it in items)
        {
            if (it == PosLineMoreItem.ItemInfo)
                body.Children.Add(Ux.Button("ⓘ " + tx.ItemInfo, Ux.Id("pos-line-item-info-" + line.LineId),
                    () =>
                    {
                        // The menu item is looked up again at click time, and nothing opens if it
                        // no longer exists.
                        var it2 = Garvora.Pos.Scan.ScanGatesBuilder.MenuItemOf(_ui.Categories, line.ItemId);
                        if (it2 is not null) OpenDishCard(it2);
                    }, ButtonKind.Normal, true));
            if (it == PosLineMoreItem.PrepAhead)
            {
                var prep = Ux.Button(tx.PrepAhead, Ux.Id("pos-line-prep-" + line.LineId),
                    () => LineMoreRunAsync(Ctl.PrepAheadLineAsync(lineId), tx.PrepAheadSent), ButtonKind.Normal, true);
                ToolTip.SetTip(prep, tx.PrepAheadHint);
                body.Children.Add(prep);
            }
            if (it == PosLineMoreItem.Workflow)
            {
                var status = PosLineMore.Status(line);
                var actions = new Avalonia.Controls.WrapPanel();
                var state = Toned(Ux.Caption(PosLineMore.StateLabel(tx, status)), "Pos.InfoText");
                state.VerticalAlignment = VerticalAlignment.Center;
                state.Margin = new Thickness(0, 0, 8, 6);
                AutomationProperties.SetAutomationId(state, "pos-line-wf-state-" + line.LineId);
                actions.Children.Add(state);
                // The transitions depend on the line status and on whether service is dine-in.
                // Each button's kind follows tr.Style, and any other style is Normal.
                foreach (var tr in PosLineMore.Transitions(status, ServiceMode == PosServiceMode.DineIn))
                {
                    // The target status is copied into a local so the click handler captures this
                    // transition's value.
                    var to = tr.To;
                    var step = Ux.Button(PosLineMore.ActionLabel(tx, tr.LabelKey),
                        Ux.Id("pos-line-wf-" + to + "-" + line.LineId),
                        () => LineMoreRunAsync(Ctl.TransitionLineAsync(lineId, to), null), tr.Style switch
                        {
                            "danger" => ButtonKind.Danger,
                            "primary" => ButtonKind.Accent,
                            _ => ButtonKind.Normal
                        }, true);
                    step.Margin = new Thickness(0, 0, 6, 6);
                    actions.Children.Add(step);
                }
                body.Children.Add(Ux.Group("pos-line-wf-row-" + line.LineId, actions, null));
            }
            if (it == PosLineMoreItem.LineDiscountSet)
                body.Children.Add(Ux.Button(tx.LineDiscountButton, Ux.Id("pos-line-discount-btn-" + line.LineId),
                    () => OpenLineDiscountAsync(lineId), ButtonKind.Normal, true));
            if (it == PosLineMoreItem.LineDiscountRemove)
                body.Children.Add(Ux.Button(tx.RemoveLineDiscount, Ux.Id("pos-line-discount-remove-" + line.LineId),
                    () => LineDiscountSetAsync(lineId, null, null), ButtonKind.Quiet, true));
            if (it == PosLineMoreItem.LineNote)
                body.Children.Add(Ux.Button("✎ " + tx.Note, Ux.Id("pos-line-note-" + line.LineId),
                    () => OpenLineNote(lineId), ButtonKind.Normal, true));
        }
        // The tray keeps the stack left but is not dragged to the full column
        // width. The buttons are short labels; they size themselves.
        foreach (var el in body.Children.OfType<Control>())
            el.HorizontalAlignment = HorizontalAlignment.Left;
        body.Margin = new Thickness(12, 4, 6, 8);
        return Ux.Group("pos-line-workflow-" + line.LineId, body, tx.More);
    }

    async System.Threading.Tasks.Task LineMoreRunAsync(
        System.Threading.Tasks.Task<bool> run, string done)
    {
        // A failed run flashes SaveError; a successful one flashes done only when a message is
        // given, which workflow transitions do not pass.
        if (!await run) { Session.ShowFlash(LineMoreTexts.SaveError); return; }
        if (done is not null) Session.ShowFlash(done);
    }
    async System.Threading.Tasks.Task LineDiscountSetAsync(string lineId,
        System.Text.Json.Nodes.JsonObject rule, ReceiptApproval approval)
    {
        var res = await Ctl.SetLineCompAsync(lineId, rule, approval);
        // CompFlash is called only when the result is not Ok.
        if (!res.Ok) CompFlash(res, CompTexts.CompDone);
    }
}
