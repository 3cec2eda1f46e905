/*
 * Shows a sheet for declaring cash tips that mirrors the PosTipDeclare model's state. Attach
 * subscribes to the model's state changes and, on the shell's dispatcher, creates the view when
 * the state turns open and closes it when it turns closed. Otherwise it copies the busy flag,
 * today's declared amount and the error into the existing view, then calls Refresh. Refresh
 * rebuilds the footer buttons from the busy flag and the parsed amount, and it also runs on every
 * keystroke in the amount box. Both Enter and the confirm button pass the parsed amount to
 * DeclareAsync without awaiting it.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>The "declare cash tips" sheet: the amount already declared today, an amount box and the declare button.</summary>
public sealed class TipDeclareView : UserControl, IPosSheet
{
    private readonly PosTipDeclare _model;
    private readonly TextBox _amount;
    private readonly TextBlock _declared;
    private readonly TextBlock _error;
    /// <summary>
    /// Holds the action buttons; Refresh replaces its whole content each time instead of updating
    /// existing buttons.
    /// </summary>
    private readonly ContentControl _footer = new() { IsTabStop = false, Focusable = false };
    /// <summary>
    /// Copied from the model state by Attach; while true the sheet cannot be dismissed, the amount
    /// box is disabled and neither Enter nor the button declares.
    /// </summary>
    private bool _busy;

    private TipDeclareView(PosTipDeclare model)
    {
        _model = model;
        _amount = Ux.Input(Ux.Id("pos-tip-declare-amount"), PosAppStrings.TipDeclareAmount, "", false, true, 0);
        _amount.TextChanged += (_, _) => Refresh();
        _declared = Ux.Caption("");
        _error = Ux.Caption("");
        var hint = Ux.Caption(PosAppStrings.TipDeclareHint);
        hint.Margin = new Thickness(0, 0, 0, 12);
        Content = PosSheet.Frame(PosAppStrings.TipDeclareTitle, Ux.Column(8, hint, _declared,
                Ux.Labeled(PosAppStrings.TipDeclareAmount, _amount), _error),
            model.Close, id: "pos-tip-declare-sheet", footer: _footer);
        Loaded += (_, _) => _amount.Focus();
    }

    /// <summary>Opens the sheet while the model is open and closes it when the model closes.</summary>
    public static void Attach(PosShell shell, PosTipDeclare model)
    {
        // One view per open period, captured by the handler: it is set when the state first
        // reports open and reset to null on close, so the next open builds a fresh view.
        TipDeclareView? open = null;
        model.State.Changed += st => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (!st.Open)
            {
                if (open is { } o) { open = null; shell.Close(o); }
                return;
            }
            if (open is null)
            {
                open = new TipDeclareView(model);
                shell.Open(open, "tip-declare", SheetPlacement.Center, width: 440);
            }
            open._busy = st.Busy;
            open._declared.Text = st.Declared is { } d ? PosAppStrings.TipDeclareDeclared(d.ToString("0.00", CultureInfo.CurrentCulture)) : "";
            open._error.Text = st.Error ?? "";
            open.Refresh();
        });
    }

    public bool CanDismiss => !_busy;

    public bool OnEnter()
    {
        // Returns true even when nothing is sent, for example with an empty box or while busy.
        if (!_busy && Amount() > 0) _ = _model.DeclareAsync(Amount());
        return true;
    }

    public void OnClosed() => _model.Close();

    /// <summary>The typed amount rounded to two decimals (a comma is a decimal point); 0 when empty or not positive.</summary>
    private double Amount()
    {
        // Example: " 12,5 " becomes "12.5" and parses to 12.5, while "-3" or "abc" give 0, which
        // keeps the confirm button disabled.
        var raw = (_amount.Text ?? "").Trim().Replace(',', '.');
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
            ? Math.Round(v, 2, MidpointRounding.AwayFromZero) : 0;
    }

    private void Refresh()
    {
        _amount.IsEnabled = !_busy;
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.PosCancel, onTap: _model.Close, enabled: !_busy),
            Ux.Button(_busy ? "…" : PosAppStrings.TipDeclareConfirm, Ux.Id("pos-tip-declare-confirm"),
                () => _ = _model.DeclareAsync(Amount()), kind: ButtonKind.Primary, enabled: !_busy && Amount() > 0));
    }
}
