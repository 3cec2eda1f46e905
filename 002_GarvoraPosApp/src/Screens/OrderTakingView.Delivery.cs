/*
 * Adds table transfer and delivery handling to the order-taking screen. Reseating builds a dialog
 * from the candidates TransferLogic returns, asks the session monitor to move the order, and on
 * success reopens it on the new table. A delivery ticket's details are edited in a modal form,
 * written back through Ctl.SetDeliveryDetails, and then quoted with a geocoder that uses the
 * cashier's language. DeliveryBlock paints this state from _ui, or falls back to saved-order
 * document buttons when the ticket is not a delivery. Sending to a courier submits the ticket
 * without kitchen or payment and then starts a new ticket.
 */
using System.Globalization;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Garvora.Core.Models;
using Garvora.Orders.Bill;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
using Avalonia.Media;
using Avalonia.Layout;

namespace Garvora.Pos.App.Screens;

/// <summary>Table transfer and delivery: phone, address, fee, pay, send courier.</summary>
public sealed partial class OrderTakingView
{
    /// <summary>Move the order to another table. Busy tables are shown but can't be picked.</summary>
    internal async Task OpenReseatAsync()
    {
        // Only a saved order can be reseated; a ticket with no target order returns without any
        // message.
        var order = _ui.TargetOrder;
        if (order == null) return;

        // In draft mode, lines that are still unsent block the move, and a flash is shown instead
        // of the dialog.
        if (_ui.DraftMode && _ui.Lines.Count > 0)
        {
            Session.ShowFlash(PosAppStrings.ServiceGuestPayUnsent);
            return;
        }

        // The name shown prefers QrCodeName, then falls back to the raw QrCode, then to an empty
        // string when both are missing.
        var table = string.IsNullOrWhiteSpace(order.QrCodeName) ? (order.QrCode ?? "") : order.QrCodeName;
        var cands = TransferLogic.Candidates(order, _ui.AvailableTables, Session.Monitor.Orders.Orders);
        TransferCandidate? picked = null;

        // Declared before the buttons so their click handlers can close it; it is only assigned
        // after they are built, hence the null-conditional call.
        GarvoraDialog? dlg = null;
        var col = new StackPanel { MinWidth = 380 };
        col.Children.Add(Ux.Muted(PosAppStrings.BillTransferFrom(table)));

        // With no candidates a notice is added, but the empty free-table grid is still appended
        // below it.
        if (cands.Count == 0)
            col.Children.Add(Ux.Group("transfer-none", Ux.Text(PosAppStrings.BillTransferNone, "Garvora.Text.Body", null, muted: true), PosAppStrings.BillTransferNone));

        var free = cands.Where(c => !c.Busy).ToList();
        var busy = cands.Where(c => c.Busy).ToList();

        if (free.Count > 0)
            col.Children.Add(Ux.Section(PosAppStrings.BillTransferFree));
        var grid = new WrapPanel();
        foreach (var c in free)
        {
            var t = c;
            // A pick is recorded in picked and the dialog is closed; the dialog's return value is
            // never read, so picked alone decides what happens next.
            var b = Ux.Button(t.Name, Ux.Id($"transfer-table-{t.CodeId}"), () => { picked = t; dlg?.RequestClose(true); });
            b.Margin = new(0, 0, 6, 6);
            b.MinWidth = 88; b.MinHeight = 48;
            grid.Children.Add(b);
        }

        col.Children.Add(grid);
        if (busy.Count > 0)
        {
            col.Children.Add(Ux.Section(PosAppStrings.BillTransferBusy));
            col.Children.Add(Ux.Caption(PosAppStrings.BillTransferBusyHint));
            var grid2 = new WrapPanel();
            foreach (var c in busy)
            {
                // Busy tables are disabled buttons with a no-op action, shown only so the cashier
                // sees why they are absent from the free list.
                var b = Ux.Button(c.Name, Ux.Id($"transfer-busy-{c.CodeId}"), () => { }, ButtonKind.Normal, false);
                b.Margin = new(0, 0, 6, 6);
                b.MinWidth = 88; grid2.Children.Add(b);
            }

            col.Children.Add(grid2);
        }

        // Only one button is shown, labelled cancel, so closing the dialog any way but a table tap
        // leaves picked null.
        dlg = new GarvoraDialog { Title = PosAppStrings.BillTransferTitle(order.OrderNumber), Content = new ScrollViewer { Content = col, MaxHeight = 520, VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto }, ShowSecondary = false, PrimaryText = PosAppStrings.PosCancel, PrimaryTestId = Ux.Id("transfer-cancel"), SecondaryTestId = Ux.Id("transfer-cancel") }
            .TestId("transfer-table-sheet");
        await GarvoraDialogs.ShowAsync(this, dlg);

        // A null picked means the dialog was closed without choosing a table, so nothing is moved.
        if (picked is not { } target) return;

        var unconfirmed = PosAppStrings.BillTransferUnconfirmed(order.OrderNumber, target.Name);
        var done = PosAppStrings.BillTransferDone(target.Name);
        var result = await Session.Monitor.TransferOrderToTableAsync(order, target.CodeId, target.Name, unconfirmed, done);
        if (!result.Success)
        {
            // On failure, TableTransfer.Block is checked locally; if it names a reason, the text
            // comes from the key "Bill" plus BlockKey(reason), otherwise from the monitor's error,
            // or from the unconfirmed text when that error is null.
            Session.ShowFlash(TableTransfer.Block(order, target.CodeId, order.LocationId) is { } reason
                ? PosAppStrings.Table.Get("Bill" + TransferLogic.BlockKey(reason))
                : result.Error ?? unconfirmed);
            return;
        }

        Session.ShowFlash(done);
        // Reopens a copy of the order with QrCode and QrCodeName set to the target table.
        _taking.OpenOrder(order with { QrCode = target.CodeId, QrCodeName = target.Name });
    }

    /// <summary>
    /// Resolved again on every access from the current session locale.
    /// </summary>
    private PosDeliveryTexts DlTexts => PosDeliveryTexts.ForLocale(Session.Locale);

    /// <summary>Geocoder that asks in the cashier's language.</summary>
    internal static Func<string, System.Threading.CancellationToken, Task<string?>> DeliveryGeocoder(string? locale) =>
        PosGeocoder.HttpGet(GeoHttp, string.IsNullOrWhiteSpace(locale) ? "en" : locale.Split('-', '_')[0]);

    /// <summary>Quote the delivery fee when due. Force skips the due check.</summary>
    private async Task QuoteDeliveryIfDueAsync(bool force = false)
    {
        // Without force, the controller decides from the live taking state whether a quote is due;
        // the Calc button passes force.
        if (!force && !PosOrderController.DeliveryQuoteDue(Ctl.Taking.Value)) return;
        // Renders once after the quote starts and again after it finishes, so both the in-progress
        // state and the result get painted.
        var run = Ctl.QuoteDeliveryAsync(DeliveryGeocoder(Session.Locale), Session.Life);
        QueueRender();
        await run;
        QueueRender();
    }

    private string DeliveryFeeLine()
    {
        var texts = DlTexts;
        // The zone, distance and ETA badge is left out while the quote is stale.
        var badge = _ui.DeliveryStale ? "" : PosDeliveryQuote.Badge(_ui.DeliveryQuote, texts.ZoneLabel, texts.DistanceKm, texts.EtaMinutes);
        // A price is shown only when a manual fee or a cart fee exists, and the amount shown is
        // DeliveryFeeAmount; otherwise the fee shows an em dash.
        var fee = _ui.Delivery?.ManualFee is not null || _ui.DeliveryFeeForCart is not null
            ? Ux.Price(_ui.DeliveryFeeAmount, _ui.Currency)
            : "—";
        // Empty parts are dropped, so a stale quote gives just "Fee: 4.50" and a fresh one gives
        // "Fee: 4.50 · badge".
        return string.Join(" · ", new[] { texts.Fee + ": " + fee, badge }.Where(x => x.Length > 0));
    }

    private void DeliveryNotices(StackPanel col)
    {
        var texts = DlTexts;
        if (_ui.Delivery is { Geocoding: true })
            col.Children.Add(Ux.Caption("🧮 " + texts.Calc + "…"));
        if (_ui.DeliveryStale)
            col.Children.Add(Ux.Banner(texts.Stale, BannerTone.Warning, Ux.Id("pos-delivery-stale")));
        if (_ui.Delivery is { GeocodeMissed: true })
            col.Children.Add(Ux.Banner(texts.NotFound, BannerTone.Warning, Ux.Id("pos-delivery-not-found")));

        var notices = _ui.DeliveryNotices;
        if (notices.OutsideZone)
            col.Children.Add(Ux.Banner(texts.OutsideZone, BannerTone.Warning, Ux.Id("pos-delivery-outside-zone")));
        // The {amount} placeholder in the minimum-order text is replaced, with an ordinal match,
        // by the formatted minimum.
        if (notices.BelowMinOrder is { } min)
            col.Children.Add(Ux.Banner(texts.BelowMinOrder.Replace("{amount}", Ux.Price(min, _ui.Currency), StringComparison.Ordinal), BannerTone.Warning, Ux.Id("pos-delivery-below-min")));
        if (notices.FreeByThreshold is { } free)
            col.Children.Add(Ux.Banner($"✓ {texts.FreeByThreshold} ({Ux.Price(free, _ui.Currency)}+)", BannerTone.Success, Ux.Id("pos-delivery-free")));
    }

    /// <summary>
    /// Any method other than the two named ones, "cash" included, gets the cash label.
    /// </summary>
    private string DeliveryPayLabel(string method) => method switch
    {
        "card-on-delivery" => DlTexts.PayCardOnDelivery,
        "online" => DlTexts.PayOnline,
        _ => DlTexts.PayCash,
    };

    /// <summary>Delivery slip button for a saved order, when the slip is switched on.</summary>
    private Control? SavedDeliverySlip()
    {
        var order = _ui.TargetOrder;
        // Returns null when there is no saved order or the slip is off for this order.
        if (order == null || !PosPaperDocs.DeliverySlipOn(Session, order)) return null;
        // The print task is started and discarded; the click handler does not await it.
        var slip = Ux.Button(PosPaperDocs.Label("delivery.slip"), Ux.Id("pos-delivery-slip"), () => _ = PosPaperDocs.DeliverySlipAsync(Session, order),
            ButtonKind.Tonal);
        slip.HorizontalAlignment = HorizontalAlignment.Left;
        slip.Margin = new(0, 4, 0, 6);
        return slip;
    }

    /// <summary>Slip plus whole-order menu on a saved order, wherever there's no edit block. Just the slip when there's no menu.</summary>
    private Control? SavedOrderDocs()
    {
        var slip = SavedDeliverySlip();
        // The menu is only built for a saved order, and MenuButton itself may return null.
        var menu = _ui.TargetOrder is { } order ? PrintDocsWholeOrder.MenuButton(_shell, order) : null;
        if (menu == null) return slip;
        // The 8-unit left gap is applied only when a slip sits before the menu.
        menu.Margin = new(slip == null ? 0 : 8, 4, 0, 6);
        if (slip == null) return menu;
        var row = new WrapPanel();
        row.Children.Add(slip);
        row.Children.Add(menu);
        return row;
    }

    /// <summary>Delivery editor under the lines.</summary>
    private Control? DeliveryBlock()
    {
        // A ticket that is not a delivery, or a delivery without details, gets the saved-order
        // document buttons instead, which may be null.
        if (!_ui.IsDeliveryTicket || _ui.Delivery is not { } d) return SavedOrderDocs();
        var texts = DlTexts;

        var col = Ux.Column(2, Ux.Text("🛵 " + texts.Title, "Garvora.Text.Body", null, bold: true));
        // Joins the name and the masked phone, skipping blanks; with only a name it shows just the
        // name.
        var who = string.Join(" · ", new[] { _ui.Customer?.Name, _ui.Customer is { } customer ? PosCustomer.Mask(customer.Phone) : null }
            .Where(s => !string.IsNullOrWhiteSpace(s)));
        if (who.Length > 0)
            col.Children.Add(Ux.Caption(who));
        // An empty address shows the address label followed by a dash.
        var addr = Ux.Text(string.IsNullOrWhiteSpace(d.Address) ? texts.AddressLabel + ": —" : d.Address, "Garvora.Text.Body", null);
        addr.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(addr);
        if (d.Notes is { Length: > 0 } notes)
        {
            var n = Ux.Caption(notes);
            n.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(n);
        }
        col.Children.Add(Ux.Caption(texts.PayLabel + ": " + DeliveryPayLabel(d.PayMethod)));
        var quote = Ux.Text(DeliveryFeeLine(), "Garvora.Text.Body", null);
        quote.TextWrapping = TextWrapping.Wrap;
        col.Children.Add(Ux.Group("pos-delivery-quote", quote, texts.Fee));
        DeliveryNotices(col);
        if (!_ui.DeliveryValid)
            col.Children.Add(Ux.Banner(texts.DetailsRequired, BannerTone.Warning, Ux.Id("pos-delivery-required")));
        var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(Ux.Button(texts.Edit, Ux.Id("pos-delivery-edit"), () => _ = EditDeliveryAsync(),
            ButtonKind.Tonal, !_ui.Submitting));
        // Calc is enabled only when the ticket is not submitting, no geocoding is running, and the
        // address has non-whitespace text.
        if (_ui.DeliveryCanQuote)
            actions.Children.Add(Ux.Button("🧮 " + texts.Calc, Ux.Id("pos-delivery-calc"), () => _ = QuoteDeliveryIfDueAsync(force: true), enabled: !_ui.Submitting && d is { Geocoding: false } && d.Address.Trim().Length > 0));
        // Recalc is offered when a manual fee and a cart fee differ by more than 0.004 and the
        // quote is not stale; for example, manual 5.00 against a cart fee of 4.50 shows "↺ …
        // (4.50)" and restores the cart fee.
        if (d.ManualFee is { } mine && _ui.DeliveryFeeForCart is { } sheets && !_ui.DeliveryStale && Math.Abs(sheets - mine) > 0.004)
            actions.Children.Add(Ux.Button(
                $"↺ {texts.FeeRecalc} ({Ux.Price(sheets, _ui.Currency)})",
                Ux.Id("pos-delivery-recalc"),
                () => { Ctl.RecalcDeliveryFee(); QueueRender(); },
                enabled: !_ui.Submitting));
        // Spacing is set once after all the buttons are added, overriding any margin they had.
        foreach (var child in actions.Children.OfType<Control>()) child.Margin = new Thickness(0, 0, 6, 4);
        col.Children.Add(actions);

        var block = new Border { Child = col, Margin = new Thickness(0, 4, 0, 6) };
        block.Pos("Pos.Banner.Info");
        return Ux.Group("pos-delivery-section", block, texts.Title);
    }

    /// <summary>Pick takeaway or delivery for a new ticket. Hidden on edit.</summary>
    private Control? DeliveryTypeChip()
    {
        // Hidden when editing a saved order, or when the location's delivery config is missing or
        // not enabled.
        if (_ui.TargetOrder != null || _ui.Location?.DeliveryConfig?.Delivery is not { Enabled: true })
            return null;
        var chip = Ux.Chip(PosAppStrings.OrderTypeDelivery, _ui.IsDeliveryTicket, Ux.Id("pos-order-type-delivery"), () =>
        {
            // Checks the controller state at click time; tapping the chip while it is already on
            // does nothing and never switches back.
            if (!Ctl.Taking.Value.IsDeliveryTicket)
            {
                // If the controller refuses to start a delivery ticket, nothing re-renders and the
                // form is not opened.
                if (!Ctl.StartDeliveryTicket(null, null)) return;
                QueueRender();
                _ = EditDeliveryAsync();
            }
        });
        chip.MinHeight = 48;
        chip.IsEnabled = !_ui.Submitting;
        return chip;
    }

    /// <summary>Detail form: name, phone, address, notes, fee, pay method.</summary>
    private async Task EditDeliveryAsync()
    {
        // Reads the live controller state rather than _ui, because the chip calls this straight
        // after StartDeliveryTicket, before any render.
        var ui = Ctl.Taking.Value;
        if (!ui.IsDeliveryTicket || ui.Delivery is not { } d) return;
        var texts = DlTexts;
        var name = Ux.Input(Ux.Id("pos-customer-name"), texts.NamePlaceholder, ui.Customer?.Name ?? "", maxLength: 80);
        var phone = Ux.Input(Ux.Id("pos-customer-phone"), texts.PhoneLabel, ui.Customer?.Phone ?? "", maxLength: 20);
        var address = Ux.Input(Ux.Id("pos-delivery-address"), texts.AddressPlaceholder, d.Address, maxLength: 300);
        address.TextWrapping = TextWrapping.Wrap;
        address.AcceptsReturn = false;
        var notes = Ux.Input(Ux.Id("pos-delivery-notes"), texts.NotesPlaceholder, d.Notes ?? "", maxLength: 300);
        // Prefills the fee with the manual fee, else the cart fee, formatted by FeeField; the
        // field is empty when neither exists.
        var feeText = (d.ManualFee ?? ui.DeliveryFeeForCart) is { } current ? FeeField(current) : "";
        var fee = Ux.Input(Ux.Id("pos-delivery-fee"), texts.FeeLabel, feeText, numeric: true, maxLength: 12);
        // A local copy that the chips change; it only reaches the controller on save.
        string pay = d.PayMethod;
        var payHost = new ContentControl { IsTabStop = false, Focusable = false };
        // Rebuilds the whole chip group on each pick so the selected mark moves to the new choice.
        void PaintPay()
        {
            payHost.Content = Ux.Chips(new[]
        {
            new ChipSpec("💵 " + texts.PayCash, pay == "cash", Ux.Id("pos-delivery-pay-cash"), () => { pay = "cash"; PaintPay(); }),
            new ChipSpec("💳 " + texts.PayCardOnDelivery, pay == "card-on-delivery", Ux.Id("pos-delivery-pay-card"), () => { pay = "card-on-delivery"; PaintPay(); }),
            new ChipSpec("🅿 " + texts.PayOnline, pay == "online", Ux.Id("pos-delivery-pay-online"), () => { pay = "online"; PaintPay(); }),
        });
        }
        PaintPay();
        var body = Ux.Column(4, Ux.Labeled(texts.NameLabel, name), Ux.Labeled(texts.PhoneLabel, phone), Ux.Labeled(texts.AddressLabel, address), Ux.Labeled(texts.NotesPlaceholder, notes), Ux.Labeled(texts.FeeLabel, fee), Ux.Labeled(texts.PayLabel, payHost));
        var dlg = new GarvoraDialog
        {
            Title = "🛵 " + texts.Title, Content = Scrolled(body, 520),
            PrimaryText = texts.Save, SecondaryText = texts.Cancel, PrimaryTestId = Ux.Id("pos-delivery-save"), SecondaryTestId = Ux.Id("pos-delivery-cancel")
        }.TestId("pos-delivery-sheet");
        // Cancel or dismiss returns with nothing changed and no quote requested.
        if (!await GarvoraDialogs.ShowAsync(this, dlg)) return;
        // The last argument is true only when the trimmed fee text differs from the prefilled
        // text; leaving "4.5" as it was passes false.
        Ctl.SetDeliveryDetails(name.Text ?? "", phone.Text ?? "", address.Text ?? "", notes.Text ?? "", pay, fee.Text ?? "", (fee.Text ?? "").Trim() != feeText);
        QueueRender();
        // After saving, a quote is requested only if the controller says one is due.
        await QuoteDeliveryIfDueAsync(force: false);
    }

    /// <summary>
    /// Zero, negatives and NaN all give "0", since !(fee &gt; 0) holds for NaN; otherwise up to two
    /// invariant decimals, so 4.5 gives "4.5" and 3.456 gives "3.46".
    /// </summary>
    private static string FeeField(double fee) =>
        !(fee > 0) ? "0" : fee.ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>Submit the ticket, flash it sent and start a new ticket.</summary>
    private async Task SendToCourierAsync()
    {
        // Invalid details stop the send and show the required-details flash.
        if (!_ui.DeliveryValid)
        {
            Session.ShowFlash(DlTexts.DetailsRequired);
            return;
        }

        // Submits without sending to the kitchen or taking payment; a null OrderId returns early,
        // leaving the ticket as it is.
        var done = await Ctl.SubmitTicketAsync(Session.Life, sendKitchen: false, pay: false);
        if (done.OrderId == null) return;
        Session.ShowFlash(DlTexts.SentToCourier);
        _taking.NewTicket();
    }
    private PosTicketDockTexts DockTexts => PosTicketDockTexts.For(Session.Locale);

    /// <summary>
    /// Ids other than the four listed give null.
    /// </summary>
    private string? DockCommandLabel(string id) => id switch
    {
        "sendKitchen" => "🔥 " + PosAppStrings.PosSendToKitchen,
        "billQr" => "📲 " + DockTexts.BillQr,
        "payCash" => "💵 " + PosAppStrings.PosPaymentCash,
        "payCard" => "💳 " + DockTexts.PayCard,
        _ => null,
    };
}
