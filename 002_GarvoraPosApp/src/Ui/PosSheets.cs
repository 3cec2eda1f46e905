using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Automation;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using System.Linq;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Paper;

namespace Garvora.Pos.App.Ui;

/// <summary>
/// A sheet that participates in the workstation keyboard's hardware-Back chain.
/// <see cref="OnEnter"/> / <see cref="OnBack"/> run while the sheet is topmost;
/// returning <c>false</c> lets the host apply its fallback.
/// </summary>
public interface IPosSheet
{
    /// <summary>A hardware Enter while the sheet is topmost. Return <c>true</c> when consumed.</summary>
    bool OnEnter() => false;

    /// <summary>Hardware Back. Return <c>true</c> when the sheet handled it, else runs the host fallback.</summary>
    bool OnBack() => false;

    /// <summary>Invoked once when the sheet is closed.</summary>
    void OnClosed()
    {
    }

    /// <summary>
    /// Whether the user may dismiss this sheet himself — a close button, <c>Esc</c>, Back.
    /// </summary>
    bool CanDismiss => true;

    /// <summary>Whether the sheet stays on top while it is on screen.</summary>
    bool StaysOnTop => false;
}

/// <summary>
/// The cashier's modal surface — a panel with a title and a small <c>×</c>,
/// a body that scrolls when asked to, and an optional footer.
/// </summary>
public static class PosSheet
{
    /// <summary>The title and scroll offset of the sheet body that has just left the screen.</summary>
    private static (string? Title, Vector Offset) _scrolled;

    public static UserControl Frame(string title, Control body, Action? close = null,
        string? testId = null, Control? footer = null, string? closeTestId = null,
        Control? headerExtra = null, bool scroll = true, bool closable = true,
        string? id = null, string? content = null, string? automationId = null,
        Action? onClose = null, Action? dismiss = null, Action? onBackdrop = null,
        string? closeId = null, string? closeAutomationId = null, Control? actions = null,
        bool? scrollBody = null, bool? scrolls = null, bool? bodyScroll = null, bool? scrollWork = null,
        Control? header = null, Control? headerRight = null, Control? headerLeft = null, string? subtitle = null,
        Control? tabs = null, bool? showClose = null, bool clampHeight = false, bool barred = false,
        bool stretchBody = false, bool grow = false, bool expand = false, bool matchSheetWidth = false,
        bool loadFocus = false, string? status = null, Control? markers = null, bool labelled = false, bool help = false, bool wideSheetHeight = false,
        bool padWork = true, bool canBack = false, bool gateFrame = false, bool grabHandle = false)
    {
        // The screens name the same parts in several ways; each group below is one part.
        testId ??= id ?? content ?? automationId;
        close ??= onClose ?? dismiss ?? onBackdrop ?? (() => { });
        closeTestId ??= closeId ?? closeAutomationId;
        footer ??= actions;
        scroll = scrollBody ?? scrolls ?? bodyScroll ?? scrollWork ?? scroll;
        headerExtra ??= header ?? headerRight ?? markers;
        subtitle ??= status;
        closable = showClose ?? closable;
        // The button is always built and only hidden, so the header always has two children for
        // Split.
        // A sheet opened from another one goes back to it: the button is a back arrow.
        var closeButton = canBack ? Ux.IconButton("\u2039", PosAppStrings.DesignModeBack, closeTestId, close)
            : Ux.IconButton("\uF36A", PosAppStrings.PosCancel, closeTestId, close);
        // A sheet guarded by its frame never grows past the window.
        clampHeight |= gateFrame;
        closeButton.IsVisible = closable;
        var head = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        if (headerLeft is not null) head.Children.Add(headerLeft);
        head.Children.Add(Ux.SheetTitle(title));
        if (subtitle is not null) head.Children.Add(Ux.Caption(subtitle));
        if (headerExtra is not null)
        {
            head.Children.Add(headerExtra);
        }
        if (tabs is not null) head.Children.Add(tabs);
        var top = Ux.Split(head, closeButton);
        top.Margin = new Thickness(16, 12, 8, 4);

        // Header and footer size to their content, and the body takes the remaining height. This
        // keeps the footer pinned while the body scrolls.
        var panel = new Grid
        {
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };
        if (grabHandle)
        {
            // A bottom sheet shows a small bar to pull it by, above the title.
            var handle = new Border { Width = 36, Height = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 6, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top };
            Ux.Res(handle, Border.BackgroundProperty, "Pos.Divider");
            panel.Children.Add(handle);
        }
        panel.Children.Add(top);
        // padWork false gives the body the whole width with no padding.
        var inner = new Border
        {
            Child = body,
            Padding = padWork ? new Thickness(16, 4, 16, 16) : new Thickness(0)
        };
        // Only a sheet whose body must never scroll its own buttons away asks to stand still.
        Control scroller = inner;
        // Horizontal scrolling is disabled, so the body is measured at the sheet's width instead
        // of growing sideways.
        if (scroll)
        {
            scroller = new ScrollViewer
            {
                Content = inner,
                VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            };
            // A screen that rebuilds its whole frame on each change (the pay sheet) stays where it was
            // scrolled: the new frame takes the offset of the one it replaces in the same turn.
            var viewer = (ScrollViewer)scroller;
            viewer.DetachedFromVisualTree += (_, _) =>
            {
                _scrolled = (title, viewer.Offset);
                Dispatcher.UIThread.Post(() => _scrolled = default, DispatcherPriority.Background);
            };
            viewer.AttachedToVisualTree += (_, _) =>
            {
                if (_scrolled.Title != title) return;
                var at = _scrolled.Offset;
                Dispatcher.UIThread.Post(() => viewer.Offset = at, DispatcherPriority.Loaded);
            };
        }
        Grid.SetRow(scroller, 1);
        panel.Children.Add(scroller);
        if (footer is not null)
        {
            var foot = new Border
            {
                Child = footer,
                Padding = new Thickness(16, 8, 16, 12),
                BorderThickness = new Thickness(0, 1, 0, 0)
            };
            Ux.Res(foot, Border.BorderBrushProperty, "Pos.Divider");
            // A barred footer sits on its own band, apart from the body.
            if (barred) Ux.Res(foot, Border.BackgroundProperty, "Pos.BgSurfaceAlt");
            Grid.SetRow(foot, 2);
            panel.Children.Add(foot);
        }
        Ux.Res(panel, Panel.BackgroundProperty, "Pos.BgPanel");
        Ux.Res(panel, TextElement.ForegroundProperty, "Pos.TextPrimary");
        // The sheet container is neither focusable nor a tab stop, so keyboard focus goes to its
        // content.
        var sheet = new UserControl
        {
            Content = panel,
            IsTabStop = false,
            Focusable = false
        };
        if (testId is not null)
        {
            AutomationProperties.SetAutomationId(sheet, testId);
        }
        // The automation name is always the title. The automation id is set only when one is
        // given.
        AutomationProperties.SetName(sheet, title);
        // labelled asks for that name; help also reads the subtitle out as the sheet's help text.
        if (help && subtitle is not null) AutomationProperties.SetHelpText(sheet, subtitle);
        if (stretchBody || grow || expand || wideSheetHeight) sheet.VerticalAlignment = VerticalAlignment.Stretch;
        if (matchSheetWidth) sheet.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A clamped sheet never grows past nine tenths of its window's height.
        if (clampHeight)
            sheet.AttachedToVisualTree += (_, _) =>
            {
                if (TopLevel.GetTopLevel(sheet) is { } top) sheet.MaxHeight = top.ClientSize.Height * 0.9;
            };
        if (loadFocus) sheet.Loaded += (_, _) => FocusFirst(sheet);
        KeepFocus(sheet);
        return sheet;
    }

    /// <summary>Keeps a container out of the tab order, so focus goes to what it holds.</summary>
    public static T NoTab<T>(T control) where T : Control
    {
        control.Focusable = false;
        if (control is InputElement input) input.IsTabStop = false;
        return control;
    }

    internal static void KeepFocus(Control sheet)
    {
        // When keyboard focus leaves the open sheet and lands nowhere, bring it back
        // to the sheet's first focusable control.
        sheet.PropertyChanged += (_, e) =>
        {
            // Only a loss of focus-within (new value false) triggers the check.
            if (e.Property != InputElement.IsKeyboardFocusWithinProperty
                || e.GetNewValue<bool>()) return;
            // Deferred to Input priority so any focus move still in progress can finish before the
            // check.
            Dispatcher.UIThread.Post(() =>
            {
                // Rechecked after the post, because the sheet may have closed or focus may have
                // returned meanwhile.
                if (!sheet.IsAttachedToVisualTree() || sheet.IsKeyboardFocusWithin)
                {
                    return;
                }
                var focused = TopLevel.GetTopLevel(sheet)?.FocusManager?
                    .GetFocusedElement() as Visual;
                // Focus that moved to another live control is left alone. Focus is pulled back
                // only when nothing, the window itself, or a detached element holds it.
                if (focused is null || focused is TopLevel || !focused.IsAttachedToVisualTree())
                {
                    FocusFirst(sheet);
                }
            }, DispatcherPriority.Input);
        };
    }

    public static void FocusFirst(Control root)
    {
        // Takes the first element in visual-tree order that is focusable, a tab stop, enabled and
        // visible. If none exists, the root itself is focused.
        if (root.GetVisualDescendants().OfType<InputElement>()
            .FirstOrDefault(x => x.Focusable && x.IsTabStop
                && x.IsEffectivelyEnabled && x.IsEffectivelyVisible) is { } input)
        {
            input.Focus(NavigationMethod.Tab);
            return;
        }
        root.Focus();
    }

    private static bool IsAttachedToVisualTree(this Visual v) => TopLevel.GetTopLevel(v) is not null;

    /// <summary>A right-aligned action row (Cancel, then OK) for a sheet footer.</summary>
    public static Control Actions(params Control[] buttons)
    {
        // Buttons that do not fit the sheet's width go on to a second line instead of being cut off.
        var row = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, ItemsAlignment = WrapPanelItemsAlignment.End, LineSpacing = 8 };
        foreach (var b in buttons)
        {
            // Every button gets the 8-unit left gap, including the first.
            b.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(b);
        }
        return row;
    }
}
