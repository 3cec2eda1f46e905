using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.Hotel;

namespace Garvora.Pos.App.Screens;

/// <summary>What Event Hotel Hub play's folio-settle page (C32) needs from
/// the app: live folio data, the stay, and a one-shot run that applies the
/// plan and writes the receipt + responds. The hub stays PosShell-free; the
/// application supplies these closures (surface-independent like the
/// console's PosFolioOperations).</summary>
public sealed record FolioSettleViewData(
    FolioSettleTexts Texts,
    Func<PosFolio> Folio,
    FolioStay Stay,
    string RoomName,
    Func<double, string> Money,
    Func<FolioSettlePlan, Task<FolioSettleDone>> Run)
{
    /// <summary>
    /// Optional and init-only; it stays null unless the application sets it.
    /// </summary>
    public string? HoldBadge { get; init; }
}

/// <summary>
/// The outcome of one Run call. Total and Change are doubles, the same type the Money formatter
/// takes.
/// </summary>
public sealed record FolioSettleDone(
    double Total, double Change, string Method, string ReceiptNumber, bool StayOpen);
