using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Money;

/// <summary>Операции ККТ через мост.</summary>
public enum FiscalCommand { Status, X, OpenShift, Cash, Z, CancelReceipt, Settlement }

/// <summary>Ответ ККТ на операцию.</summary>
public abstract record FiscalOpResult
{
    private FiscalOpResult() { }

    /// <summary>Выполнено; Data — ответ ККТ (статус, номер документа).</summary>
    public sealed record Ok(JsonNode? Data) : FiscalOpResult;

    /// <summary>ККТ отказала: код отказа (shift_closed, shift_open, no_cash, no_receipt, receipt_open, amount…).</summary>
    public sealed record Refused(string Code) : FiscalOpResult;

    /// <summary>Мост не ответил: состояние ККТ неизвестно.</summary>
    public sealed record Unknown(string Reason) : FiscalOpResult;

    /// <summary>Код отказа или причина без ответа; у выполненной операции — null.</summary>
    public string? ErrorText => this switch { Refused r => r.Code, Unknown u => u.Reason, _ => null };
}

/// <summary>
/// Операции ККТ кассы (статус, X, открытие смены, внесение/изъятие, Z, отмена чека, сверка итогов терминала): мост
/// ищется сначала локальный, затем по LAN; ответ моста переводится в <see cref="FiscalOpResult"/>.
/// </summary>
public sealed class PosFiscalOps
{
    /// <summary>Длина служебной строки ККТ.</summary>
    public const int CashTextMax = 30;

    private readonly PosBridge _bridge;

    public PosFiscalOps(PosBridge bridge) => _bridge = bridge;

    /// <summary>Служебная строка внесения/изъятия: без переводов строк, не длиннее <see cref="CashTextMax"/>.</summary>
    public static string CashTextOf(string? text)
    {
        var s = string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return s.Length > CashTextMax ? s[..CashTextMax] : s;
    }

    /// <summary>Операция на ККТ точки. Для <see cref="FiscalCommand.Cash"/> тело — {"sign", "amountMinor", "text"}.</summary>
    public async Task<FiscalOpResult> SendAsync(FiscalCommand command, string locationId, JsonObject? body = null, CancellationToken life = default)
    {
        var (method, path) = command switch
        {
            FiscalCommand.Status => ("GET", "/fiscal/status"),
            FiscalCommand.X => ("POST", "/fiscal/x"),
            FiscalCommand.OpenShift => ("POST", "/fiscal/shift/open"),
            FiscalCommand.Cash => ("POST", "/fiscal/cash"),
            FiscalCommand.Z => ("POST", "/fiscal/z"),
            FiscalCommand.CancelReceipt => ("POST", "/fiscal/receipt/cancel"),
            _ => ("POST", "/card/settle"),
        };
        var json = method == "GET" ? null : (body ?? new JsonObject()).ToJsonString();
        var reply = await _bridge.LocalOpAsync(locationId, method, path, json, TimeSpan.FromSeconds(30), life);
        if (reply is not BridgeHttpReply.Answered)
            reply = await _bridge.LanOpAsync(locationId, method, path, json, TimeSpan.FromSeconds(30), life);
        return reply switch
        {
            BridgeHttpReply.Answered { Status: >= 200 and < 300 } ok => new FiscalOpResult.Ok(Parse(ok.Body)),
            BridgeHttpReply.Answered refused => new FiscalOpResult.Refused((string?)Parse(refused.Body)?["error"] ?? "http_" + refused.Status),
            BridgeHttpReply.NoAnswer none => new FiscalOpResult.Unknown(none.Reason),
            _ => new FiscalOpResult.Unknown(""),
        };
    }

    private static JsonNode? Parse(string body)
    {
        try { return string.IsNullOrWhiteSpace(body) ? null : JsonNode.Parse(body); }
        catch (System.Text.Json.JsonException) { return null; }
    }
}

public enum FiscalOpTone { Ok, Warning, Error }

/// <summary>Разбор отказа ККТ для кассира: причина, шаги, нужно ли подойти к самой ККТ.</summary>
public sealed record FiscalGuide(string Code, string Cause, bool AtRegister, IReadOnlyList<string> Steps);

/// <summary>Строка результата операции на экране.</summary>
public sealed record FiscalOpLine(FiscalOpTone Tone, string Text, FiscalGuide? Guide = null);

/// <summary>Состояние ККТ по статусу: смена (словами), последний Z, открытый чек.</summary>
public sealed record FiscalKktStatus(string Shift, string? LastZ, bool ReceiptOpen);

/// <summary>Экран операций ККТ.</summary>
public sealed record FiscalOpsUiState
{
    public string? LocationId { get; init; }
    public string? LocationName { get; init; }
    public bool StatusLoading { get; init; }
    public FiscalKktStatus? Status { get; init; }
    public string? StatusError { get; init; }
    public FiscalOpLine? Result { get; init; }
    public bool Busy { get; init; }
}
