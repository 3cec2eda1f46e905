/*
 * Shows a strip only when queued sync items need attention or the sync health check reports a
 * problem. The cashier can expand it to retry, acknowledge or discard single items. Subscriptions
 * to the session's status, item and health values, plus a 30-second health refresh, exist only
 * between Loaded and Unloaded. Any change posts Render to the UI thread. Render rebuilds the whole
 * content from current session values plus two pieces of view state: whether the strip is
 * expanded, and which item awaits discard confirmation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.Sync;
using Garvora.Sync;

namespace Garvora.Pos.App.Screens;

/// Состояние доставки: застрявшее в любом заказе, а не только в текущем. Подписка живёт, пока полоса загружена.
public sealed class SyncAttentionBar : UserControl
{
    private readonly PosShell _shell;
    private bool _expanded;
    /// <summary>
    /// Operation id of the item whose discard is awaiting confirmation, or null when none. Because
    /// there is only one such id, only one item can show the confirm step at a time.
    /// </summary>
    private string? _confirmDiscard;
    // проверка состояния раз в полминуты
    private readonly DispatcherTimer _healthTick = new() { Interval = TimeSpan.FromSeconds(30) };

    public SyncAttentionBar(PosShell shell)
    {
        _shell = shell;
        _healthTick.Tick += (_, _) => _shell.Session.RefreshSyncHealthAsync();
        Loaded += (_, _) =>
        {
            _shell.Session.SyncStatus.Changed += OnChanged;
            _shell.Session.SyncItems.Changed += OnChanged;
            _shell.Session.SyncHealth.Changed += OnChanged;
            _healthTick.Start();
            // Health is refreshed at once rather than at the first tick, then the strip is drawn
            // from the values already present.
            _shell.Session.RefreshSyncHealthAsync();
            Render();
        };
        Unloaded += (_, _) =>
        {
            _healthTick.Stop();
            _shell.Session.SyncStatus.Changed -= OnChanged;
            _shell.Session.SyncItems.Changed -= OnChanged;
            _shell.Session.SyncHealth.Changed -= OnChanged;
        };
    }

    private static string HealthTime(long ms)
    {
        DateTimeOffset t = DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        // Times from today show only the short time. Older times show the short date and time
        // through HealthDate, so yesterday's value includes its date.
        return t.Date == DateTime.Today ? t.ToString("t", CultureInfo.CurrentUICulture) : HealthDate(ms);
    }

    private static string HealthDate(long ms) => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("g", CultureInfo.CurrentUICulture);

    /// <summary>
    /// The handler is generic so it fits all three Changed events whatever value they carry. The
    /// value is ignored, and the UI is rebuilt from the session.
    /// </summary>
    private void OnChanged<T>(T _) => Dispatcher.UIThread.Post(Render);

    private void Render()
    {
        PosSession s = _shell.Session;
        SyncAttention? a = SyncAttention.From(s.SyncStatus.Value, s.SyncItems.Value, s.Text);
        PosSyncHealth.Snapshot? health = s.SyncHealth.Value;
        bool reachable = s.CloudReachable();
        PosSyncHealth.Next? next = health == null ? null : PosSyncHealth.NextStep(health, reachable, health.AsOfMs);
        // Health lines are produced only when a snapshot exists and its next step needs attention;
        // otherwise the list is empty.
        IReadOnlyList<PosSyncHealth.Line> hl = health != null && next != null && PosSyncHealth.NeedsAttention(next)
            ? PosSyncHealth.Lines(health, next, s.Text, HealthTime, HealthDate) : Array.Empty<PosSyncHealth.Line>();
        // With nothing to show, the strip is hidden and both the expansion and any pending discard
        // confirmation are reset, so it reappears collapsed.
        if (a == null && hl.Count == 0) { _expanded = false; _confirmDiscard = null; Content = null; IsVisible = false; return; }
        IsVisible = true;
        StackPanel panel = new();
        StackPanel detail = new();
        foreach (string line in a?.Lines ?? Array.Empty<string>()) detail.Children.Add(Ux.Text(line, "Garvora.Text.Body", wrap: true, bold: true));
        if (hl.Count > 0)
        {
            StackPanel health2 = new();
            // When collapsed, only Bad and Warn lines are listed; when expanded, every line is
            // listed. The group's name still joins every line, hidden or not.
            foreach (PosSyncHealth.Line l in hl.Where(l => _expanded || l.Tone is PosSyncHealth.Tone.Bad or PosSyncHealth.Tone.Warn))
            {
                TextBlock lineText = Ux.Text(l.Text, "Garvora.Text.Body", wrap: true, bold: l.Tone == PosSyncHealth.Tone.Bad);
                lineText.Margin = new Avalonia.Thickness(0, 4, 0, 0);
                health2.Children.Add(Ux.Group(l.Tag, lineText, l.Text));
            }
            detail.Children.Add(Ux.Group("pos-sync-health", health2, string.Join(" · ", hl.Select(l => l.Text))));
        }
        string summary = string.Join(" · ", (a?.Lines ?? Array.Empty<string>()).Concat(hl.Select(l => l.Text)));
        // Warning colours are used when any item needs attention or the next health step carries
        // data risk; otherwise neutral colours are used.
        bool risky = a != null || (next?.Risk == PosSyncHealth.Risk.Data);
        Button toggle = ScreenTone.Paint(
            Ux.CardButton(detail, null, summary, () => { _expanded = !_expanded; Render(); }, minHeight: 1), risky ? "Pos.Warning" : "Pos.BorderStrong", risky ? "Pos.WarningSoft" : "Pos.BgSurfaceAlt");
        toggle.Margin = new Avalonia.Thickness(0);
        Button expandButton = MoneyUx.Target(Ux.Button(_expanded ? PosAppStrings.SyncAttentionLess + " ▴" : PosAppStrings.SyncAttentionMore + " ▾", Ux.Id("pos-sync-attention-toggle"), () => { _expanded = !_expanded; Render(); }, ButtonKind.Quiet, screenReaderName: true));
        expandButton.VerticalAlignment = VerticalAlignment.Center;
        expandButton.Margin = new Avalonia.Thickness(8, 0, 0, 0);
        panel.Children.Add(Ux.Split(toggle, expandButton));
        if (_expanded)
        {
            // The manual check is offered only when the strip is expanded, health lines exist, the
            // cloud is reachable and the snapshot lists pending entries.
            if (hl.Count > 0 && reachable && health != null && health.Pending is { Count: > 0 })
            {
                Button check = Ux.Button(SyncAttention.Strings.Retry(s.Text), Ux.Id("pos-sync-health-check"), () => s.Sync.Kick(), ButtonKind.Normal, screenReaderName: true);
                check.Margin = new Avalonia.Thickness(0, 6, 0, 0);
                check.HorizontalAlignment = HorizontalAlignment.Left;
                panel.Children.Add(check);
            }
            foreach (SyncAttentionItem item in a?.Items ?? Array.Empty<SyncAttentionItem>()) panel.Children.Add(Row(item));
        }
        Border surface = new() { Child = panel, Padding = new Avalonia.Thickness(12, 8) };
        Ux.Res(surface, Border.BackgroundProperty, "Pos.BgSurface");
        Content = Ux.Group("pos-sync-attention", surface, summary);
    }

    /// <summary>A shift write the cloud never took has left the journal: the shift is read again, so the till no
    /// longer shows a shift only it had opened.</summary>
    private async Task ThenShiftAsync(Task done, SyncQueueItem item)
    {
        await done;
        // This runs after the queue action finishes. Only shift journal entries trigger a shift
        // refresh, keyed by the entry's operation id.
        if (item.Route == ShiftJournal.Route) await _shell.Models.Shift.RefreshAsync(item.OperationId);
    }

    private Control Row(SyncAttentionItem item)
    {
        PosSession s = _shell.Session;
        TextBlock text = Ux.Text(item.Text, "Garvora.Text.Body", wrap: true);
        text.VerticalAlignment = VerticalAlignment.Center;
        // Discard takes two steps. The first press stores this item's operation id and re-renders,
        // which lands here with Keep and Confirm buttons.
        if (item.Action == SyncAttentionAction.Discard && _confirmDiscard == item.Item.OperationId)
        {
            Button keep = Ux.Button(SyncAttention.KeepButton(s.Text), null, () => { _confirmDiscard = null; Render(); }, ButtonKind.Normal, screenReaderName: true);
            // The confirm state is cleared before the discard starts, and the discard task is not
            // awaited here.
            Button confirm = Ux.Button(SyncAttention.DiscardConfirmButton(s.Text), Ux.Id("pos-sync-discard-confirm"), () => { _confirmDiscard = null; _ = ThenShiftAsync(s.SyncDiscardAsync(item.Item), item.Item); }, ButtonKind.Danger, screenReaderName: true);
            TextBlock warn = Ux.Text(SyncAttention.DiscardConfirm(item.Item, s.Text), "Garvora.Text.Body", wrap: true);
            warn.Margin = new Avalonia.Thickness(0, 4, 0, 4);
            StackPanel row = Ux.Column(4, text, warn, PosSheet.Actions(keep, confirm));
            return Ux.Group("pos-sync-item-" + item.Item.OperationId, row, item.Text);
        }
        // Every test id other than retry and ack maps to the discard id.
        Button action = Ux.Button(item.ActionLabel, item.ActionTestId switch
        {
            "pos-sync-retry" => Ux.Id("pos-sync-retry"),
            "pos-sync-ack" => Ux.Id("pos-sync-ack"),
            _ => Ux.Id("pos-sync-discard"),
        }, () =>
        {
            switch (item.Action)
            {
                case SyncAttentionAction.Retry:
                    // Retry is not routed through ThenShiftAsync, so it triggers no shift refresh.
                    s.SyncRetryAsync(item.Item);
                    break;
                case SyncAttentionAction.Ack:
                    _ = ThenShiftAsync(s.SyncAcknowledgeAsync(item.Item), item.Item);
                    break;
                // Discard, and any other action value, only arms the confirmation for this item
                // and redraws.
                default:
                    _confirmDiscard = item.Item.OperationId;
                    Render();
                    break;
            }
        }, item.Action == SyncAttentionAction.Discard ? ButtonKind.Danger : ButtonKind.Normal, screenReaderName: true);
        // A set-aside record can also go back to the queue, not only be deleted.
        Control actions = item.Action == SyncAttentionAction.Discard
            ? PosSheet.Actions(Ux.Button(SyncAttention.Strings.Retry(s.Text), Ux.Id("pos-sync-retry"), () => s.SyncRetryAsync(item.Item), ButtonKind.Normal, screenReaderName: true), action)
            : action;
        DockPanel line = Ux.Split(text, actions);
        line.Margin = new Avalonia.Thickness(0, 6, 0, 0);
        return Ux.Group("pos-sync-item-" + item.Item.OperationId, line, item.Text);
    }
}
