/*
 * Shows a banner of sync problems and sync health warnings, and hides itself when there are
 * neither. While loaded it listens to three session change events and refreshes sync health at
 * load and every 30 seconds. Each change posts Render to the UI thread, and Render rebuilds the
 * whole content. Clicking the card toggles an expanded view, which lists every health row, a retry
 * button and one action row per problem item. Discarding an item takes two clicks: the first
 * stores its operation id in _confirmDiscard, and the second confirms.
 */
using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Sync;

namespace Garvora.Pos.App.Screens;

public sealed class SyncAttentionBar : UserControl
{
    private readonly PosShell _shell;
    /// <summary>
    /// Toggled by clicking the card and reset to collapsed whenever nothing needs showing.
    /// </summary>
    private bool _expanded;
    /// <summary>
    /// Operation id of the one item currently asking for discard confirmation, or null; arming
    /// another item replaces it.
    /// </summary>
    private string? _confirmDiscard;
    /// <summary>
    /// Started on Loaded and stopped on Unloaded, so health is polled only while the bar is on
    /// screen.
    /// </summary>
    private readonly DispatcherTimer _healthTick = new() { Interval = TimeSpan.FromSeconds(30) };

    public SyncAttentionBar(PosShell shell)
    {
        _shell = shell;
        // The refresh task is not awaited; new health values come back through SyncHealth.Changed.
        _healthTick.Tick += (_, _) => shell.Session.RefreshSyncHealthAsync();
        // Subscribing on Loaded and unsubscribing on Unloaded keeps a detached bar from handling
        // session events.
        Loaded += (_, _) =>
        {
            shell.Session.SyncStatus.Changed += OnChanged;
            shell.Session.SyncItems.Changed += OnChanged;
            shell.Session.SyncHealth.Changed += OnChanged;
            _healthTick.Start();
            shell.Session.RefreshSyncHealthAsync();
            Render();
        };
        Unloaded += (_, _) =>
        {
            _healthTick.Stop();
            shell.Session.SyncStatus.Changed -= OnChanged;
            shell.Session.SyncItems.Changed -= OnChanged;
            shell.Session.SyncHealth.Changed -= OnChanged;
        };
    }

    /// <summary>
    /// Same local day shows only the short time ("t"); any other day falls back to HealthDate's
    /// short date and time ("g"). For example, a timestamp from earlier today shows just its time,
    /// while one from yesterday also shows the date.
    /// </summary>
    static string HealthTime(long ms)
    {
        var at = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return at.Date == DateTime.Today
            ? at.ToString("t", CultureInfo.CurrentUICulture)
            : HealthDate(ms);
    }

    static string HealthDate(long ms)
    {
        var at = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return at.ToString("g", CultureInfo.CurrentUICulture);
    }

    /// <summary>
    /// Generic so one handler fits all three Changed events whatever their payload; Post runs
    /// Render on the UI thread whichever thread raised the event.
    /// </summary>
    private void OnChanged<T>(T _) => Dispatcher.UIThread.Post(Render);

    private void Render()
    {
        var s = _shell.Session;
        var attention = SyncAttention.From(s.SyncStatus.Value, s.SyncItems.Value, s.Text);
        var health = s.SyncHealth.Value;
        var reachable = s.CloudReachable();
        // The next step uses the health snapshot's own AsOfMs as "now", not the current clock.
        var next = health is null ? null : PosSyncHealth.NextStep(health, reachable, health.AsOfMs);
        // Health rows appear only when a next step exists and needs attention; otherwise the list
        // is empty.
        var rows = health is not null && next is not null && PosSyncHealth.NeedsAttention(next)
            ? PosSyncHealth.Lines(health, next, s.Text, HealthTime, HealthDate)
            : Array.Empty<PosSyncHealth.Line>();
        // With no problems and no health rows, the bar collapses, drops any pending discard
        // confirmation and hides, so the next time it appears it starts fresh.
        if (attention is null && rows.Count == 0)
        {
            _expanded = false;
            _confirmDiscard = null;
            Content = null;
            IsVisible = false;
            return;
        }
        IsVisible = true;
        var column = new StackPanel();
        var details = new StackPanel();
        var problemLines = attention?.Lines ?? Array.Empty<string>();
        foreach (var line in problemLines)
            details.Children.Add(Ux.Text(line, "Garvora.Text.Body", null, true, true));
        if (rows.Count > 0)
        {
            var healthLines = new StackPanel();
            // Collapsed view lists only Warn and Bad rows; expanded view lists all rows.
            foreach (var row in rows.Where(l => _expanded || l.Tone is PosSyncHealth.Tone.Warn or PosSyncHealth.Tone.Bad))
            {
                var text = Ux.Text(row.Text, "Garvora.Text.Body", null, row.Tone == PosSyncHealth.Tone.Bad, true);
                text.Margin = new Thickness(0, 4, 0, 0);
                healthLines.Children.Add(Ux.Group(row.Tag, text, row.Text));
            }
            // The group's text joins every health row, including rows hidden while collapsed.
            details.Children.Add(Ux.Group("pos-sync-health", healthLines, string.Join(" · ", rows.Select(l => l.Text))));
        }
        var problems = string.Join(" · ", problemLines.Concat(rows.Select(l => l.Text)));
        // Any sync problem, or a next step whose risk is Data, selects the critical colour pair
        // for the card.
        var critical = attention is not null || next?.Risk == PosSyncHealth.Risk.Data;
        var link = Ux.CardButton(details, null, problems, () =>
        {
            _expanded = !_expanded;
            Render();
        }, Ux.Argb(critical ? 0xFFB45309u : 0xFF64748Bu, 1), Ux.Argb(critical ? 0xFFF59E0Bu : 0xFF94A3B8u, .18), 1);
        link.Margin = new Thickness(0);
        column.Children.Add(link);
        if (_expanded)
        {
            // The manual sync button appears only when expanded, with health rows showing, the
            // cloud reachable and at least one pending item.
            if (rows.Count > 0 && reachable && health is { Pending.Count: > 0 })
            {
                var check = Ux.Button(SyncAttention.Strings.Retry(s.Text), Ux.Id("pos-sync-health-check"), () => s.Sync.Kick());
                check.Margin = new Thickness(0, 6, 0, 0);
                check.HorizontalAlignment = HorizontalAlignment.Left;
                column.Children.Add(check);
            }
            foreach (var item in attention?.Items ?? Array.Empty<SyncAttentionItem>())
                column.Children.Add(Row(item));
        }
        // Recreated on each Render; the previous content is replaced whole.
        var body = new Border { Child = column, Padding = new Thickness(12, 8, 12, 8) };
        Ux.Res(body, Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        Content = Ux.Group("pos-sync-attention", body, problems);
    }

    /// <summary>
    /// Returns the discard confirmation panel for the armed item, and a text-plus-button row for
    /// every other item.
    /// </summary>
    private Control Row(SyncAttentionItem item)
    {
        var s = _shell.Session;
        var text = Ux.Text(item.Text, "Garvora.Text.Body", null, false, true);
        text.VerticalAlignment = VerticalAlignment.Center;
        // Confirmation is shown only for a Discard item whose operation id matches the armed id.
        if (item.Action == SyncAttentionAction.Discard && _confirmDiscard == item.Item.OperationId)
        {
            var keep = Ux.Button(SyncAttention.KeepButton(s.Text), null, () =>
            {
                _confirmDiscard = null;
                Render();
            });
            var discard = Ux.Button(SyncAttention.DiscardConfirmButton(s.Text), Ux.Id("pos-sync-discard-confirm"),
                () =>
                {
                    // The armed id is cleared before the discard starts, so any later Render shows
                    // this item's normal row again.
                    _confirmDiscard = null;
                    s.SyncDiscardAsync(item.Item);
                }, Ui.ButtonKind.Danger);
            var warning = Ux.Text(SyncAttention.DiscardConfirm(item.Item, s.Text), "Garvora.Text.Body", null, false, true);
            warning.Margin = new Thickness(0, 4, 0, 4);
            var panel = Ux.Column(4, text, warning, Ui.PosSheet.Actions(keep, discard));
            return Ux.Group("pos-sync-item-" + item.Item.OperationId, panel, item.Text);
        }
        // Test ids other than the retry and acknowledge ids, null included, map to the discard id.
        var action = Ux.Button(item.ActionLabel, item.ActionTestId switch
        {
            "pos-sync-retry" => Ux.Id("pos-sync-retry"),
            "pos-sync-ack" => Ux.Id("pos-sync-ack"),
            _ => Ux.Id("pos-sync-discard"),
        }, () =>
        {
            switch (item.Action)
            {
                case SyncAttentionAction.Retry:
                    s.SyncRetryAsync(item.Item);
                    break;
                case SyncAttentionAction.Acknowledge:
                    s.SyncAcknowledgeAsync(item.Item);
                    break;
                // Discard and any other action take this branch: the first click only arms the
                // confirmation and redraws.
                default:
                    _confirmDiscard = item.Item.OperationId;
                    Render();
                    break;
            }
        }, item.Action == SyncAttentionAction.Discard ? Ui.ButtonKind.Danger : Ui.ButtonKind.Normal);
        var row = Ux.Split(text, action);
        row.Margin = new Thickness(0, 6, 0, 0);
        return Ux.Group("pos-sync-item-" + item.Item.OperationId, row, item.Text);
    }
}
