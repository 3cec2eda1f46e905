/*
 * Builds an Avalonia sheet that lists online orders for the current location and re-renders
 * whenever the session's order monitor or the receipts state reports a change. RenderAll rebuilds
 * the filter header and any refresh-error banner, then calls RenderList. RenderList puts orders
 * pending acceptance first, applies the search text, caps the list at 50 and builds one row per
 * order. Each row shows accept/reject, hand-over, refund and print buttons depending on payment,
 * refund and gating state. Accept and reject both go through DecideAsync, which uses the _deciding
 * set to block a second decision on an order while one is running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Orders.Logic;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The online order queue for this location: orders awaiting acceptance plus live orders,
/// each with accept / reject, hand over, refund and print actions. Order and receipt
/// changes keep it fresh.
/// </summary>
public sealed class OnlineOrdersView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosReceiptsModel _receipts;
    private readonly StackPanel _list = new();
    private readonly ContentControl _head = new() { IsTabStop = false, Focusable = false };
    private readonly TextBox _search;
    /// <summary>
    /// True shows only the handoff queue, false shows every order for the location; the segmented
    /// filter toggles it through SetFilter.
    /// </summary>
    private bool _handoffOnly = true;
    /// <summary>
    /// Ids of orders whose accept or reject call is still running; while an id is here, that row's
    /// accept and reject buttons are disabled.
    /// </summary>
    private readonly HashSet<string> _deciding = new(StringComparer.Ordinal);

    public OnlineOrdersView(PosShell shell, PosReceiptsModel receipts, bool handoffOnly = true)
    {
        _shell = shell;
        _receipts = receipts;
        _handoffOnly = handoffOnly;
        _search = Ux.Input(Ux.Id("online-orders-search"), PosAppStrings.PosOnlineSearchHint);
        // Typing re-renders only the list, because the header depends on orders and the filter,
        // not on the search text.
        _search.TextChanged += (_, _) => RenderList();

        var body = Ux.Column(8,
            Ux.Labeled(PosAppStrings.PosOnlineSearchHint, _search),
            _head,
            _list);
        Content = PosSheet.Frame(
            PosAppStrings.PosOnlineOrders,
            body,
            onClose: () => shell.Close(this),
            testId: "online-orders-sheet");
        // Handlers are attached on Loaded and detached on Unloaded, so a sheet that has been
        // removed stops reacting to order and receipt changes; showing it again resubscribes and
        // renders fresh data.
        Loaded += (_, _) =>
        {
            shell.Session.Monitor.OrdersChanged += OnOrders;
            receipts.State.Changed += OnReceipts;
            RenderAll();
            _search.Focus();
        };
        Unloaded += (_, _) =>
        {
            shell.Session.Monitor.OrdersChanged -= OnOrders;
            receipts.State.Changed -= OnReceipts;
        };
    }

    /// <summary>
    /// The handlers post to the UI thread rather than rendering directly, since they touch Avalonia
    /// controls; an order change rebuilds the header too, but a receipt change only affects row
    /// buttons.
    /// </summary>
    private void OnOrders(OrdersUi a) => Dispatcher.UIThread.Post(RenderAll);
    private void OnReceipts(ReceiptsUiState a) => Dispatcher.UIThread.Post(RenderList);

    private string? LocationId => _shell.Session.CurrentLocation?.Id;

    private void RenderAll()
    {
        var orders = _shell.Session.Monitor.Orders;
        // The handoff count is computed in both filter modes so the handoff tab can show it, for
        // example "(3)"; when the count is zero, no suffix is added.
        var handoff = OmniOrders.HandoffQueue(orders.Orders, LocationId);
        var head = new StackPanel();
        head.Children.Add(Ux.Segmented(
            Ux.Id("online-orders-filter"),
            PosAppStrings.PosOnlineFilterHandoff,
            [
                (PosAppStrings.PosOnlineFilterHandoff + (handoff.Count > 0 ? $" ({handoff.Count})" : ""), _handoffOnly, () => SetFilter(true)),
                (PosAppStrings.PosOnlineFilterAll, !_handoffOnly, () => SetFilter(false)),
            ]));

        // When the monitor reports an error, a danger-toned banner with a retry button is added
        // under the filter; retry just starts RefreshAsync.
        if (orders.Error is { } error)
        {
            var text = Ux.Column(0,
                Ux.Text(PosAppStrings.PosOnlineRefreshFailed, "Garvora.Text.Body", semantic: true),
                Ux.Caption(error));
            var retry = Ux.Button(PosAppStrings.PosOnlineRetry, onClick: () => _shell.Session.Monitor.RefreshAsync());
            head.Children.Add(Ux.Group("online-orders-refresh-failed", ScreenTone.Soft(
                Ux.Split(text, retry), "Pos.DangerSoft", new(12, 6, 12, 6), new(0, 8, 0, 0), "Pos.DangerText"),
                PosAppStrings.PosOnlineRefreshFailed));
        }
        _head.Content = head;
        RenderList();
    }

    private void SetFilter(bool handoff)
    {
        _handoffOnly = handoff;
        RenderAll();
    }

    private void RenderList()
    {
        var orders = _shell.Session.Monitor.Orders;
        var source = _handoffOnly
            ? OmniOrders.HandoffQueue(orders.Orders, LocationId)
            : OmniOrders.OrdersForLocation(orders.Orders, LocationId);
        // Orders in the AwaitingAcceptance list are treated as gated: their rows get no hand-over
        // or refund buttons.
        var awaitingIds = orders.AwaitingAcceptance.Select(o => o.OrderId).ToHashSet(StringComparer.Ordinal);
        // Pending-acceptance orders from both lists always come first, whatever the filter,
        // followed by the non-pending orders of the filtered source.
        source = OmniOrders.OrdersForLocation(orders.AwaitingAcceptance.Concat(orders.Orders), LocationId)
            .Where(o => OrderAcceptance.IsPendingAcceptance(o.Status))
            .Concat(source.Where(o => !OrderAcceptance.IsPendingAcceptance(o.Status)))
            .ToList();
        // A null search text counts as empty, and at most 50 matching orders are rendered.
        var orderRows = OmniOrders.Search(source, _search.Text ?? "").Take(50).ToList();

        // While receipts are busy or loading, the hand-over and refund buttons are rendered
        // disabled.
        var busy = _receipts.State.Value.Busy || _receipts.State.Value.Loading;
        _list.Children.Clear();
        if (orderRows.Count == 0)
        {
            _list.Children.Add(Ux.Muted(PosAppStrings.PosOnlineNoResults));
            return;
        }
        foreach (var order in orderRows)
        {
            _list.Children.Add(OrderRow(order, busy, awaitingIds.Contains(order.OrderId)));
            _list.Children.Add(Ux.Divider());
        }
    }

    private Control OrderRow(OrderSummary o, bool busy, bool gated)
    {
        var paid = OmniOrders.IsPaid(o);
        var refunded = OmniOrders.IsRefunded(o);
        // Pickup and delivery orders get their own icon, and every other order type shares the
        // third one.
        var mode = o.OrderType is "pickup" ? "🥡" : o.OrderType is "delivery" ? "🛵" : "🍽️";
        // An order number of 0 falls back to the order id, cut to at most six characters: id
        // "ab12cd34" shows as "ab12cd", and "ab1" shows in full. The customer name is appended
        // only when it is not blank.
        var ident = $"{mode} {(o.OrderNumber != 0 ? $"#{o.OrderNumber}" : o.OrderId[..Math.Min(6, o.OrderId.Length)])}"
            + (string.IsNullOrWhiteSpace(o.CustomerName) ? "" : " · " + o.CustomerName);
        // A blank status is labelled as "new", and the badge shows refunded over paid over unpaid.
        var statusTail = new List<string>
        {
            OrderDisplay.StatusLabel(_shell.Session.Monitor.Strings,
                string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status, o.OrderType),
            refunded ? PosAppStrings.PosRefundedBadge : paid ? PosAppStrings.PosPaidBadge : PosAppStrings.PosUnpaidBadge,
        };
        if (o.HandedOver) statusTail.Add("✓ " + PosAppStrings.PosHandedOverBadge);
        if (!string.IsNullOrWhiteSpace(o.ScheduledFor)) statusTail.Add("🕒 " + Scheduled(o.ScheduledFor!));
        var meta = Ux.Column(2,
            Ux.Text(ident, "Garvora.Text.Body", emphasize: true, semantic: true),
            Ux.Caption(string.Join(" · ", statusTail)));
        var currency = _shell.Session.CurrencyOf(o.LocationId);
        var column = new StackPanel { Margin = new(0, 8, 0, 8) };
        column.Children.Add(Ux.Split(meta,
            Ux.Text(Ux.Price(o.TotalAmount, currency), "Garvora.Text.Body", emphasize: true, semantic: true)));
        var actions = new List<Control>();
        var awaitingDecision = OrderAcceptance.IsPendingAcceptance(o.Status);
        // An unpaid order can still be handed over when a taking screen exists, because HandOver
        // sends it there to collect payment first.
        var canHandOver = !gated && OmniOrders.CanHandOver(o) && (paid || _shell.Taking is not null);
        // A refund is offered only for a paid order that is not yet refunded and not gated.
        var canRefund = !gated && paid && !refunded;
        if (awaitingDecision)
        {
            // Both decision buttons are disabled while this order's accept or reject is still
            // running.
            var decisionBusy = _deciding.Contains(o.OrderId);
            actions.Add(Ux.Button(OrdersStrings.AcceptOrder, Ux.Id($"online-accept-{o.OrderId}"),
                () => _ = AcceptAsync(o), ButtonKind.Primary, enabled: !decisionBusy));
            var reject = Ux.Button(OrdersStrings.RejectOrder, Ux.Id($"online-reject-{o.OrderId}"),
                () => _ = RejectAsync(o), ButtonKind.Danger, enabled: !decisionBusy);
            reject.Margin = new(8, 0, 0, 0);
            actions.Add(reject);
        }
        if (canHandOver)
        {
            // The 8-pixel spacer is added only when accept/reject buttons come before this one.
            if (actions.Count > 0) actions.Add(new Border { Width = 8 });
            actions.Add(Ux.Button("🥡 " + PosAppStrings.PosHandOver, Ux.Id($"online-handover-{o.OrderId}"),
                () => HandOver(o), ButtonKind.Primary, enabled: !busy));
        }
        if (canRefund)
        {
            var refundButton = Ux.Button(PosAppStrings.PosRefund, Ux.Id($"online-refund-{o.OrderId}"),
                () => _ = RefundAsync(o), enabled: !busy);
            if (actions.Count > 0) refundButton.Margin = new(8, 0, 0, 0);
            actions.Add(refundButton);
        }
        if (actions.Count > 0)
        {
            var row = Ux.Row(actions.ToArray());
            row.Margin = new(0, 6, 0, 0);
            column.Children.Add(row);
        }
        // The print row is added only when at least one printable document applies to this order.
        if (PrintRow(o) is { } printRow) column.Children.Add(printRow);
        return Ux.Group("online-order-" + o.OrderId, column, ident);
    }

    /// <summary>
    /// Returns null when neither the online-order print nor the delivery slip is enabled for this
    /// session and order; otherwise returns a row with one or both buttons.
    /// </summary>
    private Control? PrintRow(OrderSummary o)
    {
        var session = _shell.Session;
        var buttons = new List<Control>();
        if (PosPaperDocs.OnlineOrderOn(session, o))
        {
            buttons.Add(Ux.Button(PosPaperDocs.Label("delivery.online-order"), Ux.Id($"online-print-order-{o.OrderId}"),
                () => PosPaperDocs.OnlineOrderAsync(session, o), ButtonKind.Tonal));
        }
        if (PosPaperDocs.DeliverySlipOn(session, o))
        {
            var slipButton = Ux.Button(PosPaperDocs.Label("delivery.slip"), Ux.Id($"online-print-slip-{o.OrderId}"),
                () => PosPaperDocs.DeliverySlipAsync(session, o), ButtonKind.Tonal);
            if (buttons.Count > 0) slipButton.Margin = new(8, 0, 0, 0);
            buttons.Add(slipButton);
        }
        if (buttons.Count == 0) return null;
        var row = Ux.Row(buttons.ToArray());
        row.Margin = new(0, 6, 0, 0);
        return row;
    }

    private Task AcceptAsync(OrderSummary o) => DecideAsync(o, () => _shell.Session.Monitor.AcceptOrderAsync(o));

    /// <summary>
    /// Asks for a rejection reason first, and closing the dialog with "keep" leaves the order
    /// untouched.
    /// </summary>
    private async Task RejectAsync(OrderSummary o)
    {
        var chips = new ContentControl { IsTabStop = false, Focusable = false };
        var text = Ux.Input(Ux.Id("cancel-reason-text"), OrdersStrings.ReasonLabel);
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.MinHeight = 64;
        // Clicking a preset chip puts its text in the reason box, and clicking the selected chip
        // again clears it. Chips rebuilds itself so that only the chip matching the current text
        // appears selected.
        void Chips() => chips.Content = Ux.Wrap(new[]
        {
            OrdersStrings.ReasonCashierError, OrdersStrings.ReasonGuestDecline, OrdersStrings.ReasonDishDefect,
            OrdersStrings.ReasonLongWait, OrdersStrings.ReasonTestTraining,
        }.Select(preset => (Control)Ux.Chip(preset, (text.Text ?? "") == preset, onClick: () =>
        {
            text.Text = (text.Text ?? "") == preset ? "" : preset;
            Chips();
        })).ToArray());
        Chips();
        var prompt = new GarvoraDialog
        {
            Title = OrdersStrings.RejectOrder,
            Content = Ux.Group("cancel-reason-dialog", Ux.Column(8, chips,
                Ux.Caption(OrdersStrings.ReasonLabel), text, Ux.Muted(OrdersStrings.ReasonPlaceholder))),
            PrimaryText = OrdersStrings.RejectOrder,
            SecondaryText = OrdersStrings.DialogKeep,
            IsDestructive = true,
            CloseOnBackdrop = false,
            PrimaryTestId = Ux.Id("order-reject-confirm"),
            SecondaryTestId = Ux.Id("cancel-reason-keep"),
        };
        var accepted = await GarvoraDialogs.ShowAsync(this, prompt);
        if (!accepted) return;
        // A reason that is blank after trimming is sent as null instead of an empty string.
        var reason = (text.Text ?? "").Trim();
        await DecideAsync(o, () => _shell.Session.Monitor.RejectOrderAsync(o, reason.Length == 0 ? null : reason));
    }

    /// <summary>
    /// Runs one accept or reject call per order: if the id is already in _deciding, the call
    /// returns at once. The list is rendered before the await so the buttons show as disabled.
    /// </summary>
    private async Task DecideAsync(OrderSummary o, Func<Task> action)
    {
        if (!_deciding.Add(o.OrderId)) return;
        RenderList();
        try
        {
            await action();
        }
        finally
        {
            // The id is released in finally, so the buttons come back even if the call throws; the
            // exception still reaches the caller.
            _deciding.Remove(o.OrderId);
            var monitor = _shell.Session.Monitor;
            // A non-empty flash message from the monitor is shown once and then cleared, so later
            // decisions don't show it again.
            if (monitor.Detail.Flash is { Length: > 0 } message)
            {
                _shell.Session.ShowFlash(message);
                monitor.ClearFlash();
            }
            RenderList();
        }
    }

    /// <summary>
    /// A paid order is marked as handed over through receipts without awaiting the call. An unpaid
    /// order is loaded into the taking screen to be handed over after payment, and then this sheet
    /// closes; without a taking screen, nothing happens.
    /// </summary>
    private void HandOver(OrderSummary o)
    {
        if (OmniOrders.IsPaid(o))
        {
            _ = _receipts.MarkHandedOverAsync(o);
            return;
        }
        var taking = _shell.Taking;
        if (taking is null) return;
        taking.HandOverAfterPay(o);
        _shell.Session.ShowFlash(PosAppStrings.PosHandOverLoadedPay);
        _shell.Close(this);
    }

    /// <summary>
    /// Only a successful refund closes this sheet and opens the receipts view in a right-side
    /// sheet.
    /// </summary>
    private async Task RefundAsync(OrderSummary o)
    {
        if (!await _receipts.RefundOnlineOrderAsync(o)) return;
        _shell.Close(this);
        _shell.Open(new ReceiptsView(_shell, _receipts), "receipts", SheetPlacement.Right, 600);
    }

    /// <summary>
    /// Parses the scheduled timestamp with the invariant culture and shows it as local hours and
    /// minutes; a string that can't be parsed is shown unchanged.
    /// </summary>
    private static string Scheduled(string iso) =>
        DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToLocalTime().ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            : iso;
}
