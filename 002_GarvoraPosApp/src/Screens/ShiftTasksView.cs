/*
 * Shows a right-hand sheet listing the current day's shift tasks and lets staff mark each one done
 * or reopen it through the flow. Open builds the view, places it in the shell and starts a load
 * for the location without awaiting it. The view subscribes to the flow's Changed event and
 * rebuilds its body and footer from the flow's current Ui state on every change. OnClosed
 * unsubscribes and sets a flag, so refreshes that were already posted do nothing after close. A
 * task's toggle button is disabled while any toggle is running, while the data is stale, or when
 * the task has no Id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Pos.App.Ui;
using Garvora.Pos.ShiftTasks;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Shift tasks sheet: today's task cards (for today · overdue · undated) with a
/// done/reopen toggle per task, loaded and toggled through
/// <see cref="PosShiftTasksFlow"/>. The day is taken from the POS timezone.
/// </summary>
public sealed class ShiftTasksView : UserControl, IPosSheet
{
    private readonly PosShiftTasksFlow _flow;
    private readonly PosShiftTasksTexts _t;
    private readonly PosShell _shell;
    private readonly string _location;
    private readonly TimeZoneInfo _zone;
    private readonly Action _openSite;
    /// <summary>
    /// Cleared and refilled on every Refresh, so nothing added to it outside Refresh survives the
    /// next change.
    /// </summary>
    private readonly StackPanel _body = new StackPanel();
    /// <summary>
    /// Its content is replaced on each Refresh along with the body.
    /// </summary>
    private readonly ContentControl _footer = new ContentControl { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Set by OnClosed and checked inside posted refreshes, because an action posted before
    /// unsubscribing can still run after the sheet closes.
    /// </summary>
    private bool _closed;

    private ShiftTasksView(PosShell shell, PosShiftTasksFlow flow, PosShiftTasksTexts t,
        string location, TimeZoneInfo zone, Action openSite)
    {
        _shell = shell;
        _flow = flow;
        _t = t;
        _location = location;
        _zone = zone;
        _openSite = openSite;
        // The frame's close callback and the footer's Done button both call _shell.Close, and only
        // the shell's close path leads to OnClosed.
        Content = PosSheet.Frame(t.Title, _body, () => _shell.Close(this),
            "pos-shift-tasks-sheet", _footer, "pos-shift-tasks-close");
        // The view subscribes first and then renders the current state, so the sheet has content
        // before the first Changed event arrives.
        _flow.Changed += OnChanged;
        Refresh(_flow.Ui);
    }

    public static void Open(PosShell shell, PosShiftTasksFlow flow, PosShiftTasksTexts t,
        string location, TimeZoneInfo zone, Action openSite)
    {
        var view = new ShiftTasksView(shell, flow, t, location, zone, openSite);
        shell.Open(view, "shift-tasks", SheetPlacement.Right, 520);
        // The returned task is discarded. Load progress and results reach the view only through
        // Changed and the flow's Ui state.
        _ = flow.LoadAsync(location);
    }

    public void OnClosed()
    {
        _closed = true;
        _flow.Changed -= OnChanged;
        // The flow's message is cleared on close, so a banner from this session is not shown the
        // next time the sheet opens.
        _flow.ClearMessage();
    }

    /// <summary>
    /// Every rebuild is posted to the UI thread, whichever thread raised Changed. The state is read
    /// when the posted action runs, not when the event fired.
    /// </summary>
    private void OnChanged() => Avalonia.Threading.Dispatcher.UIThread.Post(() =>
    {
        if (!_closed) Refresh(_flow.Ui);
    });

    private void Refresh(ShiftTasksUi st)
    {
        _body.Children.Clear();
        var board = st.Board;
        var hint = Ux.Caption(_t.Hint);
        hint.Margin = new Thickness(0, 0, 0, 8);
        _body.Children.Add(hint);
        // The stale banner takes priority. The offline banner appears only when there is no board
        // to show.
        if (st.Stale)
            _body.Children.Add(Spaced(Ux.Banner(_t.Stale, BannerTone.Warning, "pos-shift-tasks-stale")));
        else if (board == null && st.Failure == ShiftTasksFailure.Offline)
            _body.Children.Add(Spaced(Ux.Banner(_t.Offline, BannerTone.Warning, "pos-shift-tasks-offline")));
        // With no board, Unauthorized or a Failed load with an access-type error code shows
        // NoAccess, and other failures show LoadFailed. With a board, a failure shows the error
        // code, or the failure name when there is no code; an offline load with a kept board has
        // the stale banner instead.
        if (board == null
            && st.Failure is ShiftTasksFailure.Unauthorized or ShiftTasksFailure.Failed)
        {
            _body.Children.Add(Spaced(Ux.Banner(
                st.Failure == ShiftTasksFailure.Unauthorized || st.ErrorCode is "forbidden" or "access_denied"
                    or "module_disabled" ? _t.NoAccess : _t.LoadFailed,
                BannerTone.Error, "pos-shift-tasks-load-failed")));
        }
        else if (board != null && st.Failure != ShiftTasksFailure.None && !(st.Stale && st.Failure == ShiftTasksFailure.Offline))
            _body.Children.Add(Spaced(Ux.Banner(
                PosShiftTasksTexts.Fill(_t.Rejected, "code", st.ErrorCode ?? st.Failure.ToString()),
                BannerTone.Error, "pos-shift-tasks-error")));

        // Failure with no local board: still offer an explicit retry.
        if (board == null && st.Failure != ShiftTasksFailure.None && !st.Loading)
            _body.Children.Add(Spaced(Ux.Button(_t.Retry, Ux.Id("pos-shift-tasks-retry"),
                () => _ = _flow.LoadAsync(_location))));
        // The loading placeholder appears only without a board. A reload with a kept board goes on
        // showing the list.
        if (board == null && st.Loading)
            _body.Children.Add(Ux.Group("pos-shift-tasks-loading", Ux.Caption(_t.Loading), _t.Loading));

        if (board != null)
        {
            // Device day from the POS timezone.
            var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(DateTimeOffset.UtcNow, _zone).DateTime);
            var list = PosShiftTasks.Today(board, today, _zone);
            // The empty notice is added, but the list group below is still added, with no rows.
            if (list.Count == 0)
                _body.Children.Add(Ux.Group("pos-shift-tasks-empty", Ux.Muted(_t.Empty), _t.Empty));
            var items = new StackPanel();
            foreach (var task in list) items.Children.Add(TaskView(task, board, today, st));
            _body.Children.Add(Ux.Group("pos-shift-tasks-list", items));
        }
        _footer.Content = PosSheet.Actions(
            Ux.Button(_t.OpenSite, Ux.Id("pos-shift-tasks-open-site"), _openSite, ButtonKind.Quiet),
            Ux.Button(_t.Close, Ux.Id("pos-shift-tasks-done"), () => _shell.Close(this),
                ButtonKind.Primary));
    }

    private Control TaskView(ShiftTaskItem task, ShiftTaskBoard board, DateOnly today, ShiftTasksUi st)
    {
        // Done tasks get a check prefix and lose bold type. A blank title shows a dash.
        var title = Ux.Text((task.IsDone ? "✓ " : "") + (string.IsNullOrWhiteSpace(task.Title) ? "—" : task.Title),
            "Garvora.Text.Body", bold: !task.IsDone);
        if (task.IsDone) Ux.Res(title, TextBlock.ForegroundProperty, "Pos.TextMuted");
        var info = Ux.Column(0, title);
        var meta = Meta(task, board, today);
        if (!string.IsNullOrEmpty(meta))
        {
            var line = Ux.Caption(meta);
            // Only the meta line turns red for an overdue task. The title keeps its colour.
            if (PosShiftTasks.IsOverdue(task, today)) Ux.Res(line, TextBlock.ForegroundProperty, "Pos.DangerText");
            info.Children.Add(line);
        }
        if (!string.IsNullOrWhiteSpace(task.Note)) info.Children.Add(Ux.Caption(task.Note));

        // Only the row being toggled shows the ellipsis, but the enabled condition below turns off
        // every row's button while any BusyTaskId is set.
        var busy = st.BusyTaskId == task.Id;
        var mark = Ux.Button(busy ? "…" : task.IsDone ? _t.Reopen : "✓ " + _t.MarkDone,
            Ux.Id(task.IsDone ? "pos-shift-tasks-reopen" : "pos-shift-tasks-mark-done"),
            () => _ = _flow.ToggleAsync(task),
            task.IsDone ? ButtonKind.Subtle : ButtonKind.Normal,
            enabled: !st.Stale && st.BusyTaskId == null && !string.IsNullOrEmpty(task.Id));
        mark.VerticalAlignment = VerticalAlignment.Center;
        mark.Margin = new Thickness(8, 0, 0, 0);

        var row = Ux.Split(info, mark);
        row.Margin = new Thickness(0, 6, 0, 6);
        return Ux.Group("pos-shift-tasks-item", row, task.Title);
    }

    /// <summary>
    /// Builds one caption from parts in a fixed order: tags, overdue or due date, high, doing,
    /// blocked, needs-more, done-by. It returns an empty string when no part applies, and TaskView
    /// then adds no meta line.
    /// </summary>
    private string Meta(ShiftTaskItem t, ShiftTaskBoard board, DateOnly today)
    {
        var parts = new List<string>();
        // Tag names as plain text.
        parts.AddRange(PosShiftTasks.TagsOf(t, board.Tags).Select(x => "#" + x.Name));
        // An overdue marker replaces the due date. A due date appears only for open tasks that are
        // due on a day other than today, written as dd.MM.
        if (PosShiftTasks.IsOverdue(t, today)) parts.Add("⚠ " + _t.Overdue);
        else if (!t.IsDone && PosShiftTasks.DueOf(t.DueDate) is DateOnly due && due != today)
            parts.Add(PosShiftTasksTexts.Fill(_t.Due, "date", due.ToString("dd.MM", System.Globalization.CultureInfo.InvariantCulture)));
        if (t.IsHigh && !t.IsDone) parts.Add("❗ " + _t.High);
        if (t.IsDoing) parts.Add(_t.Doing);
        // A non-null BlockedNote marks the task blocked. An empty note shows the label without a
        // colon.
        if (t.BlockedNote is { } blocked && !t.IsDone)
            parts.Add("⏸ " + _t.Blocked + (blocked.Length > 0 ? ": " + blocked : ""));
        if (t.DoneNeedsMore && !t.IsDone) parts.Add(_t.NeedsMore);
        // A done-by part needs both a non-empty name and a time from DoneTime; if either is
        // missing, nothing is added.
        if (t.IsDone && t.DoneBy is { Name: { Length: > 0 } } by
            && PosShiftTasks.DoneTime(t, _zone) is { } time)
        {
            // The name placeholder is filled first, and that result is filled with the time.
            parts.Add(PosShiftTasksTexts.Fill(PosShiftTasksTexts.Fill(_t.DoneBy, "name", by.Name), "time", time));
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// Sets a vertical margin on the control and returns the same control, so it can be wrapped
    /// inline.
    /// </summary>
    private static Control Spaced(Control e)
    {
        e.Margin = new Thickness(0, 4, 0, 4);
        return e;
    }
}
