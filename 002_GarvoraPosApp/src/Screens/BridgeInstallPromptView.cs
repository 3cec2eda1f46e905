/*
 * Offers to install or update the bridge from the till, driven by a BridgeInstallModel that
 * exposes an offer reason and an install state. Attach sends both model change events to one
 * render step on the shell dispatcher. That step opens the single sheet when an offer appears,
 * refreshes it on every later change, and closes it when the offer returns to None. The first
 * evaluation runs four seconds after the shell loads, and later ones run only when the set of
 * locations really changes. Each Refresh rebuilds the body and footer buttons from the current
 * install step.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Bridge;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Предложение поставить мост или обновить его прямо из кассы.
///
/// Одна шторка на окно: при смене причины или состояния установки она
/// перерисовывается, а не открывается заново.
/// </summary>
public sealed class BridgeInstallPromptView : UserControl, IPosSheet
{
    /// <summary>
    /// The same model instance is shared with the Attach closures, so the view and the render step
    /// always read the same offer and state.
    /// </summary>
    private readonly BridgeInstallModel _model;
    private readonly StackPanel _body;
    private readonly ContentControl _footer;

    /// <summary>
    /// The constructor is private, so Attach is the only place that creates the sheet. The frame is
    /// built once, and its close button calls model.Close.
    /// </summary>
    private BridgeInstallPromptView(BridgeInstallModel model)
    {
        _model = model;
        _body = new StackPanel();
        _footer = new ContentControl { Focusable = false };
        Content = PosSheet.Frame(
            PosAppStrings.WinBridgeOfferTitle,
            _body,
            model.Close,
            "pos-bridge-install-sheet",
            _footer,
            "pos-bridge-install-close");
        Refresh();
    }

    /// <summary>
    /// Creates one model per shell. The local open variable, captured by the render closure, tracks
    /// the one sheet that may be shown.
    /// </summary>
    public static void Attach(PosShell shell)
    {
        var model = new BridgeInstallModel(shell.Session);
        BridgeInstallPromptView? open = null;

        // Posting through the shell dispatcher keeps all view changes on its thread, whichever
        // thread raised Changed.
        var render = new Action(() =>
            DispatcherCompat.BeginInvoke(shell.Dispatcher, () =>
            {
                if (model.Offer.Value == BridgeOfferReason.None)
                {
                    if (open is not null)
                    {
                        // open is cleared before closing, so later renders treat the sheet as gone
                        // and a new offer builds a fresh view.
                        var close = open;
                        open = null;
                        shell.Close(close);
                    }
                    return;
                }
                if (open is null)
                {
                    open = new BridgeInstallPromptView(model);
                    shell.Open(open, "bridge-install", SheetPlacement.Center, 520);
                }
                // On first open this repeats the Refresh already done in the constructor, which is
                // harmless because Refresh rebuilds everything.
                open.Refresh();
            }));

        model.Offer.Changed += _ => render();
        model.State.Changed += _ => render();

        // started stops a repeated Loaded from scheduling the delayed check twice. evaluated holds
        // back location-driven checks until the first check has begun.
        var started = false;
        var evaluated = false;
        shell.Loaded += async (_, _) =>
        {
            if (started) return;
            started = true;
            // Первое предложение не сразу в глаза после входа: старт программы
            // уже нагружен, шторка всплывёт, пока кассир огляделся.
            await Task.Delay(TimeSpan.FromSeconds(4));
            // evaluated is set before the await, so location changes that arrive while the first
            // evaluation is running already trigger a new one.
            evaluated = true;
            await model.EvaluateAsync(BridgeNeedTrigger.Offer);
        };

        // Места сменились — пересчитать предложение. Событие приходит и с каждым новым списком заказов, где места те же:
        // тогда закрытое предложение не всплывает снова.
        var places = "";
        shell.Session.LocationsChanged += () =>
        {
            // The key is the current id followed by all ids. For example, current a with locations
            // a and b gives "a|a|b". With no current location it gives "|a|b", because a null id
            // concatenates as empty.
            var now = shell.Session.CurrentLocation?.Id + "|" + string.Join("|", shell.Session.AllLocations.Select(l => l.Id));
            if (now == places) return;
            places = now;
            // The evaluation is fire-and-forget, so the event handler returns at once.
            if (evaluated) _ = model.EvaluateAsync(BridgeNeedTrigger.Offer);
        };
    }

    /// <summary>
    /// Always reports the key as handled. While the model is busy nothing happens. In the Paired
    /// and NeedOwner steps it closes the sheet. Otherwise it installs in-app when allowed, or else
    /// copies the command and waits. The returned tasks are not awaited.
    /// </summary>
    public bool OnEnter()
    {
        var st = _model.State.Value;
        if (st.Busy) return true;
        if (st.Step is BridgeInstallStep.Paired or BridgeInstallStep.NeedOwner)
        {
            _model.Close();
            return true;
        }
        if (_model.CanInstallInApp) _model.InstallAsync();
        else CopyAndWait();
        return true;
    }

    public void OnClosed() => _model.Close();

    /// <summary>
    /// The body is cleared and the footer content is replaced each time, so no control survives a
    /// step change. The primary button is appended last, so it ends the action row.
    /// </summary>
    private void Refresh()
    {
        _body.Children.Clear();
        var st = _model.State.Value;
        Control? primary = null;
        var buttons = new List<Control>();
        switch (st.Step)
        {
            case BridgeInstallStep.Offer:
                // Reason returns null for offers with no specific text, and then no reason line is
                // shown.
                if (Reason(_model.Offer.Value) is { } reason)
                    _body.Children.Add(Gap(Ux.Text(reason, "Garvora.Text.Body", null, true)));
                _body.Children.Add(Gap(Ux.Text(PosAppStrings.WinBridgeOfferBody, body: true)));
                AddCommand();
                buttons.Add(Ux.Button(PosAppStrings.WinCustomerScreenNotNow,
                    "pos-bridge-install-later", _model.Snooze));
                if (_model.CanInstallInApp)
                {
                    buttons.Add(CopyButton());
                    primary = Ux.Button(PosAppStrings.WinBridgeInstallAction,
                        "pos-bridge-install-action",
                        () => _ = _model.InstallAsync(), ButtonKind.Primary);
                }
                else
                {
                    primary = Ux.Button(PosAppStrings.WinBridgeCopy,
                        "pos-bridge-install-copy",
                        () => CopyAndWait(), ButtonKind.Primary);
                }
                break;
            // The four busy steps share one indeterminate progress bar and offer only Close.
            case BridgeInstallStep.Downloading or BridgeInstallStep.Installing
                or BridgeInstallStep.Starting or BridgeInstallStep.Checking:
                _body.Children.Add(Status(Step(st)));
                _body.Children.Add(new ProgressBar { IsIndeterminate = true,
                    Height = 6, Margin = new Avalonia.Thickness(0, 8, 0, 8) });
                buttons.Add(Ux.Button(PosAppStrings.PosPayClose, null, _model.Close));
                break;
            case BridgeInstallStep.Wait:
                _body.Children.Add(Status(PosAppStrings.WinBridgeWaiting));
                _body.Children.Add(new ProgressBar { IsIndeterminate = true,
                    Height = 6, Margin = new Avalonia.Thickness(0, 8, 0, 8) });
                AddCommand();
                buttons.Add(CopyButton());
                buttons.Add(Ux.Button(PosAppStrings.PosPayClose, null, _model.Close));
                break;
            case BridgeInstallStep.Paired:
                // If no location name is known, this falls back to the start-step text with its
                // trailing ellipsis trimmed, so "X…" shows as "X".
                _body.Children.Add(Ux.Banner(st.LocationName is { Length: > 0 }
                    ? PosAppStrings.WinBridgeDone(st.LocationName)
                    : PosAppStrings.WinBridgeStepStart.TrimEnd('…'),
                    BannerTone.Success, "pos-bridge-install-status"));
                primary = Ux.Button(PosAppStrings.PosPayClose, null, _model.Close,
                    ButtonKind.Primary);
                break;
            case BridgeInstallStep.NeedOwner:
                _body.Children.Add(Ux.Banner(PosAppStrings.WinBridgeNeedOwner,
                    BannerTone.Warning, "pos-bridge-install-status"));
                primary = Ux.Button(PosAppStrings.PosPayClose, null, _model.Close,
                    ButtonKind.Primary);
                break;
            // After a failure the cashier can open the download site, copy the command, or retry
            // the in-app install.
            case BridgeInstallStep.Failed:
                _body.Children.Add(Ux.Banner(Fail(st.Failure),
                    BannerTone.Error, "pos-bridge-install-status"));
                AddCommand();
                buttons.Add(Ux.Button(PosAppStrings.WinBridgeOpenSite,
                    "pos-bridge-install-site",
                    OpenSite));
                buttons.Add(CopyButton());
                primary = Ux.Button(PosAppStrings.PosPayRetry,
                    "pos-bridge-install-retry",
                    () => _ = _model.InstallAsync(), ButtonKind.Primary);
                break;
        }
        if (primary is not null) buttons.Add(primary);
        _footer.Content = PosSheet.Actions(buttons.ToArray());
    }

    /// <summary>
    /// The command goes in a read-only TextBox so it can be selected by hand. The font list falls
    /// back through several monospace families.
    /// </summary>
    private void AddCommand()
    {
        _body.Children.Add(Gap(Ux.Caption(PosAppStrings.WinBridgeLinuxHint)));
        var command = new TextBox
        {
            Text = BridgeInstallModel.LinuxCommand,
            IsReadOnly = true,
            FontFamily = new FontFamily(
                "JetBrains Mono, Ubuntu Mono, DejaVu Sans Mono, Liberation Mono, monospace"),
            Margin = new Avalonia.Thickness(0, 0, 0, 8),
        };
        command.Pos("Pos.TextBox");
        AutomationProperties.SetAutomationId(command, "pos-bridge-install-command");
        _body.Children.Add(command);
    }

    private void OpenSite()
    {
        // log is null when the view is not inside a PosShell. A warning is written only when the
        // browser fails to open and a log exists.
        var log = this.FindAncestorOfType<PosShell>()?.Window.Log;
        if (!new SystemBrowser(log).Open(_model.DownloadPage) && log is not null)
            log.Warn("bridge-install",
                "страница загрузки моста: браузер не открылся");
    }

    private Control CopyButton() => Ux.Button(PosAppStrings.WinBridgeCopy,
        "pos-bridge-install-copy",
        () => CopyAndWait());

    /// <summary>
    /// Only InvalidOperationException and NotSupportedException from the clipboard are swallowed.
    /// The model still moves on to waiting for an external install, even when no clipboard was
    /// available.
    /// </summary>
    private async Task CopyAndWait()
    {
        try
        {
            var clipboard = Avalonia.Controls.TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is not null)
                await Avalonia.Input.Platform.ClipboardExtensions
                    .SetTextAsync(clipboard, BridgeInstallModel.LinuxCommand);
        }
        catch (Exception e) when (e is InvalidOperationException or NotSupportedException)
        {
            /* не уронить окно из-за буфера обмена */
        }
        await _model.WaitExternalAsync();
    }

    private static Control Status(string text) => Ux.Group(
        "pos-bridge-install-status", Ux.Text(text, body: true), text);

    private static Control Gap(Control c)
    {
        c.Margin = new Avalonia.Thickness(0, 0, 0, 8);
        return c;
    }

    /// <summary>
    /// Fiscal and Marking share one message. Any other reason, including None, yields null.
    /// </summary>
    private static string? Reason(BridgeOfferReason r) => r switch
    {
        BridgeOfferReason.Print => PosAppStrings.WinBridgeOfferPrint,
        BridgeOfferReason.Fiscal or BridgeOfferReason.Marking =>
            PosAppStrings.WinBridgeOfferFiscal,
        BridgeOfferReason.Local => PosAppStrings.WinBridgeOfferThisPc,
        _ => null,
    };

    /// <summary>
    /// Steps outside the four busy ones fall back to the waiting text.
    /// </summary>
    private static string Step(BridgeInstallState st) => st.Step switch
    {
        BridgeInstallStep.Installing => PosAppStrings.WinBridgeStepInstall,
        BridgeInstallStep.Starting => PosAppStrings.WinBridgeStepStart,
        BridgeInstallStep.Checking => PosAppStrings.WinBridgeStepPair,
        BridgeInstallStep.Downloading => PosAppStrings.WinBridgeStepDownload,
        _ => PosAppStrings.WinBridgeWaiting,
    };

    /// <summary>
    /// Any failure kind not listed here gets the generic install-failure message.
    /// </summary>
    private static string Fail(BridgeInstallFailure f) => f switch
    {
        BridgeInstallFailure.Network => PosAppStrings.WinBridgeFailNetwork,
        BridgeInstallFailure.Runtime => PosAppStrings.WinBridgeFailNoStart,
        BridgeInstallFailure.Identity => PosAppStrings.WinBridgeFailPair,
        _ => PosAppStrings.WinBridgeFailInstall,
    };
}
