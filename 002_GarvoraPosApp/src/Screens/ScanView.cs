/*
 * Scanner sheet that sends codes from a hardware scanner claim and from a manual text box through
 * one async handler. The handler calls the supplied scan callback, may play a tone, and adds the
 * feedback to the top of a scrollable log. The scanner claim is taken on Loaded and released in
 * OnClosed, and scanner events are posted to the UI thread before handling. Callback failures
 * other than cancellation are logged and shown as a warning line.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using Garvora.Core.Support;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Scan;
using Avalonia.Controls.Primitives;
using Garvora.Scan.Feedback;
using Garvora.Scan.Linux;

namespace Garvora.Pos.App.Screens;

/// <summary>Экран сканера: коды из HID-сканера и ручного ввода уходят в чек, под ними — журнал откликов.</summary>
public sealed class ScanView : UserControl, IPosSheet
{
    /// <summary>
    /// One player is shared by every instance, and the tone player hands it raw sound bytes.
    /// </summary>
    private static readonly LinuxWavPlayer Wav = new();

    private readonly PosShell _shell;
    private readonly Func<string, Task<ScanFeedback>> _onScan;
    private readonly TextBox _manual;
    private readonly ScanTonePlayer _tones = new(bytes => Wav.Play(bytes));
    private readonly StackPanel _log = new();
    private readonly TextBlock _empty = Ux.Muted(PosAppStrings.PosScanNothingYet);
    /// <summary>
    /// Handle returned by shell.Scans.Claim; it is null before the view loads and again after
    /// OnClosed.
    /// </summary>
    private IDisposable? _claim;

    public ScanView(PosShell shell, Func<string, Task<ScanFeedback>> onScan)
    {
        _shell = shell;
        _onScan = onScan;

        _manual = Ux.Input(null, PosAppStrings.WinScanManual, "");
        var add = Ux.Button(PosAppStrings.WinScanAdd, act: SubmitManual);
        add.Margin = new Thickness(8, 0, 0, 0);
        var row = new DockPanel
        {
            Margin = new Thickness(0, 8, 0, 0),
        };
        DockPanel.SetDock(add, Dock.Right);
        row.Children.Add(add);
        row.Children.Add(_manual);

        var hint = Ux.Caption(PosAppStrings.WinScanHidHint);
        hint.Margin = new Thickness(0, 8, 0, 0);

        _empty.Margin = new Thickness(0, 12, 0, 12);
        _log.Children.Add(_empty);
        var scroll = new ScrollViewer
        {
            Content = _log,
            MaxHeight = 200,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };

        var stack = Ux.Column(0, hint, Ux.Labeled(PosAppStrings.WinScanManual, row), Ux.Divider(), scroll);
        var done = Ux.Button(PosAppStrings.PosScanDone, Ux.Id("scan-done"), Close, ButtonKind.Primary);
        Content = PosSheet.Frame("⌁ " + PosAppStrings.PosScanTitle, stack, Close, null,
            PosSheet.Actions(done), Ux.Id("scan-close"));

        // The ??= keeps a repeated Loaded event from taking a second claim while one is held, and
        // posting moves handling onto the UI thread where the log is changed.
        Loaded += (_, _) => _claim ??= shell.Scans.Claim(e =>
            Dispatcher.UIThread.Post(() => _ = HandleAsync(PosScanInput.CodeOf(e))));
    }

    /// <summary>
    /// Enter submits non-blank manual text and closes the sheet when the box is blank; the key is
    /// reported as handled either way.
    /// </summary>
    public bool OnEnter()
    {
        if ((_manual.Text ?? "").Trim().Length > 0)
            SubmitManual();
        else
            Close();

        return true;
    }
    public void OnClosed()
    {
        _claim?.Dispose();
        _claim = null;
    }

    private void Close() => _shell.Close(this);

    private void SubmitManual()
    {
        var code = _manual.Text ?? "";
        if (code.Trim().Length == 0)
            return;

        // The box is cleared before the await, so the next code can be typed while this one is
        // still being handled.
        _manual.Text = "";
        _ = HandleAsync(PosScanInput.CodeOfManual(code));
        _manual.Focus();
    }

    private async Task HandleAsync(string code)
    {
        // An empty normalized code is dropped with no callback, tone or log line.
        if (code.Length == 0)
            return;
        ScanFeedback f;
        try
        {
            f = await _onScan(code);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _shell.Session.Log.Error("scan", "скан в чек", ex);
            f = new ScanFeedback(PosAppStrings.PosSaveError, ScanTone.Warning);
        }

        // SoundAllowed is told whether the feedback is a warning, so the preference can treat
        // warning tones apart from others.
        if (_shell.Session.Prefs.WorkChoice.SoundAllowed(f.Tone == ScanTone.Warning))
            _tones.Play(f.Tone);

        // Removing the placeholder does nothing after the first entry; each new line is inserted
        // at index 0, so the newest is on top.
        _log.Children.Remove(_empty);
        var line = f.Tone == ScanTone.Warning ? ScreenTone.Error(f.Text) : Ux.Text(f.Text);
        line.Margin = new Thickness(0, 6, 0, 6);
        _log.Children.Insert(0, line);
    }
}
