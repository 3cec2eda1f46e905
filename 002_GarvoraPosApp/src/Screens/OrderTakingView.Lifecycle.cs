/*
 * Runs the order-lifecycle and line-staff actions of the order-taking screen: picking a layaway
 * order, cancelling, completing without payment, reopening a closed order, opening risk history
 * and assigning staff to ticket lines. LifecycleCommands and LineStaffCommands build
 * PosCommandHandler objects from four callbacks keyed by command id: facts, label, run and hint.
 * Each run callback closes the ticket sheet and starts an async flow without awaiting it. The
 * flows show GarvoraDialog modals, may ask the operator for an override approval, call the
 * controller Ctl and report the outcome as a flash message. The staff roster is loaded lazily once
 * per location, tracked in _lsRosterFor and read through _lsNames and _lsPerformers.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Strings;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Device;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.Layaway;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Taking.LineStaff;
using Garvora.Auth.UI;
using Garvora.Auth;
using Garvora.Orders.Logic;
using Garvora.Orders.Taking;
using Garvora.UI.Controls;
using Garvora.Orders;
using P = Garvora.Pos;
using ST = Garvora.Pos.App.Strings.PosAppStrings;
using Ux = Garvora.Pos.App.Ui.Ux;

using GridLength = Avalonia.Controls.GridLength;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Cap shared by the facts callback, which counts reopen candidates for the hint, and by the
    /// picker list, so both see the same bounded set.
    /// </summary>
    private const int ReopenCandidateLimit = 40;

    /// <summary>
    /// Returns null when the dialog is closed with its Close button, (order, false) when a row's
    /// Open button is tapped, and (null, true) when the new-layaway tab action is chosen.
    /// </summary>
    private async Task<(OrderSummary Order, bool New)?> LayawayListAsync()
    {
        var t = Lay.T;
        var rows = LayawayRows();
        var today = Lay.Today;
        (OrderSummary Order, bool New)? pick = null;
        Garvora.UI.Controls.GarvoraDialog? dlg = null;
        // A ticket counts as current if it has lines or is bound to a target order; the flag is
        // passed to the tab strip.
        bool hasCurrent = _ui.Lines.Count > 0 || _ui.TargetOrder != null;
        // The first callback marks a new-layaway pick and closes the dialog; the second callback
        // is a no-op here.
        var body = Ux.Column(8, LayawayTabs("list", rows.Count, hasCurrent, () => { pick = (null, true); dlg?.RequestClose(false); }, () => { }));
        if (rows.Count == 0)
        {
            var empty = Ux.Caption(t.ListEmpty);
            empty.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            body.Children.Add(Ux.Group("pos-layaway-list-empty", empty, t.ListEmpty));
        }
        else
        {
            var rowsBox = Ux.Column(4);
            foreach (var lr in rows)
            {
                var o = lr.Order;
                var (left, danger) = PosLayaways.DueText(t, lr.Until, today);
                // Title falls back from customer name to "#number" when the number is positive,
                // then to at most the first six characters of OrderId; for example id "a1b2c3d4"
                // gives "a1b2c3" and id "abc" gives "abc".
                var title = !string.IsNullOrWhiteSpace(o.CustomerName) ? o.CustomerName : o.OrderNumber > 0 ? "#" + o.OrderNumber : o.OrderId[..Math.Min(6, o.OrderId.Length)];
                var sub = Ux.Caption((o.OrderNumber > 0 ? "#" + o.OrderNumber + " · " : "") + LayDay(lr.Until) + " · " + left);
                // When DueText flags the due date as dangerous, the whole subtitle is drawn in the
                // danger colour.
                if (danger) Toned(sub, "Pos.DangerText");
                // The lambda captures dlg by reference, so it sees the dialog assigned further
                // down by the time a button can be clicked; each iteration's o is a fresh
                // variable, so every button picks its own order.
                var open = Ux.Button(t.ListOpen, Ux.Id("pos-layaway-open-" + o.OrderId), () => { pick = (o, false); dlg?.RequestClose(false); });
                var amount = Ux.Row(Ux.Text(LayMoney(o.TotalAmount), "Garvora.Text.Body"), open);
                open.Margin = new Avalonia.Thickness(8, 0, 0, 0);
                rowsBox.Children.Add(Ux.Group("pos-layaway-row-" + o.OrderId, Ux.Split(Ux.Column(2, Ux.Text(title, "Garvora.Text.Body", null, true, true), sub), amount), title));
            }
            body.Children.Add(Ux.Group("pos-layaway-list", rowsBox, t.TitleList));
        }

        // Диалог нужен высоты окна: длинный список ушёл бы за экран — прокручиваемая середина.
        var shown = new Garvora.UI.Controls.GarvoraDialog { Title = t.TitleList, Content = new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 620 }, PrimaryText = t.Close, PrimaryTestId = Ux.Id("pos-layaway-close") };
        dlg = shown;
        await Garvora.UI.Controls.GarvoraDialogs.ShowAsync(this, shown.TestId("pos-layaway-modal"));
        // Detaches the scroll content from the closed dialog once ShowAsync has returned.
        shown.Content = null;
        return pick;
    }

    /// <summary>
    /// Resolved again on every access, so texts follow the current session locale.
    /// </summary>
    private PosLifecycleTexts Life => PosLifecycleTexts.ForLocale(Session.Locale);

    private PosCommandHandler LifecycleCommands() =>
        new PosCommandHandler(LifecycleFacts, LifecycleLabel, LifecycleRun, LifecycleHint);

    /// <summary>
    /// Switches on the screen and the three lifecycle commands, then lets WithFacts add state from
    /// the ticket, the reopen-candidate count and the manager flag; the candidate query runs each
    /// time facts are computed.
    /// </summary>
    private PosCommandContext LifecycleFacts(PosCommandContext c) =>
        PosLifecycleCommands.WithFacts(c.With("life.screen", true).With("cancelOrder.on", true).With("completeNoPayment.on", true).With("reopen.on", true), _ui, Ctl.ReopenCandidates(ReopenCandidateLimit).Count, LifecycleManager);

    /// <summary>
    /// Manager rights come from either the signed-in user's role or the current operator's role.
    /// </summary>
    private bool LifecycleManager =>
        PosLifecycleCommands.IsManagerRole(Session.Me.Value?.Role)
        || PosLifecycleCommands.IsManagerRole(Session.Operator.Value.Operator?.Role);

    /// <summary>
    /// Unknown ids get no label.
    /// </summary>
    private string? LifecycleLabel(string id) => id switch
    {
        "cancelOrder" => "🚫 " + Life.CancelOrder,
        "reopen" => "↩\uFE0F " + Life.Reopen,
        "completeNoPayment" => "✅ " + Life.CompleteNoPayment,
        "riskHistory" => "🛡\uFE0F " + Life.RiskHistory,
        _ => null,
    };

    /// <summary>
    /// Only the Offline and NothingToReopen reasons map to a hint; any other reason, or none,
    /// yields null.
    /// </summary>
    private string? LifecycleHint(string id) => PosLifecycleCommands.WhyOff(id, CommandContext()) switch
    {
        PosLifecycleCommands.Why.Offline => Life.NeedsNetwork,
        PosLifecycleCommands.Why.NothingToReopen => Life.ReopenNone,
        _ => null,
    };

    /// <summary>
    /// Handles exactly four ids and returns false for any other. Each case closes the ticket sheet
    /// before starting its flow, and the flow's task is discarded, so the method returns before the
    /// dialog is done.
    /// </summary>
    private bool LifecycleRun(string id)
    {
        switch (id)
        {
            case "cancelOrder":
                CloseTicketSheet();
                _ = CancelOrderAsync();
                return true;
            case "reopen":
                CloseTicketSheet();
                _ = ReopenOrderAsync();
                return true;
            case "completeNoPayment":
                CloseTicketSheet();
                _ = CompleteNoPaymentAsync();
                return true;
            case "riskHistory":
                CloseTicketSheet();
                _ = OpenRiskHistoryAsync();
                return true;
            default:
                return false;
        }
    }

    /// <summary>Готовые причины отмены: касание ставит причину в поле, совпавшая с полем подсвечена.</summary>
    private void RenderCancelReasonChips(ContentControl chips, TextBox reason)
    {
        // Chip highlighting compares the trimmed field text with the chip text exactly, including
        // case.
        var now = (reason.Text ?? "").Trim();
        var row = new WrapPanel();
        var reasons = PosOrderLifecycle.CancelReasonChips(Life);
        for (var i = 0; i < reasons.Count; i++)
        {
            var text = reasons[i];
            // Tapping a chip writes its text into the field, which fires TextChanged and through
            // CancelReasonChanged rebuilds the row with that chip highlighted.
            var chip = Ux.Chip(text, now == text, Ux.Id("pos-cancel-order-reason-" + i), () => reason.Text = text);
            chip.Margin = new Thickness(0, 0, 6, 6);
            row.Children.Add(chip);
        }
        chips.Content = row;
    }

    /// <summary>Правка причины: подсветка готовых причин по тексту; годная причина убирает подпись об ошибке.</summary>
    private void CancelReasonChanged(ContentControl chips, TextBox reason, Control error)
    {
        // The whole chip row is rebuilt on every text change.
        RenderCancelReasonChips(chips, reason);
        // Only hides the error; it is shown again by CancelOrderAsync after a confirm with an
        // unusable reason.
        if (PosOrderLifecycle.NormalizeReason(reason.Text ?? "") != null) error.IsVisible = false;
    }

    // Отмена требует причину; ПИН — когда касса не может отменить заказ сама.
    private async Task CancelOrderAsync()
    {
        if (LayawayCancelGuard()) return;
        var t = Life;
        var reason = Ux.Input(Ux.Id("pos-cancel-order-reason"), t.ReasonLabel, "", false, false, 200);
        var error = Toned(Ux.Caption(t.ReasonRequired), "Pos.DangerText");
        error.IsVisible = false;
        var chips = new ContentControl { IsTabStop = false, Focusable = false };
        RenderCancelReasonChips(chips, reason);
        // Wired once; the same field and chip host are reused by every dialog shown in the loop
        // below.
        reason.TextChanged += (_, _) => CancelReasonChanged(chips, reason, error);
        var prompt = Ux.Caption(t.CancelConfirm);
        prompt.TextWrapping = TextWrapping.Wrap;
        var body = Ux.Column(8, prompt, Ux.Section(t.ReasonLabel), chips, reason, error);

        string why;
        // Re-shows the dialog until NormalizeReason accepts the reason or the user backs out;
        // after a rejected confirm the error caption becomes visible in the next dialog.
        while (true)
        {
            var dialog = new GarvoraDialog
            {
                Title = t.CancelOrder,
                Content = body,
                PrimaryText = t.CancelOrder,
                SecondaryText = t.Back,
                IsDestructive = true,
                PrimaryTestId = Ux.Id("pos-cancel-order-confirm"),
                SecondaryTestId = Ux.Id("pos-cancel-order-back"),
            };
            var confirmed = await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-cancel-order-sheet"));
            // The same body is reused by the next dialog in the loop, and an Avalonia control can
            // have only one parent, so it must be detached from the closed dialog first.
            dialog.Content = null;
            if (!confirmed) return;
            var normalized = PosOrderLifecycle.NormalizeReason(reason.Text ?? "");
            if (normalized != null)
            {
                why = normalized;
                break;
            }
            error.IsVisible = true;
        }

        ReceiptApproval? approval = null;
        var order = _ui.TargetOrder;
        // Approval is requested only when there is a target order and CancelNeedsPin says so for
        // the current Ctl.CanVoidNow; without a target order the cancel goes ahead with no
        // approval.
        if (order != null && PosOrderLifecycle.CancelNeedsPin(Ctl.CanVoidNow))
        {
            // The approval prompt names the order number and the reason; a null approval aborts
            // the cancel.
            approval = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.Override, $"🚫 #{order.OrderNumber} · {why}"));
            if (approval == null) return;
        }
        var res = await Ctl.CancelTicketOrderAsync(why, approval, default);
        LifecycleFlash(res, t.Cancelled);
        // After a successful cancel the screen starts a fresh ticket.
        if (res.Ok) _taking.NewTicket();
    }

    private async Task CompleteNoPaymentAsync()
    {
        // No confirmation dialog is shown; the outcome is reported and a fresh ticket follows on
        // success.
        var res = await Ctl.CompleteNoPaymentAsync(default);
        LifecycleFlash(res, Life.Completed);
        if (res.Ok) _taking.NewTicket();
    }

    private async Task ReopenOrderAsync()
    {
        var t = Life;
        var current = _ui.TargetOrder;
        // A closed current order is reopened directly; otherwise the user picks one from the
        // candidate list, and backing out returns null.
        var order = current != null && PosOrderLifecycle.IsClosed(current.Status) ? current : await PickClosedOrderAsync();
        if (order == null) return;

        var (res, plan) = await Ctl.PlanReopenAsync(order, default);
        // Offline and PaidBlocked end the flow with a flash; other outcomes continue to the plan
        // check.
        switch (res.Outcome)
        {
            case LifecycleOutcome.Offline:
                Session.ShowFlash(t.NeedsNetwork);
                return;
            case LifecycleOutcome.PaidBlocked:
                Session.ShowFlash(t.ReopenPaidBlocked);
                return;
        }
        if (plan == null) return;

        // Money already taken needs explicit confirmation. Minor units are divided by 100 for
        // display, so 2500 is shown as the price 25.
        if (plan.PriorPaidMinor > 0)
        {
            var note = PosLifecycleTexts.Fill(t.ReopenPaidNote, "amount", Ux.Price(plan.PriorPaidMinor / 100d, _ui.Currency));
            var caption = Ux.Caption(note);
            caption.TextWrapping = TextWrapping.Wrap;
            var confirm = new GarvoraDialog
            {
                Title = $"{t.Reopen} #{order.OrderNumber}",
                Content = Ux.Group("pos-reopen-paid-note", caption, note),
                PrimaryText = t.Reopen,
                SecondaryText = t.Back,
                PrimaryTestId = Ux.Id("pos-reopen-confirm"),
                SecondaryTestId = Ux.Id("pos-reopen-back"),
            };
            if (!await GarvoraDialogs.ShowAsync(this, confirm.TestId("pos-reopen-dialog"))) return;
        }

        ReceiptApproval? approval = null;
        // The plan decides whether an override approval is needed; a null approval aborts the
        // reopen.
        if (plan.NeedsPin)
        {
            approval = TakingApprovals.ToTaking(await _shell.Models.Operator.RequestApprovalAsync(ApprovalKind.Override, $"↩\uFE0F #{order.OrderNumber}"));
            if (approval == null) return;
        }
        var done = await Ctl.ReopenAsync(plan, approval, default);
        LifecycleFlash(done, t.Reopened);
    }

    private async Task<OrderSummary?> PickClosedOrderAsync()
    {
        var t = Life;
        var orders = Ctl.ReopenCandidates(ReopenCandidateLimit);
        OrderSummary? chosen = null;
        GarvoraDialog? dialog = null;
        var list = Ux.Column(4);
        // An empty list shows a muted placeholder row instead of buttons.
        if (orders.Count == 0)
            list.Children.Add(Ux.Group("pos-reopen-empty", Ux.Muted(t.ReopenNone), null));
        foreach (var o in orders)
        {
            var place = string.IsNullOrWhiteSpace(o.QrCodeName) ? "" : " · " + o.QrCodeName;
            // Row text joins number, optional place name, price and status, e.g. "#12 · Terrace ·
            // price · Paid"; tapping it records the order and closes the dialog.
            var row = Ux.Button($"#{o.OrderNumber}{place} · {Ux.Price(o.TotalAmount, _ui.Currency)} · {StatusLabel(o.Status)}", Ux.Id("pos-reopen-order-" + o.OrderId), () => { chosen = o; dialog?.RequestClose(true); });
            row.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
            row.HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Left;
            list.Children.Add(row);
        }
        var hint = Ux.Caption(t.ReopenPick);
        hint.TextWrapping = TextWrapping.Wrap;
        var scroll = new ScrollViewer { Content = list, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        dialog = new GarvoraDialog
        {
            Title = t.Reopen,
            Content = Ux.Column(8, hint, scroll),
            PrimaryText = t.Back,
            ShowSecondary = false,
            PrimaryTestId = Ux.Id("pos-reopen-pick-close"),
        };
        // Closing with the Back button leaves chosen null, so the caller stops.
        await GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-reopen-pick"));
        return chosen;
    }

    private static string StatusLabel(string status)
    {
        // Statuses are normalized first; only paid, completed and cancelled get localized labels,
        // and any other status is shown as its normalized value.
        var normalized = OrderStatuses.Normalize(status);
        return normalized switch
        {
            "paid" => OrdersStrings.StatusPaid,
            "completed" => OrdersStrings.StatusCompleted,
            "cancelled" => OrdersStrings.StatusCancelled,
            _ => normalized,
        };
    }

    private async Task OpenRiskHistoryAsync()
    {
        // Checked before asking the controller for a URL, so no request is made offline.
        if (!Session.Network.IsOnline())
        {
            Session.ShowFlash(Life.NeedsNetwork);
            return;
        }
        var url = await Ctl.RiskHistoryUrlAsync(Session.Auth.Sessions.Brand.AdminWebBase, Session.Locale, default);
        // A null URL ends the flow without a message.
        if (url == null) return;
        // When the system browser cannot be opened, the URL is shown in the flash so it can be
        // opened by hand.
        if (!new SystemBrowser(_shell.Window.Log).Open(url))
            Session.ShowFlash(ST.WinDesignBrowserFailed(url));
    }

    private void LifecycleFlash(LifecycleResult res, string done)
    {
        var t = Life;
        // Done and Queued both count as success. Rejected shows the server detail or the generic
        // error. Failed appends a non-empty detail in parentheses, e.g. "SaveError (timeout)". Any
        // other outcome shows nothing.
        var text = res.Outcome switch
        {
            LifecycleOutcome.Done or LifecycleOutcome.Queued => done,
            LifecycleOutcome.Offline => t.NeedsNetwork,
            LifecycleOutcome.PaidBlocked => t.ReopenPaidBlocked,
            LifecycleOutcome.Rejected => res.Detail ?? t.SaveError,
            LifecycleOutcome.Failed => !string.IsNullOrEmpty(res.Detail) ? t.SaveError + " (" + res.Detail + ")" : t.SaveError,
            _ => null,
        };
        if (text != null) Session.ShowFlash(text);
    }

    private PosLineStaffTexts LsTexts => PosLineStaffTexts.ForLocale(Session.Locale);

    /// <summary>
    /// Facts, label, run and hint for the single assignStaff command; run targets the selected
    /// line, or all lines when none is selected, and the hint blocks it on an empty ticket.
    /// </summary>
    private PosCommandHandler LineStaffCommands() => new PosCommandHandler(
        c => c.With("lineStaff.on", true),
        id => id == "assignStaff" ? "✂\uFE0F " + LsTexts.Command : null,
        id =>
        {
            if (id != "assignStaff") return false;
            CloseTicketSheet();
            _ = OpenLineStaffAsync(SelectedLine()?.LineId);
            return true;
        },
        id => id == "assignStaff" && !_ui.Lines.Any() ? LsTexts.BlockedEmpty : null);

    private async Task OpenLineStaffAsync(string? lineId)
    {
        var location = _ui.Location ?? Session.CurrentLocation;
        // Without a location from the ticket or the session the dialog is not opened.
        if (location == null) return;
        var t = LsTexts;
        var providerWord = PosProviderWord.For(location.BusinessType, Session.Locale);
        // A null line id means the dialog applies to every line.
        var scope = lineId ?? "all";
        IReadOnlyList<EmployeeEntry>? employees = null;
        bool? paid = null;
        var search = Ux.Input(Ux.Id("pos-line-staff-search"), t.Search, "", false, false, 64);
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        var dialog = new GarvoraDialog { Title = t.Title, PrimaryText = t.Close, ShowSecondary = false, PrimaryTestId = Ux.Id("pos-line-staff-close") };
        // The handler captures the employees and paid variables themselves, so keystrokes after
        // loading render with the loaded values rather than the initial nulls.
        search.TextChanged += (_, _) => RenderLineStaff(host, dialog, search, location, providerWord, scope, lineId, employees, paid);
        RenderLineStaff(host, dialog, search, location, providerWord, scope, lineId, employees, paid);
        dialog.Content = Scrolled(host, 520);
        // The dialog is shown before loading and not awaited yet, so it first renders with
        // employees and paid unknown, then updates in place.
        var shown = GarvoraDialogs.ShowAsync(this, dialog.TestId("pos-line-staff-modal"));
        // The partly-paid check starts before the employee load and runs alongside it.
        var paidTask = Ctl.LineStaffPartlyPaidAsync(Session.Life);
        try
        {
            // A failed load is logged by exception type only and falls back to an empty list;
            // cancellation is not caught and propagates.
            employees = await Session.Staff.EmployeesAsync(Session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("line-staff", "сотрудники точки: " + ex.GetType().Name, null);
            employees = Array.Empty<EmployeeEntry>();
        }
        // Only a non-empty result replaces the cached roster.
        if (employees.Count > 0) SetLineStaffRoster(location.Id, employees);
        paid = await paidTask;
        RenderLineStaff(host, dialog, search, location, providerWord, scope, lineId, employees, paid);
        // Completes when the user closes the dialog.
        await shown;
    }

    /// <summary>
    /// The add-staff chip is offered only for the "beauty" and "booking_services" business types.
    /// </summary>
    private bool LineStaffChipVertical =>
        (_ui.Location ?? Session.CurrentLocation)?.BusinessType is "beauty" or "booking_services";

    private string? LineStaffTagText(TicketLine line)
    {
        // The roster is only needed when the line already has an assigned person whose name must
        // be shown.
        var sub = PosLineStaff.SubOf(line);
        EnsureLineStaffRoster(sub != null);
        if (sub == null || !_lsNames.TryGetValue(sub, out var name)) return null;
        // The provider wording is used when ProviderSub is set; otherwise the seller wording is
        // used.
        return PosLineStaffTexts.Fill(!string.IsNullOrWhiteSpace(line.ProviderSub) ? LsTexts.LineProvider : LsTexts.LineSeller, "name", name);
    }

    private bool LineStaffChipShown(TicketLine line)
    {
        if (!LineStaffChipVertical) return false;
        EnsureLineStaffRoster(true);
        // The chip appears only with at least two performers on the roster, on an active line not
        // locked by the kitchen, with no provider yet, whose role resolves to Provider.
        return _lsPerformers >= 2
            && PosLineStaff.IsActive(line)
            && !line.KitchenLocked
            && string.IsNullOrWhiteSpace(line.ProviderSub)
            && PosLineStaff.Role(line, Ctl.LineItemType(line)) == LineStaffRole.Provider;
    }

    private (Control? Tag, Control? Add) LineStaffRowParts(TicketLine line)
    {
        Control? tag = null;
        Control? add = null;
        var text = LineStaffTagText(line);
        if (text != null)
        {
            var caption = Ux.Caption(text);
            AutomationProperties.SetAutomationId(caption, "pos-line-staff-tag-" + line.LineId);
            tag = caption;
        }
        if (LineStaffChipShown(line))
        {
            var word = PosProviderWord.For((_ui.Location ?? Session.CurrentLocation)?.BusinessType, Session.Locale);
            var lineId = line.LineId;
            // The line id is copied to a local so the click handler opens the dialog for this
            // row's line.
            add = Ux.Button("＋ " + word, Ux.Id("pos-line-staff-add-" + lineId), () => { _ = OpenLineStaffAsync(lineId); }, Garvora.Pos.App.Ui.ButtonKind.Quiet, true);
        }
        return (tag, add);
    }

    private void EnsureLineStaffRoster(bool needed)
    {
        var locationId = (_ui.Location ?? Session.CurrentLocation)?.Id;
        // _lsRosterFor is set before the load starts, so repeated row renders start at most one
        // load per location; a failed load is not retried until the location changes.
        if (!needed || locationId == null || _lsRosterFor == locationId) return;
        _lsRosterFor = locationId;
        _ = LoadLineStaffRosterAsync(locationId);
    }

    private async Task LoadLineStaffRosterAsync(string locationId)
    {
        try
        {
            // On failure the roster keeps its previous contents and only a warning is logged.
            var staff = await Session.Staff.EmployeesAsync(Session.Life);
            SetLineStaffRoster(locationId, staff);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("line-staff", "сотрудники точки: " + ex.GetType().Name, null);
        }
    }
}
