/*
 * Opens the location's ad-screen panel and keeps reopening it. In each round the panel is shown in
 * a dialog, and the choice it recorded selects a follow-up pause or exclude form whose JSON
 * operation the panel then runs against the shared scope. The loop ends only when the dialog
 * closes with no choice. A failed state load shows a flash and opens nothing.
 */
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Service.AdScreen;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

public sealed partial class OrderTakingView : UserControl
{
    /// <summary>
    /// Рекламные экраны точки: панель открывается снова после каждой паузы или снятия товара, пока её не закроют.
    /// </summary>
    private async Task OpenAdScreenAsync()
    {
        var t = AdScreenTexts.ForLocale(Session.Locale);
        if (_ui.Location?.Id is not { } location) return;
        var client = new AdScreenClient(Session.StaffApi);
        AdScreenState state;
        // Only network, I/O and cancellation failures become the flash. Other exceptions
        // propagate.
        try { state = await client.LoadAsync(location, Session.Life); }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            Session.ShowFlash(t.Unavailable);
            return;
        }
        var scope = new AdScreenScope
        {
            View = this, Client = client, Location = location, State = state, Texts = t,
            Items = _ui.Categories.SelectMany(c => c.Items).DistinctBy(i => i.Id).ToDictionary(i => i.Id, i => i.Name),
        };
        for (; ; )
        {
            var host = new ContentControl { IsTabStop = false, Focusable = false };
            var dialog = new GarvoraDialog { Title = t.Command, Content = Scrolled(host, 560), PrimaryText = t.Close, PrimaryTestId = Ux.Id("pos-ad-screen-close") }
                .TestId("pos-ad-screen-dialog");
            var panel = new AdMonitorPanel { Host = host, Dialog = dialog, Scope = scope };
            host.Content = panel.Build();
            await GarvoraDialogs.ShowAsync(this, dialog);
            JsonObject? op = panel.Choice switch
            {
                AdAction.PauseScreen => await AskAdPauseAsync(t, panel.Target, scope.State.Monitors.Count),
                AdAction.PauseAll => await AskAdPauseAsync(t, null, scope.State.Monitors.Count),
                AdAction.Exclude => await AskAdExcludeAsync(t, scope.State),
                _ => null,
            };
            // Checked after the switch, which yields null for `None`.
            if (panel.Choice == AdAction.None) return;
            // A null operation skips the run, and the loop shows the panel again.
            if (op is not null) await panel.RunAsync(op);
        }
    }

    private sealed partial class AdPauseForm
    {
        /// <summary>Пикеры где/срок/причина; причину можно снять повторным нажатием.</summary>
        public void Build()
        {
            // The screen/all switch appears only when a single monitor was targeted and the
            // location has more than one. Otherwise the scope holder is left as it was.
            if (monitor is not null && monitors > 1)
                scope.Content = Ux.Segmented(Ux.Id("pos-ad-screen-pause-scope"), t.Scope, [
                    (t.ScopeScreen, !all, () => { all = false; Build(); }),
                    (t.ScopeAll, all, () => { all = true; Build(); }),
                ]);
            dur.Content = DurationPicker(t, duration, d => { duration = d; Build(); }, "pos-ad-screen-pause-duration");
            why.Content = Ux.Segmented(Ux.Id("pos-ad-screen-pause-reason"), t.Reason, [
                (t.ReasonInspection, reason == "inspection", () => { reason = reason == "inspection" ? null : "inspection"; Build(); }),
                (t.ReasonOther, reason == "other", () => { reason = reason == "other" ? null : "other"; Build(); }),
            ]);
        }
    }
}
