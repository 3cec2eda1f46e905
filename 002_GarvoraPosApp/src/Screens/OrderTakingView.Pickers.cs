/*
 * Nested helper classes for the order-taking screen's pickers, sheets and coupon box. Each holds
 * the state of one popup or inline widget and calls back into the owning view's controller, shell
 * and session. The coupon helper shows either the applied coupon with a remove button or an input
 * with an apply button, and a checking flag keeps its async apply and remove calls from
 * overlapping. Table picking builds a floor model from hall state and open bills, and refreshes on
 * the UI thread while attached. The guest count, guest language, delivery payment and appointment
 * pickers rebuild their content when a choice changes; the guest sheets close through the shell
 * when a choice is made.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.State;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Hall;
using Garvora.Pos.Scan;
using Garvora.Pos.Service.Appointments;
using Garvora.Pos.Service.Parcels;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    private sealed partial class ReasonChip
    {
        internal void toggle()
        {
            // Tapping the chip that already matches the trimmed reason text clears the reason;
            // tapping any other chip replaces the text with its label.
            owner.reasonInput.Text = (owner.reasonInput.Text ?? "").Trim() == label ? "" : label;
            owner.repaint();
        }
    }

    /// <summary>
    /// Fields must be set before render is called: host is the ContentControl that gets rebuilt,
    /// and code, result and checking keep the widget's state between renders.
    /// </summary>
    private sealed class CouponController(OrderTakingView v)
    {
        public string code;
        public bool checking;
        public PosCouponResult? result;
        public PosCouponTexts ct;
        public ContentControl? host;

        public void render(bool focus = false)
        {
            // This local host is the current taking state and hides the host field, so the target
            // control is reached as this.host.
            var host = v.Ctl.Taking.Value;
            var col = new StackPanel();
            if (host.Coupon is { } applied)
            {
                // The " · CODE" suffix appears only for a non-empty code, so an applied coupon
                // with an empty code shows only the label.
                var lbl = applied.Code.Length > 0 ? $" · {applied.Code}" : "";
                col.Children.Add(Ux.Split(
                    Ux.Text($"{ct.Label}{lbl}", "Garvora.Text.Body"),
                    Ux.Text($"−{Ux.Price(host.CouponOrderAmount, host.Currency)}", "Garvora.Text.Body", bold: true)));
                // Remove stays disabled while an apply or remove is running or the order is being
                // submitted.
                var remove = Ux.Button($"✕ {ct.Remove}{lbl}", Ux.Id("pos-remove-coupon"),
                    () => _ = removeAsync(), ButtonKind.Danger, !checking && !host.Submitting);
                remove.Margin = new Thickness(0, 6, 0, 0);
                col.Children.Add(remove);
                this.host!.Content = col;
                return;
            }

            var input = Ux.Input(Ux.Id("pos-coupon-input"), ct.Placeholder, code);
            // While checking, the button text becomes "…". Apply is enabled only when
            // PosCoupon.Normalize accepts the typed code.
            var apply = Ux.Button(checking ? "…" : ct.Apply, Ux.Id("pos-coupon-apply"), () => _ = applyAsync(),
                enabled: !checking && !host.Submitting
                    && PosCoupon.Normalize(code) is not null);
            apply.Margin = new Thickness(8, 0, 0, 0);
            var note = new ContentControl { IsTabStop = false, Focusable = false };
            // The note shows a banner for the last failed result. An Applied or null result shows
            // nothing.
            note.Content = result switch
            {
                PosCouponResult.Invalid inv => Ux.Banner(ct.ReasonText(inv.Reason), BannerTone.Error,
                    Ux.Id("pos-coupon-error")),
                PosCouponResult.Unavailable => Ux.Banner("⚠️ " + ct.Unavailable, BannerTone.Warning,
                    Ux.Id("pos-coupon-unavailable")),
                _ => null,
            };
            // The raw == code check skips events where the text already matches the stored code. A
            // real edit drops the stale result and its banner and updates only the apply button,
            // so the input is not rebuilt and keeps its focus.
            input.TextChanged += (_, _) =>
            {
                var raw = input.Text ?? "";
                if (raw == code) return;
                code = raw;
                result = null;
                note.Content = null;
                apply.IsEnabled = !checking && !v.Ctl.Taking.Value.Submitting
                    && PosCoupon.Normalize(code) is not null;
            };
            // Tunnel routing lets this handler see Return before the TextBox does. Marking the
            // event handled stops any further processing of that key.
            input.AddHandler(InputElement.KeyDownEvent, (_, e) =>
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                _ = applyAsync();
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
            col.Children.Add(Ux.Labeled(ct.Placeholder, Ux.Split(input, apply)));
            col.Children.Add(note);
            this.host!.Content = col;
            if (focus) input.Focus();
        }

        /// <summary>
        /// The re-render right after setting checking disables both buttons and shows "…". After
        /// the await, an applied code clears the input; otherwise focus returns to the input so the
        /// code can be corrected. QueueRender then updates the rest of the view, such as totals.
        /// </summary>
        private async System.Threading.Tasks.Task applyAsync()
        {
            if (checking || PosCoupon.Normalize(code) is null) return;
            checking = true;
            result = null;
            render();
            var outcome = await v.Ctl.ApplyCouponCodeAsync(code);
            result = outcome;
            checking = false;
            if (outcome is PosCouponResult.Applied) code = "";
            render(focus: outcome is not PosCouponResult.Applied);
            v.QueueRender();
        }

        /// <summary>
        /// A non-null value from RemoveCouponAsync is a message, and it is shown as a flash once
        /// the remove finishes.
        /// </summary>
        private async System.Threading.Tasks.Task removeAsync()
        {
            if (checking) return;
            checking = true;
            render();
            var fallback = await v.Ctl.RemoveCouponAsync();
            checking = false;
            result = null;
            if (fallback is not null) v.Session.ShowFlash(fallback);
            render();
            v.QueueRender();
        }
    }

    private sealed class SaleInputDialog
    {
        public TextBox input;
        public GarvoraDialog? dlg;
        public ContentControl? invalid;
        public PosSaleTexts st;

        /// <summary>
        /// Selecting all text on load means the first keystroke replaces the prefilled value.
        /// </summary>
        public void onLoaded(object? sender, RoutedEventArgs e)
        {
            input.Focus();
            input.SelectAll();
        }
    }

    /// <summary>
    /// pay holds the selected option. Each option rebuilds the whole segmented control when
    /// clicked, so its selected mark follows pay.
    /// </summary>
    private sealed class DeliveryPayPicker(OrderTakingView v)
    {
        public ContentControl payHost;
        public PosDeliveryTexts t;
        public string pay;

        public void render() =>
            payHost.Content = Ux.Segmented(Ux.Id("pos-delivery-pay"), t.PayLabel,
                [.. PosDeliveryPay.All.Select(option)]);

        /// <summary>
        /// Each tuple holds the display label, whether this option is the current one, and the
        /// click action.
        /// </summary>
        private (string, bool, Action) option(string m) =>
            (v.DeliveryPayLabel(m), m == pay, () =>
            {
                pay = m;
                render();
            });
    }

    private sealed class TablePickHost(OrderTakingView v)
    {
        public HallPanelController hall;
        public TablePickView view;

        public IReadOnlyList<OrderSummary> openBills() => v.Ctl.OpenBills(v._ui.Location?.Id);

        public PosTableFloorModel floor()
        {
            var state = hall.State.Value;
            // Floorplan and reservations are used only when the hall state belongs to the current
            // location. Otherwise null and an empty list are passed, so another location's layout
            // never mixes into this floor.
            var sameLocation = state.LocationId == v._ui.Location?.Id;
            return PosTableFloor.Build(
                sameLocation ? state.Floorplan : null,
                v._ui.AvailableTables,
                openBills(),
                sameLocation ? state.Reservations : Array.Empty<Reservation>(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                v._ui.Table?.Id,
                null);
        }

        public string price(double value) => Ux.Price(value, v._ui.Currency);

        public int lineCount() => v._ui.Lines.Count;

        public bool hasTarget() => v._ui.TargetOrder is not null;

        public string? tableId() => v._ui.Table?.Id;

        /// <summary>
        /// A null pick clears the table. A busy table opens its existing order instead of selecting
        /// it. Any other pick selects the table.
        /// </summary>
        public void onPick(PosTablePick? pick)
        {
            if (pick is null)
            {
                v.Ctl.SelectTable(null);
                return;
            }
            if (pick.Kind == PosTablePickKind.Busy)
            {
                v._taking.OpenOrder(pick.Busy);
                return;
            }
            v.Ctl.SelectTable(pick.Table);
        }

        public void close() => v._shell.Close(view);

        /// <summary>
        /// Hall and order events may arrive off the UI thread, so Refresh is posted to the
        /// dispatcher.
        /// </summary>
        private void onHall(HallPanelUiState _) => Dispatcher.UIThread.Post(() => view.Refresh());

        private void onOrders(OrdersUi _) => Dispatcher.UIThread.Post(() => view.Refresh());

        /// <summary>
        /// Subscribing on attach and unsubscribing on detach limits refreshes to the time the
        /// picker is in the visual tree.
        /// </summary>
        public void attached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            hall.State.Changed += onHall;
            v.Session.Monitor.OrdersChanged += onOrders;
        }

        public void detached(object? sender, VisualTreeAttachmentEventArgs e)
        {
            hall.State.Changed -= onHall;
            v.Session.Monitor.OrdersChanged -= onOrders;
        }
    }

    private sealed class GuestCountSheet(OrderTakingView v)
    {
        public TextBox input;
        public Control sheet;

        /// <summary>
        /// NumberStyles.None rejects signs, spaces and separators. Empty, non-numeric or
        /// out-of-range text gives null, which the GuestDraft helpers receive as is.
        /// </summary>
        public int? draft() =>
            int.TryParse(input.Text, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;

        public void setDraft(int n) => input.Text = n.ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Commit applies the count and closes the sheet in one step. The presets and confirm both
        /// end here.
        /// </summary>
        public void commit(int n)
        {
            v.Ctl.SetGuests(n);
            v._shell.Close(sheet);
        }

        public void minus() => setDraft(PosTicketWeb.GuestDraftMinus(draft()));

        public void plus() => setDraft(PosTicketWeb.GuestDraftPlus(draft()));

        public void confirm() => commit(PosTicketWeb.GuestDraftCommit(draft()));

        public void close() => v._shell.Close(sheet);
    }

    /// <summary>
    /// A preset button commits its fixed count at once, without going through the draft text.
    /// </summary>
    private sealed class GuestPreset(GuestCountSheet sheet)
    {
        public int count;

        public void pick() => sheet.commit(count);
    }

    private sealed class GuestLangSheet(OrderTakingView v)
    {
        public string picked;
        public Control sheet;
        public string orderId;
        public StackPanel list;

        public void option(string value, string label, string testId)
        {
            var on = value == picked;
            // The sheet closes first. Choosing the language that is already picked changes
            // nothing. Any other choice stores it for orderId, refreshes the checkout display when
            // the checkout is a PosCheckout, and re-renders the ticket.
            var btn = Ux.Button(on ? label + "  ✓" : label, Ux.Id(testId), () =>
            {
                v._shell.Close(sheet);
                if (on) return;
                v.Ctl.GuestLang.SetPicked(orderId, value);
                (v._shell.Checkout as PosCheckout)?.Host.RefreshDisplay();
                v.RenderTicket();
            }, on ? ButtonKind.Primary : ButtonKind.Normal, true);
            btn.HorizontalAlignment = HorizontalAlignment.Stretch;
            btn.HorizontalContentAlignment = HorizontalAlignment.Left;
            btn.MinHeight = 48;
            btn.Margin = new Thickness(0, 0, 0, 8);
            AutomationProperties.SetName(btn, label);
            list.Children.Add(btn);
        }

        public void close() => v._shell.Close(sheet);
    }

    private sealed class CategoryMatch
    {
        public string id;

        /// <summary>
        /// Plain string equality, so the match is case-sensitive.
        /// </summary>
        public bool matches(CdnCategory c) => c.Id == id;
    }

    private sealed partial class AppointmentPicker
    {
        public IReadOnlyList<CdnCategory> categories;
        public bool failed;
        public ContentControl body;
        public PosPaymentCommandsTexts t;
        public IReadOnlyList<Reservation>? list;
        public TimeZoneInfo zone;
        public IReadOnlyList<EmployeeEntry> staff;
        public TextBox search;
        public Reservation? picked;
        public GarvoraDialog? dlg;
        public OrderTakingView v;
        public LocationInfo loc;

        /// <summary>
        /// Turns a menu item id into a name and price hit, or null when no category has that item.
        /// </summary>
        public VisitCatalogHit? catalogHit(string id)
        {
            var item = ScanGatesBuilder.MenuItemOf(categories, id);
            if (item is null) return null;
            return new VisitCatalogHit(item.Id, item.Name, item.Price);
        }

        public void render()
        {
            // The view checks its states in order: a failed load with a retry button, then loading
            // while list is null, then empty, then the rows.
            if (failed)
            {
                body.Content = Ux.Group("pos-appointment-error", Ux.Column(8, new Control[]
                {
                    Ux.Caption(t.VisitError),
                    Ux.Button(t.Retry, "pos-appointment-retry", () => _ = ReloadAsync(), ButtonKind.Normal, true),
                }), null);
                return;
            }
            if (list is null)
            {
                body.Content = Ux.Caption(t.Loading);
                return;
            }

            // This maps row ids back to reservations for the pick. ToDictionary requires
            // reservation ids to be unique.
            var byId = list.ToDictionary(r => r.Id, StringComparer.Ordinal);
            // Only today's rows in the location's zone are listed, narrowed by the search text.
            // The service name comes from the catalog and the provider name from the staff entry
            // with a matching Sub.
            var rows = PosAppointmentCheckout.Filter(
                PosAppointmentCheckout.TodaysRows(list, DateTimeOffset.Now, zone,
                    id => catalogHit(id)?.Name,
                    sub => staff.FirstOrDefault(e => e.Sub == sub)?.Name),
                search.Text);
            if (rows.Count == 0)
            {
                body.Content = Ux.Caption(t.VisitEmpty);
                return;
            }

            var col = new StackPanel();
            foreach (var row in rows)
            {
                var meta = string.Join(" · ",
                    new[] { row.Service, row.Provider }.Where(s => !string.IsNullOrWhiteSpace(s)));
                // Example: a row at 14:30 for Ann with a service and no provider gives "14:30
                // Ann" and the service name on a second line. A done visit also gets "   ✓" and
                // the done text.
                var text = PosAppointmentCheckout.Time(row.Start, zone) + "   "
                    + (row.Name.Length > 0 ? row.Name : "—")
                    + (meta.Length > 0 ? "\n" + meta : "")
                    + (row.Done ? "   ✓ " + t.VisitDone : "");
                var id = row.Id;
                var item = Ux.Wide(Ux.ListItem(text, Ux.Id("pos-appointment-" + id), () =>
                {
                    // The chosen reservation is stored before the dialog closes with true, so the
                    // caller can read picked afterwards.
                    picked = byId.GetValueOrDefault(id);
                    dlg?.RequestClose(true);
                }, false), 2);
                item.HorizontalContentAlignment = HorizontalAlignment.Left;
                col.Children.Add(item);
            }
            body.Content = new ScrollViewer
            {
                Content = col,
                MaxHeight = 460,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
        }

        /// <summary>
        /// Each keystroke in the search box rebuilds the whole list from the loaded reservations.
        /// </summary>
        public void onSearchChanged(object? sender, TextChangedEventArgs e) => render();
    }
}
