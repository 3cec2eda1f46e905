/*
 * Shows the current phase of a remote approval flow as a small widget tree, and rebuilds the whole
 * body each time the flow raises Changed. Those rebuilds are posted to the UI thread and are
 * ignored once Detach has run. While the flow is waiting, a one-second timer refreshes a countdown
 * line computed from the request's expiry. Every rebuild stops that timer and only the waiting
 * phase starts it again. Each button calls straight into the flow, so the panel keeps no approval
 * state beyond the countdown label reference.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The remote-approval affordance that lives INSIDE the screen that needs it:
/// ask an administrator, wait for the answer, show the outcome.
/// </summary>
public sealed class RemoteApprovalPanel : UserControl
{
    private readonly RemoteApprovalFlow _flow;
    private readonly RemoteApprovalTexts _t;
    private readonly StackPanel _body;
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Countdown caption. It is non-null only while the Waiting layout is on screen, so UpdateLeft
    /// does nothing in any other phase.
    /// </summary>
    private TextBlock? _left;
    /// <summary>
    /// Starts true and is cleared by Detach, so a render posted before unsubscribing does nothing
    /// when it finally runs.
    /// </summary>
    private bool _attached = true;

    public RemoteApprovalPanel(RemoteApprovalFlow flow, RemoteApprovalTexts texts)
    {
        _flow = flow;
        _t = texts;
        _body = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        Content = _body;
        IsTabStop = false;
        Focusable = false;
        // This subscription is removed only in Detach, and until then the flow's event holds a
        // reference to this panel.
        _flow.Changed += OnChanged;
        // The timer is created stopped and only the Waiting branch of Render starts it.
        _tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _tick.Tick += (_, _) => UpdateLeft();
        // The first render shows whatever phase the flow is already in at construction.
        Render();
    }

    /// First thing the dialog does when it closes, so the subscription never
    /// outlives the flow's owner.
    public void Detach()
    {
        // The flag is cleared first so that any render already queued on the dispatcher is
        // dropped.
        _attached = false;
        _flow.Changed -= OnChanged;
        _tick.Stop();
    }

    /// <summary>
    /// The phase argument is ignored and Render reads _flow.Current when it runs, so a late post
    /// still draws the latest phase.
    /// </summary>
    private void OnChanged(RemoteApprovalFlow.Phase _) =>
        Dispatcher.UIThread.Post(() => { if (_attached) Render(); });

    private void UpdateLeft()
    {
        if (_left is null) return;
        // This guards a tick that arrives after the flow has left Waiting but before a rebuild has
        // stopped the timer.
        if (_flow.Current is not RemoteApprovalFlow.Phase.Waiting w) return;
        var left = RemoteApprovalFlow.LeftLabel(w.Request.ExpiresAt, DateTimeOffset.UtcNow);
        // The {time} placeholder in the ExpiresIn template is swapped for the label. A null label
        // leaves the previous text in place.
        if (left is not null) _left.Text = _t.ExpiresIn.Replace("{time}", left);
    }

    private void Render()
    {
        // Each render starts from nothing, and dropping _left and stopping the timer here keeps a
        // stale countdown from updating.
        _body.Children.Clear();
        _left = null;
        _tick.Stop();
        // Nada hasta que el lado remoto está listo: el botón no existe, no se
        // desactiva.
        if (!_flow.Ready && _flow.Current is RemoteApprovalFlow.Phase.Idle) return;
        // The divider heads every phase that renders anything.
        _body.Children.Add(Ux.Divider());
        switch (_flow.Current)
        {
            case RemoteApprovalFlow.Phase.Idle:
            {
                var stack = new StackPanel();
                var hint = Ux.Caption(_t.AskAdminHint);
                hint.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(hint);
                // The input is prefilled from _flow.Note and every edit goes back through SetNote,
                // so the typed note survives rebuilds.
                var note = Ux.Input(Ux.Id("pos-remote-approval-note"), _t.NoteLabel, _flow.Note, false);
                note.TextChanged += (_, _) => _flow.SetNote(note.Text ?? "");
                stack.Children.Add(Ux.Labeled(_t.NoteLabel, note));
                stack.Children.Add(Ux.Wide(Ux.Button("📞 " + _t.AskAdmin, Ux.Id("pos-remote-approval-ask"),
                    () => _flow.SendAsync(), ButtonKind.Tonal), 0));
                _body.Children.Add(Ux.Group("pos-remote-approval", stack, _t.AskAdmin));
                break;
            }
            case RemoteApprovalFlow.Phase.Sending:
            case RemoteApprovalFlow.Phase.Applying:
            {
                // Sending and Applying share one layout. Applying names the decider through
                // Person, while Sending shows the Send label with an ellipsis.
                var busy = _flow.Current is RemoteApprovalFlow.Phase.Applying ap
                    ? _t.ApprovedApplying.Replace("{name}", _t.Person(ap.Request.DecidedBy))
                    : _t.Send + "…";
                _body.Children.Add(Ux.Group("pos-remote-approval-busy",
                    Ux.Text(busy, "Garvora.Text.Body"), busy));
                break;
            }
            case RemoteApprovalFlow.Phase.Waiting wa:
            {
                var stack = new StackPanel();
                stack.Children.Add(Ux.Text(_t.WaitingTitle, "Garvora.Text.Body", strong: true));
                var hint = Ux.Caption(_t.WaitingHint);
                hint.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(hint);
                // The caption starts empty and is filled at once by UpdateLeft, so the countdown
                // is visible before the first tick a second later.
                _left = Ux.Caption("");
                stack.Children.Add(_left);
                UpdateLeft();
                if (wa.Unsaved) stack.Children.Add(Ux.Caption(_t.UnsavedNote));
                stack.Children.Add(Ux.Wide(Ux.Button(_t.CancelRequest,
                    Ux.Id("pos-remote-approval-cancel"), _flow.Cancel, ButtonKind.Quiet), 0));
                _body.Children.Add(Ux.Group("pos-remote-approval-waiting", stack, _t.WaitingTitle));
                // The timer starts only after _left is in place, which UpdateLeft needs in order
                // to have something to write to.
                _tick.Start();
                break;
            }
            case RemoteApprovalFlow.Phase.ApplyFailed:
            {
                // Aprobado pero el reflejo local no entró: se reintenta aplicar,
                // no se pide otro código.
                var stack = new StackPanel();
                // Here the error line is kept to one line, unlike the wrapped outcome line in
                // Final.
                stack.Children.Add(MoneyUx.ToneLine(_t.ErrorGeneric, BannerTone.Error, "Pos.Text.Caption").With(l => l.TextWrapping = TextWrapping.NoWrap));
                stack.Children.Add(Ux.Row(
                    Ux.Button(_t.Retry, Ux.Id("pos-remote-approval-apply-retry"),
                        () => _flow.RetryApplyAsync(), ButtonKind.Tonal),
                    Ux.Button(_t.Close, Ux.Id("pos-remote-approval-close"),
                        _flow.Cancel, ButtonKind.Quiet)));
                _body.Children.Add(Ux.Group("pos-remote-approval-apply-failed", stack, _t.ErrorGeneric));
                break;
            }
            // IsError picks the error or success tone, the detail caption is optional, Ask again
            // appears only when CanRetry is set, and Close always calls Cancel.
            case RemoteApprovalFlow.Phase.Final f:
            {
                var stack = new StackPanel();
                var line = _t.FinalText(f);
                var st = MoneyUx.ToneLine(line, f.IsError ? BannerTone.Error : BannerTone.Success, "Pos.Text.Caption");
                st.TextWrapping = TextWrapping.Wrap;
                stack.Children.Add(st);
                var detail = _t.FinalDetail(f);
                if (detail is not null)
                    stack.Children.Add(Ux.Caption(detail));
                // Actions sit in a horizontal row with a 6-unit top margin to separate them from
                // the text above.
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                if (f.CanRetry)
                    actions.Children.Add(Ux.Button(_t.AskAgain, Ux.Id("pos-remote-approval-again"), () => _flow.Again(), ButtonKind.Tonal));
                actions.Children.Add(Ux.Button(_t.Close, Ux.Id("pos-remote-approval-close"), _flow.Cancel, ButtonKind.Quiet));
                stack.Children.Add(actions);
                _body.Children.Add(Ux.Group("pos-remote-approval-final", stack, line));
                break;
            }
        }
    }
}
