/*
 * Shows a blocking sheet whenever the register screen is not Active. The sheet explains either a
 * remote lock or a retired register, and can show who did it, when, the reason and the last error.
 * Attach subscribes to changes in both Screen and Error. Each change posts work to the UI
 * dispatcher that closes any open sheet and, if the state is still not Active, opens a new one
 * built from the current values.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using PosAppStrings = global::Garvora.Pos.App.Strings.PosAppStrings;
using PosData = global::Garvora.Pos.Data;

namespace Garvora.Pos.App.Screens;

public sealed class PosRemoteLockView : UserControl, IPosSheet
{
    private PosRemoteLockView(
        PosRegisterModel model,
        PosData.PosRegisterScreen screen,
        string? error)
    {
        // The retired state changes the title, hint, button text and sheet id, but the button
        // action stays the same.
        var retired = screen.State == PosData.PosRegisterState.Retired;
        var mark = screen.Mark;
        var body = Ux.Column(8,
            Ux.Caption(retired
                ? PosAppStrings.PosRetiredHint
                : PosAppStrings.PosRemoteLockHint));
        if (mark?.At is { } at)
        {
            // Parseable timestamps are shown in local time as "dd.MM HH:mm"; anything else is
            // shown exactly as received.
            string when = DateTimeOffset.TryParse(at, out var t)
                ? t.ToLocalTime().ToString("dd.MM HH:mm")
                : at;
            string name = mark.ByName ?? "—";
            body.Children.Add(Ux.Caption(
                retired
                    ? PosAppStrings.PosRetiredBy(when, name)
                    : PosAppStrings.PosLockedBy(name, when)));
        }
        if (mark?.Reason is { } reason)
        {
            var lbl = Ux.Caption(PosAppStrings.PosRemoteLockReason(reason));
            AutomationProperties.SetAutomationId(lbl, "pos-remote-lock-reason");
            body.Children.Add(lbl);
        }
        if (error is not null)
            body.Children.Add(Ux.Caption(error));
        var primary = Ux.Button(
            retired
                ? PosAppStrings.PosReturnButton
                : PosAppStrings.PosUnlockButton,
            Ux.Id("pos-remote-lock-unlock"),
            () => model.UnlockAsync(),
            ButtonKind.Primary,
            true);
        Content = PosSheet.Frame(
            retired ? PosAppStrings.PosRetiredTitle : PosAppStrings.PosRemoteLockTitle,
            body, () => { },
            retired ? "pos-register-retired" : "pos-remote-lock",
            primary,
            null,
            null,
            true,
            false);
    }

    public static void Attach(PosShell shell, PosRegisterModel model)
    {
        // Shared by the closures below; it holds whichever sheet is currently shown by this
        // attachment.
        PosRemoteLockView? open = null;
        void Sync()
        {
            shell.Dispatcher.Post(() =>
            {
                if (open is not null)
                {
                    // open is cleared before Close runs, so the next Sync never tries to close the
                    // same sheet again.
                    var stale = open;
                    open = null;
                    shell.Close(stale);
                }
                var screen = model.Screen.Value;
                if (screen.State == PosData.PosRegisterState.Active)
                    return;
                // A fresh view is built on every change, so the newest mark, reason and error are
                // always shown together.
                open = new PosRemoteLockView(model, screen, model.Error.Value);
                shell.Open(open, "pos-remote-lock",
                    Ui.SheetPlacement.Center, 480);
            });
        }
        model.Screen.Changed += _ => Sync();
        model.Error.Changed += _ => Sync();
    }

    public bool CanDismiss => false;
}
