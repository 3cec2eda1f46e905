/*
 * Runs a refund without a receipt: the cashier builds lines from menu items or free amounts, and
 * the flow then checks the shift, the connection and a senior's approval before passing a request
 * to the Submit port. RefundNoReceipt holds pure rules, and each rule returns a new form record.
 * RefundNoReceiptFlow applies those rules only while the form is idle and unsent, and publishes
 * the form through a StateCell. Quantities and prices stay as typed text and are parsed on each
 * read. The operation id is fixed when the form opens, so a retry after a partial result resends
 * the same id along with the earlier progress.
 */
using System.Globalization;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Pay;
using Garvora.Pos.Host;

namespace Garvora.Pos.Money;

/// <summary>Товар меню для возврата без чека (вариант — отдельной строкой).</summary>
public sealed record NoReceiptCatalogItem(string Id, string? VariantId, string Name, double Price, string? Barcode, string? Code);

/// <summary>Строка возврата без чека: товар меню или свободная сумма (Free). Количество и цена — как введены.</summary>
public sealed record NoReceiptLine(string Key, string? ItemId, string? VariantId, string Name, bool Free, string QtyText, string PriceText)
{
    /// <summary>
    /// Parsed on every read. "1,5" gives 1.5, a blank gives 0, and "abc" or "-2" gives null.
    /// </summary>
    public double? Qty => ReceiptsMath.ParseQty(QtyText);
    /// <summary>
    /// Uses the quantity parser, so a blank price reads as 0 and a negative one as null. Valid
    /// rejects both, because it requires a price above zero.
    /// </summary>
    public double? Price => ReceiptsMath.ParseQty(PriceText);
}

/// <summary>Что уже сделано по возврату без чека: чек возврата в реестре, выдача денег, чек ККТ.</summary>
public sealed record NoReceiptProgress(Receipt Refund, bool CashDone, bool FiscalDone);

/// <summary>Форма возврата без чека.</summary>
public sealed record NoReceiptRefundForm
{
    /// <summary>
    /// Search text. Pick clears it after each pick, and Scan clears it on a miss as well as on a
    /// hit.
    /// </summary>
    public string Query { get; init; } = "";
    public string Reason { get; init; } = "";
    /// <summary>
    /// Line keys are unique, because each one comes from NextKey, which only grows.
    /// </summary>
    public IReadOnlyList<NoReceiptLine> Lines { get; init; } = [];
    /// <summary>
    /// Copied into the request and also passed to Recorded after the refund is recorded.
    /// </summary>
    public ReceiptPayMethod Method { get; init; } = ReceiptPayMethod.Cash;
    /// <summary>
    /// Requested only when at least one line is a menu item. A form made only of free amounts
    /// always sends false.
    /// </summary>
    public bool Restock { get; init; } = true;
    /// <summary>Роли кассира возврат без чека не положен: нужен PIN старшего.</summary>
    public bool NeedsSenior { get; init; }
    /// <summary>
    /// Built from the menu once, when the form opens. Scan and Search both work over this list.
    /// </summary>
    public IReadOnlyList<NoReceiptCatalogItem> Catalog { get; init; } = [];
    /// <summary>
    /// Sets how many decimals Total rounds to.
    /// </summary>
    public string Currency { get; init; } = "";
    /// <summary>
    /// True while Submit runs. Edit, Scan, Close and CanSubmit all refuse a busy form.
    /// </summary>
    public bool Busy { get; init; }
    /// <summary>
    /// Edit clears it when the form changes, and a successful scan clears it too.
    /// </summary>
    public string? Error { get; init; }
    /// <summary>Начатый возврат (повтор — продолжение тех же шагов); null — ещё не отправлялся.</summary>
    public NoReceiptProgress? Progress { get; init; }
    /// <summary>Основа ключей операций этого возврата.</summary>
    public string OpBase { get; init; } = "";
    /// <summary>
    /// Produces keys "l0", "l1" and so on. Remove does not lower it, so the key of a removed line
    /// is never reused.
    /// </summary>
    public int NextKey { get; init; }
}

/// <summary>Лист возврата без чека: форма (null — закрыта) и итог последнего возврата.</summary>
public sealed record RefundNoReceiptUi
{
    /// <summary>
    /// Null when the sheet is closed, including after a completed refund.
    /// </summary>
    public NoReceiptRefundForm? Form { get; init; }
    /// <summary>
    /// Set only when both the cash and fiscal steps are done. That replaces the whole UI, which
    /// closes the form.
    /// </summary>
    public string? Done { get; init; }
    /// <summary>
    /// ClearDone clears it together with Done.
    /// </summary>
    public string? Warning { get; init; }
}

/// <summary>Запрос возврата без чека к реестру и ККТ.</summary>
public sealed record NoReceiptRefundRequest
{
    /// <summary>
    /// Taken from the form's OpBase, so every retry of one form carries the same id.
    /// </summary>
    public string OperationId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string? ShiftId { get; init; }
    /// <summary>
    /// Each line total is qty × price rounded to 2 places, whatever the currency.
    /// </summary>
    public IReadOnlyList<ReceiptItemInput> Items { get; init; } = [];
    public double Total { get; init; }
    public string Currency { get; init; } = "";
    public ReceiptPayMethod Method { get; init; }
    public bool Restock { get; init; }
    /// <summary>
    /// Trimmed; a blank reason is sent as null.
    /// </summary>
    public string? Reason { get; init; }
    /// <summary>
    /// Built from the senior's approval, or from null when no approval was requested, including on
    /// every retry.
    /// </summary>
    public OperatorAudit? Audit { get; init; }
}

/// <summary>Итог шага возврата без чека: сделанное и ответ ККТ (null — ККТ не отвечала в этот раз).</summary>
public sealed record NoReceiptRefundResult(NoReceiptProgress Progress, FiscalSaleOutcome? Fiscal);

/// <summary>Всё, что поток возврата без чека берёт у кассы.</summary>
public sealed class RefundNoReceiptPorts
{
    /// <summary>
    /// When this returns null, SubmitAsync stops without showing any message.
    /// </summary>
    public Func<string?> LocationId { get; init; } = () => null;
    public Func<string> Currency { get; init; } = () => "";
    /// <summary>
    /// The default "ru" gives Russian texts, since the texts switch to English only for locales
    /// starting with "en".
    /// </summary>
    public Func<string> Locale { get; init; } = () => "ru";
    /// <summary>
    /// Station mode blocks submission with the same Offline message as a lost connection.
    /// </summary>
    public Func<bool> StationMode { get; init; } = () => false;
    public Func<bool> Online { get; init; } = () => true;
    /// <summary>
    /// When no shift is open, submission stops with ShiftRequired.
    /// </summary>
    public Func<string?> OpenShiftId { get; init; } = () => null;
    /// <summary>
    /// When this returns null, no senior is required, because NeedsSenior matches only known
    /// permissions with CanVoid false.
    /// </summary>
    public Func<RolePermissions?> Permissions { get; init; } = () => null;
    /// <summary>
    /// Checks the approver's role, which also needs CanVoid for the approval to count.
    /// </summary>
    public Func<string?, RolePermissions> PermissionsOfRole { get; init; } = _ => new RolePermissions();
    public Func<string?> Country { get; init; } = () => null;
    public Func<IEnumerable<CdnCategory>> Menu { get; init; } = () => [];
    /// <summary>Коды товаров (штрихкод, код кассы, id) → id товара, для скана.</summary>
    public Func<CancellationToken, Task<IReadOnlyDictionary<string, string>>> Inventory { get; init; } =
        _ => Task.FromResult<IReadOnlyDictionary<string, string>>(new Dictionary<string, string>());
    /// <summary>
    /// A null result means no approval was given. SubmitAsync then returns and leaves the form as
    /// it was, without an error.
    /// </summary>
    public Func<string, Task<ReceiptApproval?>> RequestApproval { get; init; } = _ => Task.FromResult<ReceiptApproval?>(null);
    public Func<ReceiptApproval?, OperatorAudit> BuildAudit { get; init; } = a => new OperatorAudit(null, a);
    /// <summary>
    /// Has no working default and must be supplied. It receives the request, the earlier progress
    /// and the Life token.
    /// </summary>
    public Func<NoReceiptRefundRequest, NoReceiptProgress?, CancellationToken, Task<NoReceiptRefundResult>> Submit { get; init; } = null!;
    /// <summary>
    /// Its text is appended after " · " to both the done message and the incomplete message.
    /// </summary>
    public Func<FiscalSaleOutcome, string> FiscalMessage { get; init; } = f => f.Error ?? "";
    /// <summary>Возврат записан (способ выплаты): обновить смену и список чеков.</summary>
    public Func<ReceiptPayMethod, Task> Recorded { get; init; } = _ => Task.CompletedTask;
    /// <summary>
    /// Called once per Open. The default is a 32-character hex Guid.
    /// </summary>
    public Func<string> NewOpBase { get; init; } = () => Guid.NewGuid().ToString("N");
    public Action<Exception, string> Log { get; init; } = (_, _) => { };
    /// <summary>
    /// Passed to Inventory and Submit. Cancellation exceptions are not turned into form messages.
    /// </summary>
    public CancellationToken Life { get; init; }
}

/// <summary>Слова возврата без чека.</summary>
public sealed record RefundNoReceiptTexts
{
    public string Entry { get; init; } = "";
    public string Title { get; init; } = "";
    public string Intro { get; init; } = "";
    public string Back { get; init; } = "";
    public string SearchLabel { get; init; } = "";
    public string NoMatches { get; init; } = "";
    public string AddFree { get; init; } = "";
    public string FreeLineName { get; init; } = "";
    public string Empty { get; init; } = "";
    public string Qty { get; init; } = "";
    public string Price { get; init; } = "";
    public string LineName { get; init; } = "";
    public string Remove { get; init; } = "";
    public string Method { get; init; } = "";
    public string Cash { get; init; } = "";
    public string Card { get; init; } = "";
    public string CardHint { get; init; } = "";
    public string Restock { get; init; } = "";
    public string RestockHint { get; init; } = "";
    public string Reason { get; init; } = "";
    public string Total { get; init; } = "";
    public string Confirm { get; init; } = "";
    public string Cancel { get; init; } = "";
    public string SeniorNeeded { get; init; } = "";
    public string NotApproved { get; init; } = "";
    public string ShiftRequired { get; init; } = "";
    public string Offline { get; init; } = "";
    public string Unknown { get; init; } = "";
    /// <summary>
    /// Shown when Submit throws RefundUncertainException. The form stays open with its progress and
    /// operation id kept.
    /// </summary>
    public string Uncertain { get; init; } = "";
    public string Failed { get; init; } = "";
    /// <summary>
    /// SubmitAsync replaces {amount} with the total, formatted with the current culture.
    /// </summary>
    public string Done { get; init; } = "";
    /// <summary>
    /// Shown when the refund is recorded but cash or fiscal is not yet done, followed by the fiscal
    /// message when there is one.
    /// </summary>
    public string Incomplete { get; init; } = "";

    /// <summary>
    /// English only for locales starting with "en", so null, "ru" or "de" all give Russian; this is
    /// the reverse of the receipt texts' default. Each call builds a new record.
    /// </summary>
    public static RefundNoReceiptTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new()
        {
            Entry = "Refund without a receipt", Title = "Refund without a receipt",
            Intro = "Find the items or add an amount; the refund is recorded as its own receipt.", Back = "Back",
            SearchLabel = "Item: name, code or scan", NoMatches = "Nothing found", AddFree = "Amount", FreeLineName = "Refund",
            Empty = "No lines yet", Qty = "Qty", Price = "Price", LineName = "Name", Remove = "Remove", Method = "Refund to",
            Cash = "Cash", Card = "Card", CardHint = "The card refund goes through the terminal.", Restock = "Back to stock",
            RestockHint = "The items return to the stock.", Reason = "Reason", Total = "To refund", Confirm = "Refund",
            Cancel = "Cancel", SeniorNeeded = "A senior's PIN is needed for this refund.", NotApproved = "Not approved",
            ShiftRequired = "Open a shift first", Offline = "A refund without a receipt needs the cloud",
            Unknown = "No such item", Uncertain = "The registry did not answer; continue later",
            Failed = "The refund was not recorded", Done = "Refunded {amount}", Incomplete = "The refund is recorded but not finished",
        }
        : new()
        {
            Entry = "Возврат без чека", Title = "Возврат без чека",
            Intro = "Найдите товары или добавьте сумму: возврат пробивается своим чеком.", Back = "Назад",
            SearchLabel = "Товар: название, код или скан", NoMatches = "Ничего не найдено", AddFree = "Сумма", FreeLineName = "Возврат",
            Empty = "Строк пока нет", Qty = "Кол-во", Price = "Цена", LineName = "Название", Remove = "Убрать", Method = "Куда вернуть",
            Cash = "Наличные", Card = "Карта", CardHint = "Возврат на карту проходит через терминал.", Restock = "Вернуть на склад",
            RestockHint = "Товар вернётся в остатки.", Reason = "Причина", Total = "К возврату", Confirm = "Вернуть",
            Cancel = "Отмена", SeniorNeeded = "Для этого возврата нужен PIN старшего.", NotApproved = "Не одобрено",
            ShiftRequired = "Сначала откройте смену", Offline = "Возврат без чека требует связи с облаком",
            Unknown = "Такого товара нет", Uncertain = "Реестр не ответил; продолжите позже",
            Failed = "Возврат не записан", Done = "Возвращено {amount}", Incomplete = "Возврат записан, но не доведён",
        };
}

/// <summary>Правила формы возврата без чека.</summary>
public static class RefundNoReceipt
{
    /// <summary>Каталог из меню: товар или каждый его вариант (цена товара + надбавка варианта).</summary>
    public static IReadOnlyList<NoReceiptCatalogItem> Catalog(IEnumerable<CdnCategory> menu) =>
        menu.SelectMany(c => c.Items).DistinctBy(i => i.Id).SelectMany(i => i.VariantGroups.Count == 0
                ? [new NoReceiptCatalogItem(i.Id, null, i.Name, i.Price, i.Barcode, i.PosCode)]
                : i.VariantGroups[0].Variants.Select(v =>
                    new NoReceiptCatalogItem(i.Id, v.Id, i.Name + " · " + v.Name, i.Price + v.Price, i.Barcode, i.PosCode)))
            .ToList();

    /// <summary>До <paramref name="max"/> товаров, у которых название содержит запрос или код/штрихкод равен ему.</summary>
    public static IReadOnlyList<NoReceiptCatalogItem> Search(IReadOnlyList<NoReceiptCatalogItem> catalog, string query, int max)
    {
        // Trimmed first, so a query of only spaces returns nothing.
        var q = query.Trim();
        if (q.Length == 0) return [];
        // Names match as substrings, ignoring case in the current culture. Barcodes and codes must
        // match exactly. Results keep catalog order and stop at max.
        return catalog.Where(i => i.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || i.Barcode == q || i.Code == q)
            .Take(max).ToList();
    }

    /// <summary>Сумма строк: количество × цена, строки с ошибкой ввода не считаются.</summary>
    public static double Total(IReadOnlyList<NoReceiptLine> lines, string currency)
    {
        // The decimal count that StoredValueRefund.Decimals gives for the form's currency.
        var decimals = StoredValueRefund.Decimals(currency);
        // A line whose quantity or price fails to parse counts as 0. For example, "2"×"4,5" plus
        // "x"×"3" gives 9.
        return Math.Round(lines.Sum(l => (l.Qty ?? 0) * (l.Price ?? 0)), decimals, MidpointRounding.AwayFromZero);
    }

    /// <summary>Товар в форму: уже есть — количество +1, нет — новая строка с ценой меню.</summary>
    public static NoReceiptRefundForm Pick(NoReceiptRefundForm f, NoReceiptCatalogItem hit)
    {
        // A repeat pick matches the same item and variant and never a free line. An unparsable
        // quantity counts as 0, so "2" becomes "3" and "abc" becomes "1".
        if (f.Lines.FirstOrDefault(l => !l.Free && l.ItemId == hit.Id && l.VariantId == hit.VariantId) is { } same)
            return SetQty(f, same.Key, Num((same.Qty ?? 0) + 1)) with { Query = "" };
        // A new line starts at quantity "1", priced from the menu. For example, 12.5 becomes
        // "12.5" and 100 becomes "100".
        var line = new NoReceiptLine("l" + f.NextKey, hit.Id, hit.VariantId, hit.Name, false, "1", Num(hit.Price));
        return f with { Lines = [.. f.Lines, line], NextKey = f.NextKey + 1, Query = "" };
    }

    /// <summary>Строка свободной суммы (без товара): название и цену вводит кассир.</summary>
    public static NoReceiptRefundForm AddFree(NoReceiptRefundForm f, string name) =>
        f with { Lines = [.. f.Lines, new NoReceiptLine("l" + f.NextKey, null, null, name, true, "1", "")], NextKey = f.NextKey + 1 };

    /// <summary>
    /// An unknown key changes no line, but the result is still a new record. Edit therefore still
    /// clears the form's error.
    /// </summary>
    public static NoReceiptRefundForm SetQty(NoReceiptRefundForm f, string key, string text) => Change(f, key, l => l with { QtyText = text });
    public static NoReceiptRefundForm SetPrice(NoReceiptRefundForm f, string key, string text) => Change(f, key, l => l with { PriceText = text });
    public static NoReceiptRefundForm SetName(NoReceiptRefundForm f, string key, string text) => Change(f, key, l => l with { Name = text });
    /// <summary>
    /// Filters by key; an unknown key leaves the lines as they were.
    /// </summary>
    public static NoReceiptRefundForm Remove(NoReceiptRefundForm f, string key) => f with { Lines = f.Lines.Where(l => l.Key != key).ToList() };

    /// <summary>Форму можно отправить: есть строки, у каждой количество и цена больше нуля, у свободной — название.</summary>
    public static bool Valid(NoReceiptRefundForm f) => f.Lines.Count > 0 && f.Lines.All(l =>
        l.Qty is > 0 && l.Price is > 0 && (!l.Free || l.Name.Trim().Length > 0));

    /// <summary>
    /// Replaces only the line with the matching key, and keys are unique per form.
    /// </summary>
    private static NoReceiptRefundForm Change(NoReceiptRefundForm f, string key, Func<NoReceiptLine, NoReceiptLine> change) =>
        f with { Lines = f.Lines.Select(l => l.Key == key ? change(l) : l).ToList() };

    /// <summary>
    /// Uses the invariant culture, so the decimal point is a dot that ParseQty reads back. Digits
    /// beyond two decimals are dropped.
    /// </summary>
    private static string Num(double v) => v.ToString("0.##", CultureInfo.InvariantCulture);
}

/// <summary>
/// Поток возврата без чека: открыть форму (каталог из меню), собрать строки (поиск, скан, свободная сумма), одобрение
/// старшего, где роль не может, и отправка. Отправка — реестр → деньги → ККТ с ключами от <see cref="NoReceiptRefundForm.OpBase"/>;
/// недоделанный возврат остаётся в форме и продолжается той же кнопкой.
/// </summary>
public sealed class RefundNoReceiptFlow
{
    private readonly RefundNoReceiptPorts _ports;
    /// <summary>
    /// Maps scan codes to item ids. It stays null until LoadInventoryAsync succeeds, and Scan then
    /// matches catalog codes instead.
    /// </summary>
    private IReadOnlyDictionary<string, string>? _inventory;

    public RefundNoReceiptFlow(RefundNoReceiptPorts ports)
    {
        _ports = ports;
        // The sheet starts closed, with Form null.
        State = new Garvora.Device.StateCell<RefundNoReceiptUi>(new RefundNoReceiptUi());
    }

    public Garvora.Device.StateCell<RefundNoReceiptUi> State { get; }

    /// <summary>
    /// Rebuilt on each access, so it follows a change of locale. SubmitAsync reads it once and uses
    /// that copy throughout.
    /// </summary>
    public RefundNoReceiptTexts T => RefundNoReceiptTexts.ForLocale(_ports.Locale());

    /// <summary>
    /// A started refund can always be continued, since its lines can no longer change. A new refund
    /// must first pass Valid.
    /// </summary>
    public bool CanSubmit => State.Value.Form is { Busy: false } f && (f.Progress is not null || RefundNoReceipt.Valid(f));

    public void Open()
    {
        // Reopening does nothing while a form exists, so an unfinished refund keeps its progress
        // and OpBase.
        if (State.Value.Form is not null) return;
        var perms = _ports.Permissions();
        State.Value = State.Value with
        {
            Form = new NoReceiptRefundForm
            {
                Catalog = RefundNoReceipt.Catalog(_ports.Menu()),
                Currency = _ports.Currency(),
                NeedsSenior = perms is { CanVoid: false },
                OpBase = _ports.NewOpBase(),
            },
        };
        // Runs without being awaited. Scans made before it finishes fall back to catalog codes.
        _ = LoadInventoryAsync();
    }

    /// <summary>Закрыть можно, пока ничего не отправлено и не идёт.</summary>
    public void Close()
    {
        // A refund that is running or partly recorded cannot be closed, so its progress is not
        // lost.
        if (State.Value.Form is { Busy: false, Progress: null })
            State.Value = State.Value with { Form = null };
    }

    public void ClearDone() => State.Value = State.Value with { Done = null, Warning = null };

    public void Edit(Func<NoReceiptRefundForm, NoReceiptRefundForm> change)
    {
        // Edits are allowed only on an idle form that has never been sent.
        if (State.Value.Form is not { Busy: false, Progress: null } f) return;
        var next = change(f);
        // When the change returns the same instance, the state is left alone and any error stays.
        // Otherwise the error is cleared.
        if (!ReferenceEquals(next, f)) State.Value = State.Value with { Form = next with { Error = null } };
    }

    /// <summary>Скан: код товара из остатков (или код/штрихкод меню) кладёт товар в форму.</summary>
    public void Scan(string code)
    {
        if (State.Value.Form is not { Busy: false, Progress: null } f || code.Trim().Length == 0) return;
        var c = code.Trim();
        var itemId = _inventory?.GetValueOrDefault(c);
        // When the inventory knows the code, the match is by item id only and takes the first
        // catalog entry, which for a variant item is its first variant. When the inventory maps
        // the code to an id missing from the catalog, the scan misses without trying barcodes.
        var hit = f.Catalog.FirstOrDefault(i => itemId is not null ? i.Id == itemId : i.Barcode == c || i.Code == c || i.Id == c);
        // A miss shows Unknown and clears the query; a hit goes through Pick.
        State.Value = State.Value with
        {
            Form = hit is null ? f with { Error = T.Unknown, Query = "" } : RefundNoReceipt.Pick(f, hit) with { Error = null },
        };
    }

    private async Task LoadInventoryAsync()
    {
        try
        {
            // On failure _inventory keeps its earlier value; the failure is logged, not shown.
            _inventory = await _ports.Inventory(_ports.Life);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _ports.Log(e, "возврат без чека: коды товаров");
        }
    }

    public async Task SubmitAsync()
    {
        // CanSubmit is checked again, so a second tap during a submission does nothing.
        if (State.Value.Form is not { Busy: false } f || !CanSubmit) return;
        var t = T;
        if (_ports.LocationId() is not { } loc) return;
        // Checked before approval, so a senior is not asked for a refund that cannot be sent.
        if (_ports.OpenShiftId() is not { } shiftId)
        {
            Set(f with { Error = t.ShiftRequired });
            return;
        }
        if (_ports.StationMode() || !_ports.Online())
        {
            Set(f with { Error = t.Offline });
            return;
        }
        ReceiptApproval? approval = null;
        // Approval is asked only on the first attempt; continuing a started refund skips it.
        if (f.Progress is null && f.NeedsSenior)
        {
            // The sheet title serves as the approval prompt.
            approval = await _ports.RequestApproval(t.Title);
            if (approval is null) return;
            if (!_ports.PermissionsOfRole(approval.ByRole).CanVoid)
            {
                Set(f with { Error = t.NotApproved });
                return;
            }
        }
        // Busy is set before awaiting, which blocks edits, scans, closing and a second submission.
        Set(f with { Busy = true, Error = null });
        var total = RefundNoReceipt.Total(f.Lines, f.Currency);
        var request = new NoReceiptRefundRequest
        {
            OperationId = f.OpBase,
            LocationId = loc,
            ShiftId = shiftId,
            Items = f.Lines.Select(l => new ReceiptItemInput(l.ItemId, l.Name.Trim(), null, l.Qty ?? 0, l.Price ?? 0,
                Math.Round((l.Qty ?? 0) * (l.Price ?? 0), 2))).ToList(),
            Total = total,
            Currency = f.Currency,
            Method = f.Method,
            Restock = f.Restock && f.Lines.Any(l => !l.Free),
            Reason = f.Reason.Trim().Length == 0 ? null : f.Reason.Trim(),
            Audit = _ports.BuildAudit(approval),
        };
        try
        {
            // The same operation id is sent together with the earlier progress, which is null on
            // the first attempt.
            var result = await _ports.Submit(request, f.Progress, _ports.Life);
            var fiscal = result.Fiscal is { } outcome ? " · " + _ports.FiscalMessage(outcome) : "";
            // Done only when both the cash and fiscal steps are finished. Replacing the whole UI
            // also closes the form and clears Warning.
            if (result.Progress is { CashDone: true, FiscalDone: true })
            {
                State.Value = new RefundNoReceiptUi { Done = t.Done.Replace("{amount}", total.ToString("0.##", CultureInfo.CurrentCulture), StringComparison.Ordinal) + fiscal };
            }
            else
            {
                // Записано, но не доведено (ККТ): форма остаётся, кнопка продолжает те же шаги.
                Set(f with { Busy = false, Progress = result.Progress, Error = t.Incomplete + fiscal });
            }
            // Runs after both branches, because in each case the refund is recorded.
            await _ports.Recorded(f.Method);
        }
        catch (RefundUncertainException e)
        {
            _ports.Log(e, "возврат без чека: реестр не ответил");
            // Progress and OpBase stay as they were, so the next tap sends the same operation
            // again.
            Set(f with { Busy = false, Error = t.Uncertain });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _ports.Log(e, "возврат без чека");
            // Any other failure except cancellation makes the form editable again and shows
            // Failed.
            Set(f with { Busy = false, Error = t.Failed });
        }
    }

    /// <summary>
    /// Replaces only the form and keeps Done and Warning as they are.
    /// </summary>
    private void Set(NoReceiptRefundForm f) => State.Value = State.Value with { Form = f };
}
