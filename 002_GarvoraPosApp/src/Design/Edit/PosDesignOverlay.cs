/*
 * Draws design mode over the sales screen: a toolbar row on top and below it a surface where
 * clickable frames mark every screen element found. Layout changes on the sales view and size
 * changes on the surface queue one background-priority scan. The scan walks the visual tree for
 * automation ids and turns controls into element and zone boxes in surface coordinates. It adds
 * rows supplied by the editor, and only when the rounded geometry differs from the last scan does
 * it replace Registry, redraw frames and raise Scanned. Mode changes rebuild the toolbar and
 * frames, a frame click selects through the mode, and detaching unsubscribes once and raises
 * Detached.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Session;

namespace Garvora.Pos.App.Design.Edit;

/// <summary>
/// Слой режима настройки поверх экрана продажи: панель сверху, рамки найденных элементов,
/// слои редактора и списка, всплывающие сообщения и баннер нового заказа. Элементы находятся
/// обходом экрана продажи по automation id (команды pos-cmd-*, блоки, зоны).
/// </summary>
public sealed class PosDesignOverlay : UserControl
{
    /// Automation id зон экрана продажи.
    private static readonly IReadOnlyDictionary<string, string> ZoneIds = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["pos-cmd-menu-row"] = "menuBar",
        ["pos-cmd-ticket-row"] = "ticketBar",
        ["pos-function-pad"] = "functionPad",
    };

    /// <summary>
    /// Source of the sales view that is walked; it is read again at scan and detach time.
    /// </summary>
    private readonly PosShell _shell;
    private readonly PosDesignMode _mode;
    /// <summary>
    /// Toolbar container; RefreshBar replaces its child on every rebuild.
    /// </summary>
    private readonly Border _bar = new() { Padding = new Thickness(8, 4) };
    private readonly Grid _surface = new() { Background = Brushes.Transparent, ClipToBounds = true };
    /// <summary>
    /// Holds only frame buttons; RenderFrames clears and refills it.
    /// </summary>
    private readonly Canvas _frames = new();
    /// <summary>
    /// Not hit-testable, so toasts over frames never swallow taps meant for them.
    /// </summary>
    private readonly StackPanel _toasts = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 16), IsHitTestVisible = false };
    private readonly ContentControl _incoming = new() { VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center, IsVisible = false };
    /// <summary>
    /// Element names gathered across scans and never cleared here; walk names overwrite, editor-row
    /// names only fill gaps.
    /// </summary>
    private readonly Dictionary<string, string> _names = new(StringComparer.Ordinal);
    /// <summary>
    /// Set while a scan is posted, so a burst of LayoutUpdated events produces one scan.
    /// </summary>
    private bool _scanQueued;
    /// <summary>
    /// Signature of the last published scan; empty forces the next scan to publish.
    /// </summary>
    private string _sig = "";
    /// <summary>
    /// Once set, no scan or mode update touches the overlay again.
    /// </summary>
    private bool _detached;

    public PosDesignOverlay(PosShell shell, PosDesignMode mode)
    {
        _shell = shell;
        _mode = mode;
        AutomationProperties.SetAutomationId(this, "pos-dm-overlay");
        Ux.Res(_bar, Border.BackgroundProperty, "Pos.BgPanel");
        // Child order is frames, toasts, banner; AddLayer inserts before toasts, so layers cover
        // frames, and ZIndex 20 keeps toasts and the banner above everything.
        _surface.Children.Add(_frames);
        _surface.Children.Add(_toasts);
        _incoming.ZIndex = 20;
        _toasts.ZIndex = 20;
        _surface.Children.Add(_incoming);
        // Row 0 sizes to the toolbar; the surface takes the rest, so surface coordinates start
        // below the bar.
        var root = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        Grid.SetRow(_surface, 1);
        root.Children.Add(_bar);
        root.Children.Add(_surface);
        Content = root;
        _mode.Changed += OnChanged;
        // Subscribes only to the view that exists now; without one, only surface resizes trigger
        // scans.
        if (_shell.TakingView is { } view) view.LayoutUpdated += OnViewLayout;
        // A resize clears the signature so frames are redrawn even if boxes round the same.
        _surface.SizeChanged += (_, _) => Rescan();
        DetachedFromVisualTree += (_, _) => Detach();
        RefreshBar();
        // First scan is posted, not run, since the overlay is not laid out yet.
        Rescan();
    }

    /// Элементы и зоны экрана продажи по последнему обходу.
    public PosDesignRegistry Registry { get; private set; } = PosDesignRegistry.Empty;

    /// Поверхность слоя: в её координатах лежат рамки, слои и прямоугольники реестра.
    public Control Surface => _surface;

    /// Строки открытых списков «⋮» (их даёт редактор): id, зона списка, прямоугольник, имя.
    public Func<IEnumerable<(string Id, string Zone, PosDesignBox Box, string Name)>>? ExtraItems { get; set; }
    /// <summary>
    /// Zones from the editor; they are merged after zone assignment, so walked elements never land
    /// in them.
    /// </summary>
    public Func<IEnumerable<(string Zone, PosDesignBox Box)>>? ExtraZones { get; set; }

    /// Реестр обновлён.
    public event Action? Scanned;
    /// Слой снят с окна.
    public event Action? Detached;

    /// <summary>
    /// Marks editor-supplied rows; RenderFrames uses this id to skip them.
    /// </summary>
    public static string ExtraAutomationId(string id) => "pos-dm-el-more-" + id;

    /// Кнопка без оформления: только содержимое и нажатие.
    public static Button Transparent(bool focusable) => new()
    {
        Background = Brushes.Transparent,
        BorderThickness = new Thickness(0),
        Padding = new Thickness(0),
        Focusable = focusable,
        IsTabStop = focusable,
        Template = new FuncControlTemplate<Button>((b, _) => new ContentPresenter
        {
            Background = Brushes.Transparent,
            [!ContentPresenter.ContentProperty] = b[!ContentControl.ContentProperty],
        }),
    };

    /// Обход видимого дерева от root в глубину, начиная с самого root.
    public static void Walk(Visual root, Action<Control> visit)
    {
        // Explicit stack instead of recursion, so deep trees cannot overflow the call stack.
        var stack = new Stack<Visual>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            // Every Visual is descended into, but only Controls reach visit; visit cannot prune a
            // subtree.
            var v = stack.Pop();
            if (v is Control c) visit(c);
            // Children are pushed reversed so the first child pops first, giving left-to-right
            // pre-order.
            foreach (var child in v.GetVisualChildren().Reverse()) stack.Push(child);
        }
    }

    /// Слой поверх поверхности (редактор, список, баннеры).
    public void AddLayer(Control layer) => _surface.Children.Insert(_surface.Children.IndexOf(_toasts), layer);

    /// Имя элемента, как его называет экран продажи.
    public string? NameOf(string id) => _names.GetValueOrDefault(id);

    /// <summary>
    /// Toasts stack in arrival order, and each removes itself after 2.5 seconds on a one-shot
    /// timer. The refused kind differs in background and automation id.
    /// </summary>
    public void Toast(string text, bool ok)
    {
        var pill = new Border { Padding = new Thickness(14, 8), CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 4, 0, 0) };
        Ux.Res(pill, Border.BackgroundProperty, ok ? "Pos.BgPanel" : "Pos.WarningSoft");
        pill.Child = Ux.Text(text, "Garvora.Text.Body");
        AutomationProperties.SetAutomationId(pill, ok ? "pos-dm-toast" : "pos-dm-toast-refused");
        AutomationProperties.SetName(pill, text);
        _toasts.Children.Add(pill);
        DispatcherTimer.RunOnce(() => _toasts.Children.Remove(pill), TimeSpan.FromSeconds(2.5));
    }

    /// Новый входящий заказ: баннер с переходом к заказам (правка откладывается).
    public void ShowIncoming()
    {
        // Opening hides the banner before handing off to the mode's exit for incoming orders.
        var open = Ux.Button(PosAppStrings.PosOnlineOrders, "pos-dm-incoming-open", () =>
        {
            _incoming.IsVisible = false;
            _mode.IncomingExit();
        }, ButtonKind.Primary);
        // Closing only hides the banner; the pending order is left to the mode.
        var close = Ux.Button("✕", "pos-dm-incoming-close", () => _incoming.IsVisible = false, ButtonKind.Quiet);
        AutomationProperties.SetName(close, PosAppStrings.DesignModeActClose);
        var text = Ux.Text(PosAppStrings.PosNewOrder, "Garvora.Text.Body");
        text.VerticalAlignment = VerticalAlignment.Center;
        open.Margin = new Thickness(12, 0, 4, 0);
        var plate = new Border { Child = Ux.Row(text, open, close), Padding = new Thickness(14, 6, 6, 6), CornerRadius = new CornerRadius(10), Margin = new Thickness(8) };
        Ux.Res(plate, Border.BackgroundProperty, "Pos.WarningSoft");
        // Content is replaced, so repeated calls show one banner, not several.
        _incoming.Content = Ux.Group("pos-dm-incoming", plate, PosAppStrings.PosNewOrder);
        _incoming.IsVisible = true;
    }

    /// Панель сверху: отмена, заголовок, образец, вид, шаги, справка, отложить, сохранить.
    public void RefreshBar()
    {
        // Session may be null; then save, undo and redo are disabled.
        var s = _mode.Session;
        var title = Ux.Text(_mode.Title(), "Garvora.Text.Body", bold: true, wrap: false);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.Margin = new Thickness(8, 0);
        AutomationProperties.SetAutomationId(title, "pos-dm-title");
        var sample = Ux.Pill(PosAppStrings.DesignModeSample, BannerTone.Info, "pos-dm-sample");
        ToolTip.SetTip(sample, PosAppStrings.DesignModeSampleHint);
        // Save is enabled only for a dirty session and carries the mode's pending note as its
        // tooltip when one exists.
        var save = Ux.Button(PosAppStrings.DesignModeSave, "pos-dm-save", _mode.OpenSave, ButtonKind.Primary, s is { Dirty: true });
        if (_mode.PendingNote() is { } note) ToolTip.SetTip(save, note);
        var parts = new PosDesignBarParts(
            Ux.Button(PosAppStrings.DesignModeCancel, "pos-dm-cancel", _mode.Cancel),
            title,
            sample,
            Ux.Button(PosAppStrings.DesignModeViewScreen, "pos-dm-view-screen", () => { }, ButtonKind.Normal, false),
            Ux.Button(PosAppStrings.DesignModeViewList, "pos-dm-view-list", () => { }, ButtonKind.Normal, false),
            Ux.Button("↶", "pos-dm-undo", _mode.Undo, ButtonKind.Normal, s is { Dirty: true }),
            Ux.Button("↷", "pos-dm-redo", _mode.Redo, ButtonKind.Normal, s is { CanRedo: true }),
            Ux.Button("?", "pos-dm-help", _mode.OpenHelp),
            Ux.Button(PosAppStrings.DesignModeDefer, "pos-dm-defer", () => _mode.Exit(PosDesignExitKind.Later)),
            save);
        // Glyph-only buttons need accessible names for screen readers and UI tests.
        AutomationProperties.SetName(parts.Undo, PosAppStrings.DesignModeUndo);
        AutomationProperties.SetName(parts.Redo, PosAppStrings.DesignModeRedo);
        AutomationProperties.SetName(parts.Help, PosAppStrings.DesignModeKeys);
        // Placement and overflow of the parts are decided by PosDesignFitBar, which also receives
        // the mode.
        _bar.Child = PosDesignFitBar.Arrange(_mode, parts);
    }

    /// Новый обход экрана продажи в следующем проходе диспетчера.
    public void Rescan()
    {
        // Clearing the signature makes the queued scan publish even when nothing moved.
        _sig = "";
        QueueScan();
    }

    private void OnViewLayout(object? sender, EventArgs e) => QueueScan();

    /// <summary>
    /// Bar and frames are both rebuilt, because selection and undo state live in the mode.
    /// </summary>
    private void OnChanged()
    {
        if (_detached) return;
        RefreshBar();
        RenderFrames();
    }

    /// <summary>
    /// Scans are always deferred, never run inline from a layout event.
    /// </summary>
    private void QueueScan()
    {
        if (_scanQueued || _detached) return;
        _scanQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            // The flag is cleared before scanning, so layout caused by the redraw can queue
            // another scan, which then stops on an equal signature.
            _scanQueued = false;
            if (!_detached) Scan();
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Обход экрана продажи: зоны и элементы с прямоугольниками в координатах поверхности.
    /// Элемент принадлежит ближайшей охватывающей зоне. Событие — только если что-то сдвинулось.
    /// </summary>
    private void Scan()
    {
        // Items and zones start empty each scan; with no view or an unmeasured surface, only
        // editor rows end up in the registry.
        var items = new List<PosDesignSurface>();
        var zones = new Dictionary<string, PosDesignBox>(StringComparer.Ordinal);
        if (_shell.TakingView is { } view && _surface.Bounds.Width > 0)
        {
            // Блоки каталога (меню) — свои элементы экрана; они под рамками того, что лежит в них.
            foreach (var (block, host) in view.DesignBlockHosts())
                if (host.IsEffectivelyVisible && host.Bounds.Width > 0 && BoxOf(host) is { } hostBox)
                    items.Add(new PosDesignSurface(block, null, hostBox, "pos-design-block-" + block));
            Walk(view, c =>
            {
                // Hidden or zero-size controls are skipped, but their children are still walked.
                if (!c.IsEffectivelyVisible || c.Bounds.Width <= 0 || c.Bounds.Height <= 0) return;
                var aid = AutomationProperties.GetAutomationId(c);
                if (string.IsNullOrEmpty(aid) || BoxOf(c) is not { } box) return;
                // A zone control is recorded as a zone, not an element; its children are still
                // visited and become elements.
                if (ZoneIds.TryGetValue(aid, out var zone)) { zones[zone] = box; return; }
                // The first control with a given id wins, so a block host added above shadows any
                // later match.
                if (ElementId(aid) is not { } id || items.Any(i => i.Id == id)) return;
                items.Add(new PosDesignSurface(id, null, box, aid));
                // An empty automation name leaves any earlier name in place.
                if (AutomationProperties.GetName(c) is { Length: > 0 } name) _names[id] = name;
            });
            // The zone is the smallest-area walked zone containing the element's centre. A centre
            // inside both a 300×200 pad and a full-width row goes to the pad; an element outside
            // every zone gets null.
            for (var i = 0; i < items.Count; i++)
            {
                var it = items[i];
                var zone = zones.Where(z => z.Value.Contains(it.Box.CenterX, it.Box.CenterY))
                    .OrderBy(z => z.Value.W * z.Value.H).Select(z => z.Key).FirstOrDefault();
                items[i] = it with { Zone = zone };
            }
        }
        // Same-named editor zones replace walked boxes.
        foreach (var (zone, box) in ExtraZones?.Invoke() ?? []) zones[zone] = box;
        foreach (var (id, zone, box, name) in ExtraItems?.Invoke() ?? [])
        {
            // Editor rows carry their own zone and are not de-duplicated against walked elements.
            items.Add(new PosDesignSurface(id, zone, box, ExtraAutomationId(id)));
            // TryAdd keeps the sales screen's name if the walk already found one.
            _names.TryAdd(id, name);
        }
        // Boxes are formatted to whole units, so sub-unit jitter does not republish; names and
        // assigned zones are not part of the signature.
        var sig = string.Join(";", items.Select(i => $"{i.Id}@{i.Box.X:0},{i.Box.Y:0},{i.Box.W:0},{i.Box.H:0}"))
                  + "|" + string.Join(";", zones.Select(z => $"{z.Key}@{z.Value.X:0},{z.Value.Y:0},{z.Value.W:0},{z.Value.H:0}"));
        // An unchanged layout skips the registry swap, the redraw and the Scanned event.
        if (sig == _sig) return;
        _sig = sig;
        Registry = new PosDesignRegistry(items, zones);
        RenderFrames();
        Scanned?.Invoke();
    }

    /// Id элемента по automation id: команда pos-cmd-*, блок экрана по старому id.
    private static string? ElementId(string aid)
    {
        // Alias ids are checked before the pos-cmd- rule.
        if (PosDesignBlockRules.Aliases.TryGetValue(aid, out var block)) return block;
        // Overflow buttons and row containers share the prefix but are not commands.
        if (!aid.StartsWith("pos-cmd-", StringComparison.Ordinal) || aid.EndsWith("-more", StringComparison.Ordinal)
            || aid.EndsWith("-row", StringComparison.Ordinal)) return null;
        // Inverse of Kebab: "pos-cmd-qty-multiplier" becomes "qtyMultiplier". RemoveEmptyEntries
        // keeps p[0] valid for doubled dashes, and a bare "pos-cmd-" yields null.
        var slug = aid["pos-cmd-".Length..];
        var parts = slug.Split('-', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length == 0 ? null
            : parts[0] + string.Concat(parts.Skip(1).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    /// <summary>
    /// Only the origin is translated; the size is the control's own Bounds. Null when the control
    /// shares no visual root with the surface.
    /// </summary>
    private PosDesignBox? BoxOf(Control c) =>
        c.TranslatePoint(new Point(0, 0), _surface) is { } p ? new PosDesignBox(p.X, p.Y, c.Bounds.Width, c.Bounds.Height) : null;

    /// Рамки элементов: нажатие выбирает элемент, выбранный обведён акцентом.
    private void RenderFrames()
    {
        // All frames are rebuilt from the registry on every call; nothing is reused.
        _frames.Children.Clear();
        var selected = _mode.Session?.Selected;
        // Editor-supplied rows get no frame here.
        foreach (var s in Registry.Items.Where(i => i.AutomationId != ExtraAutomationId(i.Id)))
        {
            // The selected element gets a 3-unit accent border, others a 1-unit divider border.
            var frame = new Border { CornerRadius = new CornerRadius(6), BorderThickness = new Thickness(s.Id == selected ? 3 : 1) };
            Ux.Res(frame, Border.BorderBrushProperty, s.Id == selected ? "Pos.Accent" : "Pos.Divider");
            // Not focusable, so frames add no tab stops over the sales screen.
            var pick = Transparent(false);
            pick.Content = frame;
            AutomationProperties.SetAutomationId(pick, "pos-dm-el-" + s.Id);
            AutomationProperties.SetName(pick, NameOf(s.Id) ?? s.Id);
            var id = s.Id;
            pick.Click += (_, _) => _mode.Select(id);
            Canvas.SetLeft(pick, s.Box.X);
            Canvas.SetTop(pick, s.Box.Y);
            // Guards against negative sizes, which would make the Width assignment throw.
            pick.Width = Math.Max(0, s.Box.W);
            pick.Height = Math.Max(0, s.Box.H);
            _frames.Children.Add(pick);
        }
    }

    /// <summary>
    /// Runs once; later calls return at once.
    /// </summary>
    private void Detach()
    {
        if (_detached) return;
        _detached = true;
        _mode.Changed -= OnChanged;
        // Unsubscribes from whichever view the shell holds now, which is the one subscribed to
        // only if it did not change.
        if (_shell.TakingView is { } view) view.LayoutUpdated -= OnViewLayout;
        Detached?.Invoke();
    }
}
