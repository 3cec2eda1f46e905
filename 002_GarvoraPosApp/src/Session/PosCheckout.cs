using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Core.Models;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Screens;
using Garvora.Pos.Card;
using Garvora.Pos.Display;
using Garvora.Pos.Host;
using Garvora.Pos.Money;
using Garvora.Pos.Money.FiscalFirst;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Шаг оплаты кассы: из чека на экране (или из счёта по id) открывает оплату заказа в <see cref="CheckoutHost"/>,
/// лист оплаты показывает её. Перед оплатой — проверки (<see cref="BeforeCheckout"/>, резервы склада).
/// </summary>
public sealed class PosCheckout : IPosCheckout
{
    readonly PosShell _shell;
    string? _preferred;

    public PosCheckout(PosShell shell)
    {
        _shell = shell;
        var s = shell.Session;
        var shifts = new CashShiftApi(s.Auth.Http, async ct => (await s.Auth.Sessions.BrandAsync(ct)).ApiBase,
            ct => s.Auth.Sessions.CurrentIdTokenAsync(ct));
        Host = new CheckoutHost(new OrderPaymentsApi(s.Auth.Sessions, s.Auth.Http),
            new PosFiscalChannel(s.Bridge.FiscalSaleAsync, s.Bridge.FiscalStatusAsync), shell.Models.Card.Flow,
            async (loc, ct) => (await s.TakingSettings.DebtLimitOfAsync(loc, ct), s.Operator.Value?.Permissions?.CanApprove ?? false),
            shifts.CurrentAsync, s.ReceiptContact);
        Host.Journal = s.Controller.FiscalFirstJournal;
        // Продажа без чека ККТ ждёт повтора на экране сбоя чека.
        Host.FiscalFailed = s.FiscalSales.Record;
        // Как и счёт, оплаченный онлайн (QR, ссылка).
        s.Controller.FiscalFailed = s.FiscalSales.Record;
        // Авансы по заказу берут карту через тот же терминал, что и лист оплаты.
        s.Controller.CardCharge = shell.Models.Card.Flow.ChargeAsync;
        s.Controller.CardRecorded = shell.Models.Card.Flow.Recorded;
        PaymentView.Attach(shell, this);
        StockReserveView.AttachGuard(shell, this);
        shell.Models.Card.OtherMethodChosen += Host.OtherMethod;
        shell.Models.Card.RetryChosen += Host.RetryAsync;
        // Списание, признанное оплаченным при разборе после перезапуска, оплачивает свой счёт на листе, как ручная карта.
        shell.Models.Card.PayRecovered = async (orderId, card) =>
        {
            if (await OpenBillAsync(orderId) is null) return false;
            await Host.ConfirmRecoveredCardAsync(card);
            return true;
        };
        // Экран покупателя следует за чеком: строки, «к оплате», пока открыт лист оплаты, после оплаты — благодарность.
        s.Controller.Taking.Changed += _ => ShowTicket();
        Host.State.Changed += _ => ShowTicket();
    }

    string? _shownTicket;
    // Строки чека, который платят (чек на экране уже сброшен, когда открывается лист оплаты).
    IReadOnlyList<string> _payRows = [];

    static List<string> TicketRows(Garvora.Pos.Controller.TakingUi t) => t.AllLines.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected"))
        .Select(l => $"{l.Quantity:0.###}× {l.Name}\t{Ui.Ux.Price(l.LineTotal, t.Currency)}").ToList();

    /// <summary>Строки чека для ККТ: название, количество, цена, сумма (как в чеке возврата).</summary>
    internal static JsonArray TicketItems(IEnumerable<Garvora.Orders.Taking.TicketLine> lines) => new(lines.Where(l => l.WorkflowStatus is not ("cancelled" or "rejected"))
        .Select(l => (JsonNode)new JsonObject { ["name"] = l.Name, ["qty"] = l.Quantity, ["price"] = l.ItemPrice, ["sum"] = l.LineTotal }).ToArray());

    /// <summary>Строки чека ККТ счёта: скидка на чек разнесена по строкам (остаток — на последнюю), сервисный сбор и
    /// доставка — строками, так что строки дают сумму счёта.</summary>
    internal static JsonArray TicketItems(IEnumerable<Garvora.Orders.Taking.TicketLine> lines, double discount, double service, double delivery, string locale)
    {
        var items = TicketItems(lines);
        var (left, subtotal) = (discount, items.Sum(x => (double)x!["sum"]!));
        for (var i = 0; i < items.Count && discount > 0; i++)
        {
            var sum = (double)items[i]!["sum"]!;
            var off = i == items.Count - 1 ? left : Garvora.Core.Money.MoneyMath.Round(discount * sum / subtotal);
            items[i]!["sum"] = Garvora.Core.Money.MoneyMath.Round(sum - off);
            left -= off;
        }
        foreach (var (name, fee) in new[] { (Strings.PosAppStrings.PosFiscalServiceLine, service), (Garvora.Pos.Taking.PosDeliveryTexts.ForLocale(locale).Fee, delivery) })
            if (fee > 0) items.Add(new JsonObject { ["name"] = name, ["qty"] = 1, ["price"] = fee, ["sum"] = fee });
        return items;
    }

    void ShowTicket()
    {
        if (_screenHeld || Session.CustomerScreen is not { } screen) return;
        var t = Session.Controller.Taking.Value;
        var st = Host.State.Value;
        var paying = st.Paying is { } p && st.Progress is not PaymentProgress.Done ? p : null;
        var rows = paying is not null ? [.. _payRows] : st.Progress is PaymentProgress.Done ? [] : TicketRows(t);
        if (rows.Count > 0 || paying is not null) rows.Add(CustomerScreenTexts.For(Session.Locale).ToPay + "\t"
            + (paying is null ? Ui.Ux.Price(t.Total, t.Currency) : Ui.Ux.Price(paying.Order.TotalAmount, paying.Currency)));
        var key = (paying is null ? "" : "pay:") + string.Join("\n", rows);
        if (key == _shownTicket) return;
        _shownTicket = key;
        screen.Show(CustomerScreenInput.Of(rows, paying is not null, false, t.View.CustomerScreen, t.View.Workspace.Workspace?.Id,
            t.Location?.DisplayName, Session.Locale, null));
    }

    public CheckoutHost Host { get; }
    public PosSession Session => _shell.Session;
    public PosModels Models => _shell.Models;

    /// <summary>Проверка перед оплатой; false — оплату не открываем.</summary>
    public Func<Task<bool>>? BeforeCheckout { get; set; }

    public bool IsPaying => Host.State.Value.Paying != null || Host.State.Value.Progress is PaymentProgress.Sending;

    public void Checkout() => _ = OpenAsync(null);

    public void CheckoutWith(string method) => _ = OpenAsync(method);

    /// <summary>Способ, выбранный до открытия листа; берётся один раз.</summary>
    public string? TakePreferredMethod()
    {
        var m = _preferred;
        _preferred = null;
        return m;
    }

    // Экран покупателя занят тем, что показал держатель (QR оплаты, заставка режима оформления), до ReleaseCustomerScreen.
    private bool _screenHeld;

    public void HoldCustomerScreen(CustomerScreenInput input)
    {
        _screenHeld = true;
        Session.CustomerScreen?.Show(input);
    }

    /// <summary>Отпускает экран покупателя: он возвращается к заставке.</summary>
    public void ReleaseCustomerScreen()
    {
        if (!_screenHeld) return;
        _screenHeld = false;
        _shownTicket = null;
        Session.CustomerScreen?.Show(CustomerScreenInput.Idle);
    }

    public Task<bool> PayGuardAsync() => BeforeCheckout?.Invoke() ?? Task.FromResult(true);

    /// <summary>
    /// Чек этого заказа уже пробит, а оплата не записана: другой путь оплаты (QR, деление) не открываем, пока кассир
    /// не доведёт её на листе оплаты.
    /// </summary>
    public Task<bool> FiscalFirstEntryAsync(PrecheckEntry entry, OrderSummary order)
    {
        if ((Host.State.Value.FiscalFirst ?? Host.Journal.Of(order.OrderId)?.Pending) is { } ff && ff.OrderId == order.OrderId)
        {
            Open(order, null);
            return Task.FromResult(false);
        }
        return Task.FromResult(true);
    }

    /// <summary>Заказ оплачен не листом (онлайн, QR); слушают те, кому нужен факт оплаты (выдача резерва).</summary>
    public event Action? PaidOutsideSheet;

    /// <summary>Заказ оплачен не листом (онлайн, QR): открытый лист этого заказа закрывается.</summary>
    public void NotifyPaidOutsideSheet()
    {
        if (Host.State.Value.Paying != null) Host.Dismiss();
        PaidOutsideSheet?.Invoke();
    }

    /// <summary>Принять оплату за счёт по его id: так taking передаёт счёт (зала, онлайн-заказа) к оплате; оплаченный — выдан.</summary>
    public void HandOverAfterPay(string orderId, string domainFolder) => _ = HandOverAsync(orderId);

    async Task HandOverAsync(string orderId)
    {
        if (await OpenBillAsync(orderId) is not { } order) return;
        // Лист закрылся: оплата прошла — заказ отмечается выданным, иначе выдачи нет.
        void Closed(CheckoutUi ui)
        {
            if (ui.Paying is not null) return;
            Host.State.Changed -= Closed;
            if (ui.Progress is PaymentProgress.Done) _ = Models.Receipts.MarkHandedOverAsync(order);
        }
        Host.State.Changed += Closed;
    }

    /// <summary>Лист оплаты открытого счёта по id; null — такого счёта нет.</summary>
    async Task<OrderSummary?> OpenBillAsync(string orderId)
    {
        if (Session.Controller.OpenBills(null).FirstOrDefault(o => o.OrderId == orderId) is not { } order) return null;
        // Счёта нет на экране приёма: строки чека ККТ — из заказа, как его хранит облако.
        IReadOnlyList<Garvora.Orders.Taking.TicketLine> lines;
        try { lines = await Session.Orders.LinesAsync(order, Session.Life); }
        catch (System.Net.Http.HttpRequestException) { lines = []; }
        Open(order, null, items: TicketItems(lines, order.DiscountAmount, 0, (double?)order.Delivery?["fee"] ?? 0, Session.Locale));
        return order;
    }

    async Task OpenAsync(string? method)
    {
        if (!await PayGuardAsync()) return;
        var ctl = Session.Controller;
        var taking = ctl.Taking.Value;
        var rows = TicketRows(taking);
        var order = taking.TargetOrder;
        // New lines and a changed check discount are saved first: the order is paid as the cloud has it. A parked bill's lines go to the kitchen with it.
        if (order is null || taking.UnsentCount > 0 || taking.CheckDiscountUnsaved || taking.SentLines.Any(l => l.WorkflowStatus is null))
        {
            var sent = await ctl.SubmitTicketAsync(Session.Life, true, true);
            if (sent.OrderId is not { } id) return;
            // Учебный чек в облако не уходит: лист оплаты открывается на учебный заказ с суммой чека.
            order = ctl.OpenBills(taking.Location?.Id).FirstOrDefault(o => o.OrderId == id)
                ?? (Garvora.Pos.Service.Training.PosTrainingMode.Current.Active
                    ? new OrderSummary { OrderId = id, LocationId = taking.Location!.Id, Status = "training", TotalAmount = taking.Total }
                    : null);
            if (order is null) return;
        }
        // Часть счёта уже оплачена (доли поровну, гости): лист берёт к оплате остаток.
        double paid;
        try { paid = order.Status == "training" ? 0 : (double?)(await ctl.LoadOrderForGateAsync(order.OrderId, Session.Life))?["paidAmount"] ?? 0; }
        catch (System.Net.Http.HttpRequestException) { paid = 0; }
        Open(order, method, paid > 0 ? new PayQuote(order.TotalAmount, Paid: paid) : null, rows, TicketItems(taking.AllLines, taking.CheckDiscountAmount, taking.ServiceFeeAmount, taking.DeliveryFeeAmount, Session.Locale));
    }

    void Open(OrderSummary order, string? method, PayQuote? quote = null, IReadOnlyList<string>? rows = null, JsonArray? items = null)
    {
        _payRows = rows ?? [];
        var location = Session.AllLocations.FirstOrDefault(l => l.Id == order.LocationId);
        _preferred = method;
        _ = Models.Card.RefreshTerminalAsync(probe: true);
        Host.Open(new PayingState(order, location?.Currency ?? Session.Controller.Taking.Value.Currency,
            location?.CashDiscountPercent ?? 0, !Session.CloudReachable(), items), quote, rounding: Session.TakingSettings.CashRoundingOf(order.LocationId));
    }
}
