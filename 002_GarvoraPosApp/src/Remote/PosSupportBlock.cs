using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.RemoteSession;
using Garvora.RemoteSession.Coordinator;
using Garvora.UI.Controls;
using Garvora.UI.Strings;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Garvora.Pos.App.Remote;

/// <summary>
/// Support panel: shows the station's support code and the current session state, and puts up one
/// accept/decline dialog per incoming request. Start and Stop bracket the live updates.
/// </summary>
public sealed class PosSupportBlock : UserControl
{
    private readonly RemoteSupport _remote;
    private readonly StackPanel _col = new() { Spacing = 8 };
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private TextBlock? _countdown;
    private Func<string>? _countdownText;
    private bool _extendShown;
    private IDisposable? _watch;
    /// <summary>
    /// Dialogs closed by code rather than by staff. Their result must never become an Accept or
    /// Decline.
    /// </summary>
    private readonly HashSet<GarvoraDialog> _dismissed = new();
    private GarvoraDialog? _dialog;
    private IncomingRequest? _dialogFor;
    private TextBlock? _dialogLeft;

    public PosSupportBlock(RemoteSupport remote)
    {
        _remote = remote;
        AutomationProperties.SetAutomationId(this, "remote-support-block");
        AutomationProperties.SetName(this, RemoteSupportStrings.SupportTitle);
        var b = new Border { Child = _col, Padding = new(14, 12) };
        Ux.Res(b, Border.BackgroundProperty, "Pos.BgSurfaceAlt");
        Ux.Res(b, Border.BorderBrushProperty, "Pos.Border");
        Ux.Res(b, Border.BorderThicknessProperty, "Pos.BorderThickness");
        Ux.Res(b, Border.CornerRadiusProperty, "Pos.RadiusMd");
        Content = b;
        _tick.Tick += (_, _) => OnTick();
        Render();
    }

    public void Start()
    {
        // A non-null watch means the panel is already started, so a second Start is a no-op.
        if (_watch is not null) return;
        _remote.Changed += OnChanged;
        _watch = _remote.WatchRequests();
        _remote.RefreshCode();
        _tick.Start();
        Render();
        SyncDialog();
    }

    public void Stop()
    {
        if (_watch is null) return;
        _watch.Dispose();
        _watch = null;
        _remote.Changed -= OnChanged;
        _tick.Stop();
        // Closes through the dismissed path, so stopping never sends a Decline for an open
        // request.
        CloseDialog();
    }

    private void OnChanged()
    { Render(); SyncDialog(); }

    private void OnTick()
    {
        if (_countdown is not null && _countdownText is not null)
            _countdown.Text = _countdownText();
        if (_dialogLeft is not null && _dialogFor is not null)
            _dialogLeft.Text = RemoteSupportStrings.RequestLeft(RemoteSupportTexts.Mmss(_dialogFor.ExpiresAt - RemoteSupportTexts.Now()));
        // Extend visibility depends on the clock as well as on state changes, so a re-render is
        // triggered only when it flips.
        if (_remote.State is RemoteUiState.Hosting hosting && ExtendVisible(hosting) != _extendShown)
            Render();
    }

    private static bool ExtendVisible(RemoteUiState.Hosting h)
        => RemoteSupportTexts.ShowExtend(h, RemoteSupportTexts.Now());

    private void Render()
    {
        // Every render rebuilds the whole panel. The countdown references are cleared so that
        // ticks never write into a detached TextBlock. Only the hosting branch sets them again.
        _col.Children.Clear();
        _countdown = null;
        _countdownText = null;
        _extendShown = false;
        _col.Children.Add(Ux.Section(RemoteSupportStrings.SupportTitle));
        var code = Ux.Text(_remote.SupportCode ?? "—", "Garvora.Text.Body", null, true, false).TestId("remote-support-code");
        code.FontFamily = new FontFamily("monospace");
        code.VerticalAlignment = VerticalAlignment.Center;
        var label = Ux.Text(RemoteSupportStrings.SupportCodeLabel, "Garvora.Text.Body", null, false, false);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = new(0, 0, 8, 0);
        _col.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { label, code } });
        switch (_remote.State)
        {
            case RemoteUiState.Starting:
                _col.Children.Add(Status(RemoteSupportStrings.SupportStarting));
                break;
            case RemoteUiState.Offering o:
                Countdown(() => RemoteSupportStrings.SupportWaiting(RemoteSupportTexts.Mmss(o.ExpiresAt - RemoteSupportTexts.Now())), true);
                _col.Children.Add(Left(Ux.Button(RemoteSupportStrings.SupportCancel, Ux.Id("remote-support-cancel"), _remote.Cancel, ButtonKind.Normal, true)));
                break;
            case RemoteUiState.Hosting h:
                _col.Children.Add(Status(RemoteSupportStrings.SupportActive(RemoteSupportTexts.OperatorLabel(h))));
                _col.Children.Add(Ux.Muted(RemoteSupportTexts.Scope(h.Scope)));
                // The countdown appears only when an expiry is set. An ExpiresAt of zero or less
                // shows none.
                if (h.ExpiresAt > 0) Countdown(() => RemoteSupportStrings.SupportLeft(RemoteSupportTexts.Mmss(h.ExpiresAt - RemoteSupportTexts.Now())), false);
                var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                actions.Children.Add(Ux.Button(RemoteSupportStrings.SupportCancel, Ux.Id("remote-support-cancel"), _remote.Cancel, ButtonKind.Danger, true));
                if (ExtendVisible(h))
                {
                    _extendShown = true;
                    // Disabled while an extension is already pending, so a second request can't be
                    // sent.
                    actions.Children.Add(Ux.Button(RemoteSupportStrings.SupportExtend, Ux.Id("remote-support-extend"), _remote.Extend, ButtonKind.Normal, !h.Extending));
                }
                _col.Children.Add(actions);
                break;
            case RemoteUiState.Ended e:
                _col.Children.Add(Status(RemoteSupportTexts.EndText(e.Reason)));
                _col.Children.Add(Left(Ux.Button(RemoteSupportStrings.SupportOk, null, _remote.Dismiss, ButtonKind.Quiet, true)));
                break;
            case RemoteUiState.Failed f:
                var fail = Status(RemoteSupportTexts.FailText(f.Code));
                Ux.Res(fail, TextBlock.ForegroundProperty, "Pos.DangerText");
                _col.Children.Add(fail);
                _col.Children.Add(Left(Ux.Button(RemoteSupportStrings.SupportOk, null, _remote.Dismiss, ButtonKind.Quiet, true)));
                break;
            default:
                _col.Children.Add(Ux.Muted(RemoteSupportStrings.SupportHint));
                _col.Children.Add(Left(Ux.Button(RemoteSupportStrings.SupportAllow, Ux.Id("remote-support-allow"), _remote.Allow, ButtonKind.Primary, true)));
                break;
        }
    }

    private static TextBlock Status(string text)
        => Ux.Text(text, "Garvora.Text.Body", null, false, true).TestId("remote-support-status");

    private static Button Left(Button b)
    {
        b.HorizontalAlignment = HorizontalAlignment.Left;
        return b;
    }

    /// <summary>
    /// Keeps the text factory so OnTick can recompute the text each second. Only one countdown is
    /// tracked per render, and the last call wins.
    /// </summary>
    private void Countdown(Func<string> text, bool status)
    {
        var t = status ? Status(text()) : Ux.Muted(text());
        _countdown = t;
        _countdownText = text;
        _col.Children.Add(t);
    }

    private void SyncDialog()
    {
        // Once stopped, the request counts as absent, so any open dialog closes.
        var req = _watch is null ? null : _remote.Incoming;
        // A dialog belongs to one Id and Rev. If the request is replaced, revised or gone, the old
        // dialog closes, and the check below can then open a new one.
        if (_dialogFor is not null && (req is null || req.Id != _dialogFor.Id || req.Rev != _dialogFor.Rev))
            CloseDialog();
        if (req is null || _dialog is not null) return;
        // Runs without being awaited. The outcome is handled inside ShowRequestAsync.
        _ = ShowRequestAsync(req);
    }

    private async Task ShowRequestAsync(IncomingRequest req)
    {
        var left = Ux.Muted(RemoteSupportStrings.RequestLeft(RemoteSupportTexts.Mmss(req.ExpiresAt - RemoteSupportTexts.Now())));
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(GarvoraDialogs.Message(req.Self ? RemoteSupportStrings.RequestTextSelf : RemoteSupportStrings.RequestText(RemoteSupportTexts.RequesterLabel(req))));
        panel.Children.Add(Ux.Muted(RemoteSupportTexts.Scope(req.Scope)));
        panel.Children.Add(left);
        var dialog = new GarvoraDialog
        {
            Title = RemoteSupportStrings.RequestTitle,
            Content = panel,
            PrimaryText = RemoteSupportStrings.RequestAccept,
            SecondaryText = RemoteSupportStrings.RequestDecline,
            CloseOnBackdrop = false,
            PrimaryTestId = Ux.Id("remote-support-request-accept"),
            SecondaryTestId = Ux.Id("remote-support-request-decline"),
        }.TestId("remote-support-request");
        // Fields are set before awaiting so that a SyncDialog running while the dialog is up sees
        // it as open.
        _dialog = dialog;
        _dialogFor = req;
        _dialogLeft = left;
        bool result;
        try { result = await GarvoraDialogs.ShowAsync(this, dialog); }
        catch (InvalidOperationException) { result = false; _dismissed.Add(dialog); }
        // Also removes the entry, which keeps the set from growing.
        var dismissed = _dismissed.Remove(dialog);
        // CloseDialog plus SyncDialog may already have opened a newer dialog. Clearing the fields
        // unconditionally would orphan it.
        if (ReferenceEquals(_dialog, dialog)) { _dialog = null; _dialogFor = null; _dialogLeft = null; }
        if (dismissed) return;
        // Backdrop closing is off, so false comes from the decline button or another close by
        // staff.
        if (result) _remote.Accept(req); else _remote.Decline(req);
    }

    private void CloseDialog()
    {
        // The dialog is marked dismissed and the fields are cleared before RequestClose. This way
        // the awaiting continuation skips Accept/Decline, and a following SyncDialog can open the
        // next dialog.
        var victim = _dialog;
        if (victim is null) return;
        _dismissed.Add(victim);
        _dialog = null;
        _dialogFor = null;
        _dialogLeft = null;
        victim.RequestClose(false);
    }
}
