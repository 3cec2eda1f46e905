/*
 * Shows a status sheet with a connectivity pill, an optional LAN feed partner pill and a count of
 * unsent records, framed together with a SyncAttentionBar. While the view is loaded it listens to
 * four session change events. Each event queues Render on the UI thread, and Render builds a fresh
 * panel and swaps it into the _state host. Unloading removes the same four handlers.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Pos.App.Ui;
using Garvora.Sync;
using static Garvora.Pos.App.Strings.PosAppStrings;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Level-zero workstation glance for terminals and operators: connectivity, LAN feed partner, and local
/// queue.
/// </summary>
public sealed class PosSyncStatusView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    /// <summary>
    /// Host whose Content is replaced on every render; it takes no focus, so tab order skips it.
    /// </summary>
    private readonly ContentControl _state = new() { IsTabStop = false, Focusable = false };

    public PosSyncStatusView(PosShell shell)
    {
        _shell = shell;
        StackPanel content = Ux.Column(12, _state, new SyncAttentionBar(shell));
        Content = PosSheet.Frame(WinCmdStatus, content, () => shell.Close(this), "pos-cmd-status-sheet",
            subtitle: null, status: null, markers: null, labelled: true, help: true);
        // Subscribes on Loaded to match the removal on Unloaded, then renders once so the first
        // display does not wait for an event.
        Loaded += (_, _) =>
        {
            shell.Session.Network.Online.Changed += OnChanged;
            shell.Session.SyncStatus.Changed += OnChanged;
            shell.Session.SyncItems.Changed += OnChanged;
            shell.Session.Lan.Source.Changed += OnChanged;
            Render();
        };
        Unloaded += (_, _) =>
        {
            shell.Session.Network.Online.Changed -= OnChanged;
            shell.Session.SyncStatus.Changed -= OnChanged;
            shell.Session.SyncItems.Changed -= OnChanged;
            shell.Session.Lan.Source.Changed -= OnChanged;
        };
    }

    /// <summary>
    /// Generic, so one handler fits events with different payload types; the payload is ignored and
    /// Post queues Render on the UI thread.
    /// </summary>
    private void OnChanged<T>(T _) => Dispatcher.UIThread.Post(Render);

    private void Render()
    {
        Garvora.Pos.App.Session.PosSession session = _shell.Session;
        StackPanel screen = new();
        Border link = session.Network.IsOnline()
            ? Ux.Pill(WinCmdOnline, BannerTone.Success, "pos-cmd-status-online")
            : Ux.Pill(PosOfflineBadge, BannerTone.Error, "pos-cmd-status-offline");
        link.HorizontalAlignment = HorizontalAlignment.Left;
        screen.Children.Add(link);
        LanFeedSource? source = session.Lan.Source.Value;
        // The partner pill appears only for a bridged feed source; warning tone marks a partner
        // that cannot reach the cloud.
        if (source is { Bridge: true })
        {
            // Shows local HH:mm of AsOfMs, or a dash when no timestamp is set.
            string age = source.AsOfMs is { } ms ? DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("HH:mm") : "—";
            Border partner = Ux.Pill($"🖧 {source.Name ?? "—"} · {age}", source.CloudReachable ? BannerTone.Muted : BannerTone.Warning);
            partner.HorizontalAlignment = HorizontalAlignment.Left;
            partner.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            screen.Children.Add(partner);
        }
        // Unsent records of every kind count: waiting, set aside, refused or in conflict.
        int queued = Math.Max(session.SyncStatus.Value.Waiting, session.SyncItems.Value.Count);
        TextBlock queue = Ux.Text(queued > 0 ? WinCmdQueued(queued) : WinCmdSynced);
        queue.Margin = new Avalonia.Thickness(0, 12, 0, 0);
        screen.Children.Add(Ux.Group("pos-cmd-status-queue", queue, queue.Text));
        _state.Content = screen;
    }
}
