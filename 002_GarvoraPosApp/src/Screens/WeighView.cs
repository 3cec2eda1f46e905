/*
 * Shows a weighing modal that reads a scale through the print bridge on a 200 ms timer and
 * displays the weight, its stability and the price. The cashier can confirm the scale reading,
 * type or tap a weight in kg, or let auto-confirm fire. Attach listens for the controller's weigh
 * requests and opens one view per request on the shell's dispatcher. Tick drives PollAsync, which
 * feeds weight reads and device rosters into PosWeighSession; that session decides timing,
 * stability and when auto-confirm is due, and Refresh redraws from it. Finish and Cancel end the
 * view once: they stop the timer, cancel bridge calls and close the sheet, and Finish also hands
 * the kg to the controller.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Print.Bridge;
using Garvora.Pos;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Controller;
using Garvora.Pos.Scale;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Weighing modal: live scale reading, a typed cross-check with presets and a keypad,
/// and an optional auto-confirm.
/// </summary>
public sealed class WeighView : Avalonia.Controls.UserControl, IPosSheet
{
    /// <summary>
    /// Preset weights in grams. Each button writes grams/1000 as kg text into the manual box, so
    /// 250 becomes 0.25 kg. The button label is "1 kg" when the weight is a whole kilogram,
    /// otherwise "250 g" style.
    /// </summary>
    static readonly int[] PresetsG = { 250, 500, 1000 };
    /// <summary>
    /// Keypad keys in the order the three-column grid lays them out. "dot" and "back" are tokens:
    /// they are shown as "." and "⌫" and passed unchanged to PosWeighInput.Press.
    /// </summary>
    static readonly string[] PadKeys = { "7", "8", "9", "4", "5", "6", "1", "2", "3", "dot", "0", "back" };

    readonly PosOrderController _ctl;
    readonly PosBridge _bridge;
    readonly PosWeighRequest _req;
    readonly string _locationId;
    readonly string _currency;
    readonly PosWeighTexts _tx;
    readonly PosWeighSession _session;
    readonly DispatcherTimer _timer;
    readonly CancellationTokenSource _cts;
    readonly TextBlock _grams;
    readonly Ellipse _dot;
    readonly TextBlock _status;
    readonly TextBlock _price;
    readonly ContentControl _banner;
    readonly Button _confirm;
    readonly TextBox _manual;
    readonly Button _manualConfirm;
    readonly TextBlock _total;
    readonly ToggleButtonHost _auto;
    /// <summary>
    /// Set once by Finish, Cancel or OnClosed. After that, Tick, Refresh and late poll results do
    /// nothing, so a second tap or a slow poll cannot confirm twice.
    /// </summary>
    bool _done;
    /// <summary>
    /// Keeps at most one poll in flight. _nextPoll and _nextRoster are Environment.TickCount64
    /// deadlines in milliseconds.
    /// </summary>
    bool _polling;
    long _nextPoll;
    long _nextRoster;
    /// <summary>
    /// The bridge route ("local" or "lan") that last answered. Later reads use only this route
    /// until one of them gets no answer.
    /// </summary>
    string? _route;

    internal WeighView(
        PosOrderController ctl,
        PosBridge bridge,
        PosWeighRequest req,
        string? locationId,
        string currency,
        string locale)
    {
        _ctl = ctl;
        _bridge = bridge;
        _req = req;
        // A null location is kept as null here; ReadAsync checks for it and reports "no location"
        // without calling the bridge.
        _locationId = locationId!;
        _currency = currency;
        _tx = PosWeighTexts.For(locale);
        // The auto-confirm choice comes from device preferences, and the toggle saves it back on
        // each click.
        _session = new PosWeighSession { Auto = PosWeighDevicePrefs.LoadAuto() };
        _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        _cts = new CancellationTokenSource();

        _grams = Ux.Text("0.000 kg", "Pos.Text.Title", bold: true);
        _grams.FontSize = 36;
        _grams.HorizontalAlignment = HorizontalAlignment.Center;
        _dot = new Ellipse { Width = 12, Height = 12 };
        _status = Ux.Caption("");
        _status.VerticalAlignment = VerticalAlignment.Center;
        _price = Ux.Caption("");
        _price.HorizontalAlignment = HorizontalAlignment.Center;
        _banner = new ContentControl { IsTabStop = false, Focusable = false };

        _dot.Margin = new Thickness(0, 0, 8, 0);
        _dot.VerticalAlignment = VerticalAlignment.Center;
        var statusRow = Ux.Row(Ux.Group("pos-weigh-stability-dot", _dot), _status);
        statusRow.HorizontalAlignment = HorizontalAlignment.Center;

        _confirm = Ux.Wide(Ux.Button(_tx.Confirm, Ux.Id("pos-weigh-confirm-btn"), ConfirmScale, ButtonKind.Critical), 0);
        var body = Ux.Column(
            6,
            statusRow,
            Ux.Group("pos-weigh-grams", _grams, _tx.Reading),
            _price,
            _banner,
            _confirm);
        var grams = new Border { Child = body, Padding = new Thickness(16), CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        Ux.Res<Border>(grams, Border.BackgroundProperty, "Pos.BgPanel");
        Ux.Res<Border>(grams, Border.BorderBrushProperty, "Pos.Border");

        _manual = Ux.Input(Ux.Id("pos-weigh-manual-input"), _tx.Manual);
        // Because of |=, ManualTouched stays true once any text has been typed, even if the box is
        // emptied again.
        _manual.TextChanged += (_, _) => { _session.ManualTouched |= _manual.Text is { Length: > 0 }; Refresh(); };
        _manualConfirm = Ux.Button(_tx.Add, Ux.Id("pos-weigh-manual-confirm-btn"), ConfirmManual, ButtonKind.Primary);
        var typed = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(_manualConfirm, Dock.Right);
        _manualConfirm.Margin = new Thickness(8, 0, 0, 0);
        typed.Children.Add(_manualConfirm);
        typed.Children.Add(_manual);

        var presets = new UniformGrid { Columns = PresetsG.Length };
        foreach (var g in PresetsG)
        {
            // Per-iteration copy, so each preset lambda captures its own weight.
            var grams2 = g;
            presets.Children.Add(Pad(Ux.Button(
                g % 1000 == 0 ? $"{g / 1000} kg" : $"{g} g",
                Ux.Id($"pos-weigh-preset-{g}"),
                () => SetManual(PosWeighInput.TextOf(grams2 / 1000d)),
                ButtonKind.Normal,
                fill: true)));
        }
        var keys = new UniformGrid { Columns = 3 };
        foreach (var key in PadKeys)
        {
            var label = key switch { "dot" => ".", "back" => "⌫", _ => key };
            keys.Children.Add(Pad(Ux.Button(label, Ux.Id($"pos-weigh-pad-key-{key}"), () => Press(key), ButtonKind.Normal, fill: true)));
        }
        _total = Ux.Text("", "Pos.Text.LineTotal", null, true, true);
        _auto = new ToggleButtonHost(_tx.Auto, _session.Auto, on => { _session.Auto = on; PosWeighDevicePrefs.SaveAuto(on); Refresh(); });
        var autoHint = Ux.Caption(_tx.AutoHint);
        autoHint.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        var content = Ux.Column(
            10,
            Ux.Caption(req.Name),
            grams,
            Ux.Labeled(_tx.Manual, typed),
            Ux.Group("pos-weigh-total", _total),
            presets,
            keys,
            Ux.Column(2, _auto.Chip, autoHint));
        var cancel = Ux.Button(_tx.Cancel, Ux.Id("pos-weigh-cancel-btn"), Cancel, ButtonKind.Quiet, fill: true);
        Content = PosSheet.Frame(
            $"⚖️ {_tx.Title}",
            content,
            Cancel,
            "pos-weigh-modal",
            PosSheet.Actions(cancel));

        _timer.Tick += (_, _) => Tick();
        // Polling starts only once the view is loaded. The immediate Tick shows a first reading
        // without waiting for the first 200 ms interval.
        Loaded += (_, _) => { _timer.Start(); Tick(); };
        Refresh();
    }

    static Button Pad(Button b)
    {
        b.Margin = new Thickness(0, 0, 6, 6);
        Ux.Res<Button>(b, Layoutable.MinHeightProperty, "Pos.Size.Target");
        return b;
    }

    public static void Attach(PosShell shell, PosTaking taking)
    {
        var ctl = taking.Controller;
        var session = taking.Session;
        var screen = ctl.AttachWeighScreen();
        WeighView? open = null;
        Action<PosWeighRequest> weigh = req => DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
        {
            // Only one weighing sheet per shell: a sheet still open from an earlier request is
            // closed before the new one replaces it.
            if (open is not null && shell.IsOpen(open)) shell.Close(open);
            // The taking's own location wins over the session's current location, and the currency
            // follows whichever is chosen.
            var locationId = ctl.Taking.Value.Location?.Id ?? session.CurrentLocation?.Id;
            open = new WeighView(
                ctl,
                session.Bridge,
                req,
                locationId,
                session.CurrencyOf(locationId),
                session.Locale);
            shell.Open(open, "pos-weigh", SheetPlacement.Center, 480);
        });
        ctl.WeighRequested += weigh;
        // Each shell wires its own weighing; one discarded for a new one (a language switch) unwires it from the
        // controller, which outlives it.
        shell.Unloaded += (_, _) => { ctl.WeighRequested -= weigh; screen.Dispose(); };
    }

    // ─── poll ───

    static long Now => Environment.TickCount64;

    /// <summary>
    /// Called on every timer tick and again after each poll finishes. A poll starts only when none
    /// is running and its deadline has passed. The roster is included when the roster deadline has
    /// also passed. Auto-confirm is checked before Refresh because Finish closes the view.
    /// </summary>
    void Tick()
    {
        if (_done) return;
        var now = Now;
        if (!_polling && now >= _nextPoll) _ = PollAsync(now >= _nextRoster);
        if (_session.AutoDue(Now) is { } kg) { Finish(kg); return; }
        Refresh();
    }

    async Task PollAsync(bool roster)
    {
        _polling = true;
        try
        {
            var (status, body) = await ReadAsync("/scale/weight");
            if (_done) return;
            // A null status means no route answered, and the body then carries the reason text
            // instead of a scale reply.
            _session.OnRead(status is { } code ? ScaleRead.FromHttp(code, body) : new ScaleRead.NoBridge(body ?? "no bridge"), Now);
            // The roster is fetched only after the weight read got an HTTP answer, then not again
            // for 3 s. After a failed read, _nextRoster is left unchanged, so the next answered
            // read fetches the roster.
            if (roster && status is not null)
            {
                var (rStatus, rBody) = await ReadAsync("/devices");
                _session.OnRoster(rStatus is { } rCode ? ScaleRoster.ScaleState(rCode, rBody) : null);
                _nextRoster = Now + 3000;
            }
        }
        catch (OperationCanceledException) { return; }
        catch (Exception e) { _session.OnRead(new ScaleRead.NoBridge(e.Message), Now); }
        finally { _polling = false; _nextPoll = Now + _session.NextPollMs(); }
        // Runs only when no cancellation return happened. It applies the new reading at once
        // instead of waiting for the next timer tick.
        Tick();
    }

    /// <summary>
    /// Tries the cached route only, or otherwise "local" then "lan", each with a 2 s timeout. The
    /// first Answered reply wins and its route is cached. For example, if local gives no answer and
    /// lan answers, later reads go straight to lan. Clearing _route on failure makes the next read
    /// try both routes again.
    /// </summary>
    async Task<(int? status, string? body)> ReadAsync(string path)
    {
        if (_locationId is null) return (null, "no location");
        var timeout = TimeSpan.FromSeconds(2);
        foreach (var route in _route is { } r ? new[] { r } : new[] { "local", "lan" })
        {
            var reply = route == "lan"
                ? await _bridge.LanOpAsync(_locationId, "GET", path, null, timeout, _cts.Token)
                : await _bridge.LocalOpAsync(_locationId, "GET", path, null, timeout, _cts.Token);
            if (reply is BridgeHttpReply.Answered a) { _route = route; return (a.Status, a.Body); }
        }
        _route = null;
        return (null, "no bridge");
    }

    // ─── view ───

    void Refresh()
    {
        if (_done) return;
        var now = Now;
        var link = _session.Link(now);
        var grams = _session.Grams(now);
        var stable = _session.Stable(now);
        _grams.Text = PosWeighInput.Display(grams);
        // The dot shows the success colour when stable, the warning colour for a positive but
        // unsteady weight, and the border colour for zero.
        Ux.Res<Ellipse>(_dot, Shape.FillProperty, stable ? "Pos.SuccessText" : grams > 0 ? "Pos.WarningText" : "Pos.Border");
        _status.Text = stable ? _tx.Reading : _tx.Unstable;
        // The price line appears only when the request has a positive per-kg price.
        _price.Text = _req.PricePerKg > 0
            ? $"{Ux.Price(PosWeighInput.Total(grams / 1000d, _req.PricePerKg), _currency)} ({Ux.Price(_req.PricePerKg, _currency)}/kg)"
            : "";
        _confirm.IsEnabled = _session.CanConfirm(now);
        _auto.Chip.IsChecked = _session.Auto;
        // The no-bridge warning takes precedence over the auto-pending notice. The banner is empty
        // when neither applies.
        _banner.Content = link == ScaleLink.NoBridge
            ? Ux.Group(
                "pos-weigh-no-scale",
                MoneyUx.ToneBox(MoneyUx.ToneLine(_tx.NoScale, BannerTone.Warning, "Pos.Text.Body"), BannerTone.Warning))
            : _session.AutoArmed(now)
                ? Ux.Group(
                    "pos-weigh-auto-pending",
                    MoneyUx.ToneBox(MoneyUx.ToneLine(_tx.AutoPending, BannerTone.Success, "Pos.Text.Body", true), BannerTone.Success))
                : null;

        var typed = PosWeighInput.ParseKg(_manual.Text);
        _manualConfirm.IsEnabled = typed.HasValue;
        // The cross-check uses the typed kg when it parses, otherwise the scale reading. For
        // example, an empty box and 1234 g on the scale give 1.234 kg × price.
        double? crossKg = typed ?? (grams > 0 ? grams / 1000d : null);
        // The kg value is rounded back to whole grams for display, so typed 0.2505 kg shows as 251
        // g.
        _total.Text = crossKg is { } kg
            ? $"{PosWeighInput.Display((int)Math.Round(kg * 1000))} × {Ux.Price(_req.PricePerKg, _currency)} = {Ux.Price(PosWeighInput.Total(kg, _req.PricePerKg), _currency)}"
            : Ux.Price(_req.PricePerKg, _currency) + " / kg";
    }

    void SetManual(string text)
    {
        _manual.Text = text;
        // Moves the caret to the end so that physical typing continues after the inserted text.
        _manual.CaretIndex = text.Length;
    }

    void Press(string key)
    {
        // A null box text is treated as empty before the key is applied.
        var doubled = _manual.Text ?? "";
        SetManual(PosWeighInput.Press(doubled, key));
    }

    void ConfirmScale()
    {
        if (_session.ConfirmKg(Now) is { } kg) Finish(kg);
    }

    void ConfirmManual()
    {
        if (PosWeighInput.ParseKg(_manual.Text) is { } kg) Finish(kg);
    }

    void Finish(double kg)
    {
        if (_done) return;
        _done = true;
        Stop();
        _ctl.ConfirmWeigh(_req, kg);
        CloseSelf();
    }

    void Cancel()
    {
        if (_done) return;
        _done = true;
        Stop();
        CloseSelf();
    }

    void CloseSelf()
    {
        if (this.FindAncestorOfType<PosShell>() is { } shell) shell.Close(this);
    }

    void Stop()
    {
        _timer.Stop();
        _cts.Cancel();
    }

    /// <summary>
    /// The Enter key confirms a parsable typed weight first and the scale reading second. It
    /// returns false when neither applies, leaving the key to the caller.
    /// </summary>
    public bool OnEnter()
    {
        if (PosWeighInput.ParseKg(_manual.Text) is not null)
        {
            ConfirmManual();
            return true;
        }
        if (_session.CanConfirm(Now))
        {
            ConfirmScale();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Covers the shell closing the sheet by other means: it stops polling without confirming.
    /// </summary>
    public void OnClosed() { _done = true; Stop(); }

    /// <summary>
    /// Keeps the toggle state in the captured on flag, flips it on each click and reports the new
    /// value to the callback.
    /// </summary>
    sealed class ToggleButtonHost
    {
        public ToggleButtonHost(string label, bool on, Action<bool> changed)
            => Chip = Ux.Chip(label, on, Ux.Id("pos-weigh-auto-toggle"), () => changed(on = !on));

        public ToggleButton Chip { get; }
    }
}
