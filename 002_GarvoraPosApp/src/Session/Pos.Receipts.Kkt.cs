/*
 * Asks the bridge's fiscal register to reprint its last receipt and turns the reply into a flash
 * message for the cashier.
 */
using Garvora.Pos.App.Strings;
using Garvora.Print.Bridge;

namespace Garvora.Pos.App.Session;

public sealed partial class PosReceiptsModel
{
    /// <summary>Копия последнего чека на ККТ (мост: POST /fiscal/copy); итог — во всплывающей строке.</summary>
    public async Task PrintKktCopyAsync()
    {
        var link = await _session.Bridge.DeviceLinkAsync(_session.Life, false);
        // The body is an empty JSON object, and the wait is capped at 15 seconds.
        var reply = await link.Send("POST", "/fiscal/copy", "{}", TimeSpan.FromSeconds(15), _session.Life);
        // A 409 reply means there is no receipt to copy, so it is not shown as a failure.
        _session.ShowFlash(reply switch
        {
            BridgeHttpReply.Answered { Status: >= 200 and < 300 } => PosAppStrings.BillPrintedOnRegister,
            BridgeHttpReply.Answered { Status: 409 } => PosAppStrings.PosNoReceipts,
            BridgeHttpReply.Answered a => PosAppStrings.BillPrintFailed(a.Status + " " + a.Body),
            BridgeHttpReply.NoAnswer n => PosAppStrings.BillPrintFailed(n.Reason),
            _ => PosAppStrings.BillPrintFailed("?"),
        });
    }
}
