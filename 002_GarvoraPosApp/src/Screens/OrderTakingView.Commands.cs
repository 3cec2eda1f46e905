/*
 * Handles the order-taking screen's commands: a command id is routed to the shell, a model or a
 * local workflow, and the command bar rows are built. RunCommandNow is the dispatcher. Many
 * branches start an async workflow without awaiting it, so the switch returns before that workflow
 * ends. The dialog workflows (new order, repeat round, guest bill, guest pay, data refresh) share
 * the session flash message and the open ticket sheet, which most actions close before they open
 * their own UI. CommandRow turns the commands of a bar zone and a "more" zone into a PosFitRow,
 * shrinking each button to fit the zone and mode.
 */
using Avalonia.Controls;
using Garvora.Core.Models;
using Garvora.Orders.Taking;
using Garvora.Pos;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Device;
using Garvora.Pos.Money;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Paper;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    /// <summary>
    /// Returns true at once when PosDiscardAsk.NewOrderAsks finds nothing in the current taking
    /// state worth asking about. Otherwise it shows a destructive confirmation and returns that
    /// dialog's answer, where the primary button means proceed. It is static and takes the anchor
    /// and session as arguments, so it does not depend on this view's fields.
    /// </summary>
    internal static async Task<bool> ConfirmNewOrderAsync(Control anchor, PosSession session)
    {
        // The taking state is read once, at the moment of the call.
        if (!PosDiscardAsk.NewOrderAsks(session.Controller.Taking.Value))
            return true;
        // The title and the "stay" text come from locale-specific texts chosen by session.Locale,
        // while the body and primary texts come from PosAppStrings.
        var t = PosDiscardAskTexts.For(session.Locale);
        return await GarvoraDialogs.ShowAsync(anchor, new GarvoraDialog
        {
            Title = t.NewOrderTitle,
            Content = GarvoraDialogs.Message(PosAppStrings.PosTakingDraftDeleteConfirmText),
            PrimaryText = PosAppStrings.PosNewOrder,
            SecondaryText = t.Stay,
            IsDestructive = true,
            PrimaryTestId = Ux.Id("pos-menu-discard-confirm"),
            SecondaryTestId = Ux.Id("pos-menu-discard-cancel"),
        }.TestId(Ux.Id("pos-menu-discard-ask")));
    }

    /// <summary>
    /// Dispatches a command id. Tasks assigned to the discard are started and not awaited here. An
    /// id with no case is first offered to RunTemplateCommand, and only when that returns false
    /// does it go to RunHandler.
    /// </summary>
    private void RunCommandNow(string id)
    {
        var models = _shell.Models;
        switch (id)
        {
            case "onlineOrdersOpen": _shell.OpenOnlineOrders(); break;
            // Opens the same online-orders screen as onlineOrdersOpen, passing true.
            case "readyQueue": _shell.OpenOnlineOrders(true); break;
            case "reservationsOpen": _shell.OpenReservations(); break;

            case "xReport": _shell.OpenXReport(); break;

            case "cashIn": _shell.OpenCashShift(CashShiftEntry.PayIn); break;
            case "cashOut": _shell.OpenCashShift(CashShiftEntry.PayOut); break;
            case "cashDrop": _shell.OpenCashShift(CashShiftEntry.Drop); break;
            case "closeCashShift": _shell.OpenCashShift(CashShiftEntry.Close); break;

            case "switchCashier": models.Operator.OpenSwitch(); break;

            case "hardware": _shell.OpenBridge(); break;

            case "offlineQueueStatus": _shell.OpenSyncStatus(); break;

            case "refreshPosData": _ = RefreshDataAsync(); break;

            case "code": OpenCodeEntry(); break;

            case "newOrder": _ = NewOrderAskAsync(); break;

            case "parkTicket": Park(); break;

            // Both ids open the same receipts screen.
            case "receiptsHistory": case "refundQuick": _shell.OpenReceipts(); break;
            case "lastReceipt": models.Receipts.PrintLastAsync(); break;
            case "receiptSend": _ = SendLastReceiptAsync(); break;

            case "giftCardSale": _ = models.Standalone.OpenGiftCardSaleAsync(); break;
            case "debtRepay": _ = models.Standalone.OpenDebtRepayAsync(); break;

            // These tenders go through PayWith, so they are subject to the same submit guard and
            // checkout check as mixedTender.
            case "giftCardRedeem": PayWith("giftcard"); break;
            case "debtTender": PayWith("debt"); break;

            case "moveLines": _ = _taking.MoveLines.OpenAsync(CancellationToken.None); break;

            case "repeatRound": _ = RepeatRoundAsync(); break;

            case "clearTicket": _ = DiscardAsync(); break;

            case "posWriteoff": OpenWriteoff(); break;

            // These commands close the ticket sheet first, so their dialog is not opened on top of
            // it.
            case "discount": CloseTicketSheet(); _ = OpenDiscountAsync(); break;
            case "qtyMultiplier": _ = OpenQtyMultiplierAsync(); break;
            // Unlike the discarded tasks, the precheck print is handed to Observe together with a
            // label.
            case "precheck": CloseTicketSheet(); Observe(PrintTableBillAsync(false), "precheck"); break;
            case "reseat": CloseTicketSheet(); _ = OpenReseatAsync(); break;

            case "customerLookup": _ = OpenCustomerAsync(); break;
            case "customerLast": CloseTicketSheet(); _ = AttachLastCustomerAsync(); break;
            case "mixedTender": PayWith("mixed"); break;
            default:
                if (!RunTemplateCommand(id)) RunHandler(id);
                break;
        }
    }

    /// <summary>
    /// The sheet is closed and a new ticket started only after confirmation. On refusal nothing
    /// changes.
    /// </summary>
    private async Task NewOrderAskAsync()
    {
        if (!await ConfirmNewOrderAsync(this, Session)) return;
        CloseTicketSheet();
        _taking.NewTicket();
    }

    /// <summary>
    /// Does nothing when no ticket sheet is open.
    /// </summary>
    private void CloseTicketSheet()
    {
        if (_ticketSheet is { } sheet) _shell.Close(sheet);
    }

    private void OpenWriteoff()
    {
        CloseTicketSheet();
        // NewTicket is passed to the write-off model as a callback and is not invoked here.
        _shell.Models.Writeoff.Open(_taking.NewTicket);
    }

    /// <summary>
    /// A shift with no last receipt ends silently. The send dialog is given a loader that returns
    /// the receipt already fetched, whatever its argument.
    /// </summary>
    private async Task SendLastReceiptAsync()
    {
        var receipt = await _shell.Models.Receipts.LastOfShiftAsync();
        if (receipt is null) return;
        await ReceiptSendDialog.ShowAsync(this, Session, receipt.LocationId,
            _ => Task.FromResult(receipt), false);
    }

    /// <summary>
    /// An offline check comes first and reports through the flash message. _refreshing blocks
    /// re-entry, so a second tap during a refresh returns without any message.
    /// </summary>
    private async Task RefreshDataAsync()
    {
        if (!Session.Network.IsOnline())
        {
            Session.Flash.Value = PosAppStrings.ServiceRefreshOffline;
            return;
        }

        if (_refreshing)
            return;
        _refreshing = true;
        try
        {
            // The menu data is refreshed before the location settings are warmed, and the settings
            // are warmed only when a location id is known.
            var ok = await Ctl.RefreshDataAsync(Session.Life);
            // Настройки точки (settings.json) экран тоже берёт из прочитанного: перечитываются вместе с меню.
            if (_ui.Location?.Id is { } loc) await Session.TakingSettings.WarmAsync(loc, Session.Life);
            // Example: refresh ok with Waiting = 3 gives the "done, 3 pending" text; ok with
            // Waiting = 0 gives plain "done"; ok = false gives "failed" whatever the count.
            var pending = Session.SyncStatus.Value.Waiting;
            Session.Flash.Value = !ok ? PosAppStrings.ServiceRefreshFailed
                : pending > 0 ? PosAppStrings.ServiceRefreshDonePending(
                    pending.ToString(System.Globalization.CultureInfo.CurrentCulture))
                : PosAppStrings.ServiceRefreshDone;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is not caught here: it propagates without a flash message. The finally
            // block still clears the flag in that case.
            Session.Flash.Value = PosAppStrings.ServiceRefreshFailed;
        }
        finally
        {
            // Cleared in every outcome, so a failed refresh does not lock out later ones.
            _refreshing = false;
        }
    }

    /// <summary>
    /// Only a Repeatable state that carries a plan continues. NotSentToKitchen gets its own
    /// message, and every other state reports that there is nothing to copy.
    /// </summary>
    private async Task RepeatRoundAsync()
    {
        var st = await Ctl.RepeatRoundStateAsync(Session.Life);
        if (st.Kind != PosRepeatRound.StateKind.Repeatable || st.Plan is not { } plan)
        {
            Session.Flash.Value = st.Kind == PosRepeatRound.StateKind.NotSentToKitchen
                ? PosAppStrings.ServiceRepeatNothingSent
                : PosAppStrings.ServiceRepeatNothingToCopy;
            return;
        }
        // The confirmation body lists the lines to copy, then a skipped section only when some
        // lines were skipped, then a hint.
        var body = new StackPanel();
        foreach (var l in plan.Copy)
            body.Children.Add(Ux.Group("pos-repeat-round-line",
                Ux.Text(RepeatLineText(l), "Pos.Text.Body")));
        if (plan.Skipped.Count > 0)
        {
            var head = Ux.Text(PosAppStrings.ServiceRepeatSkippedHead,
                "Pos.Text.Label", semibold: true, wrap: true);
            head.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            body.Children.Add(head);
            foreach (var s in plan.Skipped)
                body.Children.Add(Ux.Group("pos-repeat-round-skipped",
                    Ux.Caption(PosRepeatRound.Summary(s.Line) + " — " + RepeatReasonText(s.Reason))));
        }
        var hint = Ux.Caption(PosAppStrings.ServiceRepeatConfirmHint);
        hint.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        body.Children.Add(hint);
        // Cancelling leaves the ticket untouched.
        if (!await GarvoraDialogs.ShowAsync(this, new GarvoraDialog
            {
                Title = PosAppStrings.ServiceRepeatConfirmTitle,
                Content = body,
                PrimaryText = PosAppStrings.ServiceRepeatConfirmOk,
                SecondaryText = PosAppStrings.PosCancel,
                PrimaryTestId = Ux.Id("pos-repeat-round-confirm"),
            }))
            return;
        // ApplyRepeatRound returns how many lines were added. A result of zero shows no message.
        var added = Ctl.ApplyRepeatRound(plan);
        if (added > 0)
            Session.Flash.Value = PosAppStrings.ServiceRepeatAdded(
                added.ToString(System.Globalization.CultureInfo.CurrentCulture));
    }

    /// <summary>
    /// Builds the bill for the active guest from current and sent lines. GuestNo 0 or below means
    /// no guest is selected and nothing is shown.
    /// </summary>
    private async Task ShowGuestBillAsync()
    {
        var order = _ui.TargetOrder;
        var guest = GuestBill.Of(_ui.Lines, _ui.SentLines, _ui.ActiveGuestNo);
        if (guest.GuestNo <= 0) return; // гость ещё не выбран
        var label = guest.GuestNo.ToString(System.Globalization.CultureInfo.CurrentCulture);

        var body = Ux.Column(4);
        // A guest with no lines gets an "empty" caption and no total row.
        if (guest.Lines.Count == 0)
            body.Children.Add(Ux.Group("pos-guest-bill-empty", Ux.Caption(PosAppStrings.ServiceGuestBillEmpty)));
        foreach (var l in guest.Lines)
            body.Children.Add(Ux.Group("pos-guest-bill-line-" + l.LineId, Ux.Split(
                Ux.Text(PosRepeatRound.Summary(l), "Garvora.Text.Body"),
                Ux.Text(Ux.Price(l.LineTotal, _ui.Currency), "Garvora.Text.Body"))));
        if (guest.Lines.Count > 0)
            body.Children.Add(Ux.Group("pos-guest-bill-total", Ux.Split(
                Ux.Text(PosAppStrings.ServiceGuestBillBanner(label), "Garvora.Text.Body", semibold: true),
                Ux.Text(Ux.Price(guest.Total, _ui.Currency), "Garvora.Text.Body", semibold: true))));
        var hint = Ux.Caption(PosAppStrings.ServiceGuestBillHint);
        hint.Margin = new Avalonia.Thickness(0, 8, 0, 0);
        body.Children.Add(hint);

        var dlg = new GarvoraDialog
        {
            Title = PosAppStrings.ServiceGuestBillBanner(label),
            Content = body,
            PrimaryText = PosAppStrings.ServiceGuestBillAll,
            PrimaryTestId = Ux.Id("pos-guest-bill-all"),
        };
        // Payment actions appear only for an existing order outside draft mode.
        if (order is not null && !_ui.DraftMode)
        {
            var unsent = _ui.Lines.Any(l => l.GuestNo == guest.GuestNo && !l.HasSent);
            var acts = Ux.Row(
                Ux.Button("🧾 " + PosAppStrings.ServiceGuestPrecheck, Ux.Id("pos-guest-precheck"),
                    () => { }));
            // As in the split list: the pay key only while something is left to pay, and it closes the bill (a bill left
            // open under the pay kept its key after the guest had paid); a guest who has paid reads «Оплачено».
            var left = (await _shell.Models.GuestPay.LeftAsync(order)).FirstOrDefault(g => g.GuestNo == guest.GuestNo)?.Total ?? 0;
            // The pay key closes this dialog with false before it starts the guest payment without
            // awaiting it.
            if (left > 0)
                acts.Children.Add(Ux.Button("💳 " + PosAppStrings.ServiceGuestPay, Ux.Id("pos-guest-pay"),
                    () => { dlg.RequestClose(false); _ = GuestPayAsync(order, guest.GuestNo); }));
            else if (guest.Lines.Count > 0)
                acts.Children.Add(Ux.Caption(PosAppStrings.BillPaid));
            acts.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            body.Children.Add(acts);
        }
        await GarvoraDialogs.ShowAsync(this, dlg);
    }

    /// <summary>
    /// Opens the guest payment, then loops over a dialog. Each pass stops when the state is missing
    /// or busy. Cancelling dismisses the payment. After ConfirmAsync, a card payment always leaves
    /// the loop. A cash payment repeats only while the state carries an error, and the error is
    /// then shown in the rebuilt dialog.
    /// </summary>
    private async Task GuestPayAsync(OrderSummary order, int guestNo)
    {
        var pay = _shell.Models.GuestPay;
        await pay.OpenAsync(order, guestNo);
        do
        {
            if (pay.State.Value is not { Busy: false } st) return;
            // Defaults to cash, because the primary button is the cash tender.
            string method = "cash";
            var body = Ux.Column(4);
            body.Children.Add(Ux.Group("pos-guest-pay-amount",
                Ux.Text(Ux.Price(st.Amount, st.Currency), "Garvora.Text.Body", semibold: true)));
            body.Children.Add(Ux.Caption(PosAppStrings.ServiceGuestPayHint));
            if (st.Error is { } err)
                body.Children.Add(Ux.Group("pos-guest-pay-error",
                    Ux.Text(err, "Garvora.Text.Body", semibold: true)));
            var dlg = new GarvoraDialog
            {
                Title = PosAppStrings.ServiceGuestPayTitle(
                    guestNo.ToString(System.Globalization.CultureInfo.CurrentCulture),
                    Ux.Price(st.Amount, st.Currency)),
                Content = body,
                PrimaryText = PosAppStrings.PosPaymentCash,
                PrimaryTestId = Ux.Id("pos-guest-pay-cash"),
                SecondaryTestId = Ux.Id("pos-guest-pay-cancel"),
            }.TestId("pos-guest-pay-dialog");
            if (st.CanCard)
            {
                // The card button's lambda assigns the captured method variable, so the choice is
                // visible after ShowAsync returns true.
                var card = Ux.Button("💳 " + PosAppStrings.PosPaymentCard, Ux.Id("pos-guest-pay-card"),
                    () => { method = "card"; dlg.RequestClose(true); });
                card.Margin = new Avalonia.Thickness(0, 8, 0, 0);
                body.Children.Add(card);
            }
            if (!await GarvoraDialogs.ShowAsync(this, dlg))
            {
                pay.Dismiss();
                return;
            }
            await pay.ConfirmAsync(method);
            if (method == "card")
                break;
        } while (pay.State.Value is { Error: not null });
    }

    /// <summary>
    /// Adds a " · guest" suffix only when the line has a guest number.
    /// </summary>
    private static string RepeatLineText(Garvora.Orders.Taking.TicketLine l)
    {
        var s = PosRepeatRound.Summary(l);
        return l.GuestNo is { } g
            ? s + " · " + PosAppStrings.ServiceRepeatGuest(
                g.ToString(System.Globalization.CultureInfo.CurrentCulture))
            : s;
    }

    /// <summary>
    /// Unavailable, and any value not listed, maps to the "unavailable" text.
    /// </summary>
    private static string RepeatReasonText(PosRepeatRound.SkipReason r) => r switch
    {
        PosRepeatRound.SkipReason.QtyScaled => PosAppStrings.ServiceRepeatReasonWeight,
        PosRepeatRound.SkipReason.MarkApplied => PosAppStrings.ServiceRepeatReasonMark,
        PosRepeatRound.SkipReason.VariantModifier => PosAppStrings.ServiceRepeatReasonVariant,
        _ => PosAppStrings.ServiceRepeatReasonUnavailable,
    };

    /// <summary>
    /// Does nothing while submitting is not allowed. The park task is started and not awaited.
    /// </summary>
    private void Park()
    {
        if (!CanSubmitNow) return;
        if (_ticketSheet is { } s1) _shell.Close(s1);
        _taking.Host.ParkAsync(Session.Life);
    }

    /// <summary>
    /// Needs both the submit permission and an existing checkout. The sheet is closed before the
    /// tender method string is handed over.
    /// </summary>
    private void PayWith(string method)
    {
        if (!CanSubmitNow || _shell.Checkout is not { } checkout) return;
        if (_ticketSheet is { } s) _shell.Close(s);
        checkout.CheckoutWith(method);
    }

    /// <summary>
    /// Example: Badge 3 gives "Label · 3", and a badge of 0 adds nothing. A click goes through
    /// RunCommand rather than straight to RunCommandNow.
    /// </summary>
    private Button CommandButton(PosCommandState c)
    {
        var button = Ux.Button(
            CommandLabel(c.Id) + (c.Badge > 0 ? $" · {c.Badge}" : ""),
            CommandTestId(c.Id), () => RunCommand(c.Id), enabled: c.Enabled);
        button.Margin = new Avalonia.Thickness(0, 0, 6, 6);
        button.Padding = new Avalonia.Thickness(12, 4, 12, 4);
        WirePrintDocsHold(button, c.Id);
        return button;
    }

    /// <summary>
    /// Only commands that map to a print-docs kind get a long-press. The press runs the optional
    /// before action, closes the sheet and opens the print documents view. The enable check is
    /// passed as a delegate, not as a value computed now.
    /// </summary>
    private void WirePrintDocsHold(Avalonia.Controls.Control b, string commandId,
        Action? before = null)
    {
        var kind = PosPrintDocsModel.KindOfCommand(commandId);
        if (kind is null) return;
        PosTouch.Hold(b,
            () => { before?.Invoke(); CloseTicketSheet(); PrintDocsView.Open(_shell, kind); },
            () => PosPrintDocsModels.LongPressEnabled(Session));
    }

    /// <summary>
    /// Returns null when there is no layout or when both zones are empty. Ticket-bar items are
    /// rearranged by PosTicketDock.Row using the dock plan.
    /// </summary>
    private Avalonia.Controls.Control? CommandRow(string barZone, string moreZone, string moreTestId)
    {
        if (!Scr.HasLayout) return null;
        var ctx = CommandContext();
        var items = CommandsIn(barZone, ctx);
        if (barZone == "ticketBar")
            items = PosTicketDock.Row(items, DockPlan(ctx));
        var rest = CommandsIn(moreZone, ctx);
        if (items.Count == 0 && rest.Count == 0) return null;
        // row is declared before the more button so that the button's click lambda reads the row's
        // Overflow at click time, with an empty list while it is null.
        PosFitRow? row = null;
        var labelMode = barZone == "ticketBar" && LinesCompact;
        Button more = Ux.Button("⋯ " + PosAppStrings.WinCmdMore, moreTestId,
            () => OpenCommandsSheet(barZone, moreZone, row?.Overflow ?? []), enabled: true);
        more.Margin = new Avalonia.Thickness(0, 0, 6, 6);
        more.Padding = new Avalonia.Thickness(12, 4, 12, 4);
        // A single line is used for the menu bar, and for a compact ticket outside label mode; two
        // lines otherwise. The more button is always shown when the more zone has commands or when
        // precheck is in the bar.
        row = new PosFitRow
        {
            MaxLines = barZone == "menuBar" || (TicketCompactNow && !labelMode)
                ? 1 : 2,
            More = more,
            AlwaysMore = rest.Count > 0 || items.Any(c => c.Id == "precheck"),
            KeepIds = FitKeep,
            CenterLines = !(DesignNow is null),
        };
        foreach (var c in items)
        {
            // Unfaced elements are then shrunk by zone and mode: label mode gives small buttons
            // with short labels, and the ticket bar without labels or the menu bar gives icon-only
            // buttons.
            var el = Explain(c, CommandButton(c));
            FaceRow(el, c, barZone);
            if (labelMode && !Faced(el))
            {
                SmallCommand(el);
                ShortLabel(el, c);
            }
            if (barZone == "ticketBar" && !Faced(el) && !TicketBarLabels)
                IconOnlyCommand(el, c);
            if (barZone == "menuBar" && !Faced(el)) MenuBarIconOnly(el, c);
            // A preset choice, when present, replaces the element. The key is set on whatever is
            // added, so the fit row can identify each child by command id.
            var edge = (PresetChoice(c) is { } choice ? choice : el);
            PosFitRow.SetKey(edge, c.Id);
            row.Children.Add(edge);
        }
        // In label mode the more button is reduced to "⋯", and its full name is kept as the
        // automation name.
        if (labelMode)
        {
            SmallCommand(more);
            more.Content = "⋯";
            AutomationName(more, PosAppStrings.WinCmdMore);
        }
        row.Children.Add(more);
        return Ux.Group(barZone == "menuBar" ? "pos-cmd-menu-row" : "pos-cmd-ticket-row", row);
    }

    /// <summary>
    /// Accepts a Button or a Border that wraps a Button and ignores anything else. The margin goes
    /// on the outermost element so the spacing applies to the wrapper.
    /// </summary>
    private static void SmallCommand(Avalonia.Controls.Control el)
    {
        var b = (el as Button) ?? (el as Avalonia.Controls.Border)?.Child as Button;
        if (b is null) return;
        b.Res(Avalonia.Controls.Primitives.TemplatedControl.FontSizeProperty, "Pos.FontSize.Label");
        b.Padding = new Avalonia.Thickness(6, 2, 6, 2);
        b.MinHeight = 36;
        if (el is Avalonia.Controls.Border br)
            br.Margin = new Avalonia.Thickness(0, 0, 4, 4);
        else
            b.Margin = new Avalonia.Thickness(0, 0, 4, 4);
    }

    /// <summary>
    /// Leaves the button as it is when the compact label equals the full one. Otherwise it shows
    /// the compact text and keeps the full text as the automation name.
    /// </summary>
    private void ShortLabel(Avalonia.Controls.Control el, PosCommandState c)
    {
        var b = (el as Button) ?? (el as Avalonia.Controls.Border)?.Child as Button;
        if (b is null) return;
        var full = CommandLabel(c.Id) + (c.Badge > 0 ? $" · {c.Badge}" : "");
        var compact = PosTicketDock.CompactLabel(c.Id, CommandLabel(c.Id), c.Badge, DockTexts);
        if (compact == full) return;
        b.Content = compact;
        AutomationName(b, full);
    }
}
