using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.School;

/// <summary>Ученик семьи.</summary>
public sealed record SchoolPosStudent(string Name, string? Grade);

/// <summary>Семья, найденная поиском: счёт, подпись, долг, дети.</summary>
public sealed record SchoolPosFamily(string AccountId, string Label, long DebtMinor, IReadOnlyList<SchoolPosStudent> Students);

/// <summary>Открытый счёт семьи (invoice): номер, период, вид (topup — пополнение), остаток к оплате, просрочен ли.</summary>
public sealed record SchoolPosInvoice(string Id, string Ref, string Number, string? Period, string Kind, long RemainingMinor, bool Overdue);

/// <summary>Оплата семьи, которую можно вернуть: номер её счёта (null — аванс), сколько ещё можно вернуть (оплата − уже возвращённое).</summary>
public sealed record SchoolPosPayment(string EntryId, string? InvoiceNumber, long AmountMinor, long RefundableMinor, string At, string Target,
    string Method);

/// <summary>
/// Счёт семьи на кассе: баланс (плюс — аванс, минус — долг), долг сверх лимита, открытые счета, оплаты для возврата
/// (null — возвраты кассе не разрешены), счёт, найденный по номеру, и его состояние (open, paid, void).
/// </summary>
public sealed record SchoolPosAccount(string Id, string Label, long BalanceMinor, bool DebtOverLimit, IReadOnlyList<SchoolPosInvoice> Invoices,
    IReadOnlyList<SchoolPosPayment>? Payments, string? MatchedInvoiceId, string? MatchedStatus);

/// <summary>Способ оплаты: cash, card или split (часть наличными — CashMinor, остаток картой).</summary>
public sealed record SchoolPosTender(string Kind, long CashMinor);

/// <summary>Оплата, разложенная на наличные и карту.</summary>
public sealed record SchoolPosSplit(long CashMinor, long CardMinor);

/// <summary>Оплата: счёт семьи, счёт (null — аванс), сумма, способ.</summary>
public sealed record SchoolPosDraft(string AccountId, string AccountLabel, string? InvoiceRef, long AmountMinor, SchoolPosTender Tender);

/// <summary>Возврат по оплате (Target — её запись), сумма и способ.</summary>
public sealed record SchoolPosRefundDraft(string AccountId, string AccountLabel, string Target, long AmountMinor, string Method);

/// <summary>
/// Итог операции: оплата или возврат, семья, номер счёта (null — аванс); Queued — облако не ответило, запись ждёт;
/// FiscalFailed/FiscalUnsupported — чек ККТ не пробит / касса такие чеки не пробивает; RegistryMissing — не в реестре чеков;
/// MovementFailed — наличные не попали в смену.
/// </summary>
public sealed record SchoolPosDone(string Kind, string AccountLabel, string? InvoiceNumber, long AmountMinor)
{
    public bool Queued { get; init; }
    public bool FiscalFailed { get; init; }
    public bool FiscalUnsupported { get; init; }
    public bool RegistryMissing { get; init; }
    public bool MovementFailed { get; init; }
}

/// <summary>Правила школьной оплаты: суммы в копейках, раскладка наличные/карта, остаток к возврату.</summary>
public static partial class PosSchoolPay
{
    /// <summary>Сумма из поля в копейках; пусто или не число — null.</summary>
    public static long? ToMinor(string text) =>
        decimal.TryParse(text.Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v)
            ? (long)Math.Round(v * 100, MidpointRounding.AwayFromZero) : null;

    public static string MajorText(long minor) => (minor / 100m).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Раскладка суммы: наличные и карта — целиком; split — часть наличными больше нуля и меньше суммы, остаток картой.
    /// Null — часть наличными не подходит к сумме.
    /// </summary>
    public static SchoolPosSplit? Split(SchoolPosTender tender, long amountMinor) => tender.Kind switch
    {
        _ when amountMinor <= 0 => null,
        "cash" => new SchoolPosSplit(amountMinor, 0),
        "card" => new SchoolPosSplit(0, amountMinor),
        "split" when tender.CashMinor > 0 && tender.CashMinor < amountMinor => new SchoolPosSplit(tender.CashMinor, amountMinor - tender.CashMinor),
        _ => null,
    };

    /// <summary>Сколько ещё можно вернуть по оплате: сумма оплаты минус возвраты по ней, не меньше нуля.</summary>
    public static long Refundable(long paidMinor, IEnumerable<long> refundedMinor) => Math.Max(0, paidMinor - refundedMinor.Sum());
}

/// <summary>Школьные счета в облаке ({ApiBase}/school-pos, один POST с действием).</summary>
public sealed class SchoolPosClient(Func<string, JsonNode?, CancellationToken, Task<JsonNode?>> post)
{
    /// <summary>Поиск по номеру счёта, фамилии или телефону; numberOnly — искать только по номеру.</summary>
    public async Task<(IReadOnlyList<SchoolPosFamily> Families, int Total)> SearchAsync(string locationId, string query, bool numberOnly,
        CancellationToken ct)
    {
        var j = (await post("/school-pos", new JsonObject
            { ["action"] = "search", ["locationId"] = locationId, ["q"] = query.Trim(), ["numberOnly"] = numberOnly }, ct))!;
        var families = (j["families"]?.AsArray() ?? []).OfType<JsonObject>().Select(f => new SchoolPosFamily((string)f["accountId"]!,
            (string?)f["label"] ?? "", (long?)f["debtMinor"] ?? 0,
            (f["students"]?.AsArray() ?? []).OfType<JsonObject>().Select(s => new SchoolPosStudent((string?)s["name"] ?? "", (string?)s["grade"])).ToList()))
            .ToList();
        return (families, (int?)j["total"] ?? families.Count);
    }

    /// <summary>Счёт семьи; searched — номер счёта из поиска (чтобы сказать, оплачен ли он).</summary>
    public async Task<SchoolPosAccount> AccountAsync(string locationId, string accountId, string? searched, CancellationToken ct) =>
        AccountOf((await post("/school-pos", new JsonObject
            { ["action"] = "account", ["locationId"] = locationId, ["accountId"] = accountId, ["searched"] = searched }, ct))!.AsObject());

    /// <summary>Записывает оплату (части наличными и картой, данные терминала); ответ — счёт после неё.</summary>
    public async Task<SchoolPosAccount> PayAsync(string locationId, SchoolPosDraft d, SchoolPosSplit split, JsonObject? card, string opId,
        CancellationToken ct) =>
        AccountOf((await post("/school-pos", new JsonObject
        {
            ["action"] = "pay", ["locationId"] = locationId, ["accountId"] = d.AccountId, ["invoiceRef"] = d.InvoiceRef,
            ["amountMinor"] = d.AmountMinor, ["cashMinor"] = split.CashMinor, ["cardMinor"] = split.CardMinor, ["card"] = card, ["opId"] = opId,
        }, ct))!.AsObject());

    /// <summary>Записывает возврат по оплате; больше остатка к возврату облако не принимает (409).</summary>
    public async Task<SchoolPosAccount> RefundAsync(string locationId, SchoolPosRefundDraft d, string reason, string opId, CancellationToken ct) =>
        AccountOf((await post("/school-pos", new JsonObject
        {
            ["action"] = "refund", ["locationId"] = locationId, ["accountId"] = d.AccountId, ["target"] = d.Target,
            ["amountMinor"] = d.AmountMinor, ["method"] = d.Method, ["reason"] = reason.Trim(), ["opId"] = opId,
        }, ct))!.AsObject());

    private static SchoolPosAccount AccountOf(JsonObject a) => new((string)a["id"]!, (string?)a["label"] ?? "", (long?)a["balanceMinor"] ?? 0,
        (bool?)a["debtOverLimit"] ?? false,
        (a["invoices"]?.AsArray() ?? []).OfType<JsonObject>().Select(i => new SchoolPosInvoice((string)i["id"]!, (string?)i["ref"] ?? (string)i["id"]!,
            (string?)i["number"] ?? "", (string?)i["period"], (string?)i["kind"] ?? "invoice", (long?)i["remainingMinor"] ?? 0,
            (bool?)i["overdue"] ?? false)).ToList(),
        a["payments"] is JsonArray pays
            ? pays.OfType<JsonObject>().Select(p => new SchoolPosPayment((string)p["entryId"]!, (string?)p["invoiceNumber"], (long?)p["amountMinor"] ?? 0,
                (long?)p["refundableMinor"] ?? 0, (string?)p["at"] ?? "", (string?)p["entryId"] ?? "", (string?)p["method"] ?? "")).ToList()
            : null,
        (string?)a["matchedInvoiceId"], (string?)a["matchedStatus"]);
}

/// <summary>
/// Лист школьной оплаты: поиск (строка, идёт ли, ошибка, только по номеру), найденные семьи, открытый счёт семьи,
/// запись в работе, ошибка; ChargedRetry — карта списана, а запись не прошла (повтор записывает без нового списания);
/// Done — итог операции.
/// </summary>
public sealed record SchoolPayUi
{
    public string Currency { get; init; } = "";
    public string Searched { get; init; } = "";
    public bool Searching { get; init; }
    public string? LookupError { get; init; }
    public bool NumberOnly { get; init; }
    public IReadOnlyList<SchoolPosFamily>? Families { get; init; }
    public int FamiliesTotal { get; init; }
    public SchoolPosAccount? Account { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public bool ChargedRetry { get; init; }
    public SchoolPosDone? Done { get; init; }
}
