/*
 * Shows this location's online orders as a sheet with a search box, a handoff/all filter and
 * per-order hand-over and refund actions. Subscriptions to the monitor and the receipts model are
 * added on Loaded and removed on Unloaded. Both handlers post a repaint to the UI thread.
 * RenderAll rebuilds the filter header and error card and then calls RenderList, which always
 * reads the monitor's current snapshot, filters it and caps it at 50 rows. Receipts-model changes
 * only affect whether buttons are busy, so they repaint just the list. Paid hand-overs and refunds
 * go through the receipts model. An unpaid hand-over loads the order into the taking screen and
 * closes this sheet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Catalog;
using Garvora.Pos.Money;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// The online-orders board as a sheet: a search field, the filter header and
/// this location's orders, live from the monitor. The monitor reports off the
/// UI thread, so its feed re-renders here through the dispatcher.
public sealed class OnlineOrdersView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosReceiptsModel _receipts;
    private readonly StackPanel _list = new();
    // Filter header and error banner, re-rendered apart from the list.
    private readonly ContentControl _head = new() { IsTabStop = false, Focusable = false };
    private readonly TextBox _search;
    /// <summary>
    /// Chooses between the handoff queue and all location orders; only SetFilter changes it after
    /// construction.
    /// </summary>
    private bool _handoffOnly;

    // The handoff queue is the default filter.
    public OnlineOrdersView(PosShell shell, PosReceiptsModel receipts, bool handoffOnly = true)
    {
        _shell = shell;
        _receipts = receipts;
        _handoffOnly = handoffOnly;

        _search = Ux.Input(Ux.Id("online-orders-search"), PosAppStrings.PosOnlineSearchHint);
        // Typing repaints only the list; the header and its queue count stay as they are.
        _search.TextChanged += (_, _) => RenderList();
        var body = Ux.Column(8, Ux.Labeled(PosAppStrings.PosOnlineSearchHint, _search), _head, _list);

        Content = PosSheet.Frame(
            PosAppStrings.PosOnlineOrders, body,
            dismiss: () => shell.Close(this),
            testId: "online-orders-sheet");

        // Subscribing on Loaded and unsubscribing on Unloaded keeps each open/close pair balanced,
        // so a reopened sheet does not stack handlers.
        Loaded += (_, _) =>
        {
            shell.Session.Monitor.OrdersChanged += OnOrders;
            receipts.State.Changed += OnReceipts;
            // The first paint reads whatever the monitor already holds rather than waiting for an
            // event.
            RenderAll();
            _search.Focus();
        };
        Unloaded += (_, _) =>
        {
            shell.Session.Monitor.OrdersChanged -= OnOrders;
            receipts.State.Changed -= OnReceipts;
        };
    }

    // Monitor emits off the UI thread — hop onto it before touching controls.
    private void OnOrders(Garvora.Orders.State.OrdersUi _) =>
        Dispatcher.UIThread.Post(RenderAll);

    /// <summary>
    /// Receipt state only feeds the busy flag in RenderList, so the header is left alone.
    /// </summary>
    private void OnReceipts(ReceiptsUiState _) =>
        Dispatcher.UIThread.Post(RenderList);

    /// <summary>
    /// Null when no location is current; it is passed as is to the OmniOrders helpers.
    /// </summary>
    private string? LocationId => _shell.Session.CurrentLocation?.Id;

    /// Header + error row + list.
    private void RenderAll()
    {
        var ui = _shell.Session.Monitor.Orders;
        // The handoff filter carries the size of the pickup queue.
        var queueSize = global::Garvora.Pos.Catalog.OmniOrders.HandoffQueue(ui.Orders, LocationId).Count;

        var head = new StackPanel();
        head.Children.Add(Ux.Segmented(Ux.Id("online-orders-filter"), PosAppStrings.PosOnlineFilterHandoff,
            (PosAppStrings.PosOnlineFilterHandoff + (queueSize > 0 ? $" ({queueSize})" : ""),
             _handoffOnly, () => SetFilter(true)),
            (PosAppStrings.PosOnlineFilterAll, !_handoffOnly, () => SetFilter(false))));

        // The banner is added to the header while RenderList still draws ui.Orders, so the last
        // orders stay visible under it.
        if (ui.Error is { } error)   // stale-shown list + banner — never blanks
        {
            var retry = Ux.Button(PosAppStrings.PosOnlineRetry,
                                  action: () => _shell.Session.Monitor.RefreshAsync());
            var banner = Ux.Split(
                Ux.Column(0,
                    Ux.Text(PosAppStrings.PosOnlineRefreshFailed, "Garvora.Text.Body", null, false, true),
                    Ux.Caption(error)),
                retry);
            var card = new Border
            {
                Child = banner,
                Padding = new Thickness(12, 6, 12, 6), CornerRadius = new CornerRadius(8),
                Background = Ux.Rgb(0xDC2626, 0.12),
                Margin = new Thickness(0, 8, 0, 0)
            };
            head.Children.Add(Ux.Group("online-orders-refresh-failed", card, PosAppStrings.PosOnlineRefreshFailed));
        }
        _head.Content = head;
        RenderList();
    }

    private void SetFilter(bool handoff)
    {
        // The selected segment lives in the header, so a filter change rebuilds both header and
        // list.
        _handoffOnly = handoff;
        RenderAll();
    }

    private void RenderList()
    {
        var ui = _shell.Session.Monitor.Orders;
        var source = _handoffOnly
            ? global::Garvora.Pos.Catalog.OmniOrders.HandoffQueue(ui.Orders, LocationId)
            : global::Garvora.Pos.Catalog.OmniOrders.OrdersForLocation(ui.Orders, LocationId);
        // A null search text counts as empty, and at most the first 50 matches are drawn.
        var rows = OmniOrders.Search(source, _search.Text ?? "").Take(50).ToList();
        // Either busy or loading on the receipts model disables every action button in the list.
        var busy = _receipts.State.Value.Busy || _receipts.State.Value.Loading;

        _list.Children.Clear();
        if (rows.Count == 0)
        {
            _list.Children.Add(Ux.Muted(PosAppStrings.PosOnlineNoResults));
            return;
        }
        foreach (var order in rows)
        {
            _list.Children.Add(OrderRow(order, busy));
            _list.Children.Add(Ux.Divider());
        }
    }

    private Control OrderRow(OrderSummary o, bool busy)
    {
        var paid = global::Garvora.Pos.Catalog.OmniOrders.IsPaid(o);
        var refunded = global::Garvora.Pos.Catalog.OmniOrders.IsRefunded(o);

        // Any order type other than pickup or delivery gets the dine-in glyph.
        var typeGlyph = o.OrderType switch { "pickup" => "🥡", "delivery" => "🛵", _ => "🍽️" };
        // With OrderNumber 0 the head uses up to six characters of OrderId: "a1b2c3d4" gives
        // "a1b2c3" and "ab" stays "ab".
        var head = $"{typeGlyph} " + (o.OrderNumber != 0
            ? $"#{o.OrderNumber}"
            : o.OrderId[..Math.Min(6, o.OrderId.Length)])
                   + (string.IsNullOrWhiteSpace(o.CustomerName) ? "" : " · " + o.CustomerName);

        // A blank status is labelled as "new"; for payment, refunded beats paid, which beats
        // unpaid.
        var badges = new List<string>
        {
            Garvora.Orders.Logic.OrderDisplay.StatusLabel(
                _shell.Session.Monitor.Strings,
                string.IsNullOrWhiteSpace(o.Status) ? "new" : o.Status,
                o.OrderType),
            refunded ? PosAppStrings.PosRefundedBadge
                     : paid ? PosAppStrings.PosPaidBadge : PosAppStrings.PosUnpaidBadge
        };
        if (o.HandedOver) badges.Add("✓ " + PosAppStrings.PosHandedOverBadge);
        if (!string.IsNullOrWhiteSpace(o.ScheduledFor)) badges.Add("🕒 " + Scheduled(o.ScheduledFor!));

        var info = Ux.Column(2, Ux.Text(head, "Garvora.Text.Body", null, true, true),
                             Ux.Caption(string.Join(" · ", badges)));
        // Currency follows the order's own location, not the current one.
        var currency = _shell.Session.CurrencyOf(o.LocationId);
        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
        body.Children.Add(Ux.Split(info, Ux.Text(Ux.Price(o.TotalAmount, currency), "Garvora.Text.Body", null, true, true)));

        var canHandOver = global::Garvora.Pos.Catalog.OmniOrders.CanHandOver(o)
                          // Paid: hand over in place. Unpaid: needs the taking
                          // screen to load the order for payment.
                          && (paid || _shell.Taking != null);
        // Only a paid order that is not yet refunded can be refunded.
        var canRefund = paid && !refunded;
        if (canHandOver || canRefund)
        {
            var actions = new List<Control>();
            if (canHandOver)
            {
                actions.Add(Ux.Button("🥡 " + PosAppStrings.PosHandOver, Ux.Id($"online-handover-{o.OrderId}"),
                                     () => HandOver(o), ButtonKind.Primary, enabled: !busy));
            }
            if (canRefund)
            {
                var refund = Ux.Button(PosAppStrings.PosRefund, Ux.Id($"online-refund-{o.OrderId}"),
                                       () => RefundAsync(o), enabled: !busy);
                // The gap is added only when a hand-over button comes before it.
                if (actions.Count > 0) refund.Margin = new Thickness(8, 0, 0, 0);
                actions.Add(refund);
            }
            var actionRow = Ux.Row(actions.ToArray());
            actionRow.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(actionRow);
        }
        return Ux.Group($"online-order-{o.OrderId}", body, head);
    }

    /// Paid → marked handed over in place; unpaid → the order loads into the
    /// taking screen for payment and the sheet closes.
    private void HandOver(OrderSummary o)
    {
        // Payment is re-checked at click time instead of reusing the flag from when the row was
        // drawn.
        if (global::Garvora.Pos.Catalog.OmniOrders.IsPaid(o))
        {
            _receipts.MarkHandedOverAsync(o);
            return;
        }
        var taking = _shell.Taking;
        // Returns quietly if the taking screen is gone by the time of the click.
        if (taking == null) return;
        taking.HandOverAfterPay(o);
        _shell.Session.ShowFlash(PosAppStrings.PosHandOverLoadedPay);
        // The sheet closes so the taking screen with the loaded order is in view.
        _shell.Close(this);
    }

    /// Refund, then open the receipts sheet.
    private async System.Threading.Tasks.Task RefundAsync(OrderSummary o)
    {
        // A false result leaves this sheet open.
        if (!await _receipts.RefundOnlineOrderAsync(o)) return;
        _shell.Close(this);
        // This sheet closes before the receipts sheet opens, so only the receipts sheet stays
        // open.
        _shell.Open(new ReceiptsView(_shell, _receipts), "receipts",
                    placement: SheetPlacement.Right, width: 600);
    }

    // ---- pure helpers (no Avalonia state) ----

    private static string Scheduled(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
                                DateTimeStyles.RoundtripKind, out var t)
            ? t.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture)
            : iso;   // non-ISO backstop: show raw
}
