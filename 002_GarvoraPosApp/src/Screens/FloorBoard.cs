/*
 * Draws a hall plan as an interactive scheme that can be zoomed, panned and tapped. The scheme
 * lives on a Canvas inside a clipping Border. Layout builds a FloorViewport for the current width
 * and picks a starting view. Redraw then rebuilds every canvas child at the current scale: area
 * backgrounds, element shapes, overlays and transparent hit buttons. Pointer, wheel and touch
 * handlers change the view. A drag only moves the canvas translation, while zooms rebuild the
 * canvas. A shared ViewMemory carries the chosen view and area across rebuilds of the board for
 * the same hall.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.VisualTree;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Ui;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Screens;

/// <summary>Интерактивная схема зала: масштаб, сдвиг и выбор мест касанием.</summary>
internal sealed partial class FloorBoard : Grid
{
    /// <summary>Подписи кнопок масштаба и элементов схемы по умолчанию.</summary>
    public sealed record Labels(string ZoomIn, string ZoomOut, string FitAll, string Bar, string Kitchen);

    /// <summary>Память вида между пересборками схемы: масштаб при этом не сбрасывается.</summary>
    public sealed class ViewMemory
    {
        /// <summary>
        /// Id of the hall this memory belongs to; when a board is built for a different hall, every
        /// field is reset.
        /// </summary>
        public string? HallId;
        /// <summary>
        /// Last view stored by Remember; Layout reuses it only while UserMoved is true and no area
        /// is selected.
        /// </summary>
        public FloorView? View;
        /// <summary>Пользователь сдвигал или масштабировал сам: такой вид переживает пересборку схемы.</summary>
        public bool UserMoved;

        /// <summary>Выбранная область: "" — весь зал, иначе id области, null — свободный вид.</summary>
        public string? Area;
    }

    /// <summary>Множитель масштаба для кнопок «+» и «−».</summary>
    private const double ZoomStep = 1.5;

    /// <summary>
    /// Elements whose FloorPlace entries (looked up by element id) drive the status colours, plates
    /// and badges.
    /// </summary>
    private readonly HallPlan _hall;
    private readonly IReadOnlyDictionary<string, FloorPlace> _places;
    private readonly Labels _labels;
    private readonly ViewMemory _memory;
    private readonly Action<FloorElement> _onTap;
    private readonly Action<FloorElement> _onSecondary;
    private readonly Action<FloorElement>? _onOrderTap;
    /// <summary>
    /// Screen rectangles of order plates, collected by DrawOverlay during a redraw and turned into
    /// buttons once all overlays are drawn.
    /// </summary>
    private readonly List<(FloorElement Element, Rect Rect, string Order)> _orderPlates = [];
    /// <summary>
    /// Elements in FloorGeometry.DrawOrder order, used both for painting and for hit testing.
    /// </summary>
    private readonly IReadOnlyList<FloorElement> _order;
    /// <summary>
    /// When null, the viewport height comes from the window height in Layout.
    /// </summary>
    private readonly double? _maxViewportHeight;
    private readonly FloorRect _bounds;
    private readonly double? _minCell;
    /// <summary>
    /// True when the hall has several areas; this adds the area chip row and area backgrounds.
    /// </summary>
    private readonly bool _multiArea;
    private readonly IReadOnlyList<FloorArea> _areas;
    /// <summary>
    /// True when any place shows a plate under it; passed into the bounds and focus-rect
    /// calculations.
    /// </summary>
    private readonly bool _bottomPlates;
    /// <summary>
    /// Only created in multi-area halls; RefreshAreaChips does nothing while it is null.
    /// </summary>
    private readonly WrapPanel? _areaChips;
    private FloorAreaColors _areaColors = FloorAreaColors.Light(0xFEFDFB);
    private readonly Border _clip = new() { ClipToBounds = true };
    private readonly Canvas _content = new();
    /// <summary>
    /// Carries the view offset; a drag changes only this transform, not the canvas children.
    /// </summary>
    private readonly TranslateTransform _pan = new();
    private readonly Control _zoomBar;
    /// <summary>
    /// Null until the first Layout with a positive width; every handler that needs the view returns
    /// early while it is null.
    /// </summary>
    private FloorViewport? _vp;
    private FloorView _view;
    /// <summary>
    /// NaN so the first SizeChanged always passes the width check, because any comparison with NaN
    /// is false.
    /// </summary>
    private double _lastWidth = double.NaN;

    /// <summary>Цвета подложки по теме — та же палитра, что у схемы редактора.</summary>
    private FloorDecorPalette _decor = FloorDecorPalette.Of(GarvoraPosThemes.Light);

    /// <summary>
    /// Press point of a possible drag, in clip coordinates; null when no drag is pending.
    /// </summary>
    private Point? _down;
    /// <summary>
    /// View at press time; drag moves are applied to it as a total offset, so repeated moves do not
    /// add up errors.
    /// </summary>
    private FloorView _downView;
    private bool _panning;
    /// <summary>
    /// Active touch points by pointer id; two entries start a pinch.
    /// </summary>
    private readonly Dictionary<long, Point> _touches = [];
    /// <summary>
    /// Distance and centre of the pinch at the previous move; non-null while a pinch is in
    /// progress.
    /// </summary>
    private (double Distance, Point Center)? _pinch;

    public FloorBoard(HallPlan hall, IReadOnlyDictionary<string, FloorPlace> places, Labels labels,
        ViewMemory memory, Action<FloorElement> onTap, Action<FloorElement> onSecondary,
        double? maxViewportHeight = null, Action<FloorElement>? onOrderTap = null)
    {
        _onOrderTap = onOrderTap;
        _maxViewportHeight = maxViewportHeight;
        _hall = hall;
        _places = places;
        _labels = labels;
        _memory = memory;
        _onTap = onTap;
        _onSecondary = onSecondary;
        // A board rebuilt for the same hall keeps the previous view and area; a different hall
        // starts from the default view.
        if (memory.HallId != hall.Id)
        {
            memory.HallId = hall.Id;
            memory.View = null;
            memory.UserMoved = false;
            memory.Area = null;
        }
        _order = FloorGeometry.DrawOrder(hall.Elements);
        // One place with a hold, amount or order plate is enough to reserve plate room in the
        // bounds of the whole scheme.
        _bottomPlates = places.Values.Any(p => p.HoldLabel != null || p.AmountLabel != null || p.OrderLabel != null);
        _multiArea = FloorAreas.IsMultiArea(hall);
        _areas = FloorAreas.AreasOf(hall);
        _bounds = FloorAreas.SchemeBounds(hall, _bottomPlates);
        _minCell = FloorGeometry.MinTargetCells(hall);

        Ux.Res(_clip, Border.BackgroundProperty, "Pos.BgSurface");
        Ux.Res(_clip, Border.BorderBrushProperty, "Pos.Border");
        Ux.Res(_clip, Border.BorderThicknessProperty, "Pos.BorderThickness");
        Ux.Res(_clip, Border.CornerRadiusProperty, "Pos.RadiusMd");
        _content.RenderTransform = _pan;
        _content.RenderTransformOrigin = RelativePoint.TopLeft;
        _content.Background = Brushes.Transparent; // жесты ловятся в пустом месте схемы
        _clip.Child = _content;
        Children.Add(_clip);

        _zoomBar = ZoomBar();
        // Multi-area layout: row 0 holds a DockPanel with the zoom bar docked right and the chips
        // filling the rest, and row 1 holds the scheme.
        if (_multiArea)
        {
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            RowDefinitions.Add(new RowDefinition(1, GridUnitType.Star));
            Grid.SetRow(_clip, 1);
            _areaChips = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
            AutomationProperties.SetAutomationId(_areaChips, "pos-hall-scheme-area-chips");
            _zoomBar.Margin = new Thickness(6, 0, 0, 6);
            _zoomBar.VerticalAlignment = VerticalAlignment.Bottom;
            DockPanel.SetDock(_zoomBar, Dock.Right);
            var bar = new DockPanel { LastChildFill = true };
            bar.Children.Add(_zoomBar);
            bar.Children.Add(_areaChips);
            Grid.SetRow(bar, 0);
            Children.Add(bar);
            RefreshAreaChips();
        }
        else
        {
            // Single area: the zoom bar shares the grid cell with the clip and is added after it,
            // so it sits over the scheme's top-right corner.
            Children.Add(_zoomBar);
        }
        HorizontalAlignment = HorizontalAlignment.Left; // размер просит дочерний, не растягивать на колонку

        // Пересчитать под ширину, только если она реально изменилась.
        SizeChanged += (_, e) =>
        {
            // Width changes under half a pixel are ignored, so small layout jitter does not
            // rebuild the scheme.
            if (Math.Abs(e.NewSize.Width - _lastWidth) < 0.5) return;
            _lastWidth = e.NewSize.Width;
            Layout(e.NewSize.Width);
        };

        // Смена темы перерисовывает схему без обновления данных.
        AttachedToVisualTree += (_, _) => PosTheme.Changed += OnThemeChanged;
        // The handler is attached only while the board is in the visual tree, so a detached board
        // does not redraw on theme changes.
        DetachedFromVisualTree += (_, _) => PosTheme.Changed -= OnThemeChanged;

        // Колесо/касание меняют вид только самой схемы, не страницу. Панель масштаба — родственник
        // холста, не потомок, жест по ней схему не двигает.
        AddHandler(PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        // Tunnel routing lets the board see presses before the place buttons do, so a drag can
        // start on top of a place.
        AddHandler(PointerPressedEvent, OnDown, RoutingStrategies.Tunnel);
        AddHandler(PointerMovedEvent, OnMove, RoutingStrategies.Tunnel);
        AddHandler(PointerReleasedEvent, OnUp, RoutingStrategies.Tunnel);

        // Клик и ПКМ по холсту — элемент под курсором.
        _content.PointerReleased += (_, e) =>
        {
            // This handler also runs when no place button took the release, for example in the
            // tolerance margin around a place that Hit accepts.
            if (e.Handled || _vp == null || _panning) return; // panning: отпустили после тяги — не клик
            var element = Hit(e.GetPosition(_clip));
            if (element == null) return;
            e.Handled = true;
            if (e.InitialPressMouseButton == MouseButton.Right) _onSecondary(element);
            else _onTap(element);
        };
    }

    /// <summary>Цвета заливки, обводки и подписи по статусу места.</summary>
    public static (uint Fill, uint Stroke, uint Check) Colors(TableFloorStatus s) => s switch
    {
        TableFloorStatus.Busy => (0xDBEAFEu, 0x2563EBu, 0x1E3A8Au),
        TableFloorStatus.Printed => (0xDBEAFEu, 0x15803Du, 0x1E3A8Au),
        TableFloorStatus.Bill => (0xE5E7EBu, 0x4B5563u, 0x374151u),
        TableFloorStatus.Dirty => (0xE0F2FEu, 0x0284C7u, 0x0C4A6Eu),
        TableFloorStatus.Reserved => (0xFEF3C7u, 0xB45309u, 0x78350Fu),
        TableFloorStatus.Reservation => (0xFFFBEBu, 0xD97706u, 0x92400Eu),
        _ => (0xFFFFFFu, 0x64748Bu, 0x1F2937u),
    };

    /// <summary>
    /// Builds one legend row: a 12 px dot in the status colour and a caption, matching how
    /// PlaceShape paints that status.
    /// </summary>
    public static Control LegendItem(string text, TableFloorStatus status)
    {
        // The dot is normally filled with the outline colour, and only Reservation uses its light
        // fill with a dashed ring, matching the dashed place outline.
        var (fill, stroke, _) = Colors(status);
        var marker = new Ellipse
        {
            Width = 12, Height = 12,
            Fill = Ux.Rgb(status == TableFloorStatus.Reservation ? fill : stroke),
            Stroke = Ux.Rgb(stroke),
            StrokeThickness = 2,
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (status == TableFloorStatus.Reservation) marker.StrokeDashArray = [1.5, 1]; // зарезервированный: пунктир
        var row = Ux.Row(marker, Ux.Caption(text));
        row.Margin = new Thickness(0, 3, 12, 3);
        return row;
    }

    /// <summary>
    /// Legend row for the red attention colour, the same red used for hold rings and the
    /// call-waiter badge.
    /// </summary>
    public static Control LegendAttention(string text)
    {
        var marker = new Ellipse
        {
            Width = 12, Height = 12,
            Fill = Ux.Rgb(0xDC2626),
            Margin = new Thickness(0, 0, 5, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var row = Ux.Row(marker, Ux.Caption(text));
        row.Margin = new Thickness(0, 3, 12, 3);
        return row;
    }

    /// <summary>
    /// The redraw is posted to the UI thread and skipped before the first Layout, since there is no
    /// viewport to draw with yet.
    /// </summary>
    private void OnThemeChanged(object? sender, EventArgs e) =>
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (_vp != null) Redraw();
        });

    /// <summary>Панель кнопок масштаба.</summary>
    private Control ZoomBar()
    {
        // Buttons are added left to right as zoom out, zoom in, fit all.
        var bar = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0),
        };
        // "−" divides the scale by ZoomStep (×0.667) and "+" multiplies it (×1.5), both about the
        // viewport centre.
        bar.Children.Add(ZoomButton("−", _labels.ZoomOut, "pos-hall-scheme-zoom-out", () => ZoomBy(1 / ZoomStep)));
        bar.Children.Add(ZoomButton("+", _labels.ZoomIn, "pos-hall-scheme-zoom-in", () => ZoomBy(ZoomStep)));
        bar.Children.Add(ZoomButton("⤢ " + _labels.FitAll, _labels.FitAll, "pos-hall-scheme-fit", FitAll));
        return bar;
    }

    /// <summary>
    /// Marks the click handled so it does not bubble to the board, and sets the tooltip and
    /// automation name from the label.
    /// </summary>
    private static Button ZoomButton(string glyph, string name, string testId, Action onClick)
    {
        var button = new Button { Content = glyph, Margin = new Thickness(4, 0, 0, 0) }
            .Pos("Pos.Button.Secondary");
        ToolTip.SetTip(button, name);
        AutomationProperties.SetAutomationId(button, testId);
        AutomationProperties.SetName(button, name);
        button.Click += (_, e) => { e.Handled = true; onClick(); };
        return button;
    }

    /// <summary>Пересчёт окна просмотра под ширину: высота — заданная или доля высоты окна.</summary>
    private void Layout(double width)
    {
        // A zero or negative width (not laid out yet) leaves the previous viewport in place.
        if (width <= 0) return;
        var spaceHeight = TopLevel.GetTopLevel(this)?.Bounds.Height;
        // Viewport height is the given maximum or 62% of the window height, but at least 320. A
        // 1000 px window gives 620, and a 400 px window gives 248, which is raised to 320. With no
        // window height, 900 is used, giving 558.
        var space = spaceHeight is > 0 ? spaceHeight.Value : 900;
        _vp = FloorViewport.Of(_bounds, _minCell, width, _maxViewportHeight ?? Math.Max(320, space * 0.62), 8, 44);
        _clip.Height = _vp.ViewportHeight;
        // Priority: a remembered area that still has a focus rect, then "" for the whole hall,
        // then a user-moved view, then the viewport's default start. An area id whose focus rect
        // is gone falls through to the user-moved check.
        _view = _memory.Area is { Length: > 0 } area && FloorAreas.FocusRect(_hall, area, _bottomPlates) is { } focus ? _vp.Focus(focus)
            : _memory.Area == "" ? _vp.Fit()
            : _memory.UserMoved && _memory.View is { } kept ? _vp.Keep(kept) : _vp.Start();
        Redraw();
    }

    /// <summary>
    /// Stores the current view as user-chosen. The default null area means a free view, so any zoom
    /// or pan clears the selected area chip.
    /// </summary>
    private void Remember(string? area = null)
    {
        _memory.View = _view;
        _memory.UserMoved = true;
        var changed = _memory.Area != area;
        _memory.Area = area;
        // Chips are rebuilt when the selection changes, and also on every explicit area choice.
        if (changed || area != null) RefreshAreaChips();
    }

    private void FocusArea(string id)
    {
        // Returns without change if layout has not run or the area has no focus rectangle.
        if (_vp == null || FloorAreas.FocusRect(_hall, id, _bottomPlates) is not { } focus) return;
        _view = _vp.Focus(focus);
        Remember(id);
        Redraw();
    }

    private void RefreshAreaChips()
    {
        if (_areaChips == null) return;
        _areaChips.Children.Clear();
        // The first chip selects the whole hall and is marked active when Area is "". The
        // following chips, one per area, are marked by id.
        _areaChips.Children.Add(Ux.Chip(_labels.FitAll, _memory.Area == "", "pos-hall-scheme-area-all", FitAll));
        for (var i = 0; i < _areas.Count; i++)
        {
            var area = _areas[i];
            _areaChips.Children.Add(Ux.Chip(FloorAreas.Label(area, i, _hall.Name), _memory.Area == area.Id,
                "pos-hall-scheme-area-" + area.Id, () => FocusArea(area.Id)));
        }
    }

    private void ZoomBy(double factor)
    {
        if (_vp == null) return;
        // Zooms about the viewport centre, so the middle of the visible scheme stays in place.
        _view = _vp.ZoomAt(_view, _vp.ViewportWidth / 2, _vp.ViewportHeight / 2, factor);
        Remember();
        Redraw();
    }

    private void FitAll()
    {
        if (_vp == null) return;
        // Fits the whole scheme and records "" as the area, so Layout refits the whole hall on the
        // next width change instead of restoring a stale view.
        _view = _vp.Fit();
        Remember(""); // целиком — сознательно выбранный вид: обновления заказов его сохраняют
        Redraw();
    }

    private void OnWheel(object? sender, PointerWheelEventArgs e)
    {
        // Wheel events over the zoom bar are left alone.
        if (_vp == null || InZoomBar(e.Source)) return;
        // Only the scheme itself zooms: the area chip row sits outside the clip.
        if (e.Source is Visual sv && sv != _clip && !_clip.IsVisualAncestorOf(sv)) return;
        // Handled so the page around the scheme does not scroll.
        e.Handled = true;
        var p = e.GetPosition(_clip);
        // Each wheel notch scales by 1.15 about the pointer; a delta of 1 gives ×1.15, and −1
        // gives ×0.87.
        _view = _vp.ZoomAt(_view, p.X, p.Y, Math.Pow(1.15, e.Delta.Y));
        Remember();
        Redraw();
    }

    /// <summary>Жест начат на панели масштаба: схему он не двигает и не масштабирует.</summary>
    private bool InZoomBar(object? source) =>
        source is Visual v && (v == _zoomBar || _zoomBar.IsVisualAncestorOf(v));

    /// <summary>
    /// Mouse presses arm a drag only for the left button; each touch is tracked by id, and a second
    /// touch switches to pinch mode.
    /// </summary>
    private void OnDown(object? sender, PointerPressedEventArgs e)
    {
        if (_vp == null || InZoomBar(e.Source)) return;
        var p = e.GetPosition(_clip);
        if (e.Pointer.Type == PointerType.Touch)
        {
            // The point is stored before the count check, so the second touch is already in the
            // dictionary when PinchOf reads two points.
            _touches[e.Pointer.Id] = p;
            if (_touches.Count == 2)
            {
                // Второй палец — щипок: тяга от первого касания отменяется.
                _down = null;
                _panning = false;
                _pinch = PinchOf();
                // Capturing the pointer keeps move events coming to the board even when fingers
                // leave it.
                e.Pointer.Capture(this);
                e.Handled = true;
                return;
            }
        }
        // Right and middle presses do not arm a drag, so a right-click still reaches the place as
        // a secondary action.
        if (!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed && e.Pointer.Type != PointerType.Touch) return;
        _down = p;
        _downView = _view;
        _panning = false;
    }

    /// <summary>
    /// Updates a pinch from the moving finger, or turns an armed press into a drag once the pointer
    /// has moved far enough.
    /// </summary>
    private void OnMove(object? sender, PointerEventArgs e)
    {
        if (_vp == null) return;
        var p = e.GetPosition(_clip);
        if (e.Pointer.Type == PointerType.Touch && _touches.ContainsKey(e.Pointer.Id))
        {
            // Touch points are updated even without a pinch, so a pinch started later measures
            // from current positions.
            _touches[e.Pointer.Id] = p;
            if (_pinch is { } base0 && _touches.Count >= 2)
            {
                e.Handled = true;
                var now = PinchOf();
                // The factor is relative to the previous move, because _pinch is replaced each
                // time. A finger gap growing from 100 to 120 px gives ×1.2. A base distance of 1
                // px or less gives factor 1, to avoid dividing by nearly zero.
                var factor = base0.Distance > 1 ? now.Distance / base0.Distance : 1;
                _view = _vp.ZoomAt(_view, now.Center.X, now.Center.Y, factor);
                // After zooming about the new centre, the view is shifted by how far the centre
                // moved, so two fingers can zoom and pan at once.
                _view = _vp.PanBy(_view, now.Center.X - base0.Center.X, now.Center.Y - base0.Center.Y);
                _pinch = now;
                Remember();
                Redraw();
                return;
            }
        }
        // Nothing to do without an armed press, and a pinch overrides any drag.
        if (_down is not { } d || _pinch != null) return;
        if (!_panning)
        {
            // Movement under 6 px, counted as |dx|+|dy|, stays a tap. A move of (3,2) is 5 and
            // does not pan, while (4,3) is 7 and starts the drag.
            if (Math.Abs(p.X - d.X) + Math.Abs(p.Y - d.Y) < 6) return;
            _panning = true;
            e.Pointer.Capture(this);
            Cursor = new Cursor(StandardCursorType.SizeAll);
        }
        // Panning always starts from the press-time view with the total offset from the press
        // point. Only the translation is updated, and the canvas is not rebuilt.
        _view = _vp.PanBy(_downView, p.X - d.X, p.Y - d.Y);
        ApplyOffset();
    }

    private void OnUp(object? sender, PointerReleasedEventArgs e)
    {
        // A lifted pinch finger ends the gesture without a tap or a drag.
        if (e.Pointer.Type == PointerType.Touch)
        {
            _touches.Remove(e.Pointer.Id);
            if (_pinch != null) // отпустили палец щипка: это не тяга и не клик
            {
                e.Handled = true;
                // The pinch stays active while two or more fingers remain, for example after
                // lifting one finger of three.
                if (_touches.Count < 2) _pinch = null;
                _down = null;
                return;
            }
        }
        if (_panning)
        {
            e.Handled = true;
            // Releases the capture taken when the drag started and restores the default cursor.
            // Only the final view is stored.
            e.Pointer.Capture(null);
            Cursor = null;
            Remember();
        }
        _down = null;
        // Клик по холсту приходит после этого обработчика: флаг тяги сбрасывается позже.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => _panning = false);
    }

    /// <summary>Расстояние между двумя касаниями и их середина.</summary>
    private (double Distance, Point Center) PinchOf()
    {
        // Takes the first two tracked points. Touches at (0,0) and (30,40) give distance 50 and
        // centre (15,20).
        var pts = _touches.Values.Take(2).ToArray();
        var dx = pts[1].X - pts[0].X;
        var dy = pts[1].Y - pts[0].Y;
        return (Math.Sqrt(dx * dx + dy * dy), new Point((pts[0].X + pts[1].X) / 2, (pts[0].Y + pts[1].Y) / 2));
    }

    private FloorElement? Hit(Point p)
    {
        if (_vp == null) return null;
        // Converts the screen point into plan cells so HitTest can work in element units.
        var (cx, cy) = _vp.ToCells(_view, p.X, p.Y);
        // Допуск попадания — 22 px на экране.
        return FloorGeometry.HitTest(_order, cx, cy, 22 / _view.Scale);
    }

    private void ApplyOffset()
    {
        _pan.X = _view.OffsetX;
        _pan.Y = _view.OffsetY;
    }

    // ------------------------------ рисование ------------------------------

    private void Redraw()
    {
        // Colours are re-read from the current theme on every redraw, which is how theme changes
        // take effect.
        _decor = FloorDecorPalette.Of(PosTheme.Current);
        _areaColors = AreaColorsOf(PosTheme.Current);
        // Every child is rebuilt, and drawn sizes depend on the view scale, so each zoom needs
        // this full redraw.
        _content.Children.Clear();
        // Cleared before DrawOverlay refills it, so order plates from the last redraw do not get
        // buttons again.
        _orderPlates.Clear();
        ApplyOffset();
        // Child order is the paint order: area fills, then shapes, area labels and overlays. Place
        // and order buttons come last, so they sit above everything and receive the taps.
        if (_multiArea) DrawAreas();
        foreach (var el in _order) DrawShape(el);
        if (_multiArea) DrawAreaLabels();
        foreach (var el in _order) DrawOverlay(el);
        foreach (var el in _order)
            if (el.IsBoundPlace) AddTarget(el);
        foreach (var (el, rect, order) in _orderPlates) AddOrderTarget(el, rect, order);
    }

    /// <summary>
    /// Puts a transparent button over an order plate, at least 48×40 and centred on the plate. A
    /// 30×20 plate gets a 48×40 button shifted 9 px left and 10 px up.
    /// </summary>
    private void AddOrderTarget(FloorElement el, Rect r, string text)
    {
        var height = Math.Max(40, r.Height);
        var width = Math.Max(48, r.Width);
        var target = new Button { Width = width, Height = height, Cursor = new Cursor(StandardCursorType.Hand), Focusable = true };
        ToolTip.SetTip(target, text);
        FloorBoard.Target(target);
        AutomationProperties.SetAutomationId(target, "pos-table-floor-order-" + el.Id);
        AutomationProperties.SetName(target, text);
        // Does nothing when no order-tap callback is set, though DrawOverlay records plates only
        // when one is set.
        target.Click += (_, _) => _onOrderTap?.Invoke(el);
        Place(target, r.X + r.Width / 2 - width / 2, r.Y + r.Height / 2 - height / 2);
        _content.Children.Add(target);
    }

    /// <summary>
    /// Dark themes pass four theme colours and light themes only the surface. The &amp; 0xFFFFFF
    /// keeps the low 24 bits, the 0xRRGGBB form used for colours in this class.
    /// </summary>
    private static FloorAreaColors AreaColorsOf(GarvoraPosTheme t) =>
        t.Base == "dark"
            ? FloorAreaColors.Dark(t.BgPanel & 0xFFFFFF, t.BgSurface & 0xFFFFFF, t.BorderStrong & 0xFFFFFF, t.TextMuted & 0xFFFFFF)
            : FloorAreaColors.Light(t.BgSurface & 0xFFFFFF);

    private void DrawAreas()
    {
        // The clip background shows through between areas as the street colour.
        _clip.Background = Ux.Rgb(_areaColors.Street);
        // All fills are drawn in a first pass and all outlines in a second, so no area's fill
        // covers a neighbour's outline.
        foreach (var area in _areas)
        {
            var fill = new Rectangle { Width = area.W * _view.Scale, Height = area.H * _view.Scale, IsHitTestVisible = false, Fill = Ux.Rgb(area.IsOutdoor ? _areaColors.OutdoorFill : _areaColors.IndoorFill) };
            Place(fill, Sx(area.X), Sy(area.Y));
            _content.Children.Add(fill);
        }
        foreach (var area in _areas)
        {
            // Outline width grows with scale, with floors of 1 px outdoor and 1.5 px indoor. At a
            // scale of 40 px per cell that gives 3.2 px outdoor and 4.8 px indoor.
            var t = area.IsOutdoor ? Math.Max(1, 0.08 * _view.Scale) : Math.Max(1.5, 0.12 * _view.Scale);
            // The outline rectangle is t larger than the area and is moved back by t/2, keeping it
            // centred on the area's rectangle.
            var stroke = new Rectangle { Width = area.W * _view.Scale + t, Height = area.H * _view.Scale + t, StrokeThickness = t, IsHitTestVisible = false, Stroke = Ux.Rgb(area.IsOutdoor ? _areaColors.OutdoorStroke : _areaColors.IndoorStroke) };
            if (area.IsOutdoor) stroke.StrokeDashArray = [4.0, 3];
            Place(stroke, Sx(area.X) - t / 2, Sy(area.Y) - t / 2);
            _content.Children.Add(stroke);
        }
    }

    private static void Place(Control c, double left, double top)
    {
        Canvas.SetLeft(c, left);
        Canvas.SetTop(c, top);
    }

    /// <summary>Подложка: та же геометрия, что в редакторе, плюс форма по статусу.</summary>
    private void DrawShape(FloorElement el)
    {
        // Element sizes are in plan units and are multiplied by the current scale to get pixels.
        var w = el.W * _view.Scale;
        var h = el.H * _view.Scale;
        Control shape;
        if (!el.IsKnownKind)
        {
            // Unknown kinds get the palette's Unknown style instead of being skipped, so every
            // element in the plan stays visible.
            shape = Decor(_decor.Style(FloorDecor.Unknown, el.ResolvedKind), w, h);
        }
        else if (el.IsBindable)
        {
            // A bindable element without a place entry is drawn as free, with no badges.
            var view = _places.GetValueOrDefault(el.Id)?.View ?? new TableFloorView(TableFloorStatus.Free, []);
            shape = PlaceShape(el, w, h, view);
        }
        else
        {
            shape = Decor(_decor.Style(FloorDecor.Of(el.ResolvedKind), el.ResolvedKind), w, h);
        }
        // The size is set here for every branch, because Decor and PlaceShape may return a shape
        // without its own size.
        shape.Width = w;
        shape.Height = h;
        // Shapes do not take pointer input, so presses fall through to the canvas and the place
        // buttons.
        shape.IsHitTestVisible = false;
        // Rotation uses the control's default transform origin; zero or no rotation adds no
        // transform.
        if (el.Rotation is { } rot and not 0) shape.RenderTransform = new RotateTransform(rot);
        Place(shape, Sx(el.X), Sy(el.Y));
        _content.Children.Add(shape);
    }

    /// <summary>Форма места по статусу: заливка и обводка по цвету статуса, пунктир у брони.</summary>
    private static Control PlaceShape(FloorElement el, double w, double h, TableFloorView view)
    {
        // The third colour, the label colour, is used by DrawOverlay instead of here.
        var (fill, stroke, _) = Colors(view.Status);
        // Толщина контура растёт с размером места, в пределах 1,5–3 px.
        var outlineWidth = Math.Clamp(Math.Min(w, h) * 0.05, 1.5, 3);
        // Printed places get double the outline width; a 40×60 place has an outline of 2 px, or 4
        // px when Printed.
        var sw = view.Status == TableFloorStatus.Printed ? outlineWidth * 2 : outlineWidth;
        var dashed = view.Status == TableFloorStatus.Reservation;
        Shape Outline(Shape s)
        {
            s.Fill = Ux.Rgb(fill);
            s.Stroke = Ux.Rgb(stroke);
            s.StrokeThickness = sw;
            // Dash lengths in Avalonia are multiples of the stroke width, so dividing by sw keeps
            // dashes at 6 px and gaps at 4 px on screen.
            if (dashed) s.StrokeDashArray = [6.0 / sw, 4 / sw];
            return s;
        }

        switch (el.ResolvedKind)
        {
            case "room":
                return Outline(new Rectangle());
            case "bed":
                // A bed is a rounded body plus a pillow band at the top, 76% wide and 20% high,
                // inset 12% from the left and 6% from the top. Both use a corner radius of 12% of
                // the shorter side.
                var brim = Math.Min(w, h) * 0.12;
                var frame = new Canvas();
                var body = Outline(new Rectangle { RadiusX = brim, RadiusY = brim, Width = w, Height = h });
                var pillow = new Rectangle { Width = w * 0.76, Height = h * 0.2, RadiusX = brim, RadiusY = brim, Fill = Ux.Rgb(SeatOf(view.Status)) };
                Canvas.SetLeft(pillow, w * 0.12);
                Canvas.SetTop(pillow, h * 0.06);
                frame.Children.Add(body);
                frame.Children.Add(pillow);
                return frame;
            default:
                // Other bindable kinds: an ellipse when round, otherwise a rectangle with corners
                // of 12% of the shorter side.
                if (!el.IsRound) return Outline(new Rectangle { RadiusX = Math.Min(w, h) * 0.12, RadiusY = Math.Min(w, h) * 0.12 });
                return Outline(new Ellipse());
        }
    }

    /// <summary>
    /// Pillow colour per status: a tone of that status's place colour; unknown statuses, including
    /// Free, get light grey.
    /// </summary>
    private static uint SeatOf(TableFloorStatus s) => s switch
    {
        TableFloorStatus.Busy => 0xBFDBFEu,
        TableFloorStatus.Printed => 0xBFDBFEu,
        TableFloorStatus.Bill => 0xD1D5DBu,
        TableFloorStatus.Dirty => 0xBAE6FDu,
        TableFloorStatus.Reserved => 0xFDE68Au,
        TableFloorStatus.Reservation => 0xFEF3C7u,
        _ => 0xE5E7EBu,
    };

    /// <summary>Декор: прямоугольник или эллипс по стилю, с полосами ступеней.</summary>
    private static Control Decor(FloorDecorStyle st, double w, double h)
    {
        // A transparent style returns an empty canvas, so the element takes space but shows
        // nothing.
        if (st.Transparent) return new Canvas(); // прозрачный декор не рисуется
        Shape shape = st.Ellipse ? new Ellipse() : new Rectangle();
        shape.Fill = Ux.Rgb(st.Fill);
        if (st.Stroke is { } stroke)
        {
            shape.Stroke = Ux.Rgb(stroke);
            shape.StrokeThickness = 1.5;
            if (st.Dashed) shape.StrokeDashArray = [3.0, 2];
        }
        // Without steps the shape is returned unsized, and DrawShape sets its size. Inside a
        // Canvas it must be sized here, because the canvas does not stretch children.
        if (st.Steps <= 1) return shape;
        var frame = new Canvas();
        shape.Width = w;
        shape.Height = h;
        frame.Children.Add(shape);
        // Steps−1 evenly spaced horizontal lines. Steps 4 with a height of 80 gives lines at 20,
        // 40 and 60.
        for (var i = 1; i < st.Steps; i++)
        {
            var line = new Line { StartPoint = new Point(0, h * i / st.Steps), EndPoint = new Point(w, h * i / st.Steps), StrokeThickness = 1 };
            // Lines use the decor outline colour when the style has one, otherwise the muted text
            // colour from the theme.
            if (st.Stroke is { } strokeColor) line.Stroke = Ux.Rgb(strokeColor);
            else Ux.Res(line, Shape.StrokeProperty, "Pos.TextMuted");
            frame.Children.Add(line);
        }
        return frame;
    }

    /// <summary>
    /// Returns a bold label no wider than maxWidth, or null when it cannot be shown at 12 px or
    /// more. The wanted size is capped at 22 px.
    /// </summary>
    private static TextBlock? FitLabel(string text, double maxWidth, double wantPx, uint? color)
    {
        var size = Math.Min(wantPx, 22);
        if (size < 12) return null;
        var block = new TextBlock { Text = text, FontSize = size, TextWrapping = TextWrapping.NoWrap, IsHitTestVisible = false };
        Ux.Res(block, TextBlock.FontFamilyProperty, "Pos.Font.Ui");
        Ux.Res(block, TextBlock.FontWeightProperty, "Pos.Weight.Bold");
        if (color is { } tone) block.Foreground = Ux.Rgb(tone);
        else Ux.Res(block, TextBlock.ForegroundProperty, "Pos.TextMuted");
        block.Measure(Size.Infinity);
        if (block.DesiredSize.Width > maxWidth && block.DesiredSize.Width > 0)
        {
            // Shrinks the font in proportion to the overflow. A 22 px label measuring 120 px
            // against a 90 px limit becomes 16.5 px. Text that would need less than 12 px is
            // dropped.
            size *= maxWidth / block.DesiredSize.Width;
            if (size < 12) return null;
            block.FontSize = size;
            // Measured again so callers can centre the label using DesiredSize.
            block.Measure(Size.Infinity);
        }
        return block;
    }

    /// <summary>Оверлей: подпись места, удержание, выбор, плашки заказа и статусные бейджи.</summary>
    private void DrawOverlay(FloorElement el)
    {
        var place = el.IsBoundPlace ? _places.GetValueOrDefault(el.Id) : null;
        // Overlays are placed from the box FloorGeometry.ElementAabb returns, not from the
        // element's X/Y/W/H, and are not rotated.
        var b = FloorGeometry.ElementAabb(el);
        var left = Sx(b.X0);
        var top = Sy(b.Y0);
        var right = Sx(b.X1);
        var bottom = Sy(b.Y1);
        var w = right - left;
        var h = bottom - top;
        // An empty or blank label falls back to FloorGeometry.DefaultLabel, which gets the bar and
        // kitchen captions; null means no label.
        var label = string.IsNullOrWhiteSpace(el.Label) ? FloorGeometry.DefaultLabel(el, _labels.Bar, _labels.Kitchen) : el.Label;
        var bindable = el.IsBindable && el.IsKnownKind;
        // Bindable places draw their label in the status text colour, and decor labels use the
        // theme's muted text colour.
        var onFill = bindable ? Colors(place?.View.Status ?? TableFloorStatus.Free).Check : (uint?)null;

        // Подпись: у комнаты — в углу, у остальных — по центру.
        if (label != null && (bindable || FloorDecor.ShowsLabel(el.ResolvedKind)))
        {
            if (el.ResolvedKind == "room")
            {
                // Room labels sit in the top-left corner at up to 22% of the shorter side, so they
                // do not cover the places inside the room.
                if (FitLabel(label, w * 0.9, Math.Min(w, h) * 0.22, onFill) is { } corner)
                {
                    Place(corner, left + 4, top + 3);
                    _content.Children.Add(corner);
                }
            }
            else if (FitLabel(label, w * 0.9, Math.Min(w, h) * 0.38, onFill) is { } text)
            {
                Place(text, left + (w - text.DesiredSize.Width) / 2, top + (h - text.DesiredSize.Height) / 2);
                _content.Children.Add(text);
            }
        }

        // Everything below needs place data, so decor and unbound elements stop here.
        if (place == null) return;
        var view = place.View;
        // Радиус бейджей — от 8 до 11 px.
        var badgeSize = Math.Clamp(Math.Min(w, h) * 0.3, 8, 11);

        // Удержание места: красная рамка и плашка под местом.
        if (place.HoldLabel is { } hold)
        {
            var ring = new Rectangle { Width = w + 8, Height = h + 8, RadiusX = 8, RadiusY = 8, Stroke = Ux.Rgb(0xDC2626), StrokeThickness = 2.5, IsHitTestVisible = false };
            Place(ring, left - 4, top - 4);
            _content.Children.Add(ring);
            // The hold plate takes the slot under the place; the order and amount plates below are
            // skipped while a hold exists.
            Plate(hold, left + w / 2, bottom + 6, above: false, fill: 0xDC2626, textColor: 0xFFFFFF, stroke: null);
        }

        // Выбранное место: рамка акцентного цвета.
        if (place.Selected)
        {
            var sel = new Rectangle { Width = w + 10, Height = h + 10, RadiusX = 9, RadiusY = 9, StrokeThickness = 3, IsHitTestVisible = false };
            Ux.Res(sel, Shape.StrokeProperty, "Pos.Accent");
            Place(sel, left - 5, top - 5);
            _content.Children.Add(sel);
        }

        // Плашка под местом: заказ (нажимается) или сумма; при удержании не показывается.
        if (place.OrderLabel is { } orderBadge && place.HoldLabel == null)
        {
            // An order plate wins over an amount plate, and its screen rectangle is kept only when
            // order taps are handled.
            var plate = Plate(orderBadge, left + w / 2, bottom + 6, above: false, fill: 0x2563EB, textColor: 0xFFFFFF, null, large: true);
            if (_onOrderTap != null)
                _orderPlates.Add((el, new Rect(Canvas.GetLeft(plate), Canvas.GetTop(plate), plate.DesiredSize.Width, plate.DesiredSize.Height), orderBadge));
        }
        else if (place.AmountLabel is { } amountBadge && place.HoldLabel == null)
            Plate(amountBadge, left + w / 2, bottom + 6, above: false, fill: 0x2563EB, textColor: 0xFFFFFF, stroke: null);

        // Бейджи: вызов официанта над местом, уборка справа сверху, отметка слева снизу, официант справа снизу.
        var badgeTop = top;
        if (view.Badges.Contains(TableFloorBadge.CallWaiter))
        {
            // The call-waiter bell sits above the top edge, and badgeTop moves up so a reservation
            // plate is stacked above the bell.
            var by = top - badgeSize - 2;
            Glyph(left + w / 2, by, badgeSize, 0xDC2626, "🔔");
            badgeTop = by - badgeSize;
        }
        if (place.ReservationBadge is { } reservation)
        {
            // Бронь — плашка над местом, тон зависит от бейджей счёта.
            var showingBill = view.Badges.Contains(TableFloorBadge.InvoicePrinted)
                && !view.Badges.Contains(TableFloorBadge.ManualInvoice);
            Plate(reservation, left + w / 2, badgeTop - 2, true, fill: showingBill ? 0xFFFBEBu : 0xB45309u,
                textColor: showingBill ? 0x92400Eu : 0xFFFFFFu, stroke: showingBill ? 0xD97706u : null);
        }
        // A dirty badge takes the top-right corner, and a cleaning badge shows there only when the
        // place is not dirty.
        if (view.Badges.Contains(TableFloorBadge.Dirty)) Glyph(right, top, badgeSize, 0x4B5563, "⛔");
        else if (view.Badges.Contains(TableFloorBadge.Cleaning)) Glyph(right, top, badgeSize, 0x0369A1, "🧹");
        if (view.Badges.Contains(TableFloorBadge.Charger)) Glyph(left, bottom, badgeSize, 0x15803D, "✓");
        // Initials longer than two characters are cut to the first two, and empty initials draw no
        // badge.
        if (place.WaiterInitials is { } initials && initials.Length > 0)
            Glyph(right, bottom, badgeSize, WaiterColor(initials),
                initials.Length > 2 ? initials[..2] : initials, 0xFFFFFF);
    }

    /// <summary>
    /// Draws a disc of radius r centred on (cx, cy) with a short text centred by its measured size.
    /// The font size is 1.05×r, and the ring uses the surface colour.
    /// </summary>
    private void Glyph(double cx, double cy, double r, uint fill, string glyph, uint textColor = 0xFFFFFF)
    {
        var disc = new Ellipse { Width = r * 2, Height = r * 2, Fill = Ux.Rgb(fill), StrokeThickness = 1.5, IsHitTestVisible = false };
        Ux.Res(disc, Shape.StrokeProperty, "Pos.BgSurface");
        Place(disc, cx - r, cy - r);
        _content.Children.Add(disc);
        var text = new TextBlock { Text = glyph, FontSize = r * 1.05, Foreground = Ux.Rgb(textColor), IsHitTestVisible = false };
        Ux.Res(text, TextBlock.FontFamilyProperty, "Pos.Font.Ui");
        Ux.Res(text, TextBlock.FontWeightProperty, "Pos.Weight.Bold");
        text.Measure(Size.Infinity);
        Place(text, cx - text.DesiredSize.Width / 2, cy - text.DesiredSize.Height / 2);
        _content.Children.Add(text);
    }

    /// <summary>
    /// Draws a rounded text plate centred horizontally on cx. With above, its bottom edge sits on
    /// y; otherwise its top edge does. Large uses the body font size and wider padding.
    /// </summary>
    private Border Plate(string text, double cx, double y, bool above, uint fill, uint textColor, uint? stroke, bool large = false)
    {
        var block = new TextBlock { Text = text, Foreground = Ux.Rgb(textColor) };
        Ux.Res(block, TextBlock.FontFamilyProperty, "Pos.Font.Ui");
        Ux.Res(block, TextBlock.FontSizeProperty, large ? "Pos.FontSize.Body" : "Pos.FontSize.Caption");
        Ux.Res(block, TextBlock.FontWeightProperty, "Pos.Weight.Bold");
        var plate = new Border
        {
            Child = block,
            Background = Ux.Rgb(fill),
            Padding = large ? new Thickness(10, 3) : new Thickness(6, 1),
            IsHitTestVisible = false,
            BorderBrush = stroke is { } s ? Ux.Rgb(s) : null,
            BorderThickness = new Thickness(stroke is null ? 0 : 1.5)
        };
        Ux.Res(plate, Border.CornerRadiusProperty, "Pos.Radius.Badge");
        // Measured before placing, so the plate can be centred now and callers can read its
        // DesiredSize.
        plate.Measure(Size.Infinity);
        Place(plate, cx - plate.DesiredSize.Width / 2, above ? y - plate.DesiredSize.Height : y);
        _content.Children.Add(plate);
        return plate;
    }

    /// <summary>Прозрачная кнопка поверх места: клик — выбор, ПКМ — вторичное действие.</summary>
    private void AddTarget(FloorElement el)
    {
        // Adds an invisible button covering the element's box: a click calls onTap and a
        // right-button release calls onSecondary.
        var place = _places.GetValueOrDefault(el.Id);
        var b = FloorGeometry.ElementAabb(el);
        var target = new Button
        {
            Width = Math.Max(1, (b.X1 - b.X0) * _view.Scale),
            Height = Math.Max(1, (b.Y1 - b.Y0) * _view.Scale),
            Cursor = new Cursor(StandardCursorType.Hand),
            Focusable = true
        };
        if (place?.Description is { } tip) ToolTip.SetTip(target, tip);
        Target(target);
        AutomationProperties.SetAutomationId(target, "pos-hall-scheme-el-" + el.Id);
        // Accessible name falls back from description to label to element id, so every button has
        // a name.
        AutomationProperties.SetName(target, place?.Description ?? el.Label ?? el.Id);
        target.Click += (_, _) => _onTap(el);
        target.PointerReleased += (_, e) =>
        {
            // Handles only right-button releases, so left clicks reach onTap once through Click.
            if (e.InitialPressMouseButton != MouseButton.Right) return;
            e.Handled = true;
            _onSecondary(el);
        };
        Place(target, Sx(b.X0), Sy(b.Y0));
        _content.Children.Add(target);
    }

    /// <summary>Кнопка без собственного вида: прозрачная во всех состояниях, без сдвига при нажатии.</summary>
    private static void Target(Button t)
    {
        Ux.Role(t, "Pos.Button.Quiet");
        // Removes the minimum size, padding and border the button style may add, so the button
        // matches the size it is given.
        t.MinWidth = t.MinHeight = 0;
        t.Padding = new Thickness(0);
        t.BorderThickness = new Thickness(0);
        t.Background = Brushes.Transparent;
        // Clears any pressed transform so the button does not shift the scheme when held.
        Ux.HoldStates(t, Brushes.Transparent, null, Brushes.Transparent, true);
        t.Styles.Add(new Style(x => x.OfType<Button>().Class(":pressed"))
        {
            Setters = { new Setter(Visual.RenderTransformProperty, null) }
        });
    }

    /// <summary>Цвет бейджа официанта из хеша инициалов: одно и то же имя всегда одного цвета.</summary>
    private static uint WaiterColor(string seed)
    {
        var h = 0;
        // & binds looser than +, so the whole sum is masked; this also removes the sign bit if
        // h*31 overflows. The seed "A" (65) gives h = 65.
        foreach (var c in seed) h = h * 31 + c & 0x7FFF_FFFF; // маска держит хеш неотрицательным
        // The hue sector falls in 0–6. For h = 65 it is 65/60 = 1.083.
        var sector = h % 360 / 60.0;
        // C is the chroma and EXT the floor added to every channel, so channels run from 0.209 to
        // 0.55 of 255, which is 53 to 140.
        const double C = 0.341, EXT = 0.55 - C;
        // x is the second-strongest channel. For sector 1.083, x = 0.341 × (1 − |1.083 − 1|) =
        // 0.313.
        var x = C * (1 - Math.Abs(sector % 2 - 1));
        var (r1, g1, b1) = (int)sector switch
        {
            0 => (C, x, 0.0), 1 => (x, C, 0.0), 2 => (0.0, C, x),
            3 => (0.0, x, C), 4 => (x, 0.0, C), _ => (C, 0.0, x),
        };
        // Sector 1 gives (x, C, 0). Adding EXT and multiplying by 255 gives (133, 140, 53), packed
        // as 0x858C35.
        return (uint)Math.Round((r1 + EXT) * 255) << 16 | (uint)Math.Round((g1 + EXT) * 255) << 8 | (uint)Math.Round((b1 + EXT) * 255);
    }
}
