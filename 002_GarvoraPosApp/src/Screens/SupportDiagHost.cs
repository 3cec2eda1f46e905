/*
 * Links the core diagnostic controller to the till shell. While alive, it marks the app as
 * foreground, answers the controller's busy check from the checkout, and keeps at most one consent
 * sheet matching the current prompt. Controller events are posted to the shell dispatcher before
 * views are touched, and Dispose undoes all of this.
 */
using System;
using Avalonia.Threading;
using Garvora.Core.SupportDiag;
using Garvora.Pos.App.Session;
using Garvora.Pos.App.Ui;

namespace Garvora.Pos.App.Screens;

/// Диагностика поддержки: подписывается на общий контроллер ядра и показывает согласие модальным листом.
public sealed class SupportDiagHost : IDisposable
{
    private readonly PosShell _shell;
    private readonly DiagController _c;
    private SupportDiagConsentView? _view;
    private bool _disposed;

    public SupportDiagHost(PosShell shell)
    {
        _shell = shell;
        _c = shell.Session.Diag.Controller;
        // запрос сам отказывает, пока касса считает
        shell.Session.Diag.Busy = () => { if (!Dispatcher.UIThread.CheckAccess()) return Dispatcher.UIThread.Invoke(() => shell.Checkout?.IsPaying ?? false); return shell.Checkout?.IsPaying ?? false; };
        _c.Changed += OnChanged;
        _c.Result += OnResult;
        _c.SetForeground(true);
        // This initial sync shows a prompt that was already pending before the subscription.
        OnChanged();
    }

    private void OnChanged() => DispatcherCompat.BeginInvoke(_shell.Dispatcher, DispatcherPriority.Background, Sync);

    private void Sync()
    {
        // Posted Sync calls can still run after Dispose, and this guard stops them from reopening
        // a sheet.
        if (_disposed) return;
        DiagPrompt? p = _c.Prompt;
        if (p == null) { if (_view != null) _shell.Close(_view); _view = null; return; }
        // If the same request is still open, the existing view is refreshed rather than replaced.
        // If the user has closed it, it is opened again.
        if (_view != null && _view.Prompt.Request.Id == p.Request.Id && _shell.IsOpen(_view)) { _view.Update(p); return; }
        if (_view != null) _shell.Close(_view);
        _view = new SupportDiagConsentView(_c, p);
        _shell.Open(_view, "support-diag", SheetPlacement.Center, 480);
    }

    private void OnResult(DiagResult r) => DispatcherCompat.BeginInvoke(_shell.Dispatcher, () =>
    {
        string? message = PosDiagTexts.Toast(r);
        if (message != null) _shell.Session.ShowFlash(message);
    });

    public void Dispose()
    {
        _disposed = true;
        _c.Changed -= OnChanged;
        _c.Result -= OnResult;
        _c.SetForeground(false);
        if (_view != null) _shell.Close(_view);
        _view = null;
    }
}
