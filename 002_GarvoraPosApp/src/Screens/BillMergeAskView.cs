using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// One caller asking whether a second open bill may join the in-progress parked bill.
/// </summary>
public sealed class BillMergeAskView : UserControl, IPosSheet
{
    private readonly PosTaking _taking;
    private readonly BillMergeAsk _ask;
    /// <summary>
    /// Set once, so the caller gets at most one answer from this screen.
    /// </summary>
    private bool _answered;

    private BillMergeAskView(PosTaking taking, BillMergeAsk ask)
    {
        _taking = taking;
        _ask = ask;
        var openButton = Ux.Button(ask.OpenLabel, Ux.Id("pos-bill-scan-open"),
            () => Answer(false), ButtonKind.Normal, true);
        var mergeButton = Ux.Button(ask.MergeLabel, Ux.Id("pos-bill-scan-merge"),
            () => Answer(true), ButtonKind.Primary, true);
        mergeButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        var footer = Ux.Row(openButton, mergeButton);
        // Closing the frame declines the merge.
        Content = PosSheet.Frame(OrdersStrings.OpenBillsTitle,
            Ux.Text(ask.Text, "Garvora.Text.Body"), () => Answer(false),
            "pos-bill-scan-ask", footer, null, null, false, true);
    }

    private void Answer(bool merge)
    {
        if (_answered) return;
        _answered = true;
        _taking.AnswerBillMergeAsync(merge);
    }

    /// <summary>
    /// Opens one interruptable screen whenever a caller pauses on the parked-bill question. A new
    /// caller arriving elsewhere before this one is answered replaces it, so a stale caller is
    /// answered (false) rather than left waiting on a screen that is no longer shown.
    /// </summary>
    public static void Attach(PosShell shell, PosTaking taking)
    {
        BillMergeAskView? open = null;
        taking.BillMerge.Changed += ask => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            // A different ask, or none, replaces the open screen. Marking it answered first means
            // its close callback sends nothing from this screen.
            if (open is { } current && !ReferenceEquals(current._ask, ask))
            {
                open = null;
                current._answered = true;
                shell.Close(current);
            }
            // A null ask only closes, and the same ask arriving again does not open a second
            // screen.
            if (ask is null || open is not null) return;
            var view = new BillMergeAskView(taking, ask);
            open = view;
            shell.Open(view, "bill-merge-ask", SheetPlacement.Center, 480);
        });
    }
}
