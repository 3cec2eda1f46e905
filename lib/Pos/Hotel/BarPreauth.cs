using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Pos.Device;

namespace Garvora.Pos.Hotel;

/// <summary>Холд, отправленный на терминал и ещё не записанный в счёт: по нему незаконченная постановка продолжается.</summary>
public sealed record PendingHold(string OpId, string FolioId, long AmountMinor, string Currency, string At, string? DeviceId, string Vendor)
{
    /// <summary>Точка, в журнале которой лежит запись.</summary>
    public string LocationId { get; init; } = "";
    /// <summary>Кто ставил холд.</summary>
    public string? By { get; init; }
}

/// <summary>Терминал для холда: id устройства моста, имя, производитель.</summary>
public sealed record HoldTerminalRef(string Id, string Name, string Vendor);

/// <summary>Холд записан в счёт или нет (и почему).</summary>
public sealed record HoldSaveResult(bool Success, string? Error);

/// <summary>Исход постановки холда.</summary>
public abstract record PlaceHoldResult
{
    private PlaceHoldResult() { }
    public sealed record Held(FolioHold Hold) : PlaceHoldResult;
    public sealed record Declined(string? Reason) : PlaceHoldResult;
    public sealed record Unsupported : PlaceHoldResult;
    /// <summary>Журнал незаконченных холдов не записался: на терминал не ходили.</summary>
    public sealed record JournalFailed(string Error) : PlaceHoldResult;
    /// <summary>Терминал не ответил: холд мог встать; запись журнала остаётся для проверки.</summary>
    public sealed record Unknown : PlaceHoldResult;
}

/// <summary>
/// Журнал незаконченных холдов кассы (JSON-файл): запись пишется до запроса к терминалу и снимается, когда холд
/// записан в счёт; оставшаяся запись при следующем открытии продолжает постановку той же операцией.
/// </summary>
public sealed class PendingHoldJournal(string path)
{
    private readonly object _gate = new();

    public IReadOnlyList<PendingHold> Read()
    {
        lock (_gate)
            return File.Exists(path) ? JsonSerializer.Deserialize<List<PendingHold>>(File.ReadAllText(path)) ?? [] : [];
    }

    public void Write(Func<IReadOnlyList<PendingHold>, IEnumerable<PendingHold>> change)
    {
        lock (_gate)
        {
            var next = change(Read()).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllText(path, JsonSerializer.Serialize(next));
        }
    }
}

/// <summary>Холды бара под счёт гостя: кому доступны, активный холд счёта, постановка с журналом, продолжение, снятие.</summary>
public static class BarPreauth
{
    /// <summary>Холд, который держат дольше, считается устаревшим (банк может его уже снять).</summary>
    public const double StaleHours = 72;

    /// <summary>Счета гостей (и холды под них) есть у гостиниц и баров при них.</summary>
    public static bool HasFolios(string? businessType) =>
        RoomCharge.IsHotel(businessType) || string.Equals(businessType, "bar", StringComparison.OrdinalIgnoreCase);

    /// <summary>Действующий холд счёта, поставленный терминалом; null — нет.</summary>
    public static FolioHold? ActiveTerminalHold(PosFolio? folio) =>
        folio?.Holds.LastOrDefault(h => h.Status == "held" && h.DeviceId is not null);

    /// <summary>Почему команда холда недоступна: нет счёта у чека, нет терминала; null — доступна.</summary>
    public static string? OffReason(BarPreauthTexts t, bool hasFolio, bool hasTerminal) =>
        !hasFolio ? t.NeedFolio : !hasTerminal ? t.NoTerminal : null;

    /// <summary>Сумма холда из поля в копейках; не число — 0.</summary>
    public static long HoldAmountMinor(string? text) =>
        decimal.TryParse((text ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var v) && v > 0
            ? (long)Math.Round(v * 100, MidpointRounding.AwayFromZero) : 0;

    public static string NewHoldOpId(string folioId) => "hold_" + folioId + "_" + Guid.NewGuid().ToString("N")[..8];

    public static string IsoNow(DateTimeOffset now) => now.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);

    public static string CardLabel(FolioHold h) =>
        string.Join(" ", new[] { h.CardBrand, h.CardLast4 is { } l4 ? "··" + l4 : null }.Where(s => !string.IsNullOrEmpty(s)));

    public static double HoldAgeHours(FolioHold h, DateTimeOffset now) =>
        DateTimeOffset.TryParse(h.At, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at) ? Math.Max(0, (now - at).TotalHours) : 0;

    public static bool HoldIsStale(FolioHold h, DateTimeOffset now) => HoldAgeHours(h, now) >= StaleHours;

    /// <summary>Незаконченный холд точки в журнале; null — нет.</summary>
    public static PendingHold? ReadPendingHold(PendingHoldJournal journal, string locationId)
    {
        try { return journal.Read().FirstOrDefault(p => p.LocationId == locationId); }
        catch (JsonException) { return null; }
    }

    public static void ClearPendingHold(PendingHoldJournal journal, string locationId, string opId) =>
        journal.Write(list => list.Where(p => !(p.LocationId == locationId && p.OpId == opId)));

    /// <summary>Ставит холд: сначала запись в журнал, затем терминал. Не ответил — Unknown, запись остаётся.</summary>
    public static async Task<PlaceHoldResult> PlaceHoldAsync(PosHoldBridge bridge, PendingHold pending, PendingHoldJournal journal,
        string locationId, string? by)
    {
        var entry = pending with { LocationId = locationId, By = by };
        try { journal.Write(list => list.Where(p => p.OpId != entry.OpId).Append(entry)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return new PlaceHoldResult.JournalFailed(e.Message); }
        return Outcome(entry, await bridge.PlaceAsync(entry.OpId, entry.AmountMinor, entry.Currency, entry.DeviceId, entry.FolioId));
    }

    /// <summary>Продолжает незаконченную постановку: спрашивает терминал о той же операции (не ставил — ставит заново ею же).</summary>
    public static async Task<PlaceHoldResult> ResumeHoldAsync(PosHoldBridge bridge, PendingHold pending, PendingHoldJournal journal,
        string locationId, string? by)
    {
        var status = await bridge.StatusAsync(pending.OpId);
        if (status is null) return new PlaceHoldResult.Unknown();
        if ((bool?)status["found"] == false) return await PlaceHoldAsync(bridge, pending, journal, locationId, by);
        return Outcome(pending, status);
    }

    /// <summary>Снимает холд на терминале: (снят, ошибка, исход неизвестен).</summary>
    public static async Task<(bool Ok, string? Error, bool Unknown)> ReleaseHoldAsync(PosHoldBridge bridge, FolioHold hold, string? terminalId)
    {
        var reply = await bridge.ReleaseAsync(hold.OpId, terminalId ?? hold.DeviceId);
        return reply is null ? (false, null, true) : (bool?)reply["released"] == true ? (true, null, false) : (false, (string?)reply["reason"], false);
    }

    private static PlaceHoldResult Outcome(PendingHold p, JsonObject? reply)
    {
        if (reply is null) return new PlaceHoldResult.Unknown();
        if ((bool?)reply["held"] != true)
            return (string?)reply["reason"] == "unsupported" ? new PlaceHoldResult.Unsupported() : new PlaceHoldResult.Declined((string?)reply["reason"]);
        return new PlaceHoldResult.Held(new FolioHold(p.OpId, p.AmountMinor, p.Currency, "held", (string?)reply["at"] ?? p.At, p.DeviceId ?? "", p.Vendor)
        {
            CardBrand = (string?)reply["brand"], CardLast4 = (string?)reply["last4"], AuthCode = (string?)reply["auth"],
        });
    }
}
