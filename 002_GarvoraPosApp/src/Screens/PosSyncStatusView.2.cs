/*
 * Shows a read-only sync status: an online or offline pill, a pill for an active LAN bridge
 * source, and the count of waiting items, above an attention bar. Render rebuilds this block
 * whole. The view listens to the three session events only between Loaded and Unloaded.
 */
using System;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Sync;

namespace Garvora.Pos.App.Screens;

/// <summary>⌘7 — online-status, zaal-LAN-bron, aandacht waar iets vastloopt en wachtrij. Leest, slaat niets op.</summary>
public sealed class PosSyncStatusView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    /// <summary>
    /// Receives the panel Render builds each time, so the attention bar beside it is created once
    /// and never rebuilt.
    /// </summary>
    private readonly ContentControl _state = new() { IsTabStop = false, Focusable = false };

    public PosSyncStatusView(PosShell shell)
    {
        _shell = shell;
        var col = Ux.Column(12,
            _state,
            new SyncAttentionBar(shell));
        Content = PosSheet.Frame(
            PosAppStrings.WinCmdStatus,
            col,
            () => shell.Close(this),
            automationId: "pos-cmd-status-sheet");
        // Rendering after subscribing means a change arriving during the first draw still triggers
        // a redraw.
        Loaded += (_, _) =>
        {
            shell.Session.Network.Online.Changed += OnChanged;
            shell.Session.SyncStatus.Changed += OnChanged;
            shell.Session.Lan.Source.Changed += OnChanged;
            Render();
        };
        // Detaching mirrors Loaded; otherwise the session events keep referencing this view after
        // it closes.
        Unloaded += (_, _) =>
        {
            shell.Session.Network.Online.Changed -= OnChanged;
            shell.Session.SyncStatus.Changed -= OnChanged;
            shell.Session.Lan.Source.Changed -= OnChanged;
        };
    }

    /// <summary>
    /// Generic, so one handler fits all three events; the payload is ignored and Render is posted
    /// to the UI thread.
    /// </summary>
    private void OnChanged<T>(T _) => Avalonia.Threading.Dispatcher.UIThread.Post(Render);

    private void Render()
    {
        var session = _shell.Session;
        var dock = new StackPanel();
        var online = session.Network.IsOnline()
            ? Ux.Pill(PosAppStrings.WinCmdOnline, 0xFF059669u, "pos-cmd-status-online")
            : Ux.Pill(PosAppStrings.PosOfflineBadge, 0xFFDC2626u, "pos-cmd-status-offline");
        online.HorizontalAlignment = HorizontalAlignment.Left;
        dock.Children.Add(online);

        var src = session.Lan.Source.Value;
        if (src is not null && src.Bridge)
        {
            // A missing timestamp shows a dash; otherwise Unix milliseconds become local
            // hour:minute.
            var asOf = src.AsOfMs is { } t ? DateTimeOffset.FromUnixTimeMilliseconds(t).ToLocalTime().ToString("HH:mm") : "—";
            var bridge = Ux.Pill(
                $"🖧 {src.Name ?? "—"} · {asOf}",
                src.CloudReachable ? 0xFF0284C7u : 0xFFD97706u,
                null);
            bridge.HorizontalAlignment = HorizontalAlignment.Left;
            bridge.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            dock.Children.Add(bridge);
        }

        var waiting = session.SyncStatus.Value.Waiting;
        // Zero waiting shows the synced text; a count such as 3 becomes WinCmdQueued(3).
        var queue = Ux.Text(
            waiting > 0 ? PosAppStrings.WinCmdQueued(waiting) : PosAppStrings.WinCmdSynced,
            "Garvora.Text.Body",
            null,
            false,
            true);
        queue.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        dock.Children.Add(Ux.Group("pos-cmd-status-queue", queue, queue.Text));
        _state.Content = dock;
    }
}
