/*
 * Shows a right-hand time-clock sheet that mirrors the state of a PosTimeClockFlow and sends the
 * employee's taps back to it. Open builds the view, opens it in the shell and only then starts the
 * flow. From then on every Changed event is posted to the UI thread and rebuilds the whole body
 * and footer from the flow's current Ui snapshot. The PIN step uses the same body and swaps out
 * the row list and footer. Closing unsubscribes, clears the PIN box and closes the flow, so the
 * flow must not be reused by this view afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Orders.Shift;
using Garvora.Pos.App.Ui;
using Garvora.Pos.TimeClock;

namespace Garvora.Pos.App.Screens {
/// <summary>Der Stempel-Bogen: Rechts-Sheet über der Schichtübersicht. Bleibt offen, bis der Mitarbeiter
/// <c>Fertig</c> oder Schließen drückt. Der PIN-Schritt ist derselbe Bogen.
///
/// Offline / nur-Anzeige: „Offline"-Hinweis, Aktionen deaktiviert. Optik:
/// <c>pos-time-clock-sheet</c> (+ -close/-list/-row).</summary>
public sealed class TimeClockView : UserControl, IPosSheet{
    private readonly PosTimeClockFlow _flow;
    private readonly PosTimeClockTexts _t;
    private readonly bool _lead;
    private readonly PosShell _shell;
    private readonly StackPanel _body = new();
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// One PIN TextBox lives for the whole sheet and is moved into each rebuilt body, so typed
    /// digits survive a refresh.
    /// </summary>
    private readonly TextBox _pin;
    /// <summary>
    /// Tells RenderPin when the PIN target has changed, so the box is cleared only for a new
    /// person.
    /// </summary>
    private string? _pinFor;            // welcher Staffel-sub den Zugriff gerade erfragt
    /// <summary>
    /// Set on every row tap, because the leave-anyway button needs the row whose clock-out raised
    /// OpenChecks.
    /// </summary>
    private ClockRow? _lastRow;  // für den „trotzdem abmelden"-Pfad nach OpenChecks
    /// <summary>
    /// Guards refreshes that were posted before OnClosed but run after it.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// The constructor subscribes and renders the current state before OpenAsync runs, so the first
    /// change from the flow is not missed.
    /// </summary>
    private TimeClockView(PosShell shell, PosTimeClockFlow flow, PosTimeClockTexts t, PosClockRoute route, bool lead){
        _shell = shell; _flow = flow; _t = t; _lead = lead;
        _pin = Ux.Input(Ux.Id("pos-time-clock-pin"), t.Pin, "", false, false, 8);
        _pin.PasswordChar = '•'; _pin.PlaceholderText = null;
        var title = route == PosClockRoute.Self ? t.TitleSelf : t.TitleHall;
        Content = PosSheet.Frame(title, _body, Dismiss, "pos-time-clock-sheet", _footer, "pos-time-clock-close");
        _flow.Changed += OnChanged;
        Refresh(_flow.Ui);
    }
    /// <summary>Der Bogen öffnen und den Besuch starten.</summary>
    public static void Open(PosShell shell, PosTimeClockFlow flow, PosTimeClockTexts t, PosClockRoute route, bool lead){
        var view = new TimeClockView(shell, flow, t, route, lead);
        shell.Open(view, "time-clock", SheetPlacement.Right, 520);
        flow.OpenAsync(route);
    }
    /// <summary>
    /// While any row has a request in flight, the sheet cannot be dismissed and its Close buttons
    /// are disabled.
    /// </summary>
    public bool CanDismiss => _flow.Ui.BusySub is null;
    // Enter im laufenden PIN-Schritt bestätigt; in den Stempel-Reihen tut Enter nichts.
    public bool OnEnter() { if (_flow.Ui.PinFor is not null) Submit(); return true; }
    public bool OnBack() { if (_flow.Ui.PinFor is null) return false; _flow.CancelPin(); return true; } // erst den PIN-Schritt abbrechen
    /// <summary>
    /// Clears the PIN text so no digits remain in the control after the sheet is gone.
    /// </summary>
    public void OnClosed(){ _closed = true; _flow.Changed -= OnChanged; _pin.Text = ""; _flow.Close(); }
    void Dismiss() { if (CanDismiss) _shell.Close(this); }
    /// <summary>
    /// Changed may fire from the flow's async work, so the rebuild is marshalled to the UI thread.
    /// </summary>
    void OnChanged() => Dispatcher.UIThread.Post(() => { if (!_closed) Refresh(_flow.Ui); });
    /// <summary>
    /// The box is emptied before the PIN is handed to the flow, so a failed attempt starts from an
    /// empty field.
    /// </summary>
    void Submit(){ var pin = _pin.Text ?? ""; _pin.Text = ""; _flow.SubmitPinAsync(pin); }

    /// <summary>
    /// Rebuilds from scratch in a fixed order: hints, offline banner, done banners, and then either
    /// the PIN step or the error, load status and bucketed rows.
    /// </summary>
    void Refresh(TimeClockUi st){
        var self = st.Route == PosClockRoute.Self;
        _body.Children.Clear();
        _body.Children.Add(Ux.Caption(self ? _t.HintSelf : _lead ? _t.HintHallLead : _t.HintHall));
        var note = Ux.Caption(_t.NotCashShift);
        note.Margin = new Thickness(0, 2, 0, 10);
        _body.Children.Add(note);
        if (st.Offline) _body.Children.Add(Spaced(Ux.Banner(_t.Offline, BannerTone.Warning, "pos-time-clock-offline")));
        if (st.Done is { } done){
            _body.Children.Add(Spaced(Ux.Banner(_t.DoneText(done.Item1, done.Item2), BannerTone.Success, "pos-time-clock-done")));
            if (st.DoneReview is { } review) _body.Children.Add(Spaced(Ux.Banner(review == "pending" ? _t.ReviewPending : _t.ReviewNoted, BannerTone.Info, "pos-time-clock-review")));
        }
        // In the PIN step the list and the close footer are skipped, and RenderPin supplies its
        // own footer. Otherwise _pinFor is reset so the next PIN request starts with an empty box.
        if (st.PinFor is { } who){ RenderPin(st, who); return; }
        _pinFor = null;
        if (st.Error is { } error){
            // The employee's name is prefixed only on the hall route. On the self route the only
            // possible person is the user.
            var msg = st.ErrorName is { } name && !self ? name + ": " + _t.ErrorText(error) : _t.ErrorText(error);
            _body.Children.Add(Spaced(Ux.Banner(msg, BannerTone.Error, "pos-time-clock-error")));
            // The override button appears only if OpenChecks allows confirming and a row was
            // tapped in this sheet.
            if (error is ClockError.OpenChecks oc && oc.CanConfirm && _lastRow is { } row)
                _body.Children.Add(Spaced(Ux.Button(_t.LeaveAnyway, Ux.Id("pos-time-clock-leave-anyway"), () => _flow.ConfirmOutAsync(row), ButtonKind.Danger, st.BusySub is null)));
        }
        // The loading placeholder shows only when there are no rows yet, so a reload keeps the
        // existing list visible. The empty message needs online, not loading and no load failure.
        if (st.Loading && st.Rows.Count == 0) _body.Children.Add(Ux.Group("pos-time-clock-loading", Ux.Caption(_t.Loading), _t.Loading));
        else if (st.LoadFailed){
            _body.Children.Add(Spaced(Ux.Banner(_t.LoadFailed, BannerTone.Error, "pos-time-clock-load-failed")));
            _body.Children.Add(Spaced(Ux.Button(_t.Retry, Ux.Id("pos-time-clock-retry"), () => _flow.RefreshAsync(), ButtonKind.Normal, true)));
        } else if (!st.Offline && !st.Loading && st.Rows.Count == 0) _body.Children.Add(Ux.Group("pos-time-clock-empty", Ux.Muted(_t.Empty), _t.Empty));
        var rows = new StackPanel();
        foreach (var bucket in PosTimeClock.BucketOrder){
            var inBucket = st.Rows.Where(r => r.Bucket == bucket).ToList();
            if (inBucket.Count == 0) continue;
            // Hall headers add a count, e.g. three on-shift rows give "label · 3". Self headers
            // show just the label.
            var head = Ux.Section(self ? _t.BucketLabel(bucket) : $"{_t.BucketLabel(bucket)} · {inBucket.Count}");
            head.Margin = new Thickness(0, 10, 0, 4);
            rows.Children.Add(head);
            foreach (var r in inBucket) rows.Children.Add(RowView(r, st, self));
        }
        _body.Children.Add(Ux.Group("pos-time-clock-list", rows, null));
        _footer.Content = PosSheet.Actions(new Control[] { Ux.Button(_t.Close, Ux.Id("pos-time-clock-done-close"), Dismiss, ButtonKind.Quiet, st.BusySub is null) });
    }

    Control RowView(ClockRow r, TimeClockUi st, bool self){
        var copy = Ux.Column(0, Ux.Text(r.Name, "Garvora.Text.Body", null, true, true));
        if (Detail(r, st.Zone) is { } detail) copy.Children.Add(Ux.Caption(detail));
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Only the row being processed shows "…" on its buttons. Yet any busy row, or being
        // offline, disables every button in every row.
        var busy = st.BusySub == r.Sub;
        foreach (var a in r.Actions){
            var btn = Ux.Button(busy ? "…" : _t.ActionLabel(a, self), Ux.Id(ActionId(a)),
                                () => { _lastRow = r; _flow.TapAsync(r, a); },
                                a is ClockAction.In or ClockAction.BreakEnd ? ButtonKind.Primary : ButtonKind.Normal,
                                !st.Offline && st.BusySub is null);
            btn.Margin = new Thickness(6, 0, 0, 0);
            buttons.Children.Add(btn);
        }
        var row = Ux.Split(copy, buttons);
        row.Margin = new Thickness(0, 4, 0, 4);
        return Ux.Group("pos-time-clock-row", row, r.Name);
    }

    /// <summary>
    /// Arm order matters. A Done row with Since and a parseable ActualEnd shows a range such as
    /// "08:00–16:30". A Done row missing either falls through to the "since" arm. Open rows add day
    /// and month via "dd.MM HH:mm". A null result means the row shows its name only.
    /// </summary>
    string? Detail(ClockRow r, TimeZoneInfo zone) => r.Bucket switch{
        ClockBucket.OnBreak when r.BreakSince is { } bs => PosTimeClockTexts.Fill(_t.Since, "time", ShiftLogic.ClockTime(bs, zone)),
        ClockBucket.Done when r.Since is { } si && r.Shift?.ActualEnd is { } end && DateTimeOffset.TryParse(end, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var en) =>
            ShiftLogic.ClockTime(si, zone) + "–" + ShiftLogic.ClockTime(en, zone),
        ClockBucket.OnShift or ClockBucket.Open or ClockBucket.Done when r.Since is { } s => PosTimeClockTexts.Fill(_t.Since, "time", r.Bucket == ClockBucket.Open ? ShiftLogic.InZone(s, zone).ToString("dd.MM HH:mm", System.Globalization.CultureInfo.InvariantCulture) : ShiftLogic.ClockTime(s, zone)),
        ClockBucket.Planned when r.Shift is { PlannedStart: { } ps, PlannedEnd: { } pe } => PosTimeClockTexts.Fill(PosTimeClockTexts.Fill(_t.Planned, "from", HhMm(ps, zone)), "to", HhMm(pe, zone)),
        _ => null,
    };

    /// <summary>Geplante Zeiten: ein Zeitpunkt wird als Uhrzeit in der Zone gezeigt, kurze Werte (bis 5 Zeichen) bleiben, wie sie sind.</summary>
    static string HhMm(string raw, TimeZoneInfo zone)
        => raw.Length > 5 && DateTimeOffset.TryParse(raw, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var at)
            ? ShiftLogic.ClockTime(at, zone) : raw;

    /// <summary>
    /// Every action other than In, Out and BreakStart maps to the break-end id.
    /// </summary>
    static string ActionId(ClockAction a) => a switch{
        ClockAction.In => "pos-time-clock-in",
        ClockAction.Out => "pos-time-clock-out",
        ClockAction.BreakStart => "pos-time-clock-break-start",
        _ => "pos-time-clock-break-end",
    };

    /// <summary>Der PIN-Schritt als zweite Form desselben Bogens: bestätigt erst.</summary>
    void RenderPin(TimeClockUi st, ClockRow who){
        // Clearing only on a change of person keeps one employee's digits from appearing for the
        // next.
        if (_pinFor != who.Sub){ _pinFor = who.Sub; _pin.Text = ""; }
        _body.Children.Add(Ux.Section(PosTimeClockTexts.Fill(_t.PinTitle, "name", who.Name)));
        _body.Children.Add(Ux.Caption(PosTimeClockTexts.Fill(_t.PinHint, "name", who.Name)));
        // The shared box still hangs in the previous, now discarded, labeled panel and must be
        // detached before it can be added again.
        if (_pin.Parent is Panel pinHost) pinHost.Children.Remove(_pin);
        _pin.IsEnabled = st.BusySub is null;
        _body.Children.Add(Ux.Labeled(_t.Pin, _pin));
        if (st.Error is { } err) _body.Children.Add(Spaced(Ux.Banner(_t.ErrorText(err), BannerTone.Error, "pos-time-clock-pin-error")));
        // Focus is posted at Input priority so that it runs after the rebuilt body is attached.
        Dispatcher.UIThread.Post(() => _pin.Focus(), DispatcherPriority.Input);
        var busy = st.BusySub is not null;
        _footer.Content = PosSheet.Actions(new Control[]{
            Ux.Button(_t.Cancel, Ux.Id("pos-time-clock-pin-cancel"), _flow.CancelPin, ButtonKind.Quiet, !busy),
            Ux.Button(busy ? "…" : _t.Confirm, Ux.Id("pos-time-clock-pin-confirm"), Submit, ButtonKind.Primary, !busy),
        });
    }

    /// <summary>
    /// Sets the margin on the given control itself and returns that same instance, so it can be
    /// used inline in Add calls.
    /// </summary>
    static Control Spaced(Control e) { e.Margin = new Thickness(0, 4, 0, 4); return e; }

    /// <summary>
    /// Moves focus to the shared PIN box right away, without the posted delay that RenderPin uses.
    /// </summary>
    void FocusPin() => _pin.Focus();
}
}
