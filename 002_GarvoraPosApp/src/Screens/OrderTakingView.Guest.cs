using System.Globalization;
using Avalonia.Controls;
using Garvora.Pos.App.Ui;
using Garvora.Pos.OrderLifecycle;
using Garvora.Pos.Service.LastCaller;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>The guest area's other halves of the pieces: line ⋯ tray, caller sheet body.</summary>
public sealed partial class OrderTakingView
{
    /// <summary>A kitchen step of the ⋯ tray: done when the cloud took it or queued it.</summary>
    System.Threading.Tasks.Task LineMoreRunAsync(System.Threading.Tasks.Task<LifecycleResult> run, string done) =>
        LineMoreRunAsync(run.ContinueWith(r => r.Result.Ok, System.Threading.Tasks.TaskScheduler.Default), done);

    /// <summary>
    /// The last-caller sheet's body for its state ("loading", "idle", "deadline", "shown", "offline", "noJournal"):
    /// the newest call (time, name or masked number) and a button per ticket mode; offline and no-journal offer a
    /// refresh.
    /// </summary>
    private static Control LastCallerBody(LastCallerTexts t, string state, CallerCall? call, string? name,
        IReadOnlyList<CallerTicketMode> modes, Func<CallerTicketMode, Task> pick, Action retry)
    {
        var col = Ux.Column(8);
        switch (state)
        {
            case "loading":
                col.Children.Add(Ux.Caption(t.Loading));
                return col;
            case "offline":
            case "noJournal":
                col.Children.Add(Ux.Banner(state == "offline" ? t.Offline : t.NoJournal, BannerTone.Warning, Ux.Id("pos-caller-" + state)));
                col.Children.Add(Ux.Button(t.Retry, Ux.Id("pos-caller-retry"), retry, ButtonKind.Normal));
                return col;
        }
        if (call is null)
        {
            col.Children.Add(Ux.Caption(state == "deadline" ? t.Deadline : t.Idle));
            return col;
        }
        var at = call.Call.Received.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture);
        col.Children.Add(Ux.Caption(LastCallerTexts.Fill(t.CallAt, "time", at)));
        var who = name ?? (call.Call.Phone is { } phone ? PosCustomer.Mask(phone) : t.Hidden);
        col.Children.Add(Ux.Text("📞 " + who, "Garvora.Text.Body", null, bold: true));
        if (call.Call.Cancel) col.Children.Add(Ux.Caption(t.Cancelled));
        if (state == "deadline") col.Children.Add(Ux.Caption(t.Deadline));
        else if (call.Candidate is not null)
        {
            var buttons = Ux.Wrap();
            foreach (var m in modes)
            {
                var mode = m;
                var b = Ux.Button(mode == CallerTicketMode.Delivery ? "🛵 " + t.ModeDelivery : "🥡 " + t.ModePickup,
                    Ux.Id(mode == CallerTicketMode.Delivery ? "pos-caller-delivery" : "pos-caller-pickup"),
                    () => _ = pick(mode), ButtonKind.Primary);
                b.Margin = new Avalonia.Thickness(0, 0, 6, 6);
                buttons.Children.Add(b);
            }
            col.Children.Add(buttons);
        }
        return col;
    }
}
