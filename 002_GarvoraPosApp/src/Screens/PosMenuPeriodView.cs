using Avalonia.Automation;
using Avalonia.Controls;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;

namespace Garvora.Pos.App.Screens;

/// <summary>The menu period sheet: shows the override in force and until when, with one tap back
/// to the current period, and lists the periods the menu can switch to.
/// </summary>
public sealed class PosMenuPeriodView : UserControl, IPosSheet
{
    private readonly PosMenuPeriodModel _model;
    private readonly StackPanel _body = new();

    private PosMenuPeriodView(PosMenuPeriodModel model)
    {
        _model = model;
        Content = PosSheet.Frame(PosAppStrings.ServiceMenuPeriodTitle, _body, model.Dismiss,
            "pos-menu-period");
    }

    /// <summary>Follows the model's state on the UI thread: opens the sheet when the model opens,
    /// refreshes it on every change and closes it when the model closes.</summary>
    public static void Attach(PosShell shell, PosMenuPeriodModel model)
    {
        PosMenuPeriodView? open = null;
        // Changes are posted to the UI thread. Only one sheet per model is open at a time.
        model.State.Changed += st => shell.Dispatcher.Post(() =>
        {
            if (!st.Open)
            {
                if (open is not null)
                {
                    // The sheet reference is cleared before closing, so any state handled after
                    // this finds no sheet.
                    var closing = open;
                    open = null;
                    shell.Close(closing);
                }

                return;
            }

            if (open is null)
            {
                // The view holds no content of its own; everything shown is built in Refresh.
                open = new PosMenuPeriodView(model);
                shell.Open(open, "menu-period", SheetPlacement.Center, 480);
            }

            open.Refresh(st);
        });
    }

    /// <inheritdoc />
    /// <remarks>
    /// Light dismiss closes the sheet unless a switch is in flight.
    /// </remarks>
    public bool CanDismiss => !_model.State.Value.Busy;

    /// <inheritdoc />
    public void OnClosed()
    {
        _model.Dismiss();
    }

    private void Refresh(MenuPeriodUiState st)
    {
        // The body is rebuilt from scratch on every state. A state without a form leaves it empty.
        _body.Children.Clear();
        var form = st.Form;
        if (form is null)
        {
            return;
        }

        _body.Children.Add(Ux.Caption(PosAppStrings.ServiceMenuPeriodHint));
        if (form.Active is { } active)
        {
            // An active override with no label is shown with an empty name.
            var text = PosAppStrings.ServiceMenuPeriodActive(active.Label ?? "",
                PosMenuPeriod.UntilLabel(active, _model.Timezone));
            _body.Children.Add(Ux.Group("pos-menu-period-active",
                Ux.Text(text, "Garvora.Text.Body", null, true, true), text));
            _body.Children.Add(Ux.Wide<Button>(Ux.Button(PosAppStrings.ServiceMenuPeriodRevert,
                Ux.Id("pos-menu-period-revert"),
                () => _ = _model.RevertAsync(), ButtonKind.Normal, !st.Busy), 8));
        }

        // The empty-list message can appear together with an active override and its revert
        // button.
        if (form.Choices.Count == 0)
        {
            var empty = PosAppStrings.ServiceMenuPeriodEmpty;
            _body.Children.Add(Ux.Group("pos-menu-period-empty", Ux.Caption(empty), empty));
        }

        foreach (var choice in form.Choices)
        {
            var button = Ux.Button(choice.Label + " · "
                                   + PosAppStrings.ServiceMenuPeriodStarts(choice.At),
                Ux.Id("pos-menu-period-choice-" + choice.SourceId),
                () => _ = _model.PickAsync(choice), ButtonKind.Normal, !st.Busy);
            _body.Children.Add(Ux.Wide<Button>(button, 8));
        }

        // The error is placed last, below the choices.
        if (st.Error is { } err)
        {
            _body.Children.Add(Ux.Group("pos-menu-period-error", ScreenTone.Error(err), err));
        }
    }
}
