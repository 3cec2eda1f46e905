using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using Garvora.Auth;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Ui;
using Garvora.RemoteSession;
using Garvora.RemoteSession.Avalonia;
using Garvora.RemoteSession.Marks;
using Garvora.RemoteSession.Platform;
using Garvora.UI;
using Garvora.UI.Controls;
using Key = global::Avalonia.Input.Key;

namespace Garvora.Pos.App.Remote;

// The app's side of remote support. The support client is made by the factory
// handed in, so the whole feature can be constructed, driven and disposed on
// its own.
public sealed class PosRemote : IDisposable
{
    public const string CodeCacheFile = "support-code.json";

    private readonly Window _window;
    private readonly Func<PosShell?> _shell;
    private AvaloniaWindowHost? _host;
    private bool _disposed;

    public PosRemote(
        Window window,
        Func<PosShell?> shell,
        string version,
        Func<RemoteSupportConfig, RemoteSupport> make)
    {
        _window = window;
        _shell = shell;

        // Never takes keyboard focus or a tab stop away from the till screens.
        Bar = new ContentControl { Focusable = false, IsTabStop = false };

        var cfg = new RemoteSupportConfig(
            new PosRemoteMarks(),
            version,
            "linux",
            AvaloniaRemoteDispatcher.Instance,
            () => Host().Ports());

        Support = make(cfg);

        // Subscribed before RefreshCode, so a Changed raised during the refresh still reaches
        // OnChanged.
        Support.Changed += OnChanged;
        Support.RefreshCode();
    }

    public static PosRemote ForSession(
        Window window,
        Func<PosShell?> shell,
        AuthServices auth,
        string dataRoot,
        string version)
        => new(window, shell, version, cfg => RemoteSupport.ForSession(
            auth.Sessions,
            auth.Http,
            Path.Combine(dataRoot, CodeCacheFile),
            cfg));

    public RemoteSupport Support { get; }

    // Empty until a session is being hosted.
    public ContentControl Bar { get; }

    /// <summary>
    /// Created on first use and then reused for the life of this object.
    /// </summary>
    public AvaloniaWindowHost Host() =>
        _host ??= new(_window, new AvaloniaHostOptions
        {
            AtRoot = AtRoot,
            Back = Back,
        });

    private void OnChanged()
    {
        if (_disposed)
            return;

        // Any state other than Hosting clears the bar.
        Bar.Content = Support.State is RemoteUiState.Hosting hosting
            ? RemoteIndicatorBar.Build(hosting, Support.Cancel)
            : null;
    }

    // At the root only when no dialog is open and the shell holds no sheets.
    private bool AtRoot()
    {
        if (Dialogs()?.IsOpen == true)
            return false;

        var shell = _shell();
        // A null shell counts as being at the root.
        return shell is not { HasSheets: true };
    }

    // Without a shell, or with one that is not on this window, the dialog host
    // is found among the window's own descendants.
    private DialogHost? Dialogs()
    {
        var shell = _shell();
        // The shell may be detached or hosted by another window, so its DialogHost would not be
        // this window's.
        if (shell is null || TopLevel.GetTopLevel(shell) != _window)
            return _window.GetVisualDescendants().OfType<DialogHost>().FirstOrDefault();

        return DialogHost.For(shell);
    }

    // Back goes to an open dialog first, then to the topmost sheet.
    private bool Back()
    {
        var dialogs = Dialogs();
        if (dialogs is { IsOpen: true })
            return Escape(dialogs);

        var shell = _shell();
        if (shell is not { HasSheets: true })
            return false;

        // The last match in visual-descendant order is taken as the topmost. OfType<Control> is
        // needed because Escape raises events on a Control.
        var sheet = shell.GetVisualDescendants().OfType<IPosSheet>()
            .OfType<Control>().LastOrDefault();

        // Reports false when the shell claims sheets but none is found in its visual tree.
        return sheet is not null && Escape(sheet);
    }

    // Escape as a KeyDown then KeyUp raised on the control that owns it.
    private static bool Escape(Control target)
    {
        target.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyDownEvent,
            Source = target,
            Key = Key.Escape,
        });
        target.RaiseEvent(new KeyEventArgs
        {
            RoutedEvent = InputElement.KeyUpEvent,
            Source = target,
            Key = Key.Escape,
        });

        // True even when no handler acted on the key.
        return true;
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        // Unsubscribed before Support.Dispose, so a Changed raised while disposing does not
        // rebuild the bar.
        Support.Changed -= OnChanged;
        Support.Dispose();
        Bar.Content = null;
    }
}
