using Avalonia.Controls;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// The centred TICKET sheet: hosts the ticket content supplied by its <c>OrderTakingView</c> owner inside a shared sheet frame.
internal sealed class TicketSheetView : UserControl, IPosSheet
{
    private readonly OrderTakingView _owner;
    private readonly ContentControl _body = new() { IsTabStop = false, Focusable = false };

    public TicketSheetView(OrderTakingView owner)
    {
        _owner = owner;
        Content = PosSheet.Frame(PosAppStrings.PosTicket, _body, () => owner.CloseSheet(this));
    }

    /// <summary>
    /// Only the inner content is swapped. The frame and its close action from the constructor stay.
    /// </summary>
    public void SetBody(Control body) => _body.Content = body;

    // Enter runs the owner's submit.
    public bool OnEnter()
    {
        _owner.SubmitFromSheet();
        // Enter is always reported as handled, whatever the submit does.
        return true;
    }

    public void OnClosed() => _owner.TicketSheetClosed();
}
