using System.Reflection;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;

namespace Garvora.Core.ScreenLock;

/// <summary>
/// Захват клавиатуры X11 окном приложения (XGrabKeyboard через соединение самого Avalonia, чтобы
/// клавиши по-прежнему приходили в окно). Вне X11 ничего не делает и отвечает <see cref="X11GrabResult.NoDisplay"/>.
/// Вызывается из потока интерфейса.
/// </summary>
public sealed class X11KeyboardGrab
{
    private const int GrabModeAsync = 1;
    private const nint CurrentTime = 0;

    private nint _display;

    public X11GrabResult Grab(Window window)
    {
        if (window.TryGetPlatformHandle() is not { HandleDescriptor: "XID" } handle || AvaloniaDisplay() is not { } display)
        {
            return X11GrabResult.NoDisplay;
        }

        try
        {
            var result = (X11GrabResult)XGrabKeyboard(display, handle.Handle, true, GrabModeAsync, GrabModeAsync, CurrentTime);
            XFlush(display);
            _display = result == X11GrabResult.Success ? display : 0;
            return result;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return X11GrabResult.NoDisplay;
        }
    }

    /// <summary>Отпускает клавиатуру, если захватывал; повторный вызов ничего не делает.</summary>
    public void Release()
    {
        if (_display == 0)
        {
            return;
        }

        XUngrabKeyboard(_display, CurrentTime);
        XFlush(_display);
        _display = 0;
    }

    /// <summary>Соединение с X-сервером платформы Avalonia X11 (её свойство Display); null — не X11.</summary>
    private static nint? AvaloniaDisplay()
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic;
        var locator = typeof(AvaloniaLocator).GetProperty("Current", Any | BindingFlags.Static)?.GetValue(null);
        var platform = locator?.GetType().GetMethod("GetService", [typeof(Type)])?.Invoke(locator, [typeof(Avalonia.Platform.IWindowingPlatform)]);
        return platform?.GetType().GetProperty("Display", Any | BindingFlags.Instance)?.GetValue(platform) is nint d && d != 0
            ? d
            : null;
    }

    [DllImport("libX11.so.6")]
    private static extern int XGrabKeyboard(nint display, nint window, bool ownerEvents, int pointerMode, int keyboardMode, nint time);

    [DllImport("libX11.so.6")]
    private static extern int XUngrabKeyboard(nint display, nint time);

    [DllImport("libX11.so.6")]
    private static extern int XFlush(nint display);
}
