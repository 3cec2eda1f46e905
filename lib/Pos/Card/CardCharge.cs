using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Card;

/// <summary>Спрашивать ли чаевые на терминале.</summary>
public enum ReaderTipRequest { Off, Ask }

/// <summary>Чаевые, набранные на терминале (в копейках); <see cref="Unknown"/> — терминал не сказал.</summary>
public sealed record ReaderTip(long Minor, bool Unknown)
{
    public static ReaderTip None { get; } = new(0, false);
}

/// <summary>Заявка на оплату картой через терминал моста. Сумма в копейках.</summary>
public sealed record CardChargeRequest(string LocationId, string OrderId, string? OrderNumber, long AmountMinor, string Currency,
    string Terminal, string Vendor, string Note, ReaderTipRequest ReaderTip);

/// <summary>Одобренная терминалом оплата: номер операции, код авторизации, сумма.</summary>
public sealed record CardTerminalPayment(string OpId, string AuthCode, long AmountMinor, string Terminal)
{
    public JsonObject ToJson() => new()
    {
        ["opId"] = OpId,
        ["authCode"] = AuthCode,
        ["amountMinor"] = AmountMinor,
        ["terminal"] = Terminal,
    };
}

/// <summary>
/// Запись журнала списаний: заявка уходит в журнал до терминала и остаётся в нём, пока касса не записала оплату
/// (или не узнала, что денег не списано). Статус: "pending" — ответа терминала нет, "approved" — одобрено, оплата ещё
/// не записана.
/// </summary>
public sealed record PosChargeJournalEntry(string OpId, string LocationId, string OrderId, long AmountMinor, string Currency,
    string At, string Status, string? AuthCode = null);

/// <summary>Что ждёт разбора после перезапуска: исход неизвестен (спросить кассира) или одобрено, но не записано.</summary>
public enum RecoveryStage { WaitingOperator, ApprovedUnrecorded }

/// <summary>Состояние оплаты картой на экране.</summary>
public abstract record CardChargeState
{
    public sealed record Idle : CardChargeState;
    public sealed record Charging(CardChargeRequest Request) : CardChargeState;
    public sealed record Approved(CardChargeRequest Request, CardTerminalPayment Payment) : CardChargeState;
    /// <summary>Отказ. <see cref="CanRetry"/> — терминал недоступен или не ответил (а не банк отказал), можно повторить.</summary>
    public sealed record Declined(CardChargeRequest Request, string Reason, bool CanRetry) : CardChargeState;
    /// <summary>Заявка ушла, ответа нет: списаны ли деньги, решает кассир по чеку терминала.</summary>
    public sealed record Unknown(CardChargeRequest Request, string OpId) : CardChargeState;
    /// <summary>Незаконченное списание из журнала прошлого запуска.</summary>
    public sealed record Recovery(RecoveryStage Stage, PosChargeJournalEntry Entry) : CardChargeState;
    /// <summary>Журнал не читается: его можно отложить в сторону (файл сохраняется) и начать новый.</summary>
    public sealed record CorruptJournal(string Path) : CardChargeState;
}

/// <summary>
/// Оплата картой через мост: заявка пишется в журнал и уходит терминалу моста (<c>POST /card/charge</c>); ответ —
/// одобрено с кодом авторизации или отказ. Моста нет — отказ с возможностью повторить. Ответа нет — исход решает
/// кассир. Записи журнала, оставшиеся от прошлого запуска, показываются для разбора.
/// </summary>
public sealed class CardChargeFlow
{
    public const string NotPaired = "bridge not paired";
    public const string NeedsSecurePairing = "card payments need a new pairing with the bridge (TLS, bridge 0.27+)";

    private readonly PosBridge _bridge;
    private readonly string? _journalPath;
    private readonly object _gate = new();
    private TaskCompletionSource<bool>? _operator;

    /// <param name="journalPath">Файл журнала списаний; null — без журнала.</param>
    public CardChargeFlow(PosBridge bridge, string? journalPath = null)
    {
        _bridge = bridge;
        _journalPath = journalPath;
    }

    public StateCell<CardChargeState> State { get; } = new(new CardChargeState.Idle());

    /// <summary>Терминал моста; null — моста или терминала в его списке нет.</summary>
    public StateCell<CardTerminalInfo?> Terminal { get; } = new(null);

    /// <summary>Списание идёт или ждёт решения кассира.</summary>
    public bool Busy => State.Value is CardChargeState.Charging or CardChargeState.Unknown;

    /// <summary>Через мост можно провести карту: есть локальный мост или привязка с закреплённым сертификатом.</summary>
    public bool TerminalKnown => _bridge.LocalPort.Value is not null || _bridge.Pair.Value is { CanChargeCard: true };

    public async Task<CardChargeState> ChargeAsync(CardChargeRequest request, CancellationToken ct)
    {
        State.Value = new CardChargeState.Charging(request);
        if (_bridge.LocalPort.Value is null && _bridge.Pair.Value is { CanChargeCard: false })
            return State.Value = new CardChargeState.Declined(request, NeedsSecurePairing, true);
        var link = await _bridge.DeviceLinkAsync(ct, probe: _bridge.LocalPort.Value is null);
        if (!link.Reachable)
            return State.Value = new CardChargeState.Declined(request, NotPaired, true);

        var opId = Guid.NewGuid().ToString("N");
        var entry = new PosChargeJournalEntry(opId, request.LocationId, request.OrderId, request.AmountMinor, request.Currency,
            DateTimeOffset.UtcNow.ToString("O"), "pending");
        Journal(list => [.. list, entry]);
        var body = new JsonObject
        {
            ["amount"] = JsonValue.Create(request.AmountMinor / 100m),
            ["currency"] = request.Currency,
            ["orderId"] = request.OrderId,
            ["orderRef"] = request.OrderNumber,
            ["opId"] = opId,
            ["tip"] = request.ReaderTip == ReaderTipRequest.Ask,
        }.ToJsonString();
        var reply = await link.Send("POST", "/card/charge", body, TimeSpan.FromSeconds(90), ct);
        switch (reply)
        {
            case BridgeHttpReply.Answered { Status: 200 } ok when Parse(ok.Body) is { } json:
                if ((bool?)json["approved"] == true)
                {
                    var auth = (string?)json["auth"] ?? "";
                    Journal(list => list.Select(e => e.OpId == opId ? e with { Status = "approved", AuthCode = auth } : e).ToList());
                    return State.Value = new CardChargeState.Approved(request, new CardTerminalPayment(opId, auth, request.AmountMinor, request.Terminal));
                }
                Forget(opId);
                return State.Value = new CardChargeState.Declined(request, (string?)json["reason"] ?? "declined", false);
            case BridgeHttpReply.Answered a:
                Forget(opId);
                return State.Value = new CardChargeState.Declined(request, "bridge " + a.Status.ToString(CultureInfo.InvariantCulture), true);
            default:
                // Заявка могла дойти до терминала: спрашиваем кассира, запись журнала остаётся до его ответа.
                _operator = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                State.Value = new CardChargeState.Unknown(request, opId);
                var paid = await _operator.Task.WaitAsync(ct);
                if (!paid)
                {
                    Forget(opId);
                    return State.Value = new CardChargeState.Declined(request, "not charged", true);
                }
                Journal(list => list.Select(e => e.OpId == opId ? e with { Status = "approved" } : e).ToList());
                return State.Value = new CardChargeState.Approved(request, new CardTerminalPayment(opId, "", request.AmountMinor, request.Terminal));
        }
    }

    /// <summary>Кассир ответил на неизвестный исход: по чеку терминала деньги списаны или нет.</summary>
    public void OperatorResolves(bool paid) => _operator?.TrySetResult(paid);

    /// <summary>Оплата этой операции записана на заказ: запись журнала закрыта.</summary>
    public void Recorded(string opId) => Forget(opId);

    /// <summary>Сброс показа после итога (одобрено или отказ), чтобы лист карты закрылся.</summary>
    public void Reset()
    {
        if (!Busy) State.Value = new CardChargeState.Idle();
    }

    /// <summary>После запуска: первая незакрытая запись журнала прошлого запуска — к разбору.</summary>
    public void LoadRecovery()
    {
        if (_journalPath is null) return;
        List<PosChargeJournalEntry> list;
        try
        {
            list = Read();
        }
        catch (JsonException)
        {
            State.Value = new CardChargeState.CorruptJournal(_journalPath);
            return;
        }
        ShowNext(list);
    }

    /// <summary>Разбор: кассир видит по терминалу, что деньги списаны, или терминал их уже одобрил — событие
    /// <see cref="RecoveredPaid"/> записывает оплату.</summary>
    public void RecoveryOperatorPaid()
    {
        if (State.Value is not CardChargeState.Recovery r) return;
        var approved = r.Entry with { Status = "approved" };
        Journal(list => list.Select(e => e.OpId == approved.OpId ? approved : e).ToList());
        // Пока оплата записывается, разбор закрыт (второе нажатие её не запишет ещё раз); не записанную он покажет снова.
        State.Value = new CardChargeState.Idle();
        RecoveredPaid?.Invoke(approved);
    }

    /// <summary>Разбор: денег не списано — запись закрыта.</summary>
    public void RecoveryOperatorNotPaid()
    {
        if (State.Value is not CardChargeState.Recovery { Stage: RecoveryStage.WaitingOperator } r) return;
        ShowNext(Journal(list => list.Where(e => e.OpId != r.Entry.OpId).ToList()));
    }

    /// <summary>Разбор: одобренное списание разобрано вручную (оплата записана иначе) — запись закрыта.</summary>
    public void RecoveryDismissApproved()
    {
        if (State.Value is not CardChargeState.Recovery { Stage: RecoveryStage.ApprovedUnrecorded } r) return;
        ShowNext(Journal(list => list.Where(e => e.OpId != r.Entry.OpId).ToList()));
    }

    /// <summary>Спрятать разбор до следующего запуска; записи остаются.</summary>
    public void HideRecovery()
    {
        if (State.Value is CardChargeState.Recovery) State.Value = new CardChargeState.Idle();
    }

    /// <summary>Нечитаемый журнал откладывается рядом (с меткой времени), дальше — новый пустой.</summary>
    public Task SetAsideCorruptJournalAsync()
    {
        if (State.Value is not CardChargeState.CorruptJournal c) return Task.CompletedTask;
        File.Move(c.Path, c.Path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture), overwrite: true);
        State.Value = new CardChargeState.Idle();
        return Task.CompletedTask;
    }

    /// <summary>Разбор подтвердил списание по записи: её оплату надо записать на заказ.</summary>
    public event Action<PosChargeJournalEntry>? RecoveredPaid;

    private void ShowNext(IReadOnlyList<PosChargeJournalEntry> list)
    {
        State.Value = list.FirstOrDefault() is { } next
            ? new CardChargeState.Recovery(next.Status == "approved" ? RecoveryStage.ApprovedUnrecorded : RecoveryStage.WaitingOperator, next)
            : new CardChargeState.Idle();
    }

    private void Forget(string opId) => Journal(list => list.Where(e => e.OpId != opId).ToList());

    private List<PosChargeJournalEntry> Read() =>
        _journalPath is not null && File.Exists(_journalPath)
            ? JsonSerializer.Deserialize<List<PosChargeJournalEntry>>(File.ReadAllText(_journalPath)) ?? []
            : [];

    private IReadOnlyList<PosChargeJournalEntry> Journal(Func<IReadOnlyList<PosChargeJournalEntry>, IReadOnlyList<PosChargeJournalEntry>> change)
    {
        if (_journalPath is null) return [];
        lock (_gate)
        {
            List<PosChargeJournalEntry> list;
            try { list = Read(); }
            catch (JsonException) { list = []; }
            var next = change(list);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_journalPath))!);
            var tmp = _journalPath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(next));
            File.Move(tmp, _journalPath, overwrite: true);
            return next;
        }
    }

    private static JsonObject? Parse(string body)
    {
        try { return JsonNode.Parse(body) as JsonObject; }
        catch (JsonException) { return null; }
    }
}
