/*
 * Builds the content of the kitchen pause sheet and sends the pause the user picks.
 * KitchenPauseBody draws its panel into a host control, and choosing a busy-minutes chip rebuilds
 * that panel in place. Every preset and the resume button go through Pick, which marks the sheet
 * busy and passes the request body from KitchenPauseLogic.Body to the caller. KpResultAsync sends
 * such a body, queues a render and flashes a message for the outcome.
 */
using System;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Avalonia.Controls;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.KitchenPause;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// The pause sheet's content: the state, resume while paused, the reason, the busy minutes and the presets.
    /// A preset hands its request to <paramref name="result"/>; the busy minutes are picked inside the body, which
    /// redraws itself.
    /// </summary>
    private Control KitchenPauseBody(KitchenPauseTexts t, PauseState? current, string loc,
        (BannerTone Tone, string? Note) note, bool busy, int busyExtra, Func<bool> isBusy, Action<bool> setBusy,
        TextBox reason, Action<JsonObject> result)
    {
        // Redraws replace this host's content, so the sheet keeps one container while its body
        // changes.
        var host = new ContentControl { IsTabStop = false, Focusable = false };
        void Pick(KitchenPauseLogic.Preset preset)
        {
            // One request at a time: the sheet closes with it.
            if (isBusy()) return;
            // Busy is set before the request is handed on, so a second press that arrives later is
            // stopped by the isBusy check.
            setBusy(true);
            // The chosen busy minutes are the value currently held in busyExtra, which the chips
            // may have changed since the body was built.
            result(KitchenPauseLogic.Body(loc, preset, DateTimeOffset.Now, busyExtra, reason.Text));
        }
        Control Draw()
        {
            // The state banner and the resume button appear only when the current pause is active
            // at the current UTC time.
            var active = KitchenPauseLogic.Active(current, DateTimeOffset.UtcNow);
            var panel = Ux.Column(6);
            var hint = Ux.Caption(t.Hint);
            hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            panel.Children.Add(hint);
            if (note.Note is { } text) panel.Children.Add(Ux.Banner(text, note.Tone, Ux.Id("pos-kitchen-pause-note")));
            panel.Children.Add(active
                ? Ux.Banner(KpStateText(current!), BannerTone.Error, Ux.Id("pos-kitchen-pause-state"))
                : Ux.Group("pos-kitchen-pause-state", Ux.Muted(t.StateOpen), t.StateOpen));
            if (active)
                panel.Children.Add(Ux.Wide(Ux.Button("▶ " + t.Resume, Ux.Id("pos-kitchen-pause-resume"),
                    () => Pick(KitchenPauseLogic.Preset.Resume), ButtonKind.Primary, !busy)));
            (reason.Parent as Panel)?.Children.Remove(reason);
            // The same reason TextBox is reused on every redraw, and it is removed from its old
            // panel just above. A control can have only one parent, and keeping the same box keeps
            // the text already typed.
            panel.Children.Add(Ux.Labeled(t.Reason, reason));
            panel.Children.Add(Ux.Caption(t.BusyExtra));
            var chips = Ux.Wrap();
            foreach (var m in KitchenPauseLogic.BusyExtraOptions)
            {
                var minutes = m;
                // A chip stores its minutes in busyExtra and rebuilds the whole body, so the chip
                // highlight and the Busy button label both show the new value.
                chips.Children.Add(Ux.Chip($"+{m}′", busyExtra == m, Ux.Id($"pos-kitchen-pause-busy-extra-{m}"),
                    () => { busyExtra = minutes; host.Content = Draw(); }));
            }
            panel.Children.Add(Ux.Group("pos-kitchen-pause-busy-extra", chips, t.BusyExtra));
            var presets = new UniformGrid2(2);
            // Fill puts busyExtra in place of the "n" placeholder in the busy label, formatted for
            // the current culture.
            presets.Add(Ux.Button(KitchenPauseTexts.Fill(t.BusyPlus, "n", busyExtra.ToString(CultureInfo.CurrentCulture)),
                Ux.Id("pos-kitchen-pause-busy"), () => Pick(KitchenPauseLogic.Preset.Busy), ButtonKind.Tonal, !busy));
            presets.Add(Ux.Button(t.P30, Ux.Id("pos-kitchen-pause-30"),
                () => Pick(KitchenPauseLogic.Preset.Thirty), ButtonKind.Danger, !busy));
            presets.Add(Ux.Button(t.P60, Ux.Id("pos-kitchen-pause-60"),
                () => Pick(KitchenPauseLogic.Preset.Sixty), ButtonKind.Danger, !busy));
            presets.Add(Ux.Button(t.EndOfDay, Ux.Id("pos-kitchen-pause-eod"),
                () => Pick(KitchenPauseLogic.Preset.EndOfDay), ButtonKind.Danger, !busy));
            panel.Children.Add(presets.Panel);
            return panel;
        }
        host.Content = Draw();
        return host;
    }

    /// <summary>Sends the picked pause and tells how it went; a refusal for rights gets its own wording.</summary>
    private async Task KpResultAsync(KitchenPauseTexts t, string loc, JsonObject body)
    {
        PauseOutcome outcome;
        // A cancelled send returns without a render or a flash.
        try { outcome = await KpClient.SetAsync(body, DateTimeOffset.UtcNow, Session.Life); }
        catch (OperationCanceledException) { return; }
        QueueRender();
        // A Done outcome shows Resumed when the body's mode is "open" and Applied otherwise. A
        // rejection with status 403 or code "forbidden" shows Forbidden, and any other rejection
        // shows its code. Every remaining outcome is reported as offline.
        Session.ShowFlash(outcome switch
        {
            PauseOutcome.Done => (string?)body["mode"] == "open" ? t.Resumed : t.Applied,
            PauseOutcome.Rejected { Status: 403 } or PauseOutcome.Rejected { Code: "forbidden" } => t.Forbidden,
            PauseOutcome.Rejected rj => $"{t.SaveFailed} ({rj.Code})",
            _ => $"{t.SaveFailed} — {t.Offline}",
        });
    }
}
