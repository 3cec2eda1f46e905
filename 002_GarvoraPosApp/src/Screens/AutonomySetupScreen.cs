/*
 * Two sheets drive the station's autonomy model from the session. The setup view shows readiness
 * for the current location and offers actions to register, refresh the bundle, request a
 * delegation key and open the picker. The pick view lists operators and takes a four-digit PIN
 * from an on-screen pad or the keyboard; a successful submit closes it and makes that person the
 * till's operator. Each view subscribes to the model's Ui and station Changed events in its
 * constructor and rebuilds its body on every change. It detaches in OnClosed, so the shell must
 * call OnClosed or the handlers stay attached to the model.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garvora.Core.Models;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Money;
using Garvora.Sync.Autonomy;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Inline setup surface for the station: readiness for the current location,
/// plus register / bundle refresh / delegation actions.
/// </summary>
public sealed class AutonomySetupView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosAutonomy _model;
    /// <summary>
    /// Render clears this panel and rebuilds it completely each time, so no control state carries
    /// over from one render to the next.
    /// </summary>
    private readonly StackPanel _body = new();

    public AutonomySetupView(PosShell shell)
    {
        _shell = shell;
        _model = shell.Session.Autonomy;
        Content = PosSheet.Frame(PosAppStrings.AutonomySetupTitle, _body,
            onBackdrop: () => shell.Close(this), id: "autonomy-setup-sheet");

        // These subscriptions are removed in OnClosed; the model comes from the session, so it can
        // outlive this sheet.
        _model.Ui.Changed += OnUi;
        _model.Changed += OnStation;
        Render();
    }

    /// <summary>
    /// Post queues Render on Avalonia's UI thread, so it works whichever thread raises the event,
    /// and Render runs after the handler has returned.
    /// </summary>
    private void OnUi(PosAutonomyUi _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(Render);
    private void OnStation() => global::Avalonia.Threading.Dispatcher.UIThread.Post(Render);

    public void OnClosed()
    {
        _model.Ui.Changed -= OnUi;
        _model.Changed -= OnStation;
    }

    /// <summary>
    /// Builds the whole body from the current Ui snapshot, the station and the session location, in
    /// a fixed order: hint, location, readiness, message, error, action buttons.
    /// </summary>
    private void Render()
    {
        var session = _shell.Session;
        var ui = _model.Ui.Value;
        var station = _model.Station;

        _body.Children.Clear();
        _body.Children.Add(Ux.Wide(Ux.Caption(PosAppStrings.AutonomySetupHint)));

        var loc = session.CurrentLocation;
        _body.Children.Add(Ux.Wide(Ux.Text(
            loc is null ? PosAppStrings.AutonomyNoLocation : PosAppStrings.AutonomyLocation(loc.DisplayName),
            "Garvora.Text.Body")));

        _body.Children.Add(Ux.Section(PosAppStrings.AutonomyReadinessTitle));
        var block = new StackPanel();
        foreach (var line in _model.Readiness())
        {
            // Any tone not listed, including values added to AutonomyTone later, falls back to an
            // Info banner.
            var tone = line.Tone switch
            {
                AutonomyTone.Ok => BannerTone.Success,
                AutonomyTone.Warn => BannerTone.Warning,
                AutonomyTone.Bad => BannerTone.Error,
                _ => BannerTone.Info,
            };
            block.Children.Add(AutonomyUx.Pad(Ux.Banner(line.Text, tone), 4));
        }
        _body.Children.Add(Ux.Wide(Ux.Group("autonomy-readiness", block, PosAppStrings.AutonomyReadinessTitle)));

        if (ui.Message is { } msg)
        {
            _body.Children.Add(AutonomyUx.Pad(Ux.Banner(msg, BannerTone.Success, "autonomy-setup-message")));
        }

        if (ui.Error is { } err)
        {
            _body.Children.Add(AutonomyUx.Pad(Ux.Banner(err, BannerTone.Error, "autonomy-setup-error")));
        }

        // A null station counts as not provisioned, which disables refresh, delegation and the
        // picker button.
        bool provisioned = station?.Provisioned == true;
        var me = session.Me.Value;
        // While busy the label shows "…" and the button is disabled. Registering needs both a
        // station and a location, and an empty name is passed when the location is missing.
        _body.Children.Add(Ux.Wide(Ux.Button(
            ui.Busy ? "…" : provisioned ? PosAppStrings.AutonomyRegisterAgain : PosAppStrings.AutonomyRegister,
            id: Ux.Id("autonomy-register"),
            onClick: () => _model.RegisterAsync(loc?.Id, loc?.DisplayName ?? ""),
            kind: provisioned ? ButtonKind.Normal : ButtonKind.Primary,
            enabled: !ui.Busy && station is not null && loc is not null)));

        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyRefreshBundle,
            id: Ux.Id("autonomy-refresh-bundle"),
            onClick: () => _model.RefreshAsync(),
            enabled: !ui.Busy && provisioned)));

        // Delegation needs the signed-in user's Sub, so it stays disabled until session.Me has a
        // value.
        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyDelegationKey,
            id: Ux.Id("autonomy-delegation"),
            onClick: () => _model.DelegationAsync(me?.Sub),
            enabled: !ui.Busy && provisioned && me is not null)));

        // The picker needs a bundle. A null station, or a BundleVersion of 0, gives 0 and leaves
        // this button disabled.
        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyPickTitle,
            id: Ux.Id("autonomy-open-pick"),
            onClick: () => _shell.OpenAutonomyPick(),
            kind: ButtonKind.Primary,
            enabled: provisioned
                && (station?.Readiness().BundleVersion ?? 0L) > 0L)));

        // The lock button appears only while the station holds an active session. It takes the cashier off the till
        // (and off the station) and asks the station's pick again.
        if (station?.Session is not null)
        {
            // SetOperator(null) runs before the picker opens, so the till has no operator while
            // the picker is showing.
            _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyLockTill,
                onClick: () => { _shell.Session.SetOperator(null); _shell.OpenAutonomyPick(); })));
        }
    }
}

/// <summary>The bundled-operator PIN lock screen: pick an operator, then enter
/// the PIN.</summary>
public sealed class AutonomyPickView : UserControl, IPosSheet
{
    private readonly PosShell _shell;
    private readonly PosAutonomy _model;
    private readonly StackPanel _body = new();

    public AutonomyPickView(PosShell shell)
    {
        _shell = shell;
        _model = shell.Session.Autonomy;
        Content = PosSheet.Frame(PosAppStrings.AutonomyPickTitle, _body,
            onBackdrop: () => shell.Close(this), id: "autonomy-pick-sheet");

        // The sheet takes focus and both handlers tunnel, so typed characters and Backspace reach
        // the model before any child control sees them.
        Focusable = true;
        AddHandler(InputElement.TextInputEvent, (_, e) =>
        {
            // Every typed character goes to Digit, and the event is always marked handled; which
            // characters count is left to the model.
            foreach (char c in e.Text ?? "")
            {
                _model.Digit(c);
            }
            e.Handled = true;
        }, RoutingStrategies.Tunnel);
        AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            // Only Backspace is consumed; other keys keep routing normally.
            if (e.Key == global::Avalonia.Input.Key.Back)
            {
                _model.Backspace();
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        // Focusing on Loaded lets keyboard digits arrive without a click first.
        Loaded += (_, _) => Focus();

        _model.Ui.Changed += OnUi;
        _model.Changed += OnStation;
        Render();
    }

    private void OnUi(PosAutonomyUi _) => global::Avalonia.Threading.Dispatcher.UIThread.Post(Render);
    private void OnStation() => global::Avalonia.Threading.Dispatcher.UIThread.Post(Render);

    /// <summary>
    /// Always reports the key as handled, even when Unlock returns early.
    /// </summary>
    public bool OnEnter()
    {
        Unlock();
        return true;
    }

    /// <summary>A PIN that opens the station makes its person the till's operator (the head names them) and closes
    /// the sheet. The bundle carries no role: it is the staff directory's (its machine copy offline), none without it.</summary>
    private async void Unlock()
    {
        // Continues only when Submit succeeds and the station now holds a session; otherwise the
        // sheet stays open.
        if (!_model.Submit() || _model.Station?.Session is not { } who) return;
        // The sheet closes before the directory lookup, so the user is not held up by the await.
        _shell.Close(this);
        string? role = null;
        // The role comes from the first employee whose Sub equals the person id; no match gives
        // null. A cancelled lookup returns without setting any operator.
        try { role = (await _shell.Session.Staff.EmployeesAsync(_shell.Session.Life)).FirstOrDefault(e => e.Sub == who.Person.Id)?.Role; }
        catch (OperationCanceledException) { return; }
        catch (Exception e) when (e is IOException or InvalidOperationException or HttpRequestException) { }
        // Reached after a successful lookup or a caught I/O, invalid-operation or HTTP error. For
        // example, if the directory is unreachable, the operator is still set, with a null role.
        _shell.Session.SetOperator(new PinOperator(who.Person.Id, who.Name, role));
    }

    /// <summary>Back from the PIN step returns to the picker first; otherwise the
    /// shell handles it.</summary>
    public bool OnBack()
    {
        // With no one picked the sheet is already at the picker, so false hands Back to the shell.
        if (_model.Ui.Value.Picked is null)
        {
            return false;
        }
        _model.Pick(null);
        return true;
    }

    public void OnClosed()
    {
        // Clearing the pick means the sheet always reopens at the operator list, not halfway
        // through PIN entry.
        _model.Pick(null);
        _model.Ui.Changed -= OnUi;
        _model.Changed -= OnStation;
    }

    private void Render()
    {
        var ui = _model.Ui.Value;
        var station = _model.Station;

        _body.Children.Clear();
        var session = station?.Session;
        _body.Children.Add(AutonomyUx.Pad(Ux.Banner(
            session is null ? PosAppStrings.AutonomyLockedBanner : PosAppStrings.AutonomyPinFor(session.Name),
            session is null ? BannerTone.Warning : BannerTone.Success,
            "autonomy-banner")));

        // A non-empty clock status shows an error banner and a confirm button; a null or empty
        // status shows neither.
        var clock = station?.ClockStatus();
        if (clock is { Length: > 0 })
        {
            _body.Children.Add(AutonomyUx.Pad(Ux.Banner(PosAppStrings.AutonomyClockBanner, BannerTone.Error,
                "autonomy-clock-banner")));
            _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyClockConfirm,
                id: Ux.Id("autonomy-clock-confirm"),
                onClick: _model.ConfirmTime)));
        }

        if (ui.Message is { } msg)
            _body.Children.Add(AutonomyUx.Pad(Ux.Banner(msg, BannerTone.Success)));

        if (ui.Error is { } err)
            _body.Children.Add(AutonomyUx.Pad(Ux.Banner(err, BannerTone.Error)));

        // Two phases: with nobody picked, list the operators and return; otherwise fall through to
        // PIN entry.
        if (ui.Picked is not { } persona)
        {
            _body.Children.Add(Ux.Wide(Ux.Group(
                "autonomy-pick-title", Ux.Caption(PosAppStrings.AutonomyPickHint), PosAppStrings.AutonomyPickHint)));

            // A null station yields an empty list, which shows the empty-roster banner.
            var operators = station?.Operators() ?? Array.Empty<PosOperator>();
            if (operators.Count == 0)
            {
                _body.Children.Add(AutonomyUx.Pad(Ux.Banner(
                    PosAppStrings.AutonomyPickEmpty, BannerTone.Info, "autonomy-pick-empty")));
            }
            foreach (var person in operators)
            {
                // An empty name falls back to the person id. Badges are appended, for example
                // "Name · local · no PIN". Operators without a PIN get a disabled button.
                string label = person.Name.Length > 0 ? person.Name : person.Person.Id;
                if (person.Local)
                {
                    label += " · " + PosAppStrings.AutonomyLocalBadge;
                }
                if (!person.PinReady)
                {
                    label += " · " + PosAppStrings.AutonomyNoPinBadge;
                }
                _body.Children.Add(Ux.Wide(Ux.Button(label,
                    id: Ux.Id("autonomy-pick-person"),
                    onClick: () => _model.Pick(person),
                    enabled: person.PinReady), 4));
            }
            return;
        }

        // PIN entry: an on-screen numeric pad; digits may also be typed on a keyboard.
        var name = persona.Name.Length > 0 ? persona.Name : persona.Person.Id;
        var who = Ux.Text(PosAppStrings.AutonomyPinFor(name), "Garvora.Text.Title", emphasized: true);
        who.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
        _body.Children.Add(who);

        // Fills four slots. For example, a Pin of "12" renders as "••○○", and submit enables only
        // once all four are filled.
        string digits = new string('•', ui.Pin.Length) + new string('○', 4 - ui.Pin.Length);
        var dots = Ux.Text(digits, "Garvora.Text.Headline");
        dots.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
        // The group's label is the number of digits entered, never the digits themselves.
        var pinValue = Ux.Group("autonomy-pin-value", dots, ui.Pin.Length.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        pinValue.HorizontalAlignment = global::Avalonia.Layout.HorizontalAlignment.Center;
        _body.Children.Add(pinValue);

        if (ui.PinError is { } pinErr)
        {
            _body.Children.Add(AutonomyUx.Pad(Ux.Banner(pinErr, BannerTone.Error, "autonomy-pin-error")));
        }

        // Three columns lay out 1–9 in three rows, then backspace, 0, and an empty Border that
        // fills the last cell so 0 sits in the middle.
        var pad = new UniformGrid
        {
            Columns = 3,
            Margin = new global::Avalonia.Thickness(0, 12, 0, 12),
        };
        foreach (char key in "123456789")
        {
            // Each lambda holds its own copy of the key character.
            char captured = key;
            pad.Children.Add(Key(key.ToString(), () => _model.Digit(captured)));
        }
        pad.Children.Add(Key("⌫", _model.Backspace));
        pad.Children.Add(Key("0", () => _model.Digit('0')));
        pad.Children.Add(new Border());
        _body.Children.Add(pad);

        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyUnlock,
            id: Ux.Id("autonomy-pin-submit"),
            onClick: Unlock,
            kind: ButtonKind.Primary,
            enabled: ui.Pin.Length == 4)));

        // Unlike OnBack, this always clears the pick and returns to the operator list.
        _body.Children.Add(Ux.Wide(Ux.Button(PosAppStrings.AutonomyBack, onClick: () => _model.Pick(null)), 0));
    }

    /// <summary>
    /// Makes a large keypad button that never takes focus.
    /// </summary>
    private static Button Key(string label, Action onClick)
    {
        var b = Ux.Button(label, onClick: onClick);
        b.FontSize = 22;
        b.MinHeight = 60;
        b.Margin = new global::Avalonia.Thickness(4);
        // Keyboard focus stays on the sheet so typed digits still reach it.
        b.Focusable = false;
        return b;
    }
}

internal static class AutonomyUx
{
    /// <summary>
    /// Wraps a control in a Border with a bottom margin only. The default is 8; readiness lines
    /// pass 4 to sit tighter.
    /// </summary>
    public static global::Avalonia.Controls.Control Pad(global::Avalonia.Controls.Control e, double bottom = 8)
        => new Border { Child = e, Margin = new global::Avalonia.Thickness(0, 0, 0, bottom) };
}
