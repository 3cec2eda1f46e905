/*
 * Builds the ticket part of the order-taking screen: the bar with the running total and the send
 * and charge buttons, and the body that lists lines, sent lines, notes, fees and totals.
 * RenderTicket picks one of two layouts. On wide screens the side panel holds a title, a scrolling
 * body and a bar docked at the bottom. On narrow screens the bar holds an openable summary, and
 * the body goes into a ticket sheet while that sheet is open. Quick-tile taps go through
 * QuickTileAsync to the controller and may open the combo dialog. Everything is rebuilt from the
 * shared `_ui` state, and the selection, sheet, undo and upsell-fold fields carry over between
 * renders.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Taking;
using Garvora.Core.Models;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service;
using static Garvora.Pos.App.Ui.Ux;
using Garvora.Pos.Service.Upsell;
using Garvora.UI.Theme;
using Line = Garvora.Orders.Taking.TicketLine;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// The checks run in order and each one ends the tap early: arrange mode, an item-info tap,
    /// then a disabled item. Only a tap that passes all three drops the selected line and starts
    /// the async apply, which is not awaited.
    /// </summary>
    void TapQuickTile(CdnMenuItem item, string tileId)
    {
        if (ArrangeTap(item)) return;
        if (ConsumeItemInfoTap(item)) return;
        if (TakingScreen.IsDisabled(item, _ui)) return;
        _selectedLineId = null;
        _ = QuickTileAsync(tileId);
    }
    async Task QuickTileAsync(string tileId)
    {
        // An armed quantity is used once and then disarmed, with a re-render to clear it. For
        // example, arming 3 sends 3 with this tap, and the next tap sends 1.
        int d = _qtyArm.Pending ?? 1;
        if (_qtyArm.Pending != null) { _qtyArm.Disarm(); QueueRender(); }
        PosQuickTileTap? tap = await Ctl.ApplyQuickTileAsync(tileId, d);
        // A null result means the controller did nothing for this tile, so there is nothing to
        // show.
        if (tap == null) return;
        // A plain item opens its options dialog and returns before any flash message or combo
        // handling.
        if (tap.Plain && tap.Item is { } plain) { Ctl.OpenItemOptions(plain); return; }
        if (tap.Message != null) Session.ShowFlash(tap.Message);
        if (tap.Action == PosQuickTileAction.Combo && tap.Item is { } combo)
        {
            var dict = await ComboConfigureView.ShowAsync(
                this, combo, tap.Previous,
                await Ctl.ComboBlocksAsync(),
                ComboName, _ui.Currency, Kit);
            // A null result means the combo dialog returned nothing, so no combo line is added.
            if (dict != null) Ctl.AddComboLine(combo, dict, tap.Quantity);
        }
    }
    /// <summary>
    /// Maps the submit kind to a label. The New label includes the count of new lines, and any kind
    /// not listed falls back to the send-to-kitchen label.
    /// </summary>
    string SubmitLabel() => TakingScreen.SubmitKindOf(_ui, ServiceMode) switch
    {
        SubmitKind.New => PosAppStrings.PosTakingSendNew(_ui.NewCount),
        SubmitKind.Charge => PosAppStrings.PosCharge,
        SubmitKind.SentToCourier => $"🛵 {DlTexts.SendToCourier}",
        _ => PosAppStrings.PosSendToKitchen,
    };
    /// <summary>
    /// Also false while a submit is in flight, so the send buttons stay disabled until it finishes.
    /// </summary>
    bool CanSubmitNow => TakingScreen.CanSubmit(_ui) && !_ui.Submitting;
    void RenderTicket()
    {
        // Order notes, birthday tracking and allergy matches are refreshed before either layout
        // builds its body.
        SyncOrderNotes();
        BirthdayTrack();
        _allergyMatches = TakingGuestAllergy.LineMatches(_ui);
        if (_wide)
        {
            _bar.Content = null;
            var title = Title(PosAppStrings.PosTicket);
            title.Margin = TicketCompactNow ? new Avalonia.Thickness(12, 4, 12, 0) : new Avalonia.Thickness(12, 10, 12, 4);
            if (WebTicketOrder) title.IsVisible = false;
            var col = new DockPanel();
            var bar = TicketBar(openable: false);
            DockPanel.SetDock(bar, Dock.Bottom);
            col.Children.Add(bar);
            DockPanel.SetDock(title, Dock.Top);
            col.Children.Add(title);
            // One scroll viewer and its border serve every render, so a redraw keeps the list
            // where it was scrolled; only the body inside is new.
            _ticketScroll ??= new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = new Border { Padding = new Avalonia.Thickness(12, 0, 12, 12) },
            };
            (_ticketScroll.Parent as Panel)?.Children.Remove(_ticketScroll);
            ((Border)_ticketScroll.Content!).Child = TicketBody(includeSubmit: false);
            // The scroll viewer was detached from its previous column just above, because an
            // Avalonia control can have only one parent. It is added last so the DockPanel lets it
            // fill the space between the title and the bar.
            col.Children.Add(_ticketScroll);
            _side.Content = col;
        }
        else
        {
            // On narrow screens the side panel is emptied. If the ticket sheet is open, its body
            // is rebuilt with its own submit buttons.
            _side.Content = null;
            _bar.Content = TicketBar(openable: true);
            _ticketSheet?.SetBody(TicketBody(includeSubmit: true));
        }
    }
    Control TicketBar(bool openable)
    {
        // The shown total is the subtotal minus the check discount, plus the service and delivery
        // fees. For example, 40 − 5 + 2 + 3 gives 40.
        var summary = Column(0, Text($"{PosAppStrings.PosTicket}: {TakingScreen.TicketCount(_ui.Lines)}", "Pos.Text.Label", null, false, false), Text(Price(_ui.Subtotal - _ui.CheckDiscountAmount + _ui.ServiceFeeAmount + _ui.DeliveryFeeAmount, _ui.Currency), "Pos.Text.Total", null, false, false));
        Control open = summary;
        // In the side panel with a screen layout the summary is replaced by an empty border. An
        // openable bar wraps the summary in a card that opens the ticket sheet.
        if (!openable && Scr.HasLayout) open = new Avalonia.Controls.Border();
        if (openable)
        {
            var card = CardButton(summary, null, PosAppStrings.PosTicket, OpenTicketSheet);
            card.IsEnabled = TakingScreen.CanOpenTicket(_ui, O.OrderNotes);
            card.Role("Pos.ListItem");
            card.Padding = new Thickness(4);
            open = card;
        }
        var cta = Button(_ui.Submitting
                ? PosAppStrings.PosTakingSending
                : SubmitLabel(),
            Id("taking-send"), Submit, Ui.ButtonKind.Critical, CanSubmitNow);
        cta.MinWidth = 180;
        if (CompactKeyHeight() is { } sendH) cta.MinHeight = sendH;
        cta.VerticalAlignment = VerticalAlignment.Center;
        var ctx = Scr.HasLayout ? CommandContext() : null;
        // Without a screen layout there is no command context, so the Legacy dock plan is used.
        var plan = ctx == null ? PosTicketDockPlan.Legacy : DockPlan(ctx);
        // The hold gesture for printing documents goes on the send button only when the plan is
        // not compact-pay and the submit kind is not Charge.
        if (!plan.CompactPay && TakingScreen.SubmitKindOf(_ui, ServiceMode) != SubmitKind.Charge)
            WirePrintDocsHold(cta, "sendKitchen", null);
        bool webDock = WebDockOn(plan, openable);
        // The dock takes one of three shapes: the web dock, a compact row with pay, or the summary
        // split against the pay and send buttons.
        Control dock = webDock ? WebDock()
            : plan.CompactPay ? DockRow(open, cta, plan, ctx)
            : Split(open, PayAndSend(cta));
        // Extras stack in the order they are added. Favorites come first for web ticket orders and
        // after the numpad and function pad otherwise. The command row is left out when the web
        // dock is shown.
        var parts = new List<Control>();
        if (openable && ComboSuggestBanner() is { } suggestBanner) parts.Add(suggestBanner);
        Control? favEarly = WebTicketOrder ? FavoriteDockRow() : null;
        if (favEarly is not null) parts.Add(favEarly);
        if (NumpadBlock("ticketBlocks") is { } tscan) parts.Add(tscan);
        if (FunctionPad("aboveTicketDock") is { } holdFunctions) parts.Add(holdFunctions);
        if (favEarly is null && FavoriteDockRow() is { } fav) parts.Add(fav);
        if (!webDock && CommandRow("ticketBar", "ticketMore", Id("pos-cmd-ticket-more")) is { } extra)
            parts.Add(extra);
        Control ctl = dock;
        // Cleared first so FitBarExtras never sizes a viewer from an earlier render when this
        // render has no extras.
        _barExtras = null;
        if (parts.Count > 0)
        {
            var extras = new ScrollViewer
            {
                Content = Column(6, parts.ToArray()),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Focusable = false,
                IsTabStop = false,
                Margin = new Thickness(0, 0, 0, 6),
            };
            _barExtras = extras;
            FitBarExtras();
            // The dock is added first and docked to the bottom, so the extras scroller, added
            // last, fills the space above it.
            var bar = new DockPanel();
            DockPanel.SetDock(dock, Dock.Bottom);
            bar.Children.Add(dock);
            bar.Children.Add(extras);
            ctl = bar;
        }
        return new Border
        {
            Child = ctl,
            Padding = TicketCompactNow && !openable ? new Avalonia.Thickness(12, 4, 12, 4) : new Avalonia.Thickness(12, 8, 12, 8),
            BorderThickness = new Avalonia.Thickness(0, 1, 0, 0),
        }.Res(Border.BorderBrushProperty, "Pos.Divider").Res(Border.BackgroundProperty, "Pos.BgSurfaceAlt");
    }
    /// Cap the folder so Send + toolbar stay pinned; never below the idle floor.
    void FitBarExtras()
    {
        // Skips the sizing until layout has given the control a height. A later call is needed
        // once a height exists.
        if (_barExtras is not { } extras || Bounds.Height <= 0) return;
        double share = _wide && TicketBeside
                ? TopMaxShareShort
                : _wide
                    ? 0.20
                    : Bounds.Height < ShortHeight ? BarExtrasShareShort : 0.35;
        // The cap is a share of the control height, never lower than BarExtrasMin. For example, a
        // wide layout 800 high, not beside, gives floor(800 × 0.20) = 160.
        extras.MaxHeight = Math.Max(BarExtrasMin, Math.Floor(Bounds.Height * share));
    }
    Control PayAndSend(Button send)
    {
        // Without a pay button the send button is returned alone. Otherwise pay sits left of send
        // with an 8-unit gap.
        if (!TakingScreen.ShowsPayButton(_ui, ServiceMode)) return send;
        var pay = Button(
            PosAppStrings.PosCharge, Id("taking-pay"), Pay, Ui.ButtonKind.Tonal,
            TakingScreen.CanPay(_ui));
        pay.Res(Avalonia.Layout.Layoutable.MinHeightProperty, "Pos.Size.Critical");
        pay.Res(TemplatedControl.FontSizeProperty, "Pos.FontSize.Title");
        if (CompactKeyHeight() is { } payH) pay.MinHeight = payH;
        pay.Margin = new Avalonia.Thickness(0, 0, 8, 0);
        pay.VerticalAlignment = VerticalAlignment.Center;
        return Row(pay, send);
    }
    void OpenTicketSheet()
    {
        // Only one sheet exists at a time, and it is never opened when the ticket cannot be
        // opened.
        if (_ticketSheet != null || !TakingScreen.CanOpenTicket(_ui, O.OrderNotes)) return;
        _ticketSheet = new TicketSheetView(this);
        _ticketSheet.SetBody(TicketBody(includeSubmit: true));
        _shell.Open(_ticketSheet, "ticket", SheetPlacement.Right, width: 520);
    }
    /// <summary>
    /// Clearing the field lets OpenTicketSheet create a new sheet and stops RenderTicket from
    /// refreshing a closed one.
    /// </summary>
    internal void TicketSheetClosed() => _ticketSheet = null;
    internal void SubmitFromSheet() => Submit();
    /// <summary>
    /// includeSubmit is true for the sheet body, which carries its own send and pay buttons. It is
    /// false for the side panel, where the bar holds those buttons.
    /// </summary>
    Control TicketBody(bool includeSubmit)
    {
        var panel = new StackPanel();
        var ticketWeb = WebTicketOrder && _ui.Lines.Count > 0 ? UpsellRow() : null;
        // The fold count is the number of upsell suggestions when the web upsell row is folded for
        // this placement, and 0 otherwise. With no row, the open flag is reset.
        _upsellFoldCount = ticketWeb is not null
                && PosTicketWeb.UpsellFolded(_ui.View.AppearanceJson, includeSubmit)
            ? _upsell!.Count : 0;
        if (ticketWeb is null) _upsellOpen = false;
        if ((WebTicketOrder
                ? TicketHeaderWeb() : TicketHeaderBlock()) is { } ticketHead)
            panel.Children.Add(ticketHead);
        if (!TicketHeaderInTicket && HeaderChipsRow() is { } chips)
            panel.Children.Add(chips);
        if (!WebTicketOrder && DeliveryBlock() is { } delivery) panel.Children.Add(delivery);
        if (_ui.DraftMode)
        {
            var draftNote = Toned(
                Text(PosAppStrings.PosTakingDraftNewBlock, "Garvora.Text.Section", null, false, true),
                "Pos.AccentText");
            panel.Children.Add(Group("pos-draft-new-block", draftNote, draftNote.Text));
        }
        // While a removed line can still be undone, a banner is shown. Undo stops the timer,
        // clears the pending undo and puts the line back at its old index.
        if (_undo is { } u)
        {
            var note = Text(PosAppStrings.PosTakingLineRemoved(u.Line.Name), "Garvora.Text.Body", null, false, true);
            note.VerticalAlignment = VerticalAlignment.Center;
            var undo = Button(
                PosAppStrings.PosTakingUndo, Id("pos-undo-remove-action"),
                () =>
                {
                    _undoTimer.Stop();
                    _undo = null;
                    Ctl.RestoreLine(u.Line, u.Index);
                }, Ui.ButtonKind.Normal);
            var banner = new Avalonia.Controls.Border { Child = Split(note, undo), Margin = new Avalonia.Thickness(0, 4, 0, 4) };
            PosStyleExtensions.Pos(banner, "Pos.Banner.Info");
            Toned(note, "Pos.InfoText");
            panel.Children.Add(Group("pos-undo-remove", banner, note.Text));
        }
        if (!includeSubmit && ComboSuggestBanner() is { } suggest) panel.Children.Add(suggest);
        // The web upsell row shows when it is not folded or when it has been opened.
        if (ticketWeb is { } upWeb && (_upsellFoldCount == 0 || _upsellOpen)) panel.Children.Add(upWeb);
        var canSubmit = CanSubmitNow;
        bool webFlow = !includeSubmit && WebDockNow;
        // With no current lines the body shows either the empty message or the sent lines. A
        // submit button appears here only for a draft in the sheet that can be submitted.
        if (_ui.Lines.Count == 0)
        {
            if (_ui.SentLines.Count == 0) panel.Children.Add(WebTicketOrder ? EmptyTicketWeb()
                : Muted(PosAppStrings.PosTicketEmpty));
            else panel.Children.Add(SentBlock());
            if (WebTicketOrder && DeliveryBlock() is { } deliveryWeb) panel.Children.Add(deliveryWeb);
            if (WebTicketOrder && HandoffBlock() is { } serviceWeb) panel.Children.Add(serviceWeb);
            if (GuestAllergyBlock() is { } guestAllergy) panel.Children.Add(guestAllergy);
            if (WebTicketOrder && TicketExtrasWeb() is { } extrasWeb) panel.Children.Add(extrasWeb);
            else if (!WebTicketOrder && OrderNotesOn) panel.Children.Add(OrderNotesField());
            if (!WebTicketOrder && HandoffBlock() is { } service) panel.Children.Add(service);
            if (_ui.DraftMode && canSubmit && includeSubmit)
                panel.Children.Add(
                    Button(SubmitLabel(), null, Submit, Ui.ButtonKind.Primary, true).Wide(0));
        }
        else
        {
            // Only the selected line is rendered in edit mode.
            var editId = SelectedLine()?.LineId;
            foreach (var line in SortedLines())
                panel.Children.Add(LineRow(line, line.LineId == editId));
            if (!WebTicketOrder && UpsellRow() is { } upsell) panel.Children.Add(upsell);
            if (_ui.SentLines.Count > 0) panel.Children.Add(SentBlock());
            if (WebTicketOrder && DeliveryBlock() is { } deliveryWeb) panel.Children.Add(deliveryWeb);
            if (WebTicketOrder && HandoffBlock() is { } serviceWeb) panel.Children.Add(serviceWeb);
            if (GuestAllergyBlock() is { } guestAllergy) panel.Children.Add(guestAllergy);
            if (WebTicketOrder && TicketExtrasWeb() is { } extrasWeb) panel.Children.Add(extrasWeb);
            else if (!WebTicketOrder && OrderNotesOn) panel.Children.Add(OrderNotesField());
            if (TipsBlock() is { } tips) panel.Children.Add(tips);
            if (!WebTicketOrder && HandoffBlock() is { } service) panel.Children.Add(service);
            // In the web-dock flow, the charge rows and the total row are left out of the body.
            if (!webFlow) ChargeRows(panel);
            var itemsSum = _ui.Subtotal;
            double discountedSubtotal = itemsSum - _ui.CheckDiscountAmount;
            // Same total as the bar. For example, items 40, discount 5, service 2 and delivery 3
            // give 40.
            double subtotal = discountedSubtotal + _ui.ServiceFeeAmount + _ui.DeliveryFeeAmount;
            var total = Text(PosAppStrings.PosTotal, "Pos.Text.Body", null, true, true);
            total.VerticalAlignment = VerticalAlignment.Bottom;
            var totalRow = Split(total, Text(Price(subtotal, _ui.Currency), "Pos.Text.Total", null, false, false));
            totalRow.Margin = new Thickness(0, 12, 0, 0);
            if (!webFlow) panel.Children.Add(totalRow);
            // The cash price is computed from the discounted subtotal. Only the service fee is
            // added back, not the delivery fee, and the row appears only when CashPrice returns a
            // value.
            if (TakingScreen.CashPrice(discountedSubtotal, _ui.Location?.CashDiscountPercent ?? 0) is { } cash)
                panel.Children.Add(Split(Muted(PosAppStrings.PosCashPrice),
                    Muted(Price(cash + _ui.ServiceFeeAmount, _ui.Currency))));
            if (includeSubmit)
            {
                var send = Button(SubmitLabel(), null, Submit, Ui.ButtonKind.Critical, canSubmit).Wide(0);
                send.Margin = new Thickness(0, 12, 0, 0);
                panel.Children.Add(send);
                if (TakingScreen.ShowsPayButton(_ui, ServiceMode))
                {
                    var pay = Button(PosAppStrings.PosCharge, null, Pay, Ui.ButtonKind.Tonal, TakingScreen.CanPay(_ui)).Wide(0);
                    pay.Margin = new Avalonia.Thickness(0, 6, 0, 0);
                    panel.Children.Add(pay);
                }
            }
        }
        // The discard button appears only when the option is on, the ticket has lines and there is
        // no screen layout. Its delete call is started without being awaited.
        if (O.DiscardTicket && _ui.Lines.Count > 0 && !Scr.HasLayout)
        {
            var discard = Button(
                    PosAppStrings.PosTakingDraftDeleteAction, Id("pos-draft-delete"),
                    () => _ = DiscardAsync(), Ui.ButtonKind.Danger)
                .Wide(0);
            discard.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            panel.Children.Add(discard);
        }
        return panel;
    }
}
