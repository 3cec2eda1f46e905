/*
 * Turns support-diagnostics outcomes into cashier-facing text from PosAppStrings. Toast covers the
 * result of a request, and the other methods each supply one line of the cashier's self-report
 * summary. Every method is a stateless switch, so they can be called in any order.
 */
using Garvora.Core.SupportDiag;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Screens;

/// <summary>Тексты диагностики поддержки: всплывающая строка итога запроса и строки итога обращения кассира.</summary>
internal static class PosDiagTexts
{
    /// <summary>null — сказать нечего.</summary>
    public static string? Toast(DiagResult r) => r switch
    {
        DiagResult.Sent s => PosAppStrings.DiagToastSent(s.Ref),
        DiagResult.Declined => PosAppStrings.DiagToastDeclined,
        DiagResult.Expired => PosAppStrings.DiagToastExpired,
        DiagResult.Refused => PosAppStrings.DiagToastBusy,
        DiagResult.Failed f => PosAppStrings.DiagToastFailed(f.Code),
        _ => null,
    };

    /// <summary>
    /// Only Sent and Saved have titles of their own; any other status gets the failed title.
    /// </summary>
    public static string Title(DiagSelfStatus status) => status switch
    {
        DiagSelfStatus.Sent => PosAppStrings.DiagResultSent,
        DiagSelfStatus.Saved => PosAppStrings.DiagResultSaved,
        _ => PosAppStrings.DiagResultFailed,
    };

    /// <summary>Что не получилось и что делать.</summary>
    public static string FailureSentence(DiagSelfReport r) => r.FailureCode switch
    {
        "disk" => PosAppStrings.DiagFailureDisk,
        { } code when code.StartsWith("http_4", StringComparison.Ordinal) => PosAppStrings.DiagFailureRefused,
        _ => PosAppStrings.DiagFailureNetwork,
    };

    /// <summary>
    /// PosSent is a plain bool, so the POS part is either sent or not sent, with no skipped case.
    /// </summary>
    public static string PosLine(DiagSelfReport r) => r.PosSent
        ? PosAppStrings.DiagPartSent(PosAppStrings.DiagPartPos)
        : PosAppStrings.DiagPartNotSent(PosAppStrings.DiagPartPos);

    /// <summary>
    /// BridgeSent is nullable: null shows the bridge part as skipped rather than as not sent.
    /// </summary>
    public static string BridgeLine(DiagSelfReport r) => r.BridgeSent switch
    {
        true => PosAppStrings.DiagPartSent(PosAppStrings.DiagPartBridge),
        false => PosAppStrings.DiagPartNotSent(PosAppStrings.DiagPartBridge),
        null => PosAppStrings.DiagPartSkipped(PosAppStrings.DiagPartBridge),
    };

    /// <summary>
    /// A saved path means the report went to a file at that path; without one the line names
    /// support as the destination.
    /// </summary>
    public static string Destination(DiagSelfReport r) => r.SavedPath is { } path
        ? PosAppStrings.DiagWhereFile(path)
        : PosAppStrings.DiagWhereSupport;

    /// <summary>Код неудачи для поддержки; null, когда всё ушло.</summary>
    public static string? Code(DiagSelfReport r) =>
        r.Status != DiagSelfStatus.Sent && r.FailureCode is { } code ? PosAppStrings.DiagCode(code) : null;
}
