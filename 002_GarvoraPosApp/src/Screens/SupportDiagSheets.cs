/*
 * Two sheets handle support diagnostics. The consent sheet shows a pending request, with the
 * operator's name, an optional note and a countdown to expiry. It routes sending and declining to
 * the DiagController through its buttons, Enter, Esc and the frame's close action. The self-report
 * sheet lets the customer describe a problem and send it. It moves through three states, form,
 * progress and result, chosen from _sending and _report; each Render clears and rebuilds both the
 * content column and the button bar. Send drives those states from the controller's progress
 * reports and its final report.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.VisualTree;
using Garvora.Core.SupportDiag;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.App.Strings;

namespace Garvora.Pos.App.Screens;

/// <summary>Konsens-Abfrage — die Anfrage muss bestaetigt werden, bevor etwas gesendet wird.
/// `Enter` sendet, `Esc` lehnt ab.</summary>
public sealed class SupportDiagConsentView : UserControl, IPosSheet
{
    /// <summary>
    /// Controller that receives every decision made on this sheet and supplies the current time for
    /// the countdown.
    /// </summary>
    private readonly DiagController _c;
    private readonly Button _send, _decline;
    /// <summary>
    /// Countdown caption; Update refills it, and it stays empty when the request has no expiry
    /// time.
    /// </summary>
    private readonly TextBlock _left = Ux.Caption("");

    public SupportDiagConsentView(DiagController controller, DiagPrompt prompt)
    {
        _c = controller;
        Prompt = prompt;
        var d = prompt.Request;
        var body = new StackPanel();
        body.Children.Add(Ux.Text(PosAppStrings.DiagBody(d.OperatorName, d.WantsBridge ? PosAppStrings.DiagAndBridge : ""), "Garvora.Text.Body", wrap: true).With(m => m.Margin = new(0, 0, 0, 8)));
        // The note paragraph is added only when the request carries a non-empty note.
        if (d.Note is { Length: > 0 } n)
            body.Children.Add(Ux.Muted(PosAppStrings.DiagNote(n)).With(m => m.Margin = new(0, 0, 0, 8)));
        body.Children.Add(_left);
        _decline = Ux.Button(PosAppStrings.DiagDecline, "support_diag_decline", () => _c.DeclineAsync(), ButtonKind.Normal, outline: true);
        _send = Ux.Button(PosAppStrings.DiagSend, "support_diag_accept", () => _c.SendAsync(), ButtonKind.Primary, outline: true).With(m => m.Margin = new(8, 0, 0, 0));
        var bar = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 0,
            Children = { _decline, _send } };
        // The frame's own close action declines the request rather than just closing, so every
        // exit from the sheet reaches the controller.
        Content = PosSheet.Frame(PosAppStrings.DiagTitle, body, () => _c.DeclineAsync(), "support_diag_dialog", bar, null, null, true, false);
        AutomationProperties.SetName(this, PosAppStrings.DiagTitle);
        // Fills the button labels and the countdown from the initial prompt; calling Update again
        // with a new prompt refreshes them in place.
        Update(prompt);
    }

    public DiagPrompt Prompt { get; private set; }

    public void Update(DiagPrompt p)
    {
        Prompt = p;
        _send.Content = p.Sending ? PosAppStrings.DiagSending : PosAppStrings.DiagSend;
        // While a send is in progress both buttons are disabled, so the same request cannot be
        // sent or declined twice through the buttons.
        _send.IsEnabled = _decline.IsEnabled = !p.Sending;
        if (p.Request.ExpiresAt is { } at)
        {
            // Remaining time is clamped at zero and split into minutes and two-digit seconds. For
            // example, 125 seconds left gives "2:05", and an expiry already past gives "0:00".
            var rest = Math.Max(0, (int)(at - _c.Now).TotalSeconds);
            _left.Text = PosAppStrings.DiagExpiresIn($"{rest / 60}:{rest % 60:00}");
        }
        else _left.Text = "";
    }

    public bool OnEnter()
    {
        // Enter sends directly and reports the key as handled.
        _c.SendAsync();
        return true;
    }

    /// <summary>Eine offene Anfrage wartet auf eine Entscheidung — `Esc` lehnt ab.</summary>
    public bool OnBack()
    {
        _c.DeclineAsync();
        return true;
    }

    /// <summary>Kein X: die Anfrage muss abgelehnt oder gesendet werden.</summary>
    public bool CanDismiss => false;
}

/// <summary>Self-Send — der Kunde beschreibt das Problem und schickt es samt Diagnose an den Soporte.
/// Am Ende steht der Erfolg samt Referenz da — oder ein Satz, was nicht geklappt hat.</summary>
public sealed partial class SupportDiagSelfView : UserControl, IPosSheet
{
    /// <summary>
    /// Shell that hosts the sheet; Close asks it to remove this view.
    /// </summary>
    private readonly PosShell _shell;
    private readonly DiagController _c;
    /// <summary>
    /// Fixed at construction; it only decides whether the form text mentions the bridge. The
    /// progress list follows _withBridge instead.
    /// </summary>
    private readonly bool _bridgeKnown;
    private readonly StackPanel _col = new(), _bar = new() { Orientation = Avalonia.Layout.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 0 };
    private readonly TextBox _note;
    private bool _sending;
    private bool _withBridge;
    /// <summary>
    /// Last progress step reached during the current send; RenderProgress compares each listed step
    /// against it.
    /// </summary>
    private DiagSendStep _step;
    private DiagSelfReport? _report;

    internal SupportDiagSelfView(PosShell shell, DiagController controller, bool bridgeKnown)
    {
        _shell = shell;
        _c = controller;
        _bridgeKnown = bridgeKnown;
        _note = Ux.Input("support_diag_self_note", PosAppStrings.DiagSelfWhat, "", maxLength: 200);
        ToolTip.SetTip(_note, PosAppStrings.DiagSelfWhatHint);
        _note.AcceptsReturn = true;
        _note.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        _note.MinHeight = 72;
        Content = PosSheet.Frame(PosAppStrings.DiagSelfAction, _col, Close, "support_diag_self_dialog", _bar, null, null, true, true);
        AutomationProperties.SetName(this, PosAppStrings.DiagSelfAction);
        Render();
    }

    internal DiagSelfReport? Report => _report;

    /// <summary>
    /// Closing is ignored while a send runs, in line with CanDismiss.
    /// </summary>
    private void Close() { if (!_sending) _shell.Close(this); }

    private void Render()
    {
        _col.Children.Clear();
        _bar.Children.Clear();
        // Only the form returns early. After progress and result views are built, the enclosing
        // ScrollViewer is scrolled back to the top once layout has run at Loaded priority, so a
        // long previous view does not leave the new one scrolled down.
        if (_sending)
            RenderProgress();
        else if (_report is { } r)
            RenderResult(r);
        else
        {
            RenderForm();
            return;
        }
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            _col.FindAncestorOfType<ScrollViewer>()?.ScrollToHome();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
    }

    private void RenderForm()
    {
        var body = Ux.Text(PosAppStrings.DiagSelfBody(_bridgeKnown ? PosAppStrings.DiagAndBridge : ""), "Garvora.Text.Body", wrap: true);
        body.Margin = new(0, 0, 0, 12);
        _col.Children.Add(body);
        _col.Children.Add(Ux.Labeled(PosAppStrings.DiagSelfWhat, _note));
        var hint = Ux.Caption(PosAppStrings.DiagSelfWhatHint);
        hint.Margin = new(0, 4, 0, 0);
        _col.Children.Add(hint);
        var cancel = Ux.Button(Garvora.UI.Strings.UiStrings.Cancel, "support_diag_self_cancel", Close, ButtonKind.Normal, outline: true);
        var send = Ux.Button(PosAppStrings.DiagSend, "support_diag_self_send", () => Send(), ButtonKind.Primary, outline: true);
        send.Margin = new(8, 0, 0, 0);
        _bar.Children.Add(cancel);
        _bar.Children.Add(send);
    }

    private void RenderProgress()
    {
        var col = new StackPanel();
        var title = Ux.SheetTitle(PosAppStrings.DiagProgressTitle);
        title.Margin = new(0, 0, 0, 12);
        col.Children.Add(title);
        var steps = new List<(DiagSendStep S, string T, string Id)>
        {
            (DiagSendStep.Request, PosAppStrings.DiagStepRequest, "support_diag_self_step_request"),
            (DiagSendStep.Pos, PosAppStrings.DiagPartPos, "support_diag_self_step_pos"),
        };
        // The bridge row appears only when the controller said at send start that the bridge will
        // be sent.
        if (_withBridge) steps.Add((DiagSendStep.Bridge, PosAppStrings.DiagPartBridge, "support_diag_self_step_bridge"));
        steps.Add((DiagSendStep.Complete, PosAppStrings.DiagStepComplete, "support_diag_self_step_complete"));
        foreach (var (s, t, id) in steps)
        {
            // The marks rely on the ordering of DiagSendStep values. If _step is Pos, Request gets
            // a check mark, Pos gets an arrow and a trailing ellipsis, and the remaining rows are
            // muted circles.
            var mark = s < _step ? "✓" : s == _step ? "➜" : "○";
            var line = s == _step
                ? Ux.Text($"{mark}  {t}…", "Garvora.Text.Body", null, true, true)
                : s < _step
                    ? Ux.Text($"{mark}  {t}", "Garvora.Text.Body", wrap: true)
                    : Ux.Muted($"{mark}  {t}");
            line.Margin = new(0, 2, 0, 2);
            AutomationProperties.SetAutomationId(line, id);
            col.Children.Add(line);
        }
        var hint = Ux.Caption(PosAppStrings.DiagProgressHint);
        hint.Margin = new(0, 12, 0, 0);
        col.Children.Add(hint);
        _col.Children.Add(Ux.Group("support_diag_self_progress", col, PosAppStrings.DiagProgressTitle));
        // During sending the bar holds one button with the sending label whose action does
        // nothing, so no cancel or close is offered.
        _bar.Children.Add(Ux.Button(PosAppStrings.DiagSending, "support_diag_self_send", () => { }, ButtonKind.Primary, outline: false));
    }

    private void RenderResult(DiagSelfReport r)
    {
        var col = new StackPanel();
        var title = Ux.SheetTitle(PosDiagTexts.Title(r.Status));
        // The title colour follows the status: Sent is success, Saved is warning, and any other
        // status, including Failed, uses the danger colour.
        Ux.Res(title, TextBlock.ForegroundProperty, r.Status switch
        {
            DiagSelfStatus.Sent => "Pos.SuccessText",
            DiagSelfStatus.Saved => "Pos.WarningText",
            _ => "Pos.DangerText",
        });
        Ux.Res(title, TextBlock.FontWeightProperty, "Pos.Weight.Bold");
        title.Margin = new(0, 0, 0, 8);
        AutomationProperties.SetAutomationId(title, "support_diag_self_result_title");
        col.Children.Add(title);
        // The explanatory failure sentence is shown only for the Failed status.
        if (r.Status == DiagSelfStatus.Failed)
        {
            var f = Ux.Text(PosDiagTexts.FailureSentence(r), "Garvora.Text.Body", wrap: true);
            f.Margin = new(0, 0, 0, 8);
            AutomationProperties.SetAutomationId(f, "support_diag_self_error");
            col.Children.Add(f);
        }
        // Die Nummer — gross, mit Kopieren für den Anruf an den Soporte.
        if (r.Ref is { } refNo)
        {
            col.Children.Add(Ux.Muted(PosAppStrings.DiagRefLabel));
            var refText = new TextBlock { Text = refNo, FontSize = 32, FontWeight = Avalonia.Media.FontWeight.Bold }.With(m => m.Margin = new(0, 2, 0, 4));
            AutomationProperties.SetAutomationId(refText, "support_diag_self_ref");
            col.Children.Add(refText);
            var hint = Ux.Text(PosAppStrings.DiagSelfSentHint, "Garvora.Text.Body", wrap: true);
            hint.Margin = new(0, 0, 0, 8);
            col.Children.Add(hint);
        }
        // The POS and bridge lines and the destination caption are always shown. The code caption
        // appears only when PosDiagTexts.Code returns text.
        var pos = Ux.Text(PosDiagTexts.PosLine(r), "Garvora.Text.Body", wrap: true);
        AutomationProperties.SetAutomationId(pos, "support_diag_self_part_pos");
        col.Children.Add(pos);
        var bridge = Ux.Text(PosDiagTexts.BridgeLine(r), "Garvora.Text.Body", wrap: true);
        AutomationProperties.SetAutomationId(bridge, "support_diag_self_part_bridge");
        col.Children.Add(bridge);
        var where = Ux.Caption(PosDiagTexts.Destination(r));
        where.Margin = new(0, 8, 0, 0);
        AutomationProperties.SetAutomationId(where, "support_diag_self_where");
        col.Children.Add(where);
        if (PosDiagTexts.Code(r) is { } note)
        {
            var n = Ux.Caption(note);
            AutomationProperties.SetAutomationId(n, "support_diag_self_code");
            col.Children.Add(n);
        }
        _col.Children.Add(Ux.Group("support_diag_self_result", col, PosDiagTexts.Title(r.Status)));
        // The copy button is offered only when there is a reference number. If the view is not
        // attached to a top level, there is no clipboard and nothing is copied.
        if (r.Ref is { } copyRef)
            _bar.Children.Add(Ux.Button(PosAppStrings.DiagSelfCopy, "support_diag_self_copy", async () =>
            {
                try
                {
                    var clip = (Avalonia.Controls.TopLevel.GetTopLevel(this))?.Clipboard;
                    if (clip != null) await clip.SetTextAsync(copyRef);
                }
                catch (Exception) { }
            }, ButtonKind.Normal, outline: true));
        // A failed report gets Close plus a primary Retry that calls Send again. Every other
        // status gets only a primary Close.
        if (r.Status == DiagSelfStatus.Failed)
        {
            var close = Ux.Button(Garvora.UI.Strings.UiStrings.Close, "support_diag_self_close", Close, ButtonKind.Normal, outline: true);
            close.Margin = new(8, 0, 0, 0);
            _bar.Children.Add(close);
            var retry = Ux.Button(PosAppStrings.DiagRetry, "support_diag_self_retry", () => Send(), ButtonKind.Primary, outline: true);
            retry.Margin = new(8, 0, 0, 0);
            _bar.Children.Add(retry);
        }
        else
        {
            var close = Ux.Button(Garvora.UI.Strings.UiStrings.Close, "support_diag_self_close", Close, ButtonKind.Primary, outline: true);
            close.Margin = new(8, 0, 0, 0);
            _bar.Children.Add(close);
        }
    }

    private async void Send()
    {
        // Guards against re-entry, since both the form's send button and Retry call this method.
        if (_sending) return;
        _sending = true;
        // Clearing the old report and resetting the step makes the next Render show progress from
        // the first step.
        _report = null;
        _step = DiagSendStep.Request;
        // Read once per send, so the list of progress rows stays the same for the whole run.
        _withBridge = _c.WillSendBridge;
        // Die Notiz einfrieren: was der Kunde getippt hat, ist was gesendet wird.
        var note = _note.Text;
        // Progress callbacks are dropped once sending has ended or when they would move backwards,
        // so a late or out-of-order report cannot rewind the list or replace the result view.
        void Step(DiagSendStep s)
        {
            if (!_sending || s < _step) return;
            _step = s;
            Render();
        }

        // Progress<T> calls Step on the synchronization context captured here, which lets the
        // controller report steps while Step touches UI controls.
        var progress = new Progress<DiagSendStep>(Step);
        Render();
        DiagSelfReport? result;
        try
        {
            result = await _c.SendSelfReportAsync(note, progress);
        }
        catch (Exception)
        {
            result = null;
        }
        // Sending is cleared before the report is stored, so the following Render shows the result
        // and Step ignores any later progress.
        _sending = false;
        // A thrown exception or a null result both become a Failed report with the code "error",
        // so the result view always has a report to show.
        _report = result ?? new DiagSelfReport { Status = DiagSelfStatus.Failed, FailureCode = "error", At = DateTimeOffset.Now };
        Render();
    }

    /// <summary>
    /// Enter is not handled here, so in the multi-line note Return still adds a line.
    /// </summary>
    public bool OnEnter() => false;

    /// <summary>Waehrend des Sendens nicht schliessbar.</summary>
    public bool CanDismiss => !_sending;

    public static void Open(PosShell shell) =>
        shell.Open(new SupportDiagSelfView(shell), "support-diag-self", SheetPlacement.Center, width: 520);
}
