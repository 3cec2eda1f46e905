using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Garvora.Pos.App.Ui;
using Garvora.RemoteSession;
using Garvora.UI.Strings;
using System;

namespace Garvora.Pos.App.Remote;

/// <summary>
/// Warning bar shown while a session is hosted. The caller supplies the cancel action.
/// </summary>
internal static class RemoteIndicatorBar
{
    public static Control Build(RemoteUiState.Hosting s, Action cancel)
    {
        var cancelBtn = Ux.Button(RemoteSupportStrings.SupportCancel, Ux.Id("remote-support-indicator-cancel"), cancel, ButtonKind.Danger, true);
        cancelBtn.VerticalAlignment = VerticalAlignment.Center;
        cancelBtn.Margin = new(12, 0, 0, 0);
        var who = RemoteSupportTexts.OperatorLabel(s);
        // Only the "paused" phase gets its own wording. Every other phase reads as active.
        var text = s.Phase == "paused" ? RemoteSupportStrings.SupportIndicatorPaused(who) : RemoteSupportStrings.SupportIndicator(who);
        var row = new DockPanel { Margin = new(12, 6, 12, 6) };
        // DockPanel's last child fills the rest. So the button is docked right and added first,
        // and the label takes the remaining width.
        DockPanel.SetDock(cancelBtn, Dock.Right);
        row.Children.Add(cancelBtn);
        var label = Ux.Text(text, "Garvora.Text.Body", null, true, true);
        label.VerticalAlignment = VerticalAlignment.Center;
        label.MaxLines = 2;
        row.Children.Add(label);
        var bar = new Border { Child = row };
        Ux.Res(bar, Border.BackgroundProperty, "Pos.DangerSoft");
        Ux.Res(label, TextBlock.ForegroundProperty, "Pos.DangerText");
        AutomationProperties.SetAutomationId(bar, "remote-support-indicator");
        // The accessible name repeats the visible text so that screen readers announce the
        // session.
        AutomationProperties.SetName(bar, text);
        return bar;
    }
}
