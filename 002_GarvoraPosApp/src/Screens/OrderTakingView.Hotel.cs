/*
 * Runs four groups of order-screen actions: loading a gift card, printing a gift receipt, hall
 * actions (table timeline, moving or merging bills) and hotel actions (charging to a room folio
 * and opening bar preauth). Each group is exposed through a PosCommandHandler built from four
 * delegates: facts switching the command on, a label, a run that closes the ticket sheet and opens
 * a dialog or sheet, and an optional hint. The two dialogs keep their state in locals captured by
 * local functions and event handlers. They rebuild their content from that state, and they drop
 * late async results with a sequence counter. The hotel part shares the PosHotelModel and the
 * `_folioRead` and `_hotelWired` fields across calls.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Garvora.Core.Support;
using Garvora.Pos.Catalog;
using Garvora.Pos.App.Ui;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView
{
    //─ пополнение подарочной карты
    //

    private async System.Threading.Tasks.Task OpenGiftCardLoadAsync()
    {
        // Without a location from the UI or the session, the dialog does not open at all.
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc is null)
            return;
        var t = GcLoadTexts;
        var model = GcLoad;
        // The model is reset on every opening, so the dialog starts at the number step whatever a
        // previous opening left behind.
        model.Reset();
        var cur = loc.Currency ?? Session.CurrencyOf(loc.Id);
        (string Code, Garvora.Pos.Money.GiftCardLoad.GiftCardLoadMode Mode)? checkedCard = null;
        // These locals are the dialog's whole state. `checkedCard` holds the code and mode of the
        // last lookup that found a card, `checkError` holds the message shown under the form,
        // `amountText` is filled by the amount control, and the payment method starts as cash.
        var checking = false; string? checkError = null; var amountText = ""; var method = "cash";
        // Each check takes a number, so a lookup that finishes after a later one is ignored.
        var checkSeq = 0;
        // The card number field accepts up to 40 characters; typed and scanned numbers both end up
        // here.
        var number = Garvora.Pos.App.Ui.Ux.Input(
            Garvora.Pos.App.Ui.Ux.Id("pos-giftcard-load-number"), t.NumberLabel, "", maxLength: 40);
        var amount = Garvora.Pos.App.Ui.Ux.Input(
            Garvora.Pos.App.Ui.Ux.Id("pos-giftcard-load-amount"), t.AmountLabel, "", false, true);
        // `host` is the single slot whose content Rebuild and RenderForm replace. It takes no
        // focus, so keyboard navigation goes straight to the fields inside.
        var host = new Avalonia.Controls.ContentControl { IsTabStop = false, Focusable = false };
        var dialog = new Garvora.UI.Controls.GarvoraDialog { Title = t.Title, ShowSecondary = false };
        Avalonia.Controls.Button? checkButton = null;
        var methodPicker = new Avalonia.Controls.ContentControl { IsTabStop = false, Focusable = false };
        Avalonia.Controls.Button check = null!;
        // The button is created before the local function Check is declared. `checkButton` keeps
        // the same reference for Rebuild, which focuses it.
        check = Garvora.Pos.App.Ui.Ux.Button(t.CheckButton, Garvora.Pos.App.Ui.Ux.Id("pos-giftcard-load-check"), () => Check(), ButtonKind.Primary);
        checkButton = check;
        // The segmented control is rebuilt on every change, so its selected flag always follows
        // `method`. Each option sets `method` and then repaints.
        void PaintMethod() => methodPicker.Content = Garvora.Pos.App.Ui.Ux.Segmented(Garvora.Pos.App.Ui.Ux.Id("pos-giftcard-load-method"), t.Method,
            [(t.MethodCash, method == "cash", () => { method = "cash"; PaintMethod(); }), (t.MethodCard, method == "card", () => { method = "card"; PaintMethod(); })]);
        PaintMethod();

        // Чтение карты сканером читается как и набор вручную — никакого отдельного click.
        Action<Garvora.Scan.ScanEvent> readScan = scan =>
        {
            // Only barcode and magnetic-stripe events carry a card number; any other scan event
            // yields null and is ignored.
            var code = scan switch
            {
                Garvora.Scan.ScanEvent.Barcode b => b.Raw,
                Garvora.Scan.ScanEvent.MagStripe m => m.CardNumber,
                _ => null,
            };
            // While the model is Busy (a credit in progress), a scan changes nothing, so it cannot
            // replace the card being credited.
            if (string.IsNullOrWhiteSpace(code) ||
                model.Ui.Value.Step is Garvora.Pos.Money.GiftCardLoad.GiftCardLoadStep.Busy)
                return;
            // Writing the field fires its TextChanged handler, which drops an earlier checked card
            // or error before Check looks the new number up.
            number.Text = code.Trim();
            Check();
        };

        // Check starts a lookup of the number in the field. It runs the model's resolve off the UI
        // thread and applies the result back on the UI thread through Av, but only if no later
        // check was started meanwhile.
        void Check()
        {
            // A blank field or a Busy model makes the call a no-op; the earlier state stays on
            // screen.
            var raw = number.Text?.Trim() ?? "";
            if (raw.Length == 0 || model.Ui.Value.Step is Garvora.Pos.Money.GiftCardLoad.GiftCardLoadStep.Busy)
                return;
            // Old results are cleared before the resolve starts, so the form shows the checking
            // state and not a previous card; the model forgets it too.
            checking = true; checkError = null; checkedCard = null; model.Reset();
            // After the reset the model is not in a Resolved or Success step, so this paints the
            // number form.
            Rebuild();
            // Example: a typed check takes sequence 1 and a scan right after takes 2. When lookup
            // 1 finishes, `checkSeq` is already 2, so its result is dropped.
            var seq = ++checkSeq;
            // Task.Run unwraps the async resolve, so the continuation sees its result or its
            // fault. It runs on the default scheduler and hops to the UI thread through Av.
            _ = System.Threading.Tasks.Task.Run(() => model.ResolveAsync(raw, default))
                .ContinueWith(p => Av(() =>
                {
                    if (seq != checkSeq) return;
                    checking = false;
                    // A lookup that threw (a timeout passes the model's catch) counts as not checked, like a null result.
                    checkedCard = p.IsCompletedSuccessfully ? p.Result : null;
                    // A null or failed lookup shows the not-found text; a found card clears the
                    // message.
                    checkError = checkedCard is null ? t.NotFound : null;
                    // Rebuild picks the form from the model's step; after a successful resolve
                    // that is the Resolved step, which shows the credit form.
                    Rebuild();
                }), System.Threading.Tasks.TaskScheduler.Default);
        }

        // Форма сбора: форс-раскладка под фокусом не должна сбрасывать ввод.
        System.Collections.Generic.IReadOnlyList<Avalonia.Input.Key>? heldFrames() => null;

        // RenderForm builds the credit form: the card's mode caption, the number field, the check
        // button, the amount control, the method picker and the error line. It reads
        // `checkedCard!.Value`, so it expects a checked card. `forceKeys` and `sticky` pass
        // straight through to the amount control, which writes what was typed back into
        // `amountText`.
        void RenderForm(bool forceKeys, bool sticky)
        {
            // Any open picker that has focus is closed first, so it does not stay open over
            // content that is being replaced.
            Garvora.Pos.App.Ui.Ux.TryCloseOpenFocusedPicker(host);
            host.Content = Card(t.Title, Section(t.CardSection, Row(Garvora.UI.Layout.GarvoraStackOrientation.Vertical, 8,
                [Garvora.Pos.App.Ui.Ux.Caption(Garvora.Pos.Money.GiftCardLoad.PosGiftCardLoad.ModeCaption(t, checkedCard!.Value.Mode)), number])), Section(t.CheckButton, check, Field(t.AmountLabel),
                Garvora.Pos.App.Ui.Ux.Amount(Session, loc.Id, amount, ref amountText, "loadGift",
                    forceKeys: forceKeys, sticky: sticky, frames: heldFrames),
                Field(t.Method), methodPicker, UiError(checkError)));
        }

        void Rebuild()
        {
            checkButton?.Focus(Avalonia.Input.NavigationMethod.Unspecified);
            var ui = model.Ui.Value;
            // Success shows a confirmation card. Resolved shows the credit form with the primary
            // button labelled Credit. Every other step, Busy included, shows the number form with
            // the primary button labelled Check.
            switch (ui.Step)
            {
                case Garvora.Pos.Money.GiftCardLoad.GiftCardLoadStep.Success:
                    Garvora.Pos.App.Ui.Ux.TryCloseOpenFocusedPicker(host);
                    // The confirmation's callback resets the model and gives the dialog a
                    // completed false result before calling the supplied `ok`.
                    host.Content = Card(t.Title, Ok(t.Title, ok =>
                    {
                        model.Reset();
                        dialog.Result = System.Threading.Tasks.Task.FromResult(false);
                        ok();
                    }));
                    return;
                case Garvora.Pos.Money.GiftCardLoad.GiftCardLoadStep.Resolved:
                    dialog.PrimaryText = t.Credit;
                    RenderForm(false, true);
                    return;
                default:
                    dialog.PrimaryText = t.Check;
                    // The number field moves from the last form into this one; no error or no phone scanner is left out.
                    host.Content = Section(t.CardSection, Row(Garvora.UI.Layout.GarvoraStackOrientation.Vertical, 8,
                        [number, Row(Garvora.UI.Layout.GarvoraStackOrientation.Horizontal, 8, [check, remoteScanButton]), UiError(checkError)]));
                    return;
            }
        }

        // Enter only commits the field through CommitNumberField; the lookup itself runs from the
        // primary button or a scan.
        number.KeyDown += (_, e) =>
        {
            if (e.Key == Avalonia.Input.Key.Enter)
                Garvora.Pos.App.Ui.Ux.CommitNumberField(number);
        };
        // Any edit made after a lookup discards its card or its error. The model is reset and the
        // number form returns, so a changed number is never credited under the old card.
        number.TextChanged += (_, __) =>
        {
            // Nothing to discard: the form stays, and the field keeps the keyboard.
            if (checkedCard is null && checkError is null) return;
            // The field moves to the number form and keeps the keyboard for the keys that follow.
            checkedCard = null; checkError = null; model.Reset(); Rebuild(); number.Focus();
        };
        // Сумма и способ — форс-клавиатурой/стройстводом всегда, как и вложение.
        // The form shows only for a checked card.
        amount.TextChanged += (_, __) =>
        {
            // Each amount edit repaints the credit form with forced keys. `sticky` is true only
            // when the device reports no scanner.
            if (checkedCard is not null) RenderForm(forceKeys: true, sticky: !Av(() => Session.Device.Peripherals.Value.HasScanner));
        };

        // BeforePrimary returns false on every path, so the primary button never closes the dialog
        // itself.
        dialog.BeforePrimary = () =>
        {
            // The first primary press only checks the card. Crediting happens only once the model
            // is in the Resolved step, for the card the form shows.
            if (model.Ui.Value.Step is not Garvora.Pos.Money.GiftCardLoad.GiftCardLoadStep.Resolved
                || model.Ui.Value.Code != checkedCard?.Code)
            {
                Check();
                return false;
            }
            // The amount is parsed with the location's decimals and rounding. A parse error goes
            // into `checkError`, and Rebuild shows it on the credit form, because the step is
            // still Resolved.
            var parsed = Garvora.Pos.App.Ui.Ux.ParseMoney(amountText,
                Session.DecimalsOf(loc.Id), Session.RoundingOf(loc.Id));
            if (parsed.Error is { } err)
            {
                checkError = err;
                Rebuild();
                return false;
            }
            // The credit is not awaited; its outcome comes back through `model.Result.Changed`,
            // which is handled by `onResult`.
            _ = model.CommitAsync(method, new Garvora.Money.MinorAmount(parsed.Minor), default);
            return false;    // диалог НЕ закрываем: наверх уйдёт pos.giftcards, он закроет его сам
        };

        // A change in Busy repaints the dialog only when its flag is true.
        Action<bool> refresh = forced => Av(() => { if (forced) Rebuild(); });
        // On Success, Rebuild shows the confirmation card. A Failed result with Keep set asks the
        // model to retry, and any other failure puts its message on the form. Any other kind of
        // result is ignored.
        Action<Garvora.Pos.App.Session.GiftCardLoadResultView> onResult = r => Av(() =>
        {
            if (r is Garvora.Pos.App.Session.GiftCardLoadResultView.Success)
            {
                Rebuild();
                return;
            }
            if (r is not Garvora.Pos.App.Session.GiftCardLoadResultView.Failed f)
                return;
            if (f.Keep)
            {
                model.Retry();
                return;
            }
            // The failure message is stored and Rebuild then paints the form for the model's
            // current step, with that message under it.
            RenderForm(true, true);
            checkError = f.Message;
            Rebuild();
        });

        // These subscriptions and AskRetry are undone in the finally block, so the model never
        // calls into a dialog that is closed.
        model.Busy.Changed += refresh;
        model.Result.Changed += onResult;
        // Повтор пробивает экран — его окно поднимают поверх этого.
        model.AskRetry = async (kind, number, message, retryLabel) =>
        {
            // Only "external" errors ask the cashier; every other kind is retried by returning
            // true without showing anything.
            if (kind != "external")
                return true;
            // The external-error modal opens over `host` on the UI thread. The result is true only
            // when Retry is chosen.
            return await Av(() => ExternalErrorModal.ShowAsync(host, Session, null,
                new Garvora.Pos.App.Session.ExternalErrorInfo(kind, number, message, "retry", retryLabel, 0)))
                == ExternalErrorChoice.Retry;
        };
        // Scans are claimed for the whole life of the dialog, so they go to `readScan` while it is
        // open. The claim is released in the finally block.
        var scan = _shell.Scans.Claim(readScan);
        try
        {
            Rebuild();
            dialog.Content = Scrolled(host);
            // This await lasts until the dialog closes; the cleanup below runs whether it closes
            // normally or throws.
            await Garvora.UI.Controls.GarvoraDialogs.ShowAsync(this,
                dialog.TestId("pos-giftcard-load-modal"));
        }
        finally
        {
            scan.Dispose();
            model.Busy.Changed -= refresh;
            model.Result.Changed -= onResult;
            model.AskRetry = null;
        }
    }

    //─ подарочный чек
    //

    private Garvora.Pos.Money.GiftReceipt.PosGiftReceiptTexts GrTexts
        => Garvora.Pos.Money.GiftReceipt.PosGiftReceiptTexts.ForLocale(Session.Locale);

    //  «Подарочный чек» — в меню чека ВСЕГДА: заказ сейчас тут ни при чём. Чек чужого
    //  заказа ищется в истории по слову/номеру (как возврат).
    private PosCommandHandler GiftReceiptCommands() => new(
        Scr => Scr.With("giftReceipt.on", true),
        id => id == "giftReceipt" ? "🎁 " + GrTexts.Command : null,
        id =>
        {
            // Only the "giftReceipt" id is handled; returning false leaves other ids to other
            // handlers.
            if (id != "giftReceipt")
                return false;
            CloseTicketSheet();
            // The dialog is started without awaiting it, so the handler returns true at once.
            _ = OpenGiftReceiptAsync();
            return true;
        },
        id => id == "giftReceipt" ? GrTexts.CommandHint : null);

    // Последняя продажа смены — без подтверждения: документ ничего не пробивает, это
    // печать с экрана, как обычный чек.
    private async System.Threading.Tasks.Task<(Garvora.Pos.Money.Receipt? Receipt,
        System.Collections.Generic.IReadOnlyDictionary<int, double>? Remaining, bool Failed)>
        LoadGiftReceiptAsync(string locationId, string? pick, string? receiptId = null)
    {
        // The result has three cases. A receipt was found, with refund remainders if it is
        // allowed. No receipt was found, with Failed false. Or history could not be opened or the
        // lookup threw, with Failed true. Cancellation is not caught and propagates to the caller.
        try
        {
            // The history is disposed only after the background lookup below has finished, because
            // the await sits inside the using scope.
            using var history = await Session.Controller.OpenReceiptsHistoryAsync(locationId, Session.Life);
            if (history is null)
                return (null, null, true);
            return await System.Threading.Tasks.Task.Run(() =>
            {
                Garvora.Pos.Money.Receipt? receipt;
                // An explicit receipt id wins. With no search text, the last sale of the current
                // shift is used, passing a null shift id when no shift is open. Otherwise the text
                // is parsed as a gift-receipt code or as a plain number.
                if (receiptId is not null)
                    receipt = history.Details(receiptId);
                else if (pick is null)
                {
                    var s = _shell.Models.Shift.State.Value.Current;
                    receipt = history.LastOfShift(s is { IsOpen: true } ? s.Id : null);
                }
                else
                {
                    // Чужой чек — и по скану QR, и по тому же слову/номеру, что в историю.
                    var code = Garvora.Pos.Money.GiftReceipt.PosGiftReceipt.Parse(pick);
                    // NumberStyles.None accepts digits only. For example, " 1234 " becomes 1234
                    // after trimming, while "-5" or "12a" gives 0, and 0 starts no search.
                    var n = code?.Item1
                        ?? (int.TryParse(pick.Trim(), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out var plain) ? plain : 0);
                    receipt = null;
                    if (n > 0)
                    {
                        // The history page is queried by the number as text. Only a sale with
                        // exactly that number at this location is taken, and a parsed code must
                        // also match the receipt.
                        var page = history.QueryPage(new Garvora.Pos.Money.ReceiptFilter { Query = n.ToString(System.Globalization.CultureInfo.InvariantCulture) });
                        var found = System.Linq.Enumerable.FirstOrDefault(page.Items.Select(s => s.Receipt),
                            r => r.Type == "sale"
                                && r.Number == n && r.LocationId == locationId
                                && (code is null || Garvora.Pos.Money.GiftReceipt.PosGiftReceipt.Matches(r, pick)));
                        // The page item is a summary, so the full receipt is loaded again by its
                        // id.
                        if (found is not null)
                            receipt = history.Details(found.Id);
                    }
                }
                // A receipt that is not allowed is returned without remainders, so the dialog can
                // show it but has no quantities to offer.
                if (receipt is null || !Garvora.Pos.Money.GiftReceipt.PosGiftReceipt.Allowed(receipt))
                    return (receipt, null, false);
                return (receipt, history.RefundContext(receipt.Id)?.Remaining, false);
            }, Session.Life);
        }
        catch (System.Exception e) when (e is not System.OperationCanceledException)
        {
            // Any other failure is logged and reported as Failed, which the dialog shows as a
            // lookup error rather than as no sales.
            Session.Log.Error("gift-receipt", "подарочный чек: загрузка чеков", e);
            return (null, null, true);
        }
    }

    // Действие чека — в подмене сетки, к которой прицеплен и обработчик.
    internal bool GiftReceiptPlaced => Scr.Resolved?.Placement.ContainsKey("giftReceipt") == true;

    /// <summary>
    /// The dialog is started without awaiting, for callers that already know the receipt id.
    /// </summary>
    internal void OpenGiftReceiptFor(string receiptId) => _ = OpenGiftReceiptAsync(receiptId);

    /// <summary>
    /// Opens the gift-receipt dialog. It first shows a loading state, then loads a receipt with
    /// Pick, and lets the cashier choose a quantity per line and the exchange days, search for
    /// another receipt, and print. All state lives in the locals below, and RenderList repaints the
    /// host from them after every change.
    /// </summary>
    private async System.Threading.Tasks.Task OpenGiftReceiptAsync(string? receiptId = null)
    {
        var location = _ui.Location ?? Session.CurrentLocation;
        if (location is null)
            return;
        var t = GrTexts;
        var prefs = Garvora.Pos.Money.GiftReceipt.PosGiftReceipt.PrefsOf(
            Session.Prefs.GiftReceiptPrefs(location.Id));    // локально, без сети
        Garvora.Pos.Money.Receipt? receipt = null;
        System.Collections.Generic.IReadOnlyDictionary<int, double>? remaining = null;
        // `loading` covers a receipt lookup, `busy` covers printing, `pickError` marks a failed
        // lookup, and `nothingPicked` is set when print is pressed with no quantities. `qty` maps
        // a source line number to the count chosen for it.
        var loading = true;
        var busy = false;
        var pickError = false;
        var nothingPicked = false;
        var qty = new System.Collections.Generic.Dictionary<int, double>();
        // The days field starts from the stored exchange days, or empty when none are stored. It
        // takes digits only, up to four.
        var days = Garvora.Pos.App.Ui.Ux.Input(
            Garvora.Pos.App.Ui.Ux.Id("pos-gift-receipt-days"), t.DaysLabel,
            prefs.ExchangeDays?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
            digits: true, maxLength: 4);
        var pick = Garvora.Pos.App.Ui.Ux.Input(
            Garvora.Pos.App.Ui.Ux.Id("pos-gift-receipt-pick"), t.PickOther, "", maxLength: 24);
        var host = new Avalonia.Controls.ContentControl { IsTabStop = false, Focusable = false };
        var dialog = new Garvora.UI.Controls.GarvoraDialog
        {
            Title = "🎁 " + t.Title,
            PrimaryText = "🖨️ " + t.Print,
            SecondaryText = t.Close,
            PrimaryTestId = Garvora.Pos.App.Ui.Ux.Id("pos-gift-receipt-print"),
            SecondaryTestId = Garvora.Pos.App.Ui.Ux.Id("pos-gift-receipt-close"),
        };
        // Токен последнего запроса: быстрый повторный поиск по кнопке не должен
        // подавиться самим собой — «идёт загрузка» больше не повод его бросить.
        var loadSeq = 0;

        // RenderList rebuilds the whole host from the current state. Without a receipt it shows
        // either the loading text or, after loading, the lookup-failed or no-sales text.
        void RenderList()
        {
            if (receipt is null)
            {
                host.Content = Card(Maybe(loading, t.Loading), Maybe(!loading, pickError ? t.LookupFailed : t.NoSales));
                return;
            }
            var rows = Garvora.Pos.Money.GiftReceipt.PosGiftReceipt.Lines(receipt, remaining);
            System.Collections.Generic.IEnumerable<System.Windows.Input.ICommand?> Parts(Garvora.Pos.Money.GiftReceipt.PosGiftReceiptLine r)
            {
                // Both steppers are disabled while printing and for a line whose Cap is zero or
                // less.
                var off = busy || r.Cap <= 0;
                yield return Ux.Step(off, () =>
                {
                    // Minus never goes below 1. A line at 3 drops to 2, and a line not yet chosen
                    // jumps to 1.
                    qty[r.Source.Line] = Math.Max(1, (qty.TryGetValue(r.Source.Line, out var q) ? q : 0) - 1);
                    RenderList();
                    return System.Threading.Tasks.Task.CompletedTask;
                });
                yield return Ux.StepPlus(off, () =>
                {
                    // Plus stops at the line's Cap. With a Cap of 2, a line at 2 stays at 2.
                    qty[r.Source.Line] = Math.Min(r.Cap, (qty.TryGetValue(r.Source.Line, out var q) ? q : 0) + 1);
                    RenderList();
                    return System.Threading.Tasks.Task.CompletedTask;
                });
            }
            // No error or no phone scanner is simply left out (Row skips null).
            host.Content = Row(Garvora.UI.Layout.GarvoraStackOrientation.Vertical, 10,
                [
                    Text(Garvora.Pos.Money.GiftReceipt.PosGiftReceiptTexts.Fill(t.ReceiptLine, "number",
                        receipt.Number.ToString(System.Globalization.CultureInfo.InvariantCulture)) + " · " + (receipt.LocationName ?? location.DisplayName)),
                    Text(string.Join(Ux.LineSep, rows.Select(r => Ux.Label(r.Source.Name, Ux.Count(r.Count, false))))),
                    Row(Garvora.UI.Layout.GarvoraStackOrientation.Vertical, 6,
                        [.. rows.Select(r => QuantityPicker(r.Source.Name,
                            qty.TryGetValue(r.Source.Line, out var q) ? q : 0, r.Cap, location.Quantity, Parts(r)))]),
                    Hint(l => l.Keyboard),
                    Section(Maybe(receipt.OrderNumber is not null,
                        Lang(l => l.Days, l => l.Days.Replace("{days}", receipt.OrderNumber?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "", System.StringComparison.Ordinal))), days, Hint(l => l.DaysHint)),
                    Row(Garvora.UI.Layout.GarvoraStackOrientation.Horizontal, spacing: 8, [Field(t.PickOther), pick, remoteScanButton!]),
                    UiError(Maybe(pickError, t.LookupFailed)),
                    UiError(Maybe(nothingPicked && !qty.Values.Any(q => q > 0), t.LinesHint)),
                    Ux.Status(t.Loading, busy),
                ]);
            // While printing, the primary button shows the loading text in place of the print
            // text.
            dialog.PrimaryText = busy ? t.Loading : t.Print;
        }

        dialog.BeforePrimary = () =>
        {
            if (busy)
                return false;
            // Ничего не отмечено — подсказка в самом окне (вспышка осталась бы под листом оплаты).
            if (nothingPicked = !qty.Values.Any(q => q > 0))
            {
                RenderList();
                return false;
            }
            // `busy` is set before printing starts, so a second press returns false above and
            // opens no second printer dialog.
            busy = true;                // двойной клик = один диалог принтера
            RenderList();
            _ = PrintGiftAsync();
            return false;    // диалог НЕ закрываем: «Продолжить» еще успеет

            async System.Threading.Tasks.Task PrintGiftAsync()
            {
                try
                {
                    var output = Session.Prefs.CurrentDeviceLocal.Output;
                    // Without a resolved device the print stops here; the finally block still
                    // clears `busy`.
                    var resolved = await OnTicketAction.Run(
                        () => Session.Device.Resolve(Session.StickyKey(location.Id)), t);
                    if (resolved is null)
                        return;
                    var print = await OnTicketAction.Run(() =>
                    {
                        System.Collections.Generic.Dictionary<int, double>? miss = null;
                        // Slips builds the slips from the chosen quantities. Each line it reports
                        // through the callback is recorded and removed from `qty`, and if there
                        // were any, the list is repainted to show it.
                        var slips = Garvora.Pos.Money.GiftReceipt.PosGiftReceipt.Slips(receipt!, remaining!, qty,
                            line => { (miss ??= new()).Add(line, 0); qty.Remove(line); });
                        if (miss is not null)
                            RenderList();
                        return Garvora.Pos.App.Session.GiftReceiptPrint.Run(Session, output, resolved,
                            p => Session.Device.LocationTo(p, location.Id, location.Currency),
                            locale => prefs with { Locale = prefs.Locale ?? locale }, slips, days.Text);
                    });
                    // Only a print with an Ok outcome saves the prefs and goes back to the order.
                    // Any other outcome keeps the dialog open for another try.
                    if (print.Kind != Garvora.Device.PrintOutcomeKind.Ok)
                        return;
                    _ = OnTicketAction.Run(() => Session.Prefs.SetGiftReceiptPrefsLocalAsync(location.Id,
                        new Garvora.Pos.Money.GiftReceipt.PosGiftReceiptPrefs(prefs.Locale, prefs.ExchangeDays), default), t);
                    _shell.PostSheet(BackButton());    // получилось — чек напечатан, назад к заказу
                }
                finally
                {
                    // The view may have been disposed by the sheet posted above, in which case
                    // nothing is repainted.
                    if (!IsDisposed)
                    {
                        busy = false;    // можно повторить (сетка сменилась или ошибка)
                        RenderList();
                    }
                }
            }
        };
        // Picking a receipt clears the chosen quantities and the search text. Clearing the text
        // also clears any lookup error through its TextChanged handler.
        void RenderPicked(Garvora.Pos.Money.Receipt r, System.Collections.Generic.IReadOnlyDictionary<int, double>? rem)
        {
            receipt = r; remaining = rem;
            qty.Clear(); pick.Text = "";
            RenderList();
        }
        async System.Threading.Tasks.Task Pick(string? id)
        {
            // Only the latest lookup may apply its result; an earlier one that finishes late
            // returns at the check below.
            var seq = ++loadSeq;
            loading = true;
            pickError = false;
            RenderList();
            // receiptId is passed only to the first load; a typed search goes by its own text.
            var result = await LoadGiftReceiptAsync(location.Id, id, id is null ? receiptId : null);
            if (seq != loadSeq)
                return;
            loading = false;
            if (result.Receipt is null)
            {
                pickError = result.Failed;    // не нашли ≠ ошибка сети
                RenderList();
            }
            else
                RenderPicked(result.Receipt, result.Remaining);
        }

        // Поиск — только по кнопке и Enter: идет по сети, пачкой слов набирать его нельзя.
        pick.KeyDown += (_, e) =>
        {
            // Enter commits the field and starts a lookup with the field's text.
            if (e.Key == Avalonia.Input.Key.Enter)
            {
                Ux.CommitNumberField(pick);    // второй Enter на титуле — подтверждение диалога
                _ = Pick(pick.Text);
            }
        };
        // Editing the search text hides an earlier lookup error.
        pick.TextChanged += (_, __) => { if (pickError) { pickError = false; RenderList(); } };
        // The text the handler wrote itself: its own change event does not take the days off again.
        string? adjusted = null;
        days.TextChanged += (_, __) =>
        {
            Ux.FieldInForm(dialog, days);
            // Журнал не отдал запись (RefundDaysUnreadable) — поле нельзя оставить
            // пустым: фискалка проставит свои сутки без нашего ведома.
            if (receipt?.ExchangeDays is null && receipt?.CreatedAt is { } created && days.Text != adjusted)
            {
                var now = DateTime.UtcNow;
                var asked = int.TryParse(days.Text, out var d) ? d : 0;
                // `rest` counts the receipt's day as day one. For a receipt made three days ago,
                // `rest` is 4, so a typed 14 becomes 10, and a typed 2 is clamped to 0. Text that
                // is not a number counts as 0.
                var rest = 1 + (now.Date - Garvora.Pos.Receipts.PosReceiptIndex.ReceiptDay(created).Date).TotalDays;
                // Writing the text fires this handler again. Because the new text equals
                // `adjusted`, it is not reduced a second time.
                days.Text = adjusted = ((int)Math.Clamp(asked - rest, 0, int.MaxValue))
                    .ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
            RenderList();
        };

        RenderList();
        dialog.Content = Scrolled(host);
        // The dialog is shown without awaiting first, so the loading state is visible while
        // Pick(null) loads the receipt. Only after that is the dialog's close awaited.
        var shown = Garvora.UI.Controls.GarvoraDialogs.ShowAsync(this,
            dialog.TestId("pos-gift-receipt-modal"));
        await Pick(null);
        await shown;
    }

    //─ Hall
    //

    private Garvora.Pos.Hall.Timeline.PosHallTimelineTexts HallT
        => Garvora.Pos.Hall.Timeline.PosHallTimelineTexts.ForLocale(Session.Locale);

    // График и объединение столов.
    private PosCommandHandler HallCommands() => new(HallFacts, HallLabel, HallRun);

    /// <summary>
    /// Both hall commands are always switched on.
    /// </summary>
    private static Garvora.Pos.Catalog.PosCommandContext HallFacts(Garvora.Pos.Catalog.PosCommandContext c)
        => c.With("hall.timeline", true)
            .With("hall.merge", true);

    private string? HallLabel(string id) => id switch
    {
        "tableTimeline" => "🗓️ " + HallT.Timeline,
        "merge" => "🔀 " + HallT.MergeOpen,
        _ => null,
    };

    /// <summary>
    /// Each hall command closes the ticket sheet before opening its view. An unknown id returns
    /// false.
    /// </summary>
    private bool HallRun(string id)
    {
        switch (id)
        {
            case "tableTimeline":
                CloseTicketSheet();
                TableTimelineView.Open(_shell, _taking);
                return true;
            case "merge":
                CloseTicketSheet();
                OpenMerge();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// Merging needs a target order. A draft that still has unsent lines is refused with a flash.
    /// </summary>
    private void OpenMerge()
    {
        var target = _ui.TargetOrder;
        if (target is null)
            return;
        if (_ui.DraftMode && _ui.Lines.Count > 0)
        {
            // Служебный стол с несогнанными строками: объединение пересоздаёт заказ.
            Session.ShowFlash(Garvora.Pos.App.Strings.PosAppStrings.ServiceGuestPayUnsent);
            return;
        }
        // Свежей карточкой — с актуальными правами активных заведений.
        var current = System.Linq.Enumerable.FirstOrDefault(Session.Monitor.Orders.Orders,
            o => string.Equals(o.OrderId, target.OrderId, System.StringComparison.OrdinalIgnoreCase)) ?? target;
        var options = Ctl.MergeOptionsFor(current);
        var currency = Session.CurrencyOf(current.LocationId);
        BillMergePickView? view = null;
        // `view` is declared first because the close callback passed to it closes that same view.
        view = new BillMergePickView(
            options, HallT,
            online: () => Session.Network.IsOnline(),
            price: amount => Ux.Price(amount, currency),
            precheck: async choice =>
            {
                // A precheck runs only when the choice has a precheck target; otherwise the result
                // is null.
                var target = Garvora.Pos.Hall.Timeline.BillMergePick.PrecheckTarget(options, choice);
                return target is null ? null : await Ctl.PrecheckAtAsync(target, Session.Life);
            },
            run: choice => RunMergeAsync(options, choice),
            close: () => _shell.Close(view!));
        _shell.Open(view, "merge", Garvora.Pos.App.Ui.SheetPlacement.Right, ShortHeight);
    }

    private async System.Threading.Tasks.Task<bool> RunMergeAsync(
        Garvora.Pos.Hall.Timeline.BillMergeOptions options, Garvora.Pos.Hall.Timeline.BillMergeChoice choice)
    {
        var t = HallT;
        // A table choice moves the whole order to that table. Every other choice is treated as a
        // merge of two bills.
        if (choice is { Kind: Garvora.Pos.Hall.Timeline.BillMergeKind.Table, Table: { } table })
        {
            var order = options.Current;
            var unconfirmed = Garvora.Pos.App.Strings.PosAppStrings.BillTransferUnconfirmed(order.OrderNumber, table.Name);
            var signal = await Session.Monitor.TransferOrderToTableAsync(order, table.Id, table.Name,
                unconfirmed, t.MergeMovedDone);
            if (!signal.Success)
            {
                // If the transfer fails, a known block reason is shown through the "Bill" + block
                // key string. Otherwise the signal's error is shown, or the unconfirmed text when
                // there is no error.
                var block = Garvora.Orders.Logic.TableTransfer.Block(order, table.Id, order.LocationId);
                var reason = block is { } b
                    ? Garvora.Pos.App.Strings.PosAppStrings.Table.Get("Bill" + Garvora.Orders.Bill.TransferLogic.BlockKey(b))
                    : signal.Error ?? unconfirmed;
                Session.ShowFlash(reason);
                return false;
            }
            Session.ShowFlash(t.MergeMovedDone);
            // The order is reopened under its new table id and name.
            _taking.OpenOrder(order with { QrCode = table.Id, QrCodeName = table.Name });
            return true;
        }
        var pair = Garvora.Pos.Hall.Timeline.BillMergePick.MergePair(options, choice);
        if (pair is null)
            return false;
        Garvora.Pos.Taking.MoveLinesOutcome outcome;
        // Any failure other than cancellation is logged and treated as a Failed outcome, so it
        // gets the same message path.
        try { outcome = await Ctl.MergeBillsAsync(pair.Value.Item1, pair.Value.Item2, pair.Value.Item3, Session.Life); }
        catch (System.Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("taking", "объединение счетов", ex);
            outcome = new Garvora.Pos.Taking.MoveLinesOutcome.Failed();
        }
        // Сообщение — общее с перемещением товаров: NetworkError ≠ «Нет связи».
        var message = Garvora.Pos.Taking.MoveLinesTexts.From(Session.Text)
            .OutcomeError(outcome, Garvora.Pos.App.Strings.OrdersStrings.NoStaffAccess);
        // A null message means success. An empty message shows no flash, and any other message is
        // flashed.
        if (message is null)
        {
            Session.ShowFlash(t.MergeDone);
            // Чек на экране — счёт, который принял позиции: его строки и итог перечитываются.
            if (outcome is Garvora.Pos.Taking.MoveLinesOutcome.Done done)
                _taking.OpenOrder(done.To);
        }
        else if (message.Length > 0)
            Session.ShowFlash(message);
        // Whether the merge sheet closes depends on the outcome, not on whether a message was
        // shown.
        return Garvora.Pos.Taking.MoveLinesTexts.ClosesSheet(outcome);
    }

    //─ Отель
    //
    private Garvora.Pos.App.Session.PosHotelModel Hotel
    {
        get
        {
            // The Changed handler is attached only once per view (`_hotelWired`); every change
            // queues a render on the dispatcher.
            var m = Garvora.Pos.App.Session.PosHotelModel.For(Session);
            if (!_hotelWired)
            {
                _hotelWired = true;
                m.Changed += () => DispatcherCompat.BeginInvoke(Dispatcher, QueueRender);
            }
            return m;
        }
    }

    private PosCommandHandler HotelCommands() => new(
        ctx =>
        {
            // Each command's switch comes from the location's business type. Folio data is also
            // requested here, so labels and hints can use it.
            var loc = _ui.Location ?? Session.CurrentLocation;
            var roomsOn = Garvora.Pos.Hotel.RoomCharge.IsHotel(loc?.BusinessType);
            var foliosOn = Garvora.Pos.Hotel.BarPreauth.HasFolios(loc?.BusinessType);
            // EnsureFolios returns at once when a read for this location is in flight or is still
            // fresh.
            if (foliosOn && loc is not null)
                EnsureFolios(loc);    // отдать список может и сетке — запрос уже идёт или свежий
            return ctx.With("room.hotel", roomsOn)    // гостиница — кнопка «На счет номера»
                .With("preauth.folios", foliosOn)     // тот же источник, другая команда
                .With("preauth.tab", TicketFolio() is not null)
                .With("preauth.terminal", _shell.Models.Card.Terminal.Value is not null);
        },
        id => id switch
        {
            "roomCharge" =>
                "🛏️ " + Garvora.Pos.Service.Parcels.PosPaymentCommandsTexts
                    .ForLocale(Session.Locale).RoomCharge,
            "barPreauth" =>
                "💳 " + Garvora.Pos.Hotel.BarPreauthTexts.ForLocale(Session.Locale).Command
                    + (Garvora.Pos.Hotel.BarPreauth.ActiveTerminalHold(
                        TicketFolio()) is not null ? " ●" : ""),
            _ => null,
        },
        id =>
        {
            switch (id)
            {
                case "roomCharge":
                    CloseTicketSheet();
                    OpenRoomCharge();
                    return true;
                case "barPreauth":
                    CloseTicketSheet();
                    OpenBarPreauth();
                    return true;
                default:
                    return false;
            }
        },
        id => id == "barPreauth"
            ? Garvora.Pos.Hotel.BarPreauth.OffReason(
                Garvora.Pos.Hotel.BarPreauthTexts.ForLocale(Session.Locale),
                TicketFolio() is not null, _shell.Models.Card.Terminal.Value is not null)
            : null);

    /// <summary>
    /// A read is skipped when it is for the same location and is either still in flight (Item3
    /// true) or finished no longer than FoliosTtl ago.
    /// </summary>
    private void EnsureFolios(Garvora.Core.Models.LocationInfo loc)
    {
        if (_folioRead is { } read && read.Item1 == loc.Id
            && (read.Item3 || System.DateTime.UtcNow - read.Item2 <= FoliosTtl))
            return;
        // Точка без сети: время не пишем — при возврате сети первое же чтение
        // обновит и гостиницу.
        if (!Session.Network.IsOnline())
            return;
        _ = RefreshFoliosAsync(loc);
    }

    private async System.Threading.Tasks.Task RefreshFoliosAsync(Garvora.Core.Models.LocationInfo loc)
    {
        // The tuple is marked as in flight before the await, so calls made meanwhile do not start
        // a second read. After a success or a logged failure it is stamped with the finish time.
        _folioRead = (loc.Id, System.DateTime.UtcNow, true);
        try
        {
            await Hotel.RefreshAsync(loc.Id,
                Garvora.Pos.Hotel.RoomCharge.IsHotel(loc.BusinessType), Session.Life);
        }
        catch (System.Exception e) when (e is not OperationCanceledException)
        {
            Session.Log.Warn("hotel", "счета точки", e);
        }
        _folioRead = (loc.Id, System.DateTime.UtcNow, false);
    }

    // Счет заказа: тот же, что под предоплату.
    private Garvora.Pos.Hotel.PosFolio? TicketFolio()
    {
        // The order's folio is looked up by the ticket's folio id among the location's folios
        // first, and otherwise by the target order.
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc is null)
            return null;
        if (_ui.FolioId is { Length: > 0 } id)
        {
            var byId = System.Linq.Enumerable.FirstOrDefault(Hotel.FoliosAt(loc.Id), f => f.Id == id);
            if (byId is not null)
                return byId;
        }
        return _ui.TargetOrder is { } o ? Hotel.FolioOfOrder(loc.Id, o.OrderId) : null;
    }

    private async void OpenRoomCharge()
    {
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc is null)
            return;
        // Сумма листа — без того, что заказ уже записал на счета: они читаются свежими (после перезапуска их ещё нет).
        if (_ui.TargetOrder is not null)
            try { await Hotel.RefreshAsync(loc.Id, Garvora.Pos.Hotel.RoomCharge.IsHotel(loc.BusinessType), Session.Life); }
            catch (OperationCanceledException) { return; }
            catch (System.Exception e) { Session.Log.Warn("hotel", "счета точки", e); }
        var t = Garvora.Pos.Service.Parcels.PosPaymentCommandsTexts.ForLocale(Session.Locale);
        var currency = _ui.Currency;
        var amount = Garvora.Pos.Hotel.RoomCharge.TicketAmount(_ui, Hotel.FoliosAt(loc.Id));
        var loading = true;
        Garvora.Pos.Hotel.MealPackages? meals = null;
        RoomChargeView? view = null;
        // Счета гостиницы и питание тянутся отдельно и приходят в любом порядке.
        Action reload = () =>
        {
            meals = null;
            LoadFolios();
            LoadMeals();
        };

        void LoadFolios()
        {
            // `loading` stays true until the folio refresh completes, whatever its outcome. The
            // view is reloaded only if this screen is not disposed.
            loading = true;
            _ = Hotel.RefreshAsync(loc.Id, Garvora.Pos.Hotel.RoomCharge.IsHotel(loc.BusinessType), Session.Life)
                .ContinueWith(_ => DispatcherCompat.BeginInvoke(Dispatcher, () =>
                {
                    loading = false;
                    if (!IsDisposed)
                        view?.Reload();
                }), TaskScheduler.FromCurrentSynchronizationContext());
        }

        // The meal prices are unpacked on the dispatcher and stored in `meals`, which the view
        // reads through its Meals delegate.
        void LoadMeals()
        {
            _ = MealPrices.BuyPricesAsync(Session, loc.Id, Session.Life)
                .ContinueWith(p => DispatcherCompat.BeginInvoke(Dispatcher, () =>
                {
                    if (IsDisposed)
                        return;
                    meals = Garvora.Pos.Hotel.MealPackage.Unpack(p.Result);
                    view?.Reload();
                }), TaskScheduler.FromCurrentSynchronizationContext());
        }

        // Meal lines come from the ticket's lines only in draft mode or when there is no target
        // order; otherwise the list is empty.
        var ticketLines = _ui.DraftMode || _ui.TargetOrder is null
            ? _ui.Lines
            : System.Array.Empty<Garvora.Orders.Taking.TicketLine>();
        // When the view's second callback runs, it closes the view, the ticket sheet and the
        // toolbar, then opens bar preauth.
        view = new RoomChargeView(
            new Garvora.Pos.Hotel.RoomChargeViewData(
                t,
                amount,
                a => Ux.Price(a, currency),
                () => Hotel.FoliosAt(loc.Id),
                () => loading,
                () => _ui.TargetOrder?.QrCodeName,
                () => reload(),
                Hotel.RoomName,
                f => ChargeToRoomAsync(loc, f, null, 0))
            {
                Meals = () => meals,
                MealLines = Garvora.Pos.Hotel.MealPackage.LinesOf(ticketLines, null),
                OwnStamp = _ui.MealStamp,
                OwnFolioId = _ui.FolioId,
                TicketGuests = _ui.Guests ?? 1,
                ConfirmMeal = (folio, meal, rest) => ChargeToRoomAsync(loc, folio, meal, rest),
                Slip = RoomChargeSlipButton(loc),
                SettleOf = f => FolioSettleOf(loc, f),
                Settle = f => _ = OpenFolioSettleAsync(loc, f),
            },
            // Лист начисления закрывается сам (иначе он остаётся под листом холда и открывает его снова).
            () => { _shell.Close(view!); CloseTicketSheet(); ToolbarClosed(false, false); OpenBarPreauth(); });
        // The view is opened and assigned before both loads start, so their Reload calls reach it.
        _shell.Open(view, "room-charge", Garvora.Pos.App.Ui.SheetPlacement.Right, ShortHeight);
        LoadFolios();
        LoadMeals();
    }

    private async System.Threading.Tasks.Task<bool> ChargeToRoomAsync(
        Garvora.Core.Models.LocationInfo loc, Garvora.Pos.Hotel.PosFolio f, Garvora.Pos.Hotel.MealChoice? meal, double rest)
    {
        // The attempt time is taken before the charge, and WatchCharge uses it to follow this
        // charge.
        var attemptAt = Garvora.Pos.Hotel.RoomCharge.AttemptAt(System.DateTimeOffset.UtcNow);
        var t = Garvora.Pos.Service.Parcels.PosPaymentCommandsTexts.ForLocale(Session.Locale);
        var mealReason = meal is null ? null
            : t.MealReason.Replace("{meal}", Garvora.Pos.Hotel.MealPackage.Label(t, meal.Meal), System.StringComparison.Ordinal);
        // A charge slip is prepared only when `rest` is above zero.
        var slip = rest > 0 ? RoomChargeSlipInputOf(loc, f, rest) : null;
        var result = await Ctl.ChargeToFolioAsync(
            f.Id, f.Label, meal, mealReason, Session.Life);
        // On failure, a non-empty error is flashed and false is returned.
        if (!result.Ok)
        {
            if (!string.IsNullOrEmpty(result.Error))
                Session.ShowFlash(result.Error);
            return false;
        }
        // Счет ещё не подтвержден кассой — наверх сообщение уйдет, когда машина подтвердит.
        Session.ShowFlash(Garvora.Pos.Hotel.RoomChargeTexts.ForLocale(Session.Locale).FolioSentToTab);
        // After sending, the model watches the charge, and every message it reports is flashed on
        // the dispatcher.
        Hotel.WatchCharge(loc.Id, f.Id, result.OrderId!, attemptAt, msg => DispatcherCompat.BeginInvoke(Dispatcher, () =>
        {
            Session.ShowFlash(msg);
        }));
        // The slip is printed for the order id that the charge returned.
        if (slip is not null)
            AutoRoomChargeSlipAsync(loc, slip, result.OrderId);
        return true;
    }
}
