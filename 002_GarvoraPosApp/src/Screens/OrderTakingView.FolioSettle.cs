/*
 * Runs the bar side of hotel folios and the screen's keyboard shortcuts. A preauth sheet shows the
 * card hold on the ticket's folio and can hand off to a settle sheet. That sheet passes a plan to
 * RunFolioSettleAsync, which requires an open shift, runs FolioSettleRun, sends accepted money to
 * a fiscal sale and cash to the shift, and then updates the local folio. Room-charge slip buttons
 * and their input are built from the current ticket lines. Keyboard bindings come from a store
 * file; the matcher is cached until KeypadChanged clears it, and a set of held key codes stops
 * autorepeat from firing a binding twice.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Card;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Host;
using Garvora.Pos.Hotel;
using Garvora.Pos.Money;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Taking;
using Garvora.Scan;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Looked up again on each access, so a change of session locale takes effect at once.
    /// </summary>
    PosKeypadTexts Kp => PosKeypadTexts.ForLocale(Session.Locale);

    /// <summary>
    /// The store is created once and bound to a JSON file under the session data root;
    /// KeypadMatcher reads it.
    /// </summary>
    internal PosKeypadStore KeypadStore => _keypadStore ??= new PosKeypadStore(Path.Combine(Session.DataRoot, "keypad-bindings.json"));

    /// <summary>
    /// Built from the stored bindings on first use and reused until KeypadChanged sets the field
    /// back to null.
    /// </summary>
    PosKeypadMatcher KeypadMatcher => _keypadMatcher ??= new PosKeypadMatcher(KeypadStore.Load());

    internal IReadOnlyList<CdnCategory> KeypadCategories => _ui.Categories;

    /// <summary>
    /// Clearing the cache makes the next KeypadMatcher access load the bindings from the store
    /// again.
    /// </summary>
    internal void KeypadChanged() => _keypadMatcher = null;

    void OpenBarPreauth()
    {
        // Falls back to the session location, and does nothing if there is no location or the
        // ticket has no folio.
        var loc = _ui.Location ?? Session.CurrentLocation;
        if (loc is null) return;
        var folio = TicketFolio();
        if (folio is null) return;
        var t = BarPreauthTexts.ForLocale(Session.Locale);
        var term = _shell.Models.Card.Terminal.Value;
        var hold = BarPreauth.ActiveTerminalHold(folio);
        // No terminal means no hold terminal. The device id comes from the active hold, or is
        // empty, and the vendor falls back to the terminal label.
        var holdTerm = term is null ? null
            : new HoldTerminalRef(hold?.DeviceId ?? "", PosCardModel.Label(term), term.Vendor ?? PosCardModel.Label(term));
        // The folio currency wins over the screen currency and is upper-cased, so "eur" becomes
        // "EUR".
        var currency = (string.IsNullOrEmpty(folio.Currency) ? _ui.Currency : folio.Currency).ToUpperInvariant();
        BarPreauthView? view = null;
        // Hotel events are marshalled to the UI thread. Until the view is assigned below, the
        // captured variable is null, so early events do nothing.
        void reload() => DispatcherCompat.BeginInvoke(Dispatcher, () => view?.Reload());
        Hotel.Changed += reload;

        var data = new BarPreauthViewData(
            t, loc.Id, folio.Id, currency,
            // Счёт мог закрыться в другой вкладке — данные берём заново
            () => Hotel.FoliosAt(loc.Id).FirstOrDefault(x => x.Id == folio.Id),
            holdTerm,
            Hotel.Bridge,
            Hotel.Journal,
            OperatorSub,
            minor => Ux.Price(minor / 100d, currency),
            msg => DispatcherCompat.BeginInvoke(Dispatcher, () => Session.ShowFlash(msg)),
            (id, h) => Hotel.SaveHoldAsync(loc, id, h, OperatorSub, Session.Life));
        (string Title, bool PayOnly)? settle = FolioSettleOf(loc, folio);
        // The settle action exists only when FolioSettleOf offers a button. It closes this sheet
        // first and does not await the settle task.
        data.Settle = settle is { } st ? (st.Title, () =>
        {
            _shell.Close(view);
            OpenFolioSettleAsync(loc, folio);
        }) : null;
        view = new BarPreauthView(data, () => _shell.Close(view));
        // The subscription made above is removed when the sheet closes, so a closed sheet is never
        // reloaded.
        view.Closed += () => Hotel.Changed -= reload;
        _shell.Open(view, "bar-preauth", SheetPlacement.Right, 520);
    }

    // ───────────────────────────────────────────────────────────────────────────
    // Расчёт по счёту
    // ───────────────────────────────────────────────────────────────────────────

    /// <summary>Кнопка расчёта по счёту в баре: закрыть счёт или принять оплату за проживание; для RU не показывается.</summary>
    (string Title, bool PayOnly)? FolioSettleOf(LocationInfo loc, PosFolio f)
    {
        // For locations whose country is RU, compared without regard to case, no button is shown.
        if (string.Equals(loc.Country, "RU", StringComparison.OrdinalIgnoreCase)) return null;
        var t = FolioSettleTexts.ForLocale(Session.Locale);
        // A Returning gate gives the close-folio title with PayOnly false; any other gate gives
        // the stay-payment title with PayOnly true.
        var gate = FolioSettle.StayGate(f, Hotel.FoliosAt(loc.Id), Hotel.Occupants);
        return gate == FolioStay.Returning
            ? ("💰 " + t.FolioClose, false)
            : ("💰 " + t.FolioStayPay, true);
    }

    /// <summary>Открывает окно расчёта по счёту; пока окно загружено, оно обновляется по <c>Hotel.Changed</c>.</summary>
    async Task OpenFolioSettleAsync(LocationInfo loc, PosFolio folio)
    {
        // Occupants are loaded fresh here, while FolioSettleOf uses the cached Hotel.Occupants.
        var occupants = await Hotel.OccupantsAsync(loc.Id, Session.Life);
        // Счёт — свежий из списка: холд, поставленный после того, как открылся лист холда, уже в нём.
        folio = Hotel.FoliosAt(loc.Id).FirstOrDefault(x => x.Id == folio.Id) ?? folio;
        // The gate is worked out once, when the sheet opens; a later reload reuses it.
        var gate = FolioSettle.StayGate(folio, Hotel.FoliosAt(loc.Id), occupants);
        var t = FolioSettleTexts.ForLocale(Session.Locale);
        // Unlike the preauth sheet, this currency is not upper-cased.
        var currency = string.IsNullOrEmpty(folio.Currency) ? _ui.Currency : folio.Currency;
        var hold = BarPreauth.ActiveTerminalHold(folio);
        FolioSettleView? view = null;
        void reload() => DispatcherCompat.BeginInvoke(Dispatcher, () => view?.Reload());
        // Subscribed before the view exists; reload is a no-op until the view is assigned.
        Hotel.Changed += reload;

        var data = new FolioSettleViewData(
            t,
            // свежий снимок счёта — его могли изменить между открытием окна и оплатой
            () => Hotel.FoliosAt(loc.Id).FirstOrDefault(x => x.Id == folio.Id) ?? folio,
            gate,
            string.IsNullOrEmpty(folio.RoomId) ? null : Hotel.RoomName(folio.RoomId),
            a => Ux.Price(a, currency),
            plan => RunFolioSettleAsync(loc, folio.Id, plan))
        {
            HoldBadge = hold is null ? null
                : BarPreauthTexts.ForLocale(Session.Locale).SettleBadge
                    .Replace("{hold}", Ux.Price(hold.AmountMinor / 100d, currency), StringComparison.Ordinal),
        };
        view = new FolioSettleView(data, () => _shell.Close(view));
        _shell.Open(view, "folio-settle", SheetPlacement.Right, 520);
        // Unsubscribes on Unloaded rather than on a Closed event.
        view.Unloaded += (_, _) => Hotel.Changed -= reload;
    }

    /// <summary>Один расчёт по счёту: требует открытой смены, запускает <see cref="FolioSettleRun"/>, сообщает о результате
    /// списания холда, применяет расчёт к локальному счёту и возвращает итог для окна расчёта.</summary>
    async Task<FolioSettleDone?> RunFolioSettleAsync(LocationInfo loc, string folioId, FolioSettlePlan plan)
    {
        // Every failure path shows a message and returns null; a FolioSettleDone is returned only
        // after the settlement has been applied.
        var t = FolioSettleTexts.ForLocale(Session.Locale);
        // если счёт уже закрыли в другой вкладке, закрывать нечего
        var f = Hotel.FoliosAt(loc.Id).FirstOrDefault(x => x.Id == folioId);
        if (f is null) { Session.ShowFlash(t.FolioSettleError); return null; }
        var bt = BarPreauthTexts.ForLocale(Session.Locale);
        CashShiftRecord? shift;
        // Any error other than cancellation counts as no shift and is logged; cancellation
        // propagates to the caller.
        try { shift = await Ctl.CurrentShiftAsync(loc.Id, Session.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Warn("hotel", "смена для расчёта по счёту", ex);
            shift = null;
        }
        // Расчёт без смены записал бы деньги при нулевом остатке кассы — смена обязательна.
        if (shift is null || !shift.IsOpen)
        {
            Session.ShowFlash(t.ShiftRequired);
            return null;
        }
        var currency = string.IsNullOrEmpty(f.Currency) ? _ui.Currency : f.Currency;
        // Filled by the receipt callback below, and left null when the plan has no payments.
        FolioReceiptOutcome? receipt = null;
        var deps = new FolioSettleDeps(
            Hotel.Bridge,
            async (pl, _) =>
            {
                // Customer approval is asked only when there are payments. Only a Cancel action
                // counts as declined; a null outcome is approved.
                receipt = pl.Payments.Count > 0
                    ? await _shell.Models.Remote.ReceiptApprovalAsync(loc, CustomerDeclineReceipt(pl, t, loc, currency))
                    : null;
                return receipt?.Action == ReceiptAction.Cancel ? FolioReceiptOutcome.Declined : FolioReceiptOutcome.Approved;
            },
            async (payload, ct) => Hotel.Bridge is null
                ? new SignalResult(false, null, "OFFLINE")
                : await PosCommandGate.Instance.ForPaymentUtcAsync(Hotel.Bridge, loc.MerchantId, payload, ct),
            async (h, ct) => await Hotel.SaveHoldAsync(loc, folioId, h, h.ReleasedBySub ?? OperatorSub, ct),
            () => DateTimeOffset.UtcNow,
            shift.Id, currency,
            null);
        FolioSettleResult rr;
        // Cancellation is not caught here and propagates to the caller.
        try { rr = await FolioSettleRun.RunAsync(f, plan, deps, Session.Life); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Session.Log.Error("hotel", "расчёт по счёту", ex);
            Session.ShowFlash(t.FolioSettleError);
            return null;
        }
        // Only these cases stop here. A Refused status with any other hold plan, and all other
        // statuses, continue to the success path below.
        switch (rr.Status)
        {
            case FolioSettleStatus.Refused when rr.HoldPlan is HoldSettlePlan.Exceeds ex:
                Session.ShowFlash(bt.SettleExceeds
                    .Replace("{amount}", Ux.Price(ex.AmountMinor / 100d, currency), StringComparison.Ordinal)
                    .Replace("{hold}", Ux.Price(ex.Hold.AmountMinor / 100d, currency), StringComparison.Ordinal));
                return null;
            case FolioSettleStatus.CaptureFailed:
                // A refused capture shows its reason trimmed; Unknown and any other failure get
                // their own messages.
                Session.ShowFlash(rr.Capture is CaptureHoldResult.Refused cr
                    ? (bt.SettleCaptureRefused + " " + cr.Reason).Trim()
                    : rr.Capture is CaptureHoldResult.Unknown ? bt.SettleCaptureUnknown : bt.SettleCaptureUnavailable);
                return null;
            case FolioSettleStatus.ReceiptFailed:
                Session.ShowFlash(t.FolioReceiptFailed);
                return null;
        }
        // A successful hold capture is announced before the fiscal and cash steps.
        if (rr.Capture is CaptureHoldResult.Captured cc)
            Session.ShowFlash(bt.SettleCaptured.Replace("{amount}", Ux.Price(cc.AmountMinor / 100d, currency), StringComparison.Ordinal));
        // Принятые деньги пробиваются чеком на ККТ (номер — в итог расчёта); наличные вносятся в смену.
        var taken = (rr.Payments ?? Array.Empty<JsonObject>()).Where(p => ((double?)p["amount"] ?? 0) > 0).ToList();
        // Starts as the run's receipt and is replaced by the fiscal sale number when money was
        // taken.
        var printed = rr.Receipt;
        if (taken.Count > 0)
        {
            // Only positive amounts are sent. For example cash 30 and card 20 give total 50 with
            // two payment entries, and zero or negative entries are left out.
            var sale = await new PosFiscalChannel(Session.Bridge.FiscalSaleAsync, Session.Bridge.FiscalStatusAsync).SaleAsync(loc.Id, new JsonObject
            {
                ["operationId"] = plan.Op, ["kind"] = "folio", ["folioId"] = f.Id, ["total"] = taken.Sum(p => (double?)p["amount"] ?? 0),
                ["payments"] = new JsonArray(taken.Select(p => (JsonNode)new JsonObject { ["method"] = (string?)p["method"], ["amount"] = (double?)p["amount"] }).ToArray()),
            }, Session.Life);
            // A missing sale number becomes 0, which later yields no "#" label in the result.
            printed = new FolioReceipt(sale.Number ?? 0, false);
            // A failed sale only shows its error; the cash pay-in and folio update still run.
            if (!sale.Ok) Session.ShowFlash(sale.Error ?? t.FolioSettleError);
        }
        // Only payments whose method is exactly "cash" go into the shift.
        var cash = taken.Where(p => (string?)p["method"] == "cash").Sum(p => (double?)p["amount"] ?? 0);
        if (cash > 0)
        {
            // The shift model is refreshed first if its cached state is not an open shift.
            if (_shell.Models.Shift.State.Value.Current is not { IsOpen: true }) await _shell.Models.Shift.RefreshAsync();
            await _shell.Models.Shift.MovementAsync(CashMovementType.PayIn, cash, t.FolioSettleTitle + ": " + f.Label,
                new SupplierPayout(null, null, "folio", null), false);
        }
        // Gets every payment from the run, including the zero and negative entries skipped above.
        Hotel.ApplySettle(loc.Id, f, plan.Op, rr.Payments ?? Array.Empty<JsonObject>(), BarPreauth.IsoNow(DateTimeOffset.UtcNow));
        // закрытый счёт не оставляем активным для текущего чека
        if (!plan.PayOnly && _ui.FolioId == f.Id) Ctl.ForgetFolio(f.Id);
        // Shown as delivered only if the run delivered, the receipt is not pending and the cloud
        // is reachable; otherwise the saved-offline message is used.
        var delivered = rr.Delivered && rr.Receipt?.Pending != true && Session.CloudReachable();
        Session.ShowFlash(!delivered ? t.SavedOffline : plan.PayOnly ? t.FolioStayPaid : t.FolioSettled);
        // Released is three-state: true and false each get a message, null gets none.
        if (rr.Released == true)
            Session.ShowFlash(bt.SettleReleased);
        else if (rr.Released == false)
            Session.ShowFlash((bt.SettleReleaseFailed + " " + rr.ReleaseError).Trim());
        // The balance is shown as a positive amount, for example -4550 as 45.50. A method is
        // reported only when there is exactly one tender, else "other".
        return new FolioSettleDone(Math.Abs(plan.BalanceMinor / 100d), plan.Change,
            plan.Tenders.Count == 1 ? plan.Tenders[0].Method : "other",
            printed is { Number: > 0 } fr ? "#" + fr.Number : null, plan.PayOnly);
    }

    /// <summary>Кнопка печати слипа начисления на номер; null, если слип для точки выключен.</summary>
    Func<PosFolio, double, Control?>? RoomChargeSlipButton(LocationInfo loc) =>
        (f, rest) =>
        {
            // Checked each time a button is built, so the setting can change without reopening the
            // screen.
            if (!PosPaperDocs.RoomChargeSlipOn(Session, loc.Id)) return null;
            // The slip input is taken when the button is built, so it reflects the ticket lines at
            // that moment.
            var input = RoomChargeSlipInputOf(loc, f, rest);
            var b = Ux.Button("🧾 " + FolioSettleTexts.ForLocale(Session.Locale).RoomChargeSlip, "pos-room-charge-slip-print",
                () => PosPaperDocs.RoomChargeSlipAsync(Session, loc, input), ButtonKind.Normal, true);
            var c = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            AutomationProperties.SetAutomationId(c, "pos-room-charge-slip");
            c.Children.Add(b);
            return c;
        };

    /// <summary>Данные слипа начисления на номер по счёту <see cref="PosFolio"/>: позиции чека, номер комнаты,
    /// остаток, валюта, название точки и номер заказа.</summary>
    RoomChargeSlipInput RoomChargeSlipInputOf(LocationInfo loc, PosFolio f, double rest)
    {
        // без сохранённого заказа — текущие позиции; в режиме черновика — сохранённые и новые; иначе — сохранённые
        var lines = _ui.TargetOrder is null ? _ui.Lines
            : _ui.DraftMode ? _ui.SavedLines.Concat(_ui.Lines) : _ui.SavedLines;
        // Each ticket line becomes one slip item with its name, quantity and line total.
        var items = lines.Select(l => new RoomChargeSlipItem(l.Name, l.Quantity, l.LineTotal)).ToList();
        // An empty string stands for no room when the folio has no room id.
        var room = string.IsNullOrEmpty(f.RoomId) ? "" : Hotel.RoomName(f.RoomId);
        return new RoomChargeSlipInput(f, room, rest,
            string.IsNullOrEmpty(_ui.Currency) ? loc.Currency : _ui.Currency, items)
            {
                HotelName = loc.DisplayName,
                OrderNumber = _ui.TargetOrder is { OrderNumber: > 0 } t ? "#" + t.OrderNumber : null,
            };
    }

    /// <summary>
    /// Delegates to PosPaperDocs with the order id of the saved order.
    /// </summary>
    Task AutoRoomChargeSlipAsync(LocationInfo loc, RoomChargeSlipInput input, string orderId) =>
        PosPaperDocs.AutoRoomChargeSlipAsync(Session, loc, input, orderId);

    // ───────────────────────────────────────────────────────────────────────────
    // Горячие клавиши
    // ───────────────────────────────────────────────────────────────────────────

    /// <summary>Команда экрана настройки клавиатуры.</summary>
    PosCommandHandler KeypadCommands()
    {
        // Hooks key-up handling before returning the handler; the hook guards itself against
        // repeat calls.
        HookKeypadKeyUp();
        return new PosCommandHandler(
            c => c.With("keypad.screen", true),
            KeypadLabel,
            KeypadRun,
            // без права админа зала — отказ с подсказкой
            id => id == "keypad" && !Session.CanHallAdmin ? Kp.NeedRight : null);
    }

    /// <summary>Один раз подписывает туннельный обработчик отпускания клавиш на оболочке, пока экран загружен.</summary>
    void HookKeypadKeyUp()
    {
        // The flag keeps the Loaded and Unloaded handlers from being added more than once.
        if (_keypadHooked) return;
        _keypadHooked = true;
        // Tunnel routing with handledEventsToo set lets key-ups that another control has handled
        // still reach the handler.
        Loaded += (_, _) => _shell.AddHandler(Avalonia.Input.InputElement.KeyUpEvent, OnKeypadKeyUp, RoutingStrategies.Tunnel, true);
        Unloaded += (_, _) =>
        {
            _shell.RemoveHandler(Avalonia.Input.InputElement.KeyUpEvent, OnKeypadKeyUp);
            // Clearing the held set means a key still down when the screen unloads is not taken as
            // autorepeat later.
            _keypadHeld.Clear();
        };
        // If the screen is already loaded, Loaded has passed, so the handler is added right away.
        if (IsLoaded) _shell.AddHandler(Avalonia.Input.InputElement.KeyUpEvent, OnKeypadKeyUp, RoutingStrategies.Tunnel, true);
    }

    /// <summary>
    /// Gives a label only for the "keypad" command id.
    /// </summary>
    string? KeypadLabel(string id) => id == "keypad" ? "⌨ " + Kp.Title : null;

    bool KeypadRun(string id)
    {
        // Other command ids are left for other handlers.
        if (id != "keypad") return false;
        // The ticket sheet is closed before the setup sheet opens.
        CloseTicketSheet();
        _shell.Open(new KeypadSetupView(_shell, this), "pos-keypad", SheetPlacement.Right, 600);
        return true;
    }

    /// <summary>Ищет биндинг для нажатой комбинации, если фокус не в поле ввода; true, если клавиша обработана.</summary>
    bool KeypadKey(KeyEventArgs e)
    {
        // Bindings are ignored when none are stored or when focus is in a text field, so typing is
        // not taken as a shortcut.
        var m = KeypadMatcher;
        if (m.IsEmpty || FieldOf(TopLevel.GetTopLevel(_shell)?.FocusManager?.GetFocusedElement()) != PosKeyField.None)
            return false;
        var stroke = StrokeOf(e);
        if (stroke is not { } s || m.Key(s) is not { } b) return false;
        // A code stays in the held set until it is removed, so repeated key-downs are swallowed
        // while the first press is the only one that runs.
        if (!_keypadHeld.Add(s.Code)) return true;   // автоповтор удержанной клавиши — уже выполнено
        _qtyEntry.Reset();
        // A printable key used as a shortcut is dropped from the typed-code buffer.
        if (PosKeypadCodes.IsPrintable(s.Code)) ForgetTypedCode();
        RunKeypad(b);
        return true;
    }

    /// <summary>Комбинация клавиш события; null для неизвестных клавиш и одиночных модификаторов.</summary>
    internal static KeypadStroke? StrokeOf(KeyEventArgs e)
    {
        // Maps the key by its enum name; keys with no code and keys that are only modifiers give
        // null.
        if (PosKeypadCodes.FromKeyName(e.Key.ToString()) is not { } code || PosKeypadCodes.IsModifier(code)) return null;
        var m = e.KeyModifiers;
        return new KeypadStroke(code,
            m.HasFlag(KeyModifiers.Control),
            m.HasFlag(KeyModifiers.Alt),
            m.HasFlag(KeyModifiers.Shift),
            m.HasFlag(KeyModifiers.Meta));
    }

    /// <summary>HID-ввод, совпавший с макросом раскладки, выполняет его биндинг; true, если событие съедено.</summary>
    bool KeypadMacro(ScanEvent e)
    {
        // Macros apply only while no sheet is open, and only to HID input that carries timing
        // data.
        if (_shell.HasSheets || e.Via != "hid" || e.HidTiming is not { } t) return false;
        var m = KeypadMatcher;
        if (!m.HasMacros || m.Macro(e.Raw, t.MaxGapMs, 50) is not { } b) return false;
        _qtyEntry.Reset();
        RunKeypad(b);
        return true;
    }

    /// <summary>Выполняет действие биндинга; неподдерживаемое — сообщение вместо молчаливого пропуска.</summary>
    void RunKeypad(KeypadBinding b)
    {
        // Bindings the current build cannot run show a notice instead of doing nothing.
        if (!PosKeypad.Runs(b)) { Session.ShowFlash(Kp.Unavailable); return; }
        switch (b.ActionId)
        {
            // The dish is searched across all categories; if no item has that id, or the action id
            // is unknown, nothing happens.
            case "dish.add" when _ui.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == b.ActionArg) is { } d:
                TapItem(d);
                break;
            case "search.focus":
                OpenSearch();
                break;
            case "search.clear":
                _search.Text = "";
                ApplyQuery("");
                break;
            case "category.select":
                SelectCategory(b.ActionArg, false);
                break;
            case "payment.open":
                Run(PosHotkey.Payment);
                break;
            case "order.save":
                RunGated("parkTicket");
                break;
            case "order.cancel":
                RunGated("clearTicket");
                break;
            case "discount.apply":
                // The discount task is started and not awaited.
                _ = KeypadDiscountAsync(b.ActionArg);
                break;
            case "drawer.open":
                RunGated("cashDrawerOpen");
                break;
            case "operator.switch":
                _shell.Models.Operator.OpenSwitch();
                break;
            case "settings.hardware":
                _shell.OpenBridge();
                break;
        }
    }

    /// <summary>Процентная скидка на чек с клавиатуры: проверка доступности команды, при необходимости одобрение,
    /// применение и запись в журнал рисков.</summary>
    async Task KeypadDiscountAsync(string arg)
    {
        // Does nothing unless the discount command is enabled in the current command context.
        if (PosScreenCommands.State("discount", CommandContext()) is not { Enabled: true }) return;
        var t = SaleTexts;
        // Drafts a percent discount from the binding argument, with null treated as empty; nothing
        // happens if no draft results.
        if (PosCheckDiscount.Draft("pct", arg ?? "", "", t.ReasonLabels) is not { } picked) return;
        var baseSum = _ui.CheckDiscountBase;
        var perms = Session.Operator.Value.Permissions;
        var sym = CurrencySymbol(_ui.Currency);
        Garvora.Orders.Pay.ReceiptApproval? approval = null;
        // Approval is requested only when the operator's permissions do not cover this discount on
        // this base; a dismissed request stops here.
        if (PosCheckDiscount.NeedsApproval(perms, picked, baseSum))
        {
            approval = await _shell.Models.Operator.RequestApprovalAsync(
                ApprovalKind.Discount, PosCheckDiscount.Detail(picked, sym),
                RemoteApprovalTicket.CheckDiscount(picked, baseSum));
            if (approval is null) return;
            picked = picked with
            {
                ApprovalBySub = approval.BySub, ApprovalTicket = approval.Ticket, ApprovedByName = approval.ByName,
            };
        }
        // A returned error is shown and nothing is recorded in the risk log.
        var err = await Ctl.ApplyCheckDiscountAsync(picked);
        if (err is not null) { Session.ShowFlash(err); return; }
        // The risk entry needs a location; the order number, if positive, is written with
        // invariant culture.
        if (_ui.Location is { } loc)
            Ctl.RecordRisk("manual_discount", loc.Id, PosCheckDiscount.Damage(picked, baseSum), PosCheckDiscount.Detail(picked, sym), _ui.TargetOrder?.OrderId, _ui.TargetOrder is { OrderNumber: > 0 } ord ? ord.OrderNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) : null, null, TakingApprovals.ToTaking(approval));
    }

    /// <summary>
    /// Kitchen texts are resolved from the current locale on every access.
    /// </summary>
    PosKitchenTexts Kit => PosKitchenTexts.ForLocale(Session.Locale);

    /// <summary>
    /// Combines the kitchen facts, label, run and hint methods into one command handler.
    /// </summary>
    PosCommandHandler KitchenCommands() => new(KitchenFacts, KitchenLabel, KitchenRun, KitchenHint);
}
