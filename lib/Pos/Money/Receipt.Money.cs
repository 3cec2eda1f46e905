using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

public sealed partial record Receipt
{
    /// <summary>Аннулирование чека (кто, когда, почему); null — чек действует.</summary>
    public JsonObject? Void { get; init; }
    /// <summary>Чек ещё не подтверждён реестром (записан на кассе, облако не ответило).</summary>
    public bool? Pending { get; init; }
    public string? LocationName { get; init; }
    /// <summary>Срок обмена по подарочному чеку, дней; null — журнал его не отдал.</summary>
    public int? ExchangeDays { get; init; }
    /// <summary>Когда чек создан (ISO); null — не записано.</summary>
    public string? CreatedAt { get; init; }
    /// <summary>Продажа прошла в бумажном режиме (чек ККТ не пробит, выдан бумажный): копия помечается.</summary>
    public bool Paper { get; init; }
}

/// <summary>Копия чека оплаты: продажа в бумажном режиме печатается с этой пометкой.</summary>
public static class PaidPaperExtras
{
    public static Receipt OnPaper(Receipt receipt, bool paper) => paper ? receipt with { Paper = true } : receipt;
}
