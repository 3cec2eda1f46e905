using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garvora.Pos.App.Platform;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;
using Garvora.Scan;
using Garvora.Scan.Hid;
using S = Garvora.Pos.App.Strings.PosAppStrings;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// The operator PIN pad as a shared sheet. The <see cref="PinPadModel"/> opens and closes it: an
/// approval, an operator switch, or the shift lock. Digits come from the keyboard, the on-screen
/// keypad or a scanned staff badge.
/// </summary>
public sealed class PinPadView : UserControl, IPosSheet, IHidDirectInput
{
    private readonly Garvora.Pos.App.Session.PosOperatorModel _model;
    private readonly StackPanel _body = new() { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
    private readonly PosShell _shell;
    private readonly bool _lock;
    // The remote approval panel outlives a single render, so it is held here and detached when
    // the pad closes.
    private RemoteApprovalPanel? _remote;
    private void DetachRemote()
    {
        _remote?.Detach();
        _remote = null;
    }

    private PinPadView(PosShell shell, PosOperatorModel model, PinPadRequest request)
    {
        _model = model;
        _shell = shell;
        _lock = request is PinPadRequest.Lock;
        Content = PosSheet.Frame(_lock ? Lt.LockTitle : Garvora.Pos.App.Strings.PosAppStrings.PosPinSwitchTitle, _body, model.Close, "pin-pad-sheet",
            null, null, null, false, !_lock);
        Focusable = true;
        // Typing is global: the USB numpad and the on-screen keypad feed one value, whatever has
        // focus; the keypad clicks do not need focus at all. Enter submits a PIN that has been
        // typed. A text field on the pad (the remote approval note) takes its own keys.
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            if (e.Source is TextBox) return;
            var text = e.Text ?? "";
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                model.Key(c);
            }
            // Every other text input is swallowed here. Because the handler tunnels, it runs before
            // any child control sees the characters.
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Source is TextBox) return;
            if (e.Key == Key.Back)
            {
                model.Backspace();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter && e.KeyModifiers == KeyModifiers.None && model.Pad.Value.Value.Length > 0)
            {
                _ = model.SubmitAsync();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Focus is taken once the view is loaded, so Back and Enter reach the pad without a click.
        Loaded += (_, _) => Focus();
    }

    private PosPcCommandTexts Lt => PosPcCommandTexts.ForLocale(_model.Locale);

    /// <summary>
    /// The lock cannot be dismissed. The frame is built without dismiss for the same case.
    /// </summary>
    public bool CanDismiss => !_lock;

    /// <summary>
    /// Subscribe once at composition time: the model decides when the pad opens (an operation, a
    /// manager switch), the sheet takes its content from the latest request, and closes itself
    /// when the model has nothing on its desk. At most one pad at a time.
    /// </summary>
    public static void Attach(PosShell shell, PosOperatorModel model)
    {
        PinPadView? open = null;
        // Changed is marshalled onto the UI thread with Dispatcher.Post, so the view is opened,
        // rendered and closed there whichever thread raised it. The captured `open` is the single
        // pad for this Attach.
        model.Pad.Changed += st => shell.Dispatcher.Post(() =>
        {
            if (st.Request is null)
            {
                if (open is { } o)
                {
                    // The captured view is cleared before Close, so later changes create a new
                    // view instead of rendering into the closed one.
                    open = null;
                    o.DetachRemote();
                    shell.Close(o);
                }
                return;
            }
            // A lock and an ordinary pad never share one view: when the kind changes, the open
            // one closes first.
            if (open is not null && open._lock != st.Request is PinPadRequest.Lock)
            {
                var o = open;
                open = null;
                o.DetachRemote();
                shell.Close(o);
            }
            if (open is null)
            {
                open = new PinPadView(shell, model, st.Request);
                shell.Open(open, "pin-pad", SheetPlacement.Center, 420);
            }
            open.Render(st);
        });
    }

    public void OnClosed()
    {
        DetachRemote();
        // Never leave the pad pending with nobody at it: the operation that asked would stay
        // suspended.
        if (_model.Pad.Value.Request is not null) _model.Close();
    }

    public bool OnEnter()
    {
        _ = _model.SubmitAsync();
        return true;
    }

    /// <summary>A scanned staff badge replaces whatever was typed and is submitted at once.</summary>
    public bool OnHidScan(ScanEvent scan)
    {
        // A scan that arrives while a submit is in flight is dropped, not queued, and is still
        // reported as handled.
        if (_model.Pad.Value.Busy) return true;
        // The scan may land on top of what the keypad typed first, so the pad is cleared and
        // only the reader's value is entered before submitting.
        var reader = ReaderValue(typed: _model.Pad.Value.Value, raw: scan.Raw);
        // The length is read once at the start, so the loop removes exactly the characters present
        // and leaves the pad empty before the reader's value goes in.
        for (var i = _model.Pad.Value.Value.Length; i > 0; i--) _model.Backspace();
        foreach (var c in reader) _model.Key(c);
        _ = _model.SubmitAsync();
        return true;
    }

    /// <summary>The reader's own read of a swiped badge, when the keyboard typed more underneath.
    /// Falls back to the raw scan when the typed value does not end with it.</summary>
    internal static string ReaderValue(string typed, string raw)
    {
        // The raw scan is kept whenever there is nothing to reconcile: an empty scan, a typed
        // value no longer than the scan, or a typed value that does not end with it.
        if (raw.Length == 0 || typed.Length <= raw.Length || !typed.EndsWith(raw, StringComparison.Ordinal)) return raw;
        // Searches backward from where the raw read begins within the typed value. For typed
        // "12;1234" and raw "1234", the search starts at index 3, finds ';' at index 2, and
        // returns ";1234". The marker and everything after it win over the raw value.
        var identifier = typed.LastIndexOfAny(['%', ';'], typed.Length - raw.Length);
        if (identifier >= 0) return typed[identifier..];
        var classified = StaffBadge.Classify(raw);
        // A raw read that classifies as a barcode is taken as it is, whatever was typed before it.
        if (classified is { Kind: PinPadEntryKind.Barcode }) return raw;
        // Otherwise the whole typed value wins only when it reads as a badge itself.
        return StaffBadge.Classify(typed) is null ? raw : typed;
    }

    private void Render(PinPadUiState st)
    {
        // The body is rebuilt from scratch on every state, so each render reflects only the
        // current request, value and error.
        _body.Children.Clear();
        var request = st.Request;
        if (request is null) return;
        // A lock is a screen, not a sheet: no caption, no kind kicker, no frame chrome.
        if (request is PinPadRequest.Lock lck)
        {
            var inner = new StackPanel { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch };
            var by = PosPcCommands.LockedByLine(Lt, lck.LockedBy);
            if (by is not null)
            {
                var out_ = Ux.Text("🔐 " + by, "Pos.Text", bold: true);
                out_.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
                inner.Children.Add(Ux.Group("pos-lock-by", out_, by));
            }
            var hint = Ux.Caption(Lt.LockHint);
            hint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            hint.TextAlignment = Avalonia.Media.TextAlignment.Center;
            hint.Margin = new Avalonia.Thickness(0, 4, 0, 8);
            inner.Children.Add(hint);
            _body.Children.Add(Ux.Group("pos-lock-screen", inner, Lt.LockTitle));
        }
        else
        {
            var kind = Ux.Text(request is PinPadRequest.Switch
                    ? Garvora.Pos.App.Strings.PosAppStrings.PosPinSwitchTitle
                    : Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveTitle, "Pos.Text.Title", bold: true);
            kind.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            _body.Children.Add(kind);
            var why = Ux.Caption(HintFor(request));
            why.TextAlignment = Avalonia.Media.TextAlignment.Center;
            why.Margin = new Avalonia.Thickness(0, 4, 0, 12);
            _body.Children.Add(why);
        }
        var badgeHint = Ux.Caption(Garvora.Pos.App.Strings.PosAppStrings.ServiceBadgeHint);
        badgeHint.TextAlignment = Avalonia.Media.TextAlignment.Center;
        var badgeGroup = Ux.Group("pin-pad-badge-hint", badgeHint, Garvora.Pos.App.Strings.PosAppStrings.ServiceBadgeHint);
        badgeGroup.Margin = request is PinPadRequest.Lock ? new Avalonia.Thickness(0, 0, 0, 12) : new Avalonia.Thickness(0, -8, 0, 12);
        _body.Children.Add(badgeGroup);
        var masked = new string('•', st.Value.Length);
        var pinLike = StaffBadge.LooksLikeBadge(st.Value);
        // A value that looks like a badge always shows eight dots, so its real length is not
        // displayed.
        if (pinLike) masked = new string('•', 8);
        if (st.Value.Length == 0) masked = Garvora.Pos.App.Strings.PosAppStrings.PosPinInputPlaceholder;
        var vText = st.Value.Length == 0
            ? Ux.Text(masked, "Pos.Text.Title")
            : MoneyUx.Amount(masked, "Total");
        if (st.Value.Length == 0) Ux.Res(vText, TextBlock.ForegroundProperty, "Pos.TextMuted");
        vText.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        // The group text follows the same rule as the dots: the placeholder when empty, a single
        // dot for a badge, otherwise only the digit count, never the digits.
        var dots = Ux.Group("pin-pad-value", vText, st.Value.Length == 0 ? Garvora.Pos.App.Strings.PosAppStrings.PosPinInputPlaceholder : pinLike ? "•" : $"{st.Value.Length}");
        dots.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
        _body.Children.Add(dots);

        if (st.Error is { } err)
        {
            var e = MoneyUx.ToneLine(err, BannerTone.Error, "Pos.Text.Caption", false);
            e.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            var eg = Ux.Group("pin-pad-error", e, err);
            eg.HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center;
            eg.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            _body.Children.Add(eg);
        }

        // Ten-key pad: 1 to 9, then backspace, 0 and an empty cell.
        var grid = new UniformGrid4();
        foreach (var d in new[] { "1", "2", "3", "4", "5", "6", "7", "8", "9" })
        {
            grid.Add(PadKey(d, !st.Busy, () => _model.Digit(char.Parse(d))));
        }
        // Backspace is disabled on an empty value as well as while busy.
        grid.Add(PadKey("⌫", !st.Busy && st.Value.Length > 0, () => _model.Backspace()));
        grid.Add(PadKey("0", !st.Busy, () => _model.Digit('0')));
        grid.Add(new Border());
        grid.Panel.Margin = new Avalonia.Thickness(0, 12, 0, 12);
        _body.Children.Add(grid.Panel);

        var ok = Ux.Button(st.Busy ? "…" : Garvora.Pos.App.Strings.PosAppStrings.PosPinSubmit,
            Ux.Id("pin-pad-submit"), () => _ = _model.SubmitAsync(), ButtonKind.Critical,
            PosOperatorModel.CanSubmit(st));
        _body.Children.Add(Ux.Wide(ok, 8));
        if (request is PinPadRequest.Switch)
        {
            _body.Children.Add(Ux.Wide(Ux.Button(Garvora.Pos.App.Strings.PosAppStrings.ServiceManageBtn,
                Ux.Id("pos-pin-pad-manage"),
                _model.OpenManage, ButtonKind.Normal, !st.Busy), 8));
        }
        if (request is PinPadRequest.Lock)
        {
            // The lock's own way out: release the lock, then sign out.
            var out_ = Ux.Button(Lt.LockSignOut, Ux.Id("pos-lock-signout"),
                () => { _model.ReleaseLockForSignOut(); _ = _shell.Window.SignOutAsync(); },
                ButtonKind.Quiet, !st.Busy);
            // Keyboard focus stays with the pad itself.
            out_.Focusable = false;
            _body.Children.Add(Ux.Wide(out_, 0));
            var outHint = Ux.Caption(Lt.LockSignOutHint);
            outHint.TextAlignment = Avalonia.Media.TextAlignment.Center;
            outHint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
            outHint.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            _body.Children.Add(outHint);
            // A lock has no cancel and no remote approval. It ends only through a PIN or through
            // sign out.
            return;
        }
        if (request is PinPadRequest.Approve && _model.Remote.Ready)
        {
            // The panel is created once and reused across renders, so a re-render on each
            // keystroke keeps the same remote approval state. DetachRemote releases it when the
            // pad closes.
            _body.Children.Add(_remote ??= new RemoteApprovalPanel(_model.Remote, _model.RemoteTexts));
        }
        _body.Children.Add(Ux.Wide(Ux.Button(Garvora.Pos.App.Strings.PosAppStrings.PosCancel, null, _model.Close, ButtonKind.Quiet, !st.Busy), 0));
    }

    internal static string HintFor(PinPadRequest request) => request switch
    {
        PinPadRequest.ItemEdit edit => Garvora.Pos.App.Strings.PosAppStrings.ServiceItemEditPinHint(edit.ItemName),
        PinPadRequest.MenuPeriod => Garvora.Pos.App.Strings.PosAppStrings.ServiceMenuPeriodPinHint,
        PinPadRequest.BarcodeBind => Garvora.Pos.App.Strings.PosAppStrings.BarcodeBindPinHint,
        PinPadRequest.Approve approve => (approve.Kind switch
        {
            ApprovalKind.Discount => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintDiscount(approve.Detail ?? ""),
            ApprovalKind.Void => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintVoid,
            ApprovalKind.Refund => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintRefund(approve.Detail ?? ""),
            // Без подробности — снятие запора кассы; операция регистратора называет себя сама.
            ApprovalKind.Register => approve.Detail is { } op ? S.PosPinApproveHintOverride(op) : S.PosRegisterPinHint,
            ApprovalKind.Vault or ApprovalKind.ActionPin => approve.Detail ?? "",
            ApprovalKind.DiscountOverLimit => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintDiscount(approve.Detail ?? ""),
            ApprovalKind.CheckDiscount => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintCheckDiscount(approve.Detail ?? ""),
            ApprovalKind.VoidLine => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintVoidLine(approve.Detail ?? ""),
            ApprovalKind.RefundComp => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintRefund(approve.Detail ?? ""),
            ApprovalKind.Override => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintOverride(approve.Detail ?? ""),
            ApprovalKind.Settings => SettingsHint(approve.Detail),
            ApprovalKind.Restriction => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintTraining,
            ApprovalKind.Print => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintPrint(approve.Detail ?? ""),
            ApprovalKind.FreePrice => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintFreePrice(approve.Detail ?? ""),
            ApprovalKind.StaffMeal => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintStaffMeal(approve.Detail ?? ""),
            ApprovalKind.PaymentAdjust => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintPaymentAdjust(approve.Detail ?? ""),
            ApprovalKind.DesignMode => Garvora.Pos.App.Strings.PosAppStrings.PosPinApproveHintDesignMode,
            _ => Garvora.Pos.App.Strings.PosAppStrings.StoredValuePinApproveHintDebt(approve.Detail ?? "")
        }).Trim(),
        _ => Garvora.Pos.App.Strings.PosAppStrings.PosPinSwitchHint
    };

    /// <summary>What a settings approval is for: the workstation action or screen its detail names.</summary>
    internal static string SettingsHint(string? detail)
    {
        var what = detail switch
        {
            null or nameof(PosWorkstationAction.Maintenance) => null,
            nameof(PosWorkstationAction.Enable) => S.WinWorkstationLockMenu(S.WinWorkstationOn),
            nameof(PosWorkstationAction.Disable) => S.WinWorkstationLockMenu(S.WinWorkstationOff),
            nameof(PosWorkstationAction.AutostartOn) => S.WinWorkstationAutostart + ": " + S.WinWorkstationOn,
            nameof(PosWorkstationAction.AutostartOff) => S.WinWorkstationAutostart + ": " + S.WinWorkstationOff,
            nameof(PosWorkstationAction.Exit) => S.AppSignOut,
            "print-docs" => S.Table.Get("PrintDocsConfigure"),
            _ => detail,
        };
        return what is null ? S.PosPinApproveHintSettings : S.PosPinApproveHintOverride(what);
    }

    private static Button PadKey(string label, bool enabled, Action onClick) =>
        MoneyUx.Key(label, Ux.Id("pin-key-" + label), onClick, enabled);

    private sealed class UniformGrid4
    {
        public Avalonia.Controls.Primitives.UniformGrid Panel { get; } = new() { Columns = 3 };
        public void Add(Control el) => Panel.Children.Add(el);
    }

}
