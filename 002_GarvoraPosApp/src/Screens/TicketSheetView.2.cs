using Avalonia.Controls;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The ticket as a sheet — the small-layout counterpart of WPF's ticket dialog with
/// <c>ShowOkCancel=false</c> (WPF <c>PosShell.OpenTicket</c>, §4.5.5: the dialog already carries its
/// own Send action in the action row, so the shell's Apply strip is redundant and destructive next
/// to Send). <see cref="OnEnter"/> — Ctrl+Enter — submits like the button (<see cref="OrderTakingView.SubmitFromSheet"/>).
/// Untestable by controller (§14.3): <c>OrderTakingView.OpenTicketSheet</c>.
/// </summary>
internal sealed class TicketSheetView : UserControl, IPosSheet
{
    private readonly OrderTakingView _owner;
    private readonly ContentControl _body;

    public TicketSheetView(OrderTakingView owner)
    {
        _owner = owner;
        // The wrapper takes no focus, so Tab goes straight into the body set by SetBody.
        _body = new ContentControl { IsTabStop = false, Focusable = false };

        Content = PosSheet.Frame(PosAppStrings.PosTicket, _body, () => owner.CloseSheet(this));
    }

    /// <summary>
    /// This replaces any earlier body while the sheet frame stays.
    /// </summary>
    public void SetBody(Control body) => _body.Content = body;

    /// <summary>The shell passes Ctrl+Enter here (garvora-pos.md §4.5.8 — sheets own Enter).</summary>
    public bool OnEnter()
    {
        _owner.SubmitFromSheet();
        // This always reports Enter as handled, so the shell does nothing more with it.
        return true;
    }

    /// <summary>Tell the owner the ticket sheet closed.</summary>
    public void OnClosed() => _owner.TicketSheetClosed();
}
