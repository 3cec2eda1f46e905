using Garvora.Pos.Device;

namespace Garvora.Pos.Hotel;

/// <summary>
/// Что окну холда нужно от кассы: тексты, точка, счёт (свежий снимок), валюта, терминал, мост и журнал незаконченных
/// холдов, кто ставит, формат суммы, сообщение кассиру, запись холда в счёт; Settle — кнопка расчёта по счёту.
/// </summary>
public sealed record BarPreauthViewData(
    BarPreauthTexts Texts,
    string LocationId,
    string FolioId,
    string Currency,
    Func<PosFolio?> Folio,
    HoldTerminalRef? Terminal,
    PosHoldBridge Bridge,
    PendingHoldJournal Journal,
    string? By,
    Func<long, string> MoneyMinor,
    Action<string> Notify,
    Func<string, FolioHold, Task<HoldSaveResult>> Save)
{
    public (string, Action)? Settle { get; set; }
}
