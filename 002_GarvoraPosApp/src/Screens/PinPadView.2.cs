/*
 * Shows a centred PIN keypad sheet whose lifetime follows the operator model's pad state. Attach
 * subscribes to pad changes and, on the UI dispatcher, opens one view when a request appears,
 * re-renders it on every later change, and closes it when the request clears. Each render rebuilds
 * the whole body from the state, so the view keeps no PIN of its own: taps, physical digits,
 * backspace, submit and cancel all go back to the model, which publishes the next state.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.Money;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Hoja centrada con teclado numérico para el PIN: sirve para cambiar de operador o para que el encargado autorice
/// un gesto protegido (descuento, anulación, devolución o deuda). Se abre mientras haya una petición pendiente.
/// </summary>
public sealed class PinPadView : UserControl, IPosSheet
{
    private readonly PosOperatorModel _model;
    private readonly StackPanel _body = new() { HorizontalAlignment = HorizontalAlignment.Stretch };

    private PinPadView(PosShell shell, PosOperatorModel model)
    {
        _model = model;
        Content = PosSheet.Frame(PosAppStrings.PosPinSwitchTitle, _body, model.Close, "pin-pad-sheet");
        // Los dígitos del teclado físico entran al PIN mientras la hoja está visible y tiene el foco.
        Focusable = true;
        // Tunnel routing sees the text before any child does. Non-digit characters are dropped but
        // the event is still marked handled, so typing "a1b2" adds only 1 and 2.
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            var text = e.Text ?? "";
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (char.IsAsciiDigit(c)) model.Digit(c);
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Back) { model.Backspace(); e.Handled = true; }
        }, RoutingStrategies.Tunnel);
        Loaded += (_, _) => Focus();
    }

    public static void Attach(PosShell shell, PosOperatorModel model)
    {
        // Captured by the handler and shared across every change notification, so each Attach
        // keeps at most one open sheet.
        PinPadView? open = null;
        model.Pad.Changed += st => shell.Dispatcher.Post(() =>
        {
            if (st.Request is null)
            {
                if (open is not null)
                {
                    // The field is cleared before closing, so a later request builds a fresh view
                    // instead of reusing the closed one.
                    var closing = open;
                    open = null;
                    shell.Close(closing);
                }
            }
            else
            {
                if (open is null)
                {
                    open = new PinPadView(shell, model);
                    shell.Open(open, "pin-pad", SheetPlacement.Center, 420);
                }
                // Runs for the first request and for every later change, such as a digit, busy or
                // error, while the sheet stays open.
                open.Render(st);
            }
        });
    }

    /// <summary>
    /// If the request has already cleared, the sheet is closing because of Attach, and the model is
    /// not closed a second time.
    /// </summary>
    public void OnClosed()
    {
        // Cerrar por el fondo cancela lo que se estaba pidiendo de verdad.
        if (_model.Pad.Value.Request is not null) _model.Close();
    }

    public bool OnEnter()
    {
        _model.SubmitAsync();
        return true;
    }

    private void Render(PinPadUiState st)
    {
        // Everything is rebuilt from the state on every change, so no control from an earlier
        // render survives.
        _body.Children.Clear();
        if (st.Request is not { } request) return;

        var title = Ux.Text(request is PinPadRequest.Approve ? PosAppStrings.PosPinApproveTitle : PosAppStrings.PosPinSwitchTitle, "Garvora.Text.Title", null, true, true);
        title.HorizontalAlignment = HorizontalAlignment.Center;
        _body.Children.Add(title);
        var hint = Ux.Caption(HintFor(request));
        hint.TextAlignment = TextAlignment.Center;
        hint.Margin = new Thickness(0, 4, 0, 12);
        _body.Children.Add(hint);

        // Valor enmascarado: un punto por dígito; el grupo expone solo la longitud.
        var value = Ux.Text(st.Value.Length == 0 ? PosAppStrings.PosPinInputPlaceholder : new string('•', st.Value.Length), "Garvora.Text.Headline", null, false, true);
        value.HorizontalAlignment = HorizontalAlignment.Center;
        // For a value "1234" the headline shows four dots and the group is labelled "4".
        var valueGroup = Ux.Group("pin-pad-value", value, st.Value.Length == 0 ? PosAppStrings.PosPinInputPlaceholder : $"{st.Value.Length}");
        valueGroup.HorizontalAlignment = HorizontalAlignment.Center;
        _body.Children.Add(valueGroup);

        if (st.Error is not null)
        {
            var err = Ux.Text(st.Error, "Garvora.Text.Caption", Ux.Rgb(0xB91C1C), false, true);
            err.HorizontalAlignment = HorizontalAlignment.Center;
            var errGroup = Ux.Group("pin-pad-error", err, st.Error);
            errGroup.HorizontalAlignment = HorizontalAlignment.Center;
            errGroup.Margin = new Thickness(0, 6, 0, 0);
            _body.Children.Add(errGroup);
        }

        // Three columns place the nine digits in three rows. Backspace, 0 and an empty Border then
        // fill a fourth row of 12 cells.
        var pad = new UniformGrid4();
        foreach (var d in "123456789")
        {
            var digit = d;
            pad.Add(PadKey($"{digit}", !st.Busy, () => _model.Digit(digit)));
        }
        // Backspace is disabled while busy or when nothing has been typed.
        pad.Add(PadKey("⌫", !st.Busy && st.Value.Length > 0, _model.Backspace));
        pad.Add(PadKey("0", !st.Busy, () => _model.Digit('0')));
        pad.Add(new Border());
        pad.Panel.Margin = new Thickness(0, 12, 0, 12);
        _body.Children.Add(pad.Panel);

        // Submit is enabled only for 4 to 6 digits when not busy, so 3 or 7 digits keep it
        // disabled. While busy it shows an ellipsis.
        var submit = Ux.Button(st.Busy ? "…" : PosAppStrings.PosPinSubmit, Ux.Id("pin-pad-submit"), () => _model.SubmitAsync(), ButtonKind.Primary, !st.Busy && st.Value.Length >= 4 && st.Value.Length <= 6);
        _body.Children.Add(Ux.Wide(submit, 8));
        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.PosCancel, null, _model.Close, ButtonKind.Normal, !st.Busy), 0));
    }

    /// <summary>
    /// A null Detail becomes an empty string and the result is trimmed. Any approval kind other
    /// than discount, void or refund gets the debt hint. Every non-approval request gets the switch
    /// hint.
    /// </summary>
    private static string HintFor(PinPadRequest request) => request switch
    {
        PinPadRequest.Approve a => a.Kind switch
        {
            ApprovalKind.Discount => PosAppStrings.PosPinApproveHintDiscount(a.Detail ?? "").Trim(),
            ApprovalKind.Void => PosAppStrings.PosPinApproveHintVoid.Trim(),
            ApprovalKind.Refund => PosAppStrings.PosPinApproveHintRefund(a.Detail ?? "").Trim(),
            _ => PosAppStrings.StoredValuePinApproveHintDebt(a.Detail ?? "").Trim(),
        },
        _ => PosAppStrings.PosPinSwitchHint,
    };

    private static Button PadKey(string label, bool enabled, Action onClick)
    {
        // The label becomes part of the id, so the backspace key's id is "pin-key-⌫".
        var b = Ux.Button(label, Ux.Id($"pin-key-{label}"), onClick, ButtonKind.Normal, enabled);
        b.FontSize = 22;
        b.MinHeight = 64;
        b.Margin = new Thickness(4);
        // No roba el foco de la hoja al pulsarse.
        b.Focusable = false;
        return b;
    }

    private sealed class UniformGrid4
    {
        public UniformGrid Panel { get; } = new() { Columns = 3 };
        public void Add(Control el) => Panel.Children.Add(el);
    }
}
