/*
 * Keeps one card charge sheet on screen in step with the card flow state. Attach handles each
 * state change on the shell's dispatcher: it asks CardChargeSheetState for a view, opens a sheet
 * if none is open, re-renders it, or closes it when the view is null. Render rebuilds the whole
 * body each time, from text lines, an optional progress bar and buttons. Button clicks, the Enter
 * key and dismissal all go through Run, which calls the model or the flow. The _closed flag lets
 * Attach forget a sheet the shell has already closed, so the next view opens a fresh one.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Card;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Card charge and charge recovery sheet. Renders the view that CardChargeSheetState derives
/// from the card charge flow state: status lines, an optional progress bar and the action buttons.
/// </summary>
public sealed class CardChargeView : UserControl, IPosSheet
{
  private readonly PosCardModel _model;
  private readonly StackPanel _body = new();
  private readonly ContentControl _frame = new() { IsTabStop = false, Focusable = false };
  private CardChargeSheetView? _view;
  private Action? _primary;
  private bool _closed;

  private CardChargeView(PosCardModel model)
  {
    _model = model;
    Content = _frame;
  }

  /// <summary>
  /// Keeps the sheet stack aligned with the flow state: opens the sheet when the state has a
  /// view, closes it when it has none, and renders the current view on every change.
  /// </summary>
  public static void Attach(PosShell shell, PosCardModel model)
  {
    // Captured by the handler and shared across all state changes, this holds the one sheet
    // currently shown, or null.
    CardChargeView? open = null;
    model.Flow.State.Changed += state => DispatcherCompat.BeginInvoke(
        shell.Dispatcher,
        () =>
        {
          var view = CardChargeSheetState.View(state, shell.Session.Text);
          // OnClosed sets _closed when the shell closes the sheet. Dropping it here means the next
          // view opens a new sheet instead of rendering into a closed one.
          if (open is not null && open._closed)
          {
            open = null;
          }

          if (view == null)
          {
            if (open is not null)
            {
              var sheet = open;
              open = null;
              // The view is cleared before Close so that OnClosed finds no view and does not also
              // run the dismiss action.
              sheet._view = null;
              shell.Close(sheet);
            }

            return;
          }

          if (open is null)
          {
            open = new CardChargeView(model);
            shell.Open(open, "card-charge", SheetPlacement.Center, 480);
          }

          open.Render(view);
        });
  }

  /// <summary>
  /// May not be dismissed while the current view is locked.
  /// </summary>
  public bool CanDismiss
  {
    get
    {
      var view = _view;
      // A null view counts as unlocked, so the sheet can then be dismissed.
      return !(view is { Locked: true });
    }
  }

  public bool OnEnter()
  {
    // Enter is left unhandled when the current view has no primary button.
    if (_primary is null)
    {
      return false;
    }

    _primary();
    return true;
  }

  public void OnClosed()
  {
    _closed = true;
    var view = _view;
    // The dismiss action runs only for an existing, unlocked view that has one. A null or locked
    // view does nothing.
    if (view is not { Locked: false } || view.DismissAction is not { } action)
    {
      return;
    }

    Run(action);
  }

  private void Render(CardChargeSheetView view)
  {
    _view = view;
    // This is reset on every render so a primary button from an earlier view cannot still answer
    // Enter.
    _primary = null;
    _body.Children.Clear();
    foreach (var line in view.Lines)
    {
      var text = line.Small ? Ux.Caption(line.Text) : Ux.Text(line.Text);
      text.Margin = new Thickness(0, 0, 0, 8);
      // Lines whose test id is known are wrapped in a group. All others are added directly.
      _body.Children.Add(LineId(line.TestId) is { } lineId
          ? Ux.Group(lineId, text, line.Text)
          : text);
    }

    if (view.Progress)
    {
      var progress = new ProgressBar { IsIndeterminate = true, Height = 6, Margin = new Thickness(0, 8, 0, 8) };
      if (view.ProgressTestId is not null)
      {
        // The fixed progress id is set only when the view supplies any ProgressTestId.
        Avalonia.Automation.AutomationProperties.SetAutomationId(progress, Ux.Id("card-charge-progress"));
      }
      Avalonia.Automation.AutomationProperties.SetName(progress, view.Title);
      _body.Children.Add(progress);
    }

    var actions = new System.Collections.Generic.List<Control>();
    // Ordering by a bool puts false first, so ghost buttons come before the primary one. If
    // several are primary, the last one becomes the Enter action.
    foreach (var button in view.Buttons.OrderBy(b => b.Primary))
    {
      var action = button.Action;
      actions.Add(Ux.Button(
          button.Label,
          ButtonId(button.TestId),
          () => Run(action),
          button.Primary ? ButtonKind.Primary : ButtonKind.Ghost,
          enabled: true));
      if (button.Primary)
      {
        _primary = () => Run(action);
      }
    }

    // _body is reused across renders, so it is first detached from a Decorator left by the
    // previous frame before a new frame takes it.
    if (_body.Parent is Decorator decorator)
    {
      decorator.Child = null;
    }

    _frame.Content = PosSheet.Frame(
        view.Title,
        _body,
        close: () =>
        {
          // The close button uses the same rule as OnClosed: dismiss only when the view is
          // unlocked.
          if (!view.Locked && view.DismissAction is { } action)
          {
            Run(action);
          }
        },
        actions: actions.Count > 0 ? PosSheet.Actions(actions.ToArray()) : null);
  }

  /// <summary>
  /// The first four actions go to the model and the recovery actions go to the flow. Any other
  /// value does nothing.
  /// </summary>
  private void Run(CardChargeAction action)
  {
    var flow = _model.Flow;
    switch (action)
    {
      case CardChargeAction.Retry:
        _model.RetryAsync();
        return;
      case CardChargeAction.Other:
        _model.OtherMethod();
        return;
      case CardChargeAction.OperatorPaid:
        _model.OperatorResolves(true);
        return;
      case CardChargeAction.OperatorNotPaid:
        _model.OperatorResolves(false);
        return;
      case CardChargeAction.RecoveryOperatorPaid:
        flow.RecoveryOperatorPaid();
        return;
      case CardChargeAction.RecoveryOperatorNotPaid:
        flow.RecoveryOperatorNotPaid();
        return;
      case CardChargeAction.RecoveryDismissApproved:
        flow.RecoveryDismissApproved();
        return;
      case CardChargeAction.HideRecovery:
        flow.HideRecovery();
        return;
    }
  }

  /// <summary>
  /// Known button test ids map to Ux.Id values. Unknown ids give null.
  /// </summary>
  private static string? ButtonId(string id) => id switch
  {
    "card-charge-retry" => Ux.Id("card-charge-retry"),
    "card-charge-other" => Ux.Id("card-charge-other"),
    "card-operator-paid" => Ux.Id("card-operator-paid"),
    "card-operator-not-paid" => Ux.Id("card-operator-not-paid"),
    "card-recovery-ok" => Ux.Id("card-recovery-ok"),
    "card-recovery-dismiss" => Ux.Id("card-recovery-dismiss"),
    _ => null,
  };

  /// <summary>
  /// A null result means the line is not wrapped in a group.
  /// </summary>
  private static string? LineId(string id) => id switch
  {
    "card-recovery-tip" => Ux.Id("card-recovery-tip"),
    "card-recovery-tip-unknown" => Ux.Id("card-recovery-tip-unknown"),
    _ => null,
  };
}
