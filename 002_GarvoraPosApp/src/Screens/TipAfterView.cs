using System;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>The "add a tip after payment" sheet («Чаевые для администратора»): an amount add-on on an already-printed receipt. Ux-only, like the other POS sheets; no platform dependency.</summary>
public sealed class TipAfterView : UserControl, IPosSheet
{
    /// <summary>
    /// The order this sheet is for. Attach compares its OrderId to tell when the model has moved on
    /// to another order.
    /// </summary>
    private readonly PosTipAfter _model;
    private readonly TipAfterTarget _target;
    private readonly TextBox _custom;
    private readonly WrapPanel _presets = new();
    private readonly StackPanel _methods = new();
    private readonly ContentControl _footer;
    private string _method;
    private int? _preset;
    private bool _busy;

    private TipAfterView(PosTipAfter model, TipAfterTarget target)
    {
        _model = model;
        _target = target;
        // If the target lists no methods, "cash" is picked. CanConfirm then stays false, because
        // the list does not contain it.
        _method = target.Methods.FirstOrDefault() ?? "cash";
        _footer = new ContentControl { IsTabStop = false, Focusable = false };
        _custom = Ux.Input(Ux.Id("pos-tip-after-custom"), PosAppStrings.TipAfterCustom, "", false, true, 0);
        _custom.TextChanged += (_, _) =>
        {
            // A user-typed amount replaces any preset (not one written while switching presets).
            if (_custom.IsKeyboardFocusWithin) _preset = null;
            Refresh();
        };

        var hint = Ux.Caption(PosAppStrings.TipAfterHint);
        hint.Margin = new Thickness(0, 0, 0, 12);
        var body = Ux.Column(8,
            hint,
            _presets,
            Ux.Labeled(PosAppStrings.TipAfterCustom, _custom),
            _methods);

        Content = PosSheet.Frame(PosAppStrings.TipAfterTitle + " · №" + target.OrderNumber, body,
            model.CloseSheet, id: "pos-tip-after-sheet", footer: _footer);
        Loaded += (_, _) => _custom.Focus();
        Refresh();
    }

    /// <summary>One-shot: open the sheet when the model opens for some order; close it on any terminal.</summary>
    public static void Attach(PosShell shell, PosTipAfter model)
    {
        TipAfterView? open = null;
        // State changes are posted to the UI dispatcher, so this handler only touches controls on
        // the UI thread.
        model.State.Changed += st => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            if (!st.Open || st.Target is null)
            {
                // `open` is cleared before Close. When OnClosed calls CloseSheet and another state
                // change arrives, it finds nothing open and does not close the sheet a second
                // time.
                if (open is { } o) { open = null; shell.Close(o); }
                return;
            }

            // A new target while one is open (the model moved to another order) — re-create.
            if (open is not null && open._target.OrderId != st.Target.OrderId) { shell.Close(open); open = null; }
            if (open is null)
            {
                open = new TipAfterView(model, st.Target);
                shell.Open(open, "tip-after", SheetPlacement.Center, width: 480);
            }
            // The busy flag is copied from the model on every change. Refresh then disables the
            // inputs and buttons while a confirm is in flight.
            open._busy = st.Busy;
            open.Refresh();
        });
    }

    /// <summary>The banner offering a tip for the order the model holds. Read-only on the model; the tap opens the sheet.</summary>
    public static Control Bar(PosShell shell, PosTipAfter model)
    {
        var host = new ContentControl { IsTabStop = false, Focusable = false, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 16, 0) };
        model.State.Changed += st => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            var target = st.Target;
            if (target is null) { host.Content = null; return; }
            var pill = ("＋ " + PosAppStrings.TipAfterOpen + " · №" + target.OrderNumber)
                       + (target.Added > 0 ? " (" + Ux.Price(target.Added, target.Currency) + ")" : "");
            var open = Ux.Button(pill, Ux.Id("pos-tip-after-button"), model.OpenSheet, kind: ButtonKind.Primary, enabled: !st.Busy);
            var dismiss = Ux.IconButton("\uE711", PosAppStrings.PosCancel, onTap: model.Dismiss);
            dismiss.IsEnabled = !st.Busy;
            dismiss.Margin = new Thickness(4, 0, 0, 0);
            var bar = Ux.Row(open, dismiss);
            var surface = new Border { Child = bar, Padding = new Thickness(8), CornerRadius = new CornerRadius(12) };
            Ux.Res(surface, Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
            host.Content = Ux.Group("pos-tip-after-bar", surface, pill);
        });
        return host;
    }

    /// <summary>
    /// The sheet cannot be dismissed while the model reports busy.
    /// </summary>
    public bool CanDismiss => !_busy;

    /// <summary>Enter adds the amount on a valid input, exactly like the confirm button: a disabled Enter is a no-op that keeps the sheet open.</summary>
    public bool OnEnter() { if (CanConfirm(Amount())) _model.ConfirmAsync(Amount(), _method); return true; }

    public void OnClosed() => _model.CloseSheet(); // closing by any other means is a cancel

    /// <summary>The entered amount, rounded to two decimals; 0 when empty or non-positive.</summary>
    private double Amount()
    {
        // A comma becomes a dot, so "12,5" parses as 12.5 under the invariant culture. Thousands
        // separators are not allowed, so "1,000.5" turns into "1.000.5", fails to parse and gives
        // 0. Rounding is away from zero, so 2.125 gives 2.13.
        var raw = (_custom.Text ?? "").Trim().Replace(',', '.');
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v > 0
            ? Math.Round(v, 2, MidpointRounding.AwayFromZero) : 0;
    }

    /// <summary>
    /// The selected method must be one the target offers, as well as the amount being positive.
    /// </summary>
    private bool CanConfirm(double amount) => !_busy && amount > 0 && _target.Methods.Contains(_method);

    private void PickPreset(int p)
    {
        _preset = p;
        // The "0.##" format and the invariant culture write a value that Amount() parses back
        // unchanged, for example 12.5 becomes "12.5". Writing the text fires TextChanged, which
        // refreshes the sheet again.
        _custom.Text = PosTipAfter.Preset(_target, p).ToString("0.##", CultureInfo.InvariantCulture);
        Refresh();
    }

    /// <summary>
    /// Presets, methods and footer are rebuilt from scratch each time. Any change to _busy,
    /// _method, _preset or the text must end with a call here.
    /// </summary>
    private void Refresh()
    {
        var amount = Amount();

        // Presets: percent of the bill's subtotal. No subtotal → no presets: the cashier types the amount.
        _presets.Children.Clear();
        if (_target.Subtotal > 0)
            foreach (var p in _target.Presets)
            {
                // A chip is highlighted only while _preset equals its percent. Typing clears
                // _preset.
                var chip = Ux.Chip(p + "% · " + Ux.Price(PosTipAfter.Preset(_target, p), _target.Currency), _preset == p,
                    Ux.Id("pos-tip-after-preset-" + p), () => PickPreset(p));
                chip.IsEnabled = !_busy;
                chip.Margin = new Thickness(0, 0, 8, 8);
                _presets.Children.Add(chip);
            }

        // Method: shown only when there are two or more (one method is not a choice to render).
        _methods.Children.Clear();
        if (_target.Methods.Count > 1)
        {
            _methods.Children.Add(Ux.Section(PosAppStrings.TipAfterMethod));
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var m in _target.Methods)
            {
                var chip = Ux.Chip(m == "card" ? PosAppStrings.PosPaymentCard : PosAppStrings.PosPaymentCash, _method == m,
                    Ux.Id("pos-tip-after-method-" + m), () => { _method = m; Refresh(); });
                chip.IsEnabled = !_busy;
                chip.Margin = new Thickness(0, 0, 8, 0);
                row.Children.Add(chip);
            }
            _methods.Children.Add(row);
        }

        _custom.IsEnabled = !_busy;
        var confirmLabel = _busy ? "…" : amount > 0
            ? PosAppStrings.TipAfterConfirm + " · " + Ux.Price(amount, _target.Currency)
            : PosAppStrings.TipAfterConfirm;
        _footer.Content = PosSheet.Actions(
            Ux.Button(PosAppStrings.PosCancel, onTap: _model.CloseSheet, enabled: !_busy),
            Ux.Button(confirmLabel, Ux.Id("pos-tip-after-confirm"), () => _model.ConfirmAsync(Amount(), _method),
                kind: ButtonKind.Primary, enabled: CanConfirm(amount)));
    }
}
