namespace Garvora.Pos.Taking;

/// <summary>Что делает касса после сохранения счёта на общем терминале.</summary>
public enum PosAfterSave
{
    /// <summary>Ничего: счёт остаётся на экране.</summary>
    None,
    /// <summary>Новый заказ и выбор стола для следующего официанта.</summary>
    NewOrder,
    /// <summary>Новый заказ, выбор стола и блокировка кассы до входа следующего официанта.</summary>
    Lock,
}

/// <summary>
/// Общий терминал: одна касса на несколько официантов. Сохранённый счёт уходит на кухню одной
/// сводной печатью, официант может спросить о ней при сохранении, касса блокируется после сохранения.
/// </summary>
public sealed record PosSharedTerminal
{
    /// <summary>Режим общего терминала включён.</summary>
    public bool On { get; init; }
    /// <summary>Спрашивать при каждом сохранении, что печатать по общему счёту.</summary>
    public bool AskOnSave { get; init; }
    /// <summary>Счёт не сохраняется в облако, а откладывается на кассе.</summary>
    public bool ParkOnly { get; init; }
    /// <summary>Блокировать кассу после сохранения.</summary>
    public bool LockAfterSave { get; init; }
}

/// <summary>План одного сохранения: спросить о печати и сохранить счёт (иначе — отложить).</summary>
public sealed record PosSharedSavePlan(bool Ask, bool KeepOrder);

/// <summary>Правила сохранения счёта на общем терминале.</summary>
public static class PosSharedSave
{
    private static readonly PosSharedSavePlan Plain = new(false, true);

    /// <summary>Общий терминал действует только в зальном режиме и когда он включён.</summary>
    private static bool Active(PosSharedTerminal? cfg, bool tableMode) => tableMode && cfg is { On: true };

    /// <summary>План сохранения: без общего терминала — обычное сохранение без вопроса.</summary>
    public static PosSharedSavePlan PlanOf(PosSharedTerminal? cfg, bool tableMode) =>
        Active(cfg, tableMode) ? new PosSharedSavePlan(cfg!.AskOnSave, !cfg.ParkOnly) : Plain;

    /// <summary>Шаг после сохранения; несохранённый счёт ничего не запускает.</summary>
    public static PosAfterSave After(PosSharedTerminal? cfg, bool tableMode, bool saved) =>
        !saved || !Active(cfg, tableMode) ? PosAfterSave.None
        : cfg!.LockAfterSave ? PosAfterSave.Lock
        : PosAfterSave.NewOrder;

    /// <summary>Записка на экране блокировки: какой счёт сохранён и за каким столом.</summary>
    public static string LockNote(PosSharedTerminalTexts texts, string? table, string label) =>
        string.IsNullOrWhiteSpace(table)
            ? texts.LockSaved.Replace("{n}", label, StringComparison.Ordinal)
            : texts.LockSavedTable.Replace("{table}", table, StringComparison.Ordinal).Replace("{n}", label, StringComparison.Ordinal);
}
