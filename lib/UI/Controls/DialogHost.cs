using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.UI.Theme;

namespace Garvora.UI.Controls;

/// <summary>
/// The layer over a screen where dialogs open: a dimmed backdrop and the topmost dialog. Dialogs
/// stack; closing one shows the one under it.
/// </summary>
public sealed class DialogHost : Panel
{
    private readonly List<(GarvoraDialog Dialog, TaskCompletionSource<bool> Done)> _open = [];
    private readonly Border _backdrop = new();

    public DialogHost()
    {
        IsVisible = false;
        _backdrop.Bind(Border.BackgroundProperty, new Avalonia.Markup.Xaml.MarkupExtensions.DynamicResourceExtension("Pos.BgOverlay"));
        _backdrop.PointerPressed += (_, e) =>
        {
            if (Current is { CloseOnBackdrop: true } d)
                d.RequestClose(false);
            e.Handled = true;
        };
        Children.Add(_backdrop);
    }

    public bool IsOpen => _open.Count > 0;

    /// <summary>The topmost open dialog.</summary>
    public GarvoraDialog? Current => _open.Count > 0 ? _open[^1].Dialog : null;

    /// <summary>The host of the scaffold around <paramref name="visual"/>, else the first one in its window.</summary>
    public static DialogHost? For(Visual visual)
    {
        if (visual.FindAncestorOfType<ScreenScaffold>(includeSelf: true) is { } scaffold)
            return scaffold.Dialogs;
        return TopLevel.GetTopLevel(visual) is { } top
            ? top.GetVisualDescendants().OfType<DialogHost>().FirstOrDefault()
            : null;
    }

    /// <summary>Opens the dialog on top; the task ends with the result it closes with.</summary>
    public Task<bool> Show(GarvoraDialog dialog)
    {
        var done = new TaskCompletionSource<bool>();
        dialog.CloseRequested += OnCloseRequested;
        _open.Add((dialog, done));
        Children.Add(dialog);
        IsVisible = true;
        dialog.Focusable = true;
        // Фокус — в первое поле ввода диалога (набор и скан сканера-клавиатуры идут в него), без поля — на сам диалог.
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (dialog.GetVisualDescendants().OfType<TextBox>().FirstOrDefault(t => t.IsEffectivelyEnabled && t.IsEffectivelyVisible) is not { } field
                || !field.Focus())
                dialog.Focus();
        }, Avalonia.Threading.DispatcherPriority.Loaded);
        dialog.RaiseShown();
        return done.Task;
    }

    private void OnCloseRequested(GarvoraDialog dialog, bool result)
    {
        int i = _open.FindIndex(o => o.Dialog == dialog);
        if (i < 0)
            return;
        var (_, done) = _open[i];
        _open.RemoveAt(i);
        dialog.CloseRequested -= OnCloseRequested;
        Children.Remove(dialog);
        IsVisible = _open.Count > 0;
        done.TrySetResult(result);
        dialog.RaiseClosed();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Escape, сюда же его шлёт удалённая поддержка: закрыть верхний диалог.
        if (!e.Handled && e.Key == Key.Escape && Current is { } d)
        {
            d.RequestClose(false);
            e.Handled = true;
        }
    }
}

/// <summary>
/// The root of a screen: its content with the dialog layer over it, and an optional header with
/// the window title.
/// </summary>
public class ScreenScaffold : ContentControl
{
    public static readonly StyledProperty<bool> ShowHeaderProperty = AvaloniaProperty.Register<ScreenScaffold, bool>(nameof(ShowHeader), true);

    public ScreenScaffold()
    {
        Template = new Avalonia.Controls.Templates.FuncControlTemplate<ScreenScaffold>((s, scope) =>
        {
            var presenter = new Avalonia.Controls.Presenters.ContentPresenter
            {
                Name = "PART_ContentPresenter",
                [!Avalonia.Controls.Presenters.ContentPresenter.ContentProperty] = s[!ContentProperty],
            };
            scope.Register(presenter.Name, presenter);
            var header = new TextBlock { Margin = new Thickness(16, 8), [!IsVisibleProperty] = s[!ShowHeaderProperty] };
            header.Pos("Pos.Text.Title");
            if (TopLevel.GetTopLevel(s) is Window w) header.Text = w.Title;
            var dock = new DockPanel();
            DockPanel.SetDock(header, Dock.Top);
            dock.Children.Add(header);
            dock.Children.Add(presenter);
            (Dialogs.Parent as Panel)?.Children.Remove(Dialogs);
            return new Panel { Children = { dock, Dialogs } };
        });
    }

    public bool ShowHeader { get => GetValue(ShowHeaderProperty); set => SetValue(ShowHeaderProperty, value); }

    public DialogHost Dialogs { get; } = new();
}
