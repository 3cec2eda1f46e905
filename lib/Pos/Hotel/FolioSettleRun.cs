using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Pos.Card;
using Garvora.Pos.Device;

namespace Garvora.Pos.Hotel;

/// <summary>Чем кончился расчёт по счёту: прошёл, отказ до денег, холд не списался, гость отказался от чека.</summary>
public enum FolioSettleStatus { Done, Refused, CaptureFailed, ReceiptFailed }

/// <summary>Что делать с холдом счёта при расчёте: холда нет (или карта не платит), списать с него, карта просит больше холда.</summary>
public abstract record HoldSettlePlan
{
    public sealed record None : HoldSettlePlan;
    public sealed record Capture(FolioHold Hold, long AmountMinor) : HoldSettlePlan;
    public sealed record Exceeds(FolioHold Hold, long AmountMinor) : HoldSettlePlan;

    /// <summary>Карточная часть плана — с действующего холда терминала; больше холда списать нельзя.</summary>
    public static HoldSettlePlan Of(PosFolio folio, FolioSettlePlan plan)
    {
        if (BarPreauth.ActiveTerminalHold(folio) is not { } hold) return new None();
        var card = plan.Tenders.Where(t => t.Method == "card" && t.Amount > 0).Sum(t => t.Amount);
        if (card <= 0) return new None();
        var minor = (long)Math.Round(card * 100, MidpointRounding.AwayFromZero);
        return minor > hold.AmountMinor ? new Exceeds(hold, minor) : new Capture(hold, minor);
    }
}

/// <summary>Списание с холда: списано (сколько), терминал отказал (почему), ответа нет, терминала нет.</summary>
public abstract record CaptureHoldResult
{
    public sealed record Captured(long AmountMinor) : CaptureHoldResult;
    public sealed record Refused(string Reason) : CaptureHoldResult;
    public sealed record Unknown : CaptureHoldResult;
    public sealed record Unavailable : CaptureHoldResult;
}

/// <summary>Что гость выбрал для чека расчёта: печать, на почту, без чека, отказ (расчёт не проводится).</summary>
public enum ReceiptAction { Print, Email, None, Cancel }

/// <summary>Чек расчёта: номер в реестре и ждёт ли он облака.</summary>
public sealed record FolioReceipt(int Number, bool Pending);

/// <summary>Ответ на чек расчёта: выбор гостя и записанный чек (если он уже есть).</summary>
public sealed record FolioReceiptOutcome(ReceiptAction Action, FolioReceipt? Receipt)
{
    public static FolioReceiptOutcome Approved { get; } = new(ReceiptAction.Print, null);
    public static FolioReceiptOutcome Declined { get; } = new(ReceiptAction.Cancel, null);
}

/// <summary>Чек расчёта на согласование: план и оплаты, которые он запишет.</summary>
public sealed record FolioSettleReceipt(FolioSettlePlan Plan, IReadOnlyList<JsonObject> Payments);

/// <summary>
/// Что расчёту нужно от кассы: терминал холдов, согласование чека с гостем, платёжная команда терминалу, запись холда в
/// счёт, часы, смена, валюта, терминал (null — терминал холда).
/// </summary>
public sealed record FolioSettleDeps(
    PosHoldBridge? Bridge,
    Func<FolioSettleReceipt, CancellationToken, Task<FolioReceiptOutcome>> Receipt,
    Func<JsonObject, CancellationToken, Task<SignalResult>> Signal,
    Func<FolioHold, CancellationToken, Task<HoldSaveResult>> SaveHold,
    Func<DateTimeOffset> Now,
    string ShiftId,
    string Currency,
    string? TerminalId);

/// <summary>Итог расчёта: статус, план холда, списание, оплаты для счёта, доставлен ли, чек, снят ли холд (null — не снимали).</summary>
public sealed record FolioSettleResult(FolioSettleStatus Status, HoldSettlePlan HoldPlan)
{
    public CaptureHoldResult? Capture { get; init; }
    public IReadOnlyList<JsonObject>? Payments { get; init; }
    public bool Delivered { get; init; }
    public FolioReceipt? Receipt { get; init; }
    public bool? Released { get; init; }
    public string? ReleaseError { get; init; }
}

/// <summary>
/// Один расчёт по счёту: карта больше холда — отказ; гость согласует чек (отказ — ничего не проводится); карточная часть
/// списывается с холда; при закрытии счёта неиспользованный холд снимается. Оплаты — для записи в счёт.
/// </summary>
public static class FolioSettleRun
{
    public static async Task<FolioSettleResult> RunAsync(PosFolio folio, FolioSettlePlan plan, FolioSettleDeps deps, CancellationToken ct)
    {
        var holdPlan = HoldSettlePlan.Of(folio, plan);
        if (holdPlan is HoldSettlePlan.Exceeds) return new FolioSettleResult(FolioSettleStatus.Refused, holdPlan);
        var at = BarPreauth.IsoNow(deps.Now());
        var payments = plan.Tenders.Select(t => new JsonObject
        {
            ["method"] = t.Method, ["amount"] = t.Amount, ["received"] = t.Received, ["currency"] = deps.Currency,
            ["shiftId"] = deps.ShiftId, ["op"] = plan.Op, ["at"] = at,
        }).ToList();
        if (plan.Change > 0 && payments.FirstOrDefault(p => (string?)p["method"] == "cash") is { } cash) cash["change"] = plan.Change;

        var receipt = await deps.Receipt(new FolioSettleReceipt(plan, payments), ct);
        if (receipt.Action == ReceiptAction.Cancel) return new FolioSettleResult(FolioSettleStatus.ReceiptFailed, holdPlan);

        CaptureHoldResult? capture = null;
        if (holdPlan is HoldSettlePlan.Capture c)
        {
            var signal = await deps.Signal(new JsonObject
            {
                ["command"] = "capture", ["opId"] = c.Hold.OpId, ["amountMinor"] = c.AmountMinor, ["terminal"] = deps.TerminalId ?? c.Hold.DeviceId,
            }, ct);
            capture = signal.Success ? new CaptureHoldResult.Captured(c.AmountMinor)
                : signal.Error == "OFFLINE" ? new CaptureHoldResult.Unavailable()
                : signal.Error == "UNKNOWN" ? new CaptureHoldResult.Unknown()
                : new CaptureHoldResult.Refused(signal.Error ?? "");
            if (capture is not CaptureHoldResult.Captured)
                return new FolioSettleResult(FolioSettleStatus.CaptureFailed, holdPlan) { Capture = capture };
            await deps.SaveHold(c.Hold with { Status = "captured", At = at }, ct);
            foreach (var p in payments.Where(p => (string?)p["method"] == "card"))
                p["holdOpId"] = c.Hold.OpId;
        }

        // Счёт закрывается, а холд остался неиспользованным — его снимают, чтобы не держать деньги гостя.
        bool? released = null;
        string? releaseError = null;
        if (!plan.PayOnly && holdPlan is HoldSettlePlan.None && BarPreauth.ActiveTerminalHold(folio) is { } idle)
        {
            if (deps.Bridge is null) (released, releaseError) = (false, "OFFLINE");
            else
            {
                var (ok, error, unknown) = await BarPreauth.ReleaseHoldAsync(deps.Bridge, idle, deps.TerminalId);
                released = ok;
                releaseError = unknown ? "UNKNOWN" : error;
                if (ok) await deps.SaveHold(idle with { Status = "voided", At = at }, ct);
            }
        }
        return new FolioSettleResult(FolioSettleStatus.Done, holdPlan)
        {
            Capture = capture, Payments = payments, Delivered = true, Receipt = receipt.Receipt, Released = released, ReleaseError = releaseError,
        };
    }
}
