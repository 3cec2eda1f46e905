using System.Text.Json.Nodes;
using Garvora.Orders.Taking;
using Garvora.Pos.Host;

namespace Garvora.Pos.Money.PaymentAdjust;

/// <summary>Стадия смены способа: не начата, проведена, отказ, проведён только первый чек пары, нет подтверждения, прервана.</summary>
public enum PaymentAdjustStage { New, Done, Failed, FirstDone, Unconfirmed, Interrupted }

/// <summary>Сколько раз попытка уже запускалась.</summary>
public sealed class PaymentAdjustStrike
{
    public int Seen { get; set; }
}

/// <summary>Документ ККТ пары коррекции: ключ операции, вид ("sale_return" — возврат прихода, "sale" — приход), строки, оплаты.</summary>
public sealed record AdjustDoc(string Id, string Kind, IReadOnlyList<ReceiptItem> Items, IReadOnlyList<AdjustTender> Tenders);

/// <summary>Пара чеков коррекции способа оплаты на ККТ (Россия): собрана ли, почему нет (empty/method/mismatch), точка, документы.</summary>
public sealed record AdjustPair(bool Ok, string? Failure, string LocationId, IReadOnlyList<AdjustDoc> Docs);

/// <summary>Что умеет ККТ точки для смены способа: отвечает ли, заметка (ffd_unknown — версия ФФД неизвестна), признак предмета расчёта.</summary>
public sealed record AdjustKktProbe(bool Reachable, string? Note, bool SubjectSign);

/// <summary>Опрос ККТ перед сменой способа в России.</summary>
public static class PosPaymentAdjustFiscalOps
{
    public static async Task<AdjustKktProbe> ProbeAsync(PosFiscalOps ops, string locationId, CancellationToken ct)
    {
        if (await ops.SendAsync(FiscalCommand.Status, locationId, null, ct) is not FiscalOpResult.Ok ok)
            return new AdjustKktProbe(false, null, false);
        var ffd = (string?)ok.Data?["ffd"];
        return new AdjustKktProbe(true, ffd is null ? "ffd_unknown" : null,
            ffd is not null && Version.TryParse(ffd, out var v) && v >= new Version(1, 2));
    }
}

/// <summary>
/// Пара чеков коррекции: возврат прихода по чеку с оплатами до смены и новый приход с оплатами после. ККТ без
/// признака предмета расчёта получает одну служебную строку на всю сумму.
/// </summary>
public static class PosPaymentAdjustFiscal
{
    private static readonly string[] Methods = ["cash", "card"];

    public static AdjustPair BuildPair(string opId, Receipt details, IReadOnlyList<AdjustTender> before, IReadOnlyList<AdjustTender> after,
        string paidDate, string serviceLineName, bool subjectSign)
    {
        var total = PosPaymentAdjust.ToMinor(details.Total);
        if (details.Items.Count == 0 || total <= 0) return new AdjustPair(false, "empty", details.LocationId, []);
        if (before.Concat(after).Any(t => !Methods.Contains(t.Method))) return new AdjustPair(false, "method", details.LocationId, []);
        if (before.Sum(t => t.Minor) != total || after.Sum(t => t.Minor) != total)
            return new AdjustPair(false, "mismatch", details.LocationId, []);
        IReadOnlyList<ReceiptItem> items = subjectSign ? details.Items
            : [new ReceiptItem(0, null, serviceLineName + " " + paidDate, null, 1, details.Total, details.Total)];
        return new AdjustPair(true, null, details.LocationId,
            [new AdjustDoc(opId + ":return", "sale_return", items, before), new AdjustDoc(opId + ":sale", "sale", items, after)]);
    }

    /// <summary>Тело чека для моста: operationId — ключ документа (повтор не пробивается дважды).</summary>
    public static JsonObject ReceiptOf(AdjustDoc doc) => new()
    {
        ["operationId"] = doc.Id,
        ["kind"] = doc.Kind,
        ["items"] = new JsonArray(doc.Items.Select(i => (JsonNode)new JsonObject
        {
            ["name"] = i.Name, ["qty"] = i.Qty, ["price"] = i.UnitPrice, ["total"] = i.LineTotal,
        }).ToArray()),
        ["payments"] = new JsonArray(doc.Tenders.Select(t => (JsonNode)new JsonObject
        {
            ["method"] = t.Method, ["amount"] = t.Minor / 100.0,
        }).ToArray()),
    };
}

/// <summary>Чем смена способа ходит наружу: чтение заказа, запись смены в облако, чек ККТ; часы и журнал — по желанию.</summary>
public sealed record PaymentAdjustPorts(
    Func<string, CancellationToken, Task<JsonObject?>> LoadOrder,
    Func<string, JsonObject, CancellationToken, Task<bool>> Signal,
    Func<string, AdjustDoc, CancellationToken, Task<FiscalSaleOutcome>> Correction,
    Func<DateTimeOffset>? Now,
    Action<string>? Log);

/// <summary>
/// Одна смена способа оплаты: ключ операции ведёт и пару чеков, и запись в облако, поэтому повтор идёт от своей стадии
/// и ничего не делает дважды.
/// </summary>
public sealed class PaymentAdjustAttempt
{
    public PaymentAdjustAttempt(string opId, string orderId, AdjustVerdict? verdict, string? reason, string countIn, bool terminalVoided,
        AdjustPair? pair, List<string>? docsDone = null, PaymentAdjustStage stage = PaymentAdjustStage.New)
    {
        OpId = opId;
        OrderId = orderId;
        Verdict = verdict;
        Reason = reason;
        CountIn = countIn;
        TerminalVoided = terminalVoided;
        Pair = pair;
        DocsDone = docsDone ?? [];
        Stage = stage;
    }

    public string OpId { get; }
    public string OrderId { get; }
    public AdjustVerdict? Verdict { get; }
    public string? Reason { get; }
    /// <summary>В какую смену считать: "original" — смена оплаты ещё открыта, "current" — текущая.</summary>
    public string CountIn { get; }
    /// <summary>Оплата картой отменена на терминале (карта → наличные).</summary>
    public bool TerminalVoided { get; }
    public AdjustPair? Pair { get; }
    public List<string> DocsDone { get; }
    public PaymentAdjustStage Stage { get; set; }
    public PaymentAdjustStrike Strike { get; } = new();
    /// <summary>Итог точно известен (облако или ККТ ответили отказом): продолжать нечего.</summary>
    public bool Definite { get; set; }
    public string? Error { get; set; }
}

/// <summary>Проведение смены способа: пара чеков ККТ (если есть), затем запись в облако.</summary>
public static class PosPaymentAdjustRun
{
    public static async Task<PaymentAdjustStage> RunAsync(PaymentAdjustAttempt attempt, PaymentAdjustPorts ports, int seen, CancellationToken ct)
    {
        attempt.Strike.Seen = seen + 1;
        attempt.Error = null;
        attempt.Definite = false;
        try
        {
            // Повтор: облако могло записать смену в прошлый раз, а ответ потерялся.
            if (seen > 0 && await RecordedAsync(attempt, ports, ct)) return attempt.Stage = PaymentAdjustStage.Done;
            if (attempt.Pair is { } pair)
            {
                foreach (var doc in pair.Docs)
                {
                    if (attempt.DocsDone.Contains(doc.Id)) continue;
                    var outcome = await ports.Correction(pair.LocationId, doc, ct);
                    if (!outcome.Ok)
                    {
                        attempt.Error = outcome.Error;
                        ports.Log?.Invoke($"правка {attempt.OpId}: {doc.Kind} не пробит: {outcome.Error}");
                        return attempt.Stage = attempt.DocsDone.Count == 0 ? PaymentAdjustStage.Failed : PaymentAdjustStage.FirstDone;
                    }
                    attempt.DocsDone.Add(doc.Id);
                }
            }
            bool accepted;
            try
            {
                accepted = await ports.Signal(attempt.OrderId, BodyOf(attempt, ports.Now?.Invoke() ?? DateTimeOffset.UtcNow), ct);
            }
            catch (HttpRequestException e)
            {
                attempt.Error = e.Message;
                // Ответа нет: записана ли смена, видно только по заказу.
                return attempt.Stage = await RecordedAsync(attempt, ports, ct) ? PaymentAdjustStage.Done : PaymentAdjustStage.Unconfirmed;
            }
            if (!accepted)
            {
                attempt.Definite = true;
                return attempt.Stage = PaymentAdjustStage.Failed;
            }
            return attempt.Stage = PaymentAdjustStage.Done;
        }
        catch (OperationCanceledException)
        {
            return attempt.Stage = PaymentAdjustStage.Interrupted;
        }
    }

    private static async Task<bool> RecordedAsync(PaymentAdjustAttempt attempt, PaymentAdjustPorts ports, CancellationToken ct)
    {
        try
        {
            var order = await ports.LoadOrder(attempt.OrderId, ct);
            return (order?["paymentAdjustments"] as JsonArray)?.OfType<JsonObject>().Any(a => (string?)a["opId"] == attempt.OpId) == true;
        }
        catch (HttpRequestException)
        {
            return false;
        }
    }

    private static JsonObject BodyOf(PaymentAdjustAttempt a, DateTimeOffset at) => new()
    {
        ["opId"] = a.OpId,
        ["from"] = a.Verdict?.FromMethod,
        ["to"] = a.Verdict?.ToMethod,
        ["amount"] = a.Verdict?.Amount,
        ["reasonCode"] = a.Verdict?.ReasonCode,
        ["reason"] = a.Reason,
        ["countIn"] = a.CountIn,
        ["terminalVoided"] = a.TerminalVoided,
        ["docs"] = new JsonArray(a.DocsDone.Select(d => (JsonNode)JsonValue.Create(d)).ToArray()),
        ["at"] = at.ToString("O"),
    };
}

/// <summary>
/// Недоведённая смена способа, сохранённая на диске до первого документа ККТ: по ней правку доводят после сбоя или
/// перезапуска.
/// </summary>
public sealed class PaymentAdjustDebt
{
    public string OpId { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string OrderId { get; init; } = "";
    public string ReceiptId { get; init; } = "";
    public int ReceiptNumber { get; init; }
    public string? OrderNumber { get; init; }
    public string CreatedAt { get; init; } = "";
    public AdjustVerdict Verdict { get; init; } = new();
    public string? Reason { get; init; }
    public string CountIn { get; init; } = "current";
    public bool TerminalVoided { get; init; }
    public AdjustPair? Pair { get; init; }
    public ReceiptApproval? Approval { get; init; }
    public List<string> DocsDone { get; init; } = [];
    public PaymentAdjustStage Stage { get; set; }

    /// <summary>Попытка, продолжающая эту правку под тем же ключом (проведённые документы общие).</summary>
    public PaymentAdjustAttempt ToAttempt() => new(OpId, OrderId, Verdict, Reason, CountIn, TerminalVoided, Pair, DocsDone, Stage);
}

/// <summary>Строки недоведённой правки в списке чеков.</summary>
public static class PaymentAdjustDebtView
{
    public static string DocsText(PaymentAdjustDebt debt, PosPaymentAdjustTexts t)
        => PosPaymentAdjustTexts.Fill(PosPaymentAdjustTexts.Fill(t.DebtDocs, "done", debt.DocsDone.Count.ToString()), "total",
            (debt.Pair?.Docs.Count ?? 0).ToString());

    public static string StateText(PaymentAdjustDebt debt, PosPaymentAdjustTexts t) => debt.DocsDone.Count switch
    {
        0 => t.DebtNothingDone,
        _ when debt.DocsDone.Count < (debt.Pair?.Docs.Count ?? 0) => t.RuFirstDone,
        _ => t.RuUnconfirmed,
    };
}
