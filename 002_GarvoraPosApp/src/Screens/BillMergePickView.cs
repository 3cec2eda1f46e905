/*
 * Lets the user choose how the current bill is combined: pull from or push to another table's open
 * bill, or move it to a free table. Any pick goes through PickAsync, which switches to the confirm
 * view and, when BillMergePick.PrecheckTarget yields a target, awaits the precheck callback,
 * keeping the result only if that same choice is still pending. ConfirmAsync books the pending
 * choice through the run callback. It holds _busy while awaiting, so back, closing and a second
 * confirm are blocked, then closes on success or redraws on failure. Render picks the view from
 * _confirm and only swaps the content of the body and footer holders.
 */
using Avalonia.Controls;
using Avalonia.Layout;

using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Hall.Timeline;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Auswahl, wie eine Rechnung zusammengefuehrt wird: mit der offenen Rechnung
/// eines anderen Tisches (holen oder abgeben) oder per Umzug auf einen freien
/// Tisch. Gebucht wird erst nach der Bestaetigung.
/// </summary>
public sealed class BillMergePickView : UserControl, IPosSheet {
    private readonly BillMergeOptions _o;
    private readonly PosHallTimelineTexts _t;
    /// <summary>
    /// Queried on every render and before booking, so the network state is read fresh rather than
    /// cached.
    /// </summary>
    private readonly Func<bool> _online;
    private readonly Func<double, string> _money;
    /// <summary>
    /// Any non-null string it returns makes the confirm view show a warning banner.
    /// </summary>
    private readonly Func<BillMergeChoice, Task<string>> _precheckOf;
    /// <summary>
    /// True closes the sheet; false or a thrown exception keeps the confirm view open.
    /// </summary>
    private readonly Func<BillMergeChoice, Task<bool>> _run;
    private readonly Action _close;
    /// <summary>
    /// Die Inhalte sitzen in nicht fokussierbaren <see cref="ContentControl"/>-Haltern;
    /// beim Neuzeichnen wird nur deren <c>Content</c> getauscht.
    /// </summary>
    private readonly ContentControl _body;
    private readonly ContentControl _footer;

    /// <summary>Gewaehlte Zusammenfuehrung, wartet auf Bestaetigung; null = Auswahl.</summary>
    private BillMergeChoice _confirm;

    /// <summary>
    /// Ergebnis der Vorpruefung vor der Buchung; null, solange keines vorliegt.
    /// </summary>
    private string _precheck;

    /// <summary>
    /// True only while _run is awaited; it disables the back and confirm buttons and blocks OnBack,
    /// CanDismiss and the frame's close handler.
    /// </summary>
    private bool _busy;

    public BillMergePickView(BillMergeOptions options, PosHallTimelineTexts texts, Func<bool> online,
        Func<double, string> price, Func<BillMergeChoice, Task<string>> precheck,
        Func<BillMergeChoice, Task<bool>> run, Action close) {
        // The holders are created first because PosSheet.Frame receives them, and Render fills
        // them afterwards.
        _body = new ContentControl { IsTabStop = false, Focusable = false };
        _footer = new ContentControl { IsTabStop = false, Focusable = false };
        _o = options;
        _t = texts;
        _online = online;
        _money = price;
        _precheckOf = precheck;
        _run = run;
        _close = close;
        Content = PosSheet.Frame("🔀 " + texts.MergeTitle, _body,
            () => { if (!_busy) close(); }, "pos-merge-sheet", _footer, "pos-merge-close");
        // _confirm starts null, so the first render is the pick view.
        Render();
    }

    /// <summary>
    /// Waehrend eine Buchung laeuft, laesst sich der Dialog nicht schliessen.
    /// </summary>
    public bool CanDismiss => !_busy;

    /// <summary>Zurueck aus der Bestaetigung in die Auswahl; waehrend einer Buchung wird Zurueck abgefangen.</summary>
    public bool OnBack() {
        // In the idle pick view this returns false so the caller handles back itself; while
        // booking it returns true, swallowing back without leaving the confirm view.
        if (_confirm == null || _busy) return _busy;
        _confirm = null;
        Render();
        return true;
    }

    /// <summary>Enter bestaetigt in der Bestaetigung; in der Auswahl nicht.</summary>
    public bool OnEnter() {
        if (_confirm == null) return false;
        // Fire-and-forget; ConfirmAsync checks for a null choice and _busy itself, so repeated
        // Enter presses do not start a second booking.
        _ = ConfirmAsync();
        return true;
    }

    private async Task PickAsync(BillMergeChoice choice) {
        _confirm = choice;
        // Cleared so a warning from an earlier choice does not carry over to the new one.
        _precheck = null;
        Render();
        if (BillMergePick.PrecheckTarget(_o, choice) == null) return;
        var w = await _precheckOf(choice);
        // Every click creates a new choice object, so the reference check drops stale results:
        // pick table A, go back, pick bill B, and A's late result is ignored.
        if (ReferenceEquals(_confirm, choice)) {
            _precheck = w;
            Render();
        }
    }

    private async Task ConfirmAsync() {
        // Captured so the booking keeps working on this choice even if _confirm changes during the
        // await.
        var c = _confirm;
        if (c == null || _busy) return;
        // Returns without feedback; the confirm button is already disabled in this state.
        if (BillMergePick.NeedsNetwork(c.Kind) && !_online()) return;
        _busy = true;
        // Redraws with _busy set to show the loading box and disable the buttons.
        Render();
        bool done;
        try {
            done = await _run(c);
        } catch (Exception) {
            done = false;
        } finally {
            // Reset before the redraw below, so the buttons come back enabled.
            _busy = false;
        }
        if (done)
            _close();
        else
            Render();
    }

    private void Render() {
        var c = _confirm;
        if (c != null) RenderConfirm(c);
        else RenderPick();
    }

    private void RenderPick() {
        // Read once so the offline banner and the enabled state of the pull and push buttons
        // agree.
        var online = _online();
        var body = new StackPanel();
        body.Children.Add(Ux.Group("pos-merge-current",
            Ux.Text(_o.CurrentLabel, "Garvora.Text.Body", null, true, true), _o.CurrentLabel));
        body.Children.Add(Heading(_t.MergeSectionOpenBills));
        // Shown only when bills exist, because without bills there is nothing for the offline
        // state to disable.
        if (!online && _o.Bills.Count > 0) {
            // Offline wird nur auf freie Tische gewechselt.
            body.Children.Add(Ux.Banner(PosAppStrings.MoveLinesOffline, BannerTone.Warning, Ux.Id("pos-merge-offline")));
        }
        if (_o.Bills.Count == 0)
            body.Children.Add(Ux.Group("pos-merge-no-bills", Ux.Muted(_t.MergeNoOpenBills), _t.MergeNoOpenBills));
        foreach (var b in _o.Bills)
            body.Children.Add(BillRow(b, online));
        body.Children.Add(Heading(_t.MergeSectionMoveTable));
        if (_o.Tables.Count == 0)
            body.Children.Add(Ux.Group("pos-merge-no-tables", Ux.Muted(_t.MergeNoFreeTables), _t.MergeNoFreeTables));
        var grid = new WrapPanel();
        foreach (var tb in _o.Tables) {
            var btn = Ux.Button(tb.Name, Ux.Id("pos-merge-table-" + tb.Id),
                () => PickAsync(new BillMergeChoice(BillMergeKind.Move, null, tb)));
            btn.Margin = new(0, 0, 6, 6);
            btn.MinWidth = 96;
            btn.MinHeight = 48;
            grid.Children.Add(btn);
        }
        body.Children.Add(Ux.Group("pos-merge-tables", grid, _t.MergeSectionMoveTable));
        _body.Content = body;
        _footer.Content = PosSheet.Actions(
            Ux.Button(_t.MergeCancel, Ux.Id("pos-merge-cancel"), _close));
    }

    private Control BillRow(BillMergeBill b, bool online) {
        var txt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        txt.Children.Add(Ux.Text(b.Label, "Garvora.Text.Body", null, true, false));
        txt.Children.Add(Ux.Caption($"{b.Items} {_t.MergeItemsSuffix} · {_money(b.Amount)}"));
        // Umbuchen auf eine fremde Rechnung geht nur online.
        var pull = Ux.Button(_t.MergePull, Ux.Id("pos-merge-pull-" + b.Order.OrderId),
            () => PickAsync(new BillMergeChoice(BillMergeKind.Pull, b, null)), ButtonKind.Primary, online);
        // The last argument disables both buttons while offline.
        var push = Ux.Button(_t.MergePush, Ux.Id("pos-merge-push-" + b.Order.OrderId),
            () => PickAsync(new BillMergeChoice(BillMergeKind.Push, b, null)), ButtonKind.Normal, online);
        push.Margin = new(6, 0, 0, 0);
        var row = Ux.Split(txt, Ux.Row(pull, push));
        row.Margin = new(0, 4, 0, 4);
        // The order id keeps the automation id of each bill row distinct.
        return Ux.Group("pos-merge-bill-" + b.Order.OrderId, row, b.Label);
    }

    /// <summary>
    /// Die Bestaetigung nach der Auswahl: Text, Warnungen und Aktionen.
    /// </summary>
    private void RenderConfirm(BillMergeChoice choice) {
        var body = new StackPanel();
        var line = BillMergePick.ConfirmText(_t, _o, choice, _money);
        body.Children.Add(Ux.Group("pos-merge-confirm-text",
            Ux.Text(line, "Garvora.Text.Body", null, false, true), line));
        // Any non-null result shows the same fixed warning text; the returned string itself is not
        // displayed.
        if (_precheck != null)
            body.Children.Add(Ux.Banner(_t.MergePrecheckWarn, BannerTone.Warning, Ux.Id("pos-merge-precheck-warn")));
        // Computed once and used for both the banner and the confirm button's enabled state.
        var offline = BillMergePick.NeedsNetwork(choice.Kind) && !_online();
        if (offline)
            body.Children.Add(Ux.Banner(PosAppStrings.MoveLinesOffline, BannerTone.Warning, Ux.Id("pos-merge-offline")));
        if (_busy)
            body.Children.Add(new Garvora.UI.Controls.LoadingBox());
        _body.Content = Ux.Column(8, Ux.Section(_t.MergeConfirmTitle), body);
        // Routed through OnBack so the same busy guard applies as for the hardware back key.
        var back = Ux.Button(_t.MergeBack, Ux.Id("pos-merge-back"), () => OnBack(), ButtonKind.Normal, !_busy);
        var go = Ux.Button(_t.MergeConfirmBtn, Ux.Id("pos-merge-confirm"),
            () => ConfirmAsync(), ButtonKind.Primary, !_busy && !offline);
        _footer.Content = PosSheet.Actions(back, go);
    }

    private static TextBlock Heading(string text) {
        var head = Ux.Section(text);
        head.Margin = new(0, 12, 0, 4);
        return head;
    }
}
