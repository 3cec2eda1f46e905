using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Garvora.Pos.App.Design.Blocks;
using Garvora.Pos.App.Design.Edit;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.App.Design.Inspector;
using Garvora.Pos.App.Design.Library;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Look;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Texts;
using Garvora.UI.Theme;

namespace Garvora.Pos.App.Design.Commands;

/// <summary>
/// Editor de diseño: capa de edición sobre el overlay del modo Diseño. Selección, arrastre
/// (ratón tras moverse, táctil tras mantener pulsado), huecos de inserción navegables con
/// teclado, listas «⋮» desplegadas de las cintas de menú/ticket y celdas libres de la pad.
/// </summary>
public sealed class PosDesignEditor
{
    /// <summary>Puntero ratón: no arrastra hasta mover al menos esta distancia.</summary>
    public const double MouseDragThreshold = 10;
    /// <summary>Táctil/lápiz: se arrastra tras mantener pulsado este tiempo.</summary>
    public const int HoldMs = 550;
    /// <summary>Táctil/lápiz: un gesto que supere esta distancia antes del hold es scroll.</summary>
    public const double TouchSlop = 12;

    private readonly PosDesignMode _mode;
    private readonly PosDesignOverlay _overlay;
    private readonly Canvas _layer;
    private PosDesignEditRules? _rules;
    private PosDesignActionPanel? _panel;
    private bool _sizeOpen, _moveOpen, _padSwapOpen, _panelKeys;
    private string? _placing;
    private readonly List<(PosDesignSlot Slot, PosDesignBox Box)> _slots = [];
    private int _slotFocus = -1;
    // Qué listas «⋮» están plegadas (estado de Diseño, no del shell).
    private readonly HashSet<string> _collapsed = new(StringComparer.Ordinal);
    private readonly List<(string Id, string Zone, PosDesignBox Box, string Name)> _extraItems = [];
    private readonly List<(string Zone, PosDesignBox Box)> _extraZones = [];
    private readonly List<(string Zone, PosDesignBox Box)> _moreButtons = [];
    private string _extraSig = "";
    private int? _emptyKey;
    private bool _renderQueued;
    /// <summary>Pulsación ratón en curso: el arrastre empieza al superar el umbral.</summary>
    private Point? _downAt;
    private string? _downId;
    private string? _dragId;
    private PosDesignSlot? _hot;
    private IPointer? _touch;
    private Point _touchStart;
    private DispatcherTimer? _hold;
    /// <summary>Copia del elemento que sigue al puntero durante el arrastre.</summary>
    private Border? _ghost;

    private PosDesignEditor(PosDesignMode mode, PosDesignOverlay overlay)
    {
        _mode = mode; _overlay = overlay;
        // Clip en la capa de edición: los controles flotantes no se pintan fuera del lienzo.
        _layer = new Canvas { ClipToBounds = true };
        _overlay.AddLayer(_layer);
        _overlay.ExtraItems = () => _extraItems;
        _overlay.ExtraZones = () => _extraZones;
        _mode.KeyHook = TryKey;
        _overlay.Scanned += QueueRender;
        _mode.Changed += OnChanged;
        _layer.SizeChanged += (_, _) => QueueRender();
        var surface = _overlay.Surface;
        // Gestos en fase túnel (también los ya manejados), antes que los controles de la superficie.
        surface.AddHandler(InputElement.PointerPressedEvent, OnPointerDown, RoutingStrategies.Tunnel, true);
        surface.AddHandler(InputElement.PointerMovedEvent, OnPointerMove, RoutingStrategies.Tunnel, true);
        surface.AddHandler(InputElement.PointerReleasedEvent, OnPointerUpEarly, RoutingStrategies.Tunnel, true);
        _layer.PointerMoved += (_, e) => { if (_dragId is not null) DragTo(e.GetPosition(_layer)); };
        _layer.PointerReleased += (_, e) => { if (_dragId is null) return; Drop(e.GetPosition(_layer)); e.Handled = true; };
        // Losing capture in the middle of a drag, for example when the window loses the pointer,
        // cancels the drag without applying anything. A drop already in progress is the one
        // exception.
        _layer.PointerCaptureLost += (_, _) => { if (_dragId is not null && !_dropping) CancelDrag(); };
        _overlay.Detached += Detach;
        Current = this;
        PosDesignLibrary.Attach(mode, this);
    }

    /// <summary>Se conecta al modo activo y a su superficie overlay.</summary>
    public static PosDesignEditor Attach(PosDesignMode mode, PosDesignOverlay overlay) => new(mode, overlay);

    /// <summary>Editor del modo activo (null fuera de él).</summary>
    internal static PosDesignEditor? Current { get; private set; }

    private void Detach()
    {
        _overlay.Scanned -= QueueRender;
        _mode.Changed -= OnChanged;
        _overlay.Detached -= Detach;
        // The key hook is cleared only if it still points to this editor.
        if (_mode.KeyHook == TryKey) _mode.KeyHook = null;
        _hold?.Stop();
        if (Current == this) Current = null;
    }

    internal PosShell Shell => _mode.Shell;
    internal PosDesignModeNamesTexts Names => _mode.Names;
    /// <summary>Orden de categorías del borrador en curso (null sin sesión abierta).</summary>
    internal JsonNode? DraftCategoryOrder => _mode.Session is { Closed: false } s ? s.Current["design"]?["categoryOrder"] : null;
    internal Canvas Layer => _layer;
    internal string? Placing => _placing;

    /// <summary>Reglas de edición sobre el borrador vigente; se recrean tras cada cambio.</summary>
    internal PosDesignEditRules? Rules
    {
        get
        {
            if (_rules is not null) return _rules;
            if (_mode.Session is not { Closed: false } s) return null;
            // Rules are rebuilt lazily after OnChanged or Apply clears the cache.
            return _rules = new(s.Current, s.Start.Part, s.Start.File["appearance"] as JsonObject, s.Start.Context, s.Resolve(), s.Start.View);
        }
    }

    private PosLookInput LookInput => new(Shell.Window.AppTheme.Touch, Shell.Session.ScreenDipPerMm,
        Shell.Session.ScreenSize.Class, Shell.Window.AppTheme.Large);

    /// <summary>Objetivo mínimo del terminal (9&nbsp;mm); 36 si no se conoce la densidad.</summary>
    private double MinTarget
    {
        get
        {
            var dpm = Shell.Session.ScreenDipPerMm;
            // 9 mm converted to dips and rounded up. At 3.78 dip/mm, 34.02 becomes 35.
            return dpm is > 0 ? Math.Ceiling(9d * dpm.Value) : 36;
        }
    }

    /// <summary>Nombre humano de un elemento: el del overlay; si no, la etiqueta del botón propio,
    /// la etiqueta de la vista, el nombre de lista o el del bloque; en último caso la id.</summary>
    internal string NameOf(string id)
    {
        var n = _overlay.NameOf(id);
        // A name with no letter or digit, for example a bare symbol, falls through to the other
        // sources.
        if (!string.IsNullOrWhiteSpace(n) && n.Any(char.IsLetterOrDigit)) return n;
        if (Rules?.Design.Button(id) is { } button)
            return button.Label ?? PosDesignLibraryRules.RefName(Shell.TakingView?.DesignButtonRefs(), button) ?? id;
        var label = Shell.TakingView?.DesignLabel(id);
        if (label is not null && label != id) return label;
        return Names.ListName(id)
            ?? PosDesignBlockSheets.Strings(this).BlockName(id)
            ?? id;
    }

    private void OnChanged()
    {
        _rules = null;
        QueueRender();
    }

    /// <summary>Agrupa los repintados: uno solo por ciclo del dispatcher.</summary>
    private void QueueRender()
    {
        if (_renderQueued) return;
        _renderQueued = true;
        Dispatcher.UIThread.Post(static s =>
        {
            // The flag is cleared before Render, so a change made during Render can queue the next
            // pass.
            var self = (PosDesignEditor)s!;
            self._renderQueued = false;
            self.Render();
        }, this, DispatcherPriority.Background);
    }

    internal void Deselect()
    {
        _panelKeys = false;
        _emptyKey = null;
        _mode.Select(null, false);
    }

    internal void ToggleSize() { _sizeOpen = !_sizeOpen; Render(); }
    internal void ToggleMove() { _moveOpen = !_moveOpen; _padSwapOpen = false; Render(); }
    internal void TogglePadSwap() { _padSwapOpen = !_padSwapOpen; Render(); }

    internal void Apply(JsonObject op, string? id, bool moved = false)
    {
        // Nombre tomado ANTES de aplicar: la orden puede cambiar lo que se ve.
        var name = id is null ? null : NameOf(id);
        // A non-null result stops here. No toast is shown and the cached rules and open sub-panels
        // stay as they were.
        if (_mode.Apply(op) is not null) return;
        _rules = null; _moveOpen = _padSwapOpen = false;
        if (id is null) return;
        if (moved && Rules?.ZoneOf(id) is { } z)
        {
            // Al mover: bloque, zona y posición.
            var pos = Rules.Order(z).ToList().IndexOf(id) + 1;
            _overlay.Toast(PosAppStrings.DesignModeToastMoved(name, Names.ZoneName(z) ?? z, pos), true);
            return;
        }
        _overlay.Toast(name + " · " + OpText(op), true);
    }

    /// <summary>Oculta el elemento, seleccionándolo antes si hace falta.</summary>
    internal void Hide(string id)
    {
        // HideSelected acts on the selection, so the element is selected first.
        if (_mode.Session?.Selected != id) _mode.Select(id, false);
        _mode.HideSelected();
    }

    private static string OpText(JsonObject op) => PosDesignJson.Str(op["op"]) switch
    {
        "resize" => PosAppStrings.DesignModeActSize + ": " + PosDesignJson.Str(op["size"]) switch
        {
            "icon" => PosAppStrings.DesignModeSizeIcon,
            "sm" => PosAppStrings.DesignModeSizeSm,
            "lg" => PosAppStrings.DesignModeSizeLg,
            _ => PosAppStrings.DesignModeSizeMd,
        },
        "setIcon" => PosAppStrings.DesignModeActIcon,
        "setLabel" => PosAppStrings.DesignModeActLabel,
        "setPadSpan" => PosAppStrings.DesignModeActSpan,
        "removeButton" => PosAppStrings.DesignModeActRemoveButton,
        _ => "✓",
    };

    internal void OpenIcon(string id)
    {
        var r = Rules;
        if (r is null || r.ZoneOf(id) is not { } zone) return;
        Shell.Open(new PosDesignIconSheet(this, id, NameOf(id), r.CurrentLook(id, zone).Icon),
            "design-icon", SheetPlacement.Right, 440);
    }

    internal void OpenLabel(string id)
    {
        var r = Rules;
        if (r is null || r.ZoneOf(id) is not { } zone) return;
        // Sin etiqueta editable no se abre; si hay motivo de rechazo, se anuncia.
        if (r.Inspect(id)?.Label is not { Enabled: true }) {
            if (r.Inspect(id)?.Label.Refuse is { } lref) _overlay.Toast(Names.Refuse(lref) ?? lref, false);
            return;
        }
        var label = Shell.TakingView?.DesignLabel(id) ?? NameOf(id);
        Shell.Open(new PosDesignLabelSheet(this, id, label, r.CurrentLook(id, zone).Label,
                r.Inspect(id)!.CurrentSize == "icon"),
            "design-label", SheetPlacement.Right, 440);
    }

    internal void OpenPad()
        => Shell.Open(new PosDesignPadSheet(this), "design-pad", SheetPlacement.Right, 420);

    // Colocar desde Listas vuelve a la vista de pantalla con el elemento seleccionado.
    internal void StartPlacing(string id)
    {
        var list = PosDesignViewState.For(_mode);
        if (list is { ListActive: true })
        {
            list.SetView(PosDesignViewKind.Screen, false);
            _mode.Select(id, true);
        }
        // Slots are built on the next render for the item being placed.
        _placing = id; _slotFocus = -1; _panelKeys = false; Render();
    }

    private void StopPlacing() { _placing = null; _slots.Clear(); Render(); }

    private void Place(PosDesignSlot slot)
    {
        // An item being placed takes precedence over one being dragged.
        var what = _placing ?? _dragId;
        // Cleared before Apply so the render after it shows no slots.
        _placing = null; _slots.Clear();
        if (what is not null) Apply(slot.Op, what, true);
        Render();
    }

    private IEnumerable<string> ZonesOnScreen() =>
        _overlay.Registry.Zones.Keys.Concat(_extraZones.Select(static z => z.Zone))
            .Where(static z => PosDesignEditRules.CommandZones.Contains(z)).Distinct();

    private void BuildSlots(string id)
    {
        _slots.Clear();
        if (Rules is not { } r) return;
        foreach (var slot in r.Slots(id, ZonesOnScreen()))
            if (SlotBox(r, slot) is { } box) _slots.Add((slot, box));
    }

    /// <summary>Los huecos actuales, en orden de tabulación/flecha.</summary>
    internal IReadOnlyList<PosDesignSlot> Slots => [.. _slots.Select(static s => s.Slot)];

    /// <summary>Dónde se pinta un hueco: en la pad, la celda ocupada o la primera libre; en listas
    /// verticales, una franja entre elementos; en cintas horizontales, junto al botón.</summary>
    private PosDesignBox? SlotBox(PosDesignEditRules r, PosDesignSlot slot)
    {
        var order = r.Order(slot.Zone);
        var min = MinTarget;
        if (slot.Zone == "functionPad")
        {
            if (slot.Index < order.Count) return BoxOfItem(order[slot.Index]);
            // FirstOrDefault on an empty list gives a default tuple whose box has width 0. The W >
            // 0 test turns that into no slot.
            return EmptyKeyBoxes().FirstOrDefault().Box is { W: > 0 } k ? k : null;
        }
        if (PosDesignEditRules.IsVertical(slot.Zone))
        {
            var real = _extraItems.Where(i => i.Zone == slot.Zone && order.Contains(i.Id)).ToList();
            if (real.Count == 0)
                // Zona vacía: una franja al pie de su recuadro.
                return _extraZones.FirstOrDefault(ez => ez.Zone == slot.Zone) is { Item1: not null } zone
                    ? new PosDesignBox(zone.Box.X, zone.Box.Bottom - min / 2, zone.Box.W, min) : null;
            PosDesignBox a;
            double y;
            if (slot.Index < order.Count && BoxOfItem(order[slot.Index]) is { } b) { a = b; y = b.Y; }
            else { a = real[^1].Box; y = a.Bottom; }
            // The strip is MinTarget tall and centred on the top edge of the item at the index, or
            // on the bottom edge of the last item. With min 36 and the edge at y 100, it covers 82
            // to 118.
            return new PosDesignBox(a.X, y - min / 2, a.W, min);
        }
        // Horizontal: junto al botón que ocupa el índice, o tras el último visible.
        PosDesignBox? anchor;
        double x;
        if (slot.Index < order.Count && _overlay.Registry.Find(order[slot.Index]) is { } tn)
        { anchor = tn.Box; x = tn.Box.X; }
        else
        {
            var prev = order.Select((o, i) => (o, i)).LastOrDefault(t => _overlay.Registry.Find(t.o) is not null);
            // Past the end, only the index right after the last item on screen gets a slot. Later
            // indices, and ribbons with nothing visible, get none.
            if (prev.o is null || slot.Index != prev.i + 1) return null;
            anchor = _overlay.Registry.Find(prev.o)!.Box; x = anchor.Value.Right;
        }
        var a2 = anchor.Value;
        // The slot is MinTarget wide, centred on x, and at least MinTarget tall.
        return new(x - min / 2, a2.Y, min, Math.Max(a2.H, min));
    }

    /// <summary>El elemento con el foco de teclado en la ventana de la capa.</summary>
    private IInputElement? Focused => TopLevel.GetTopLevel(_layer)?.FocusManager?.GetFocusedElement();

    /// <summary>Teclas del modo Diseño: huecos al colocar, ciclo por el panel y acciones del elemento.</summary>
    private bool TryKey(string chord, Key key)
    {
        var s = _mode.Session;
        if (s is not { Closed: false }) return false;
        // Colocando: ←/↑/Mayús+Tab al hueco anterior, →/↓/Tab al siguiente; Enter/Espacio colocan.
        if (_placing is not null)
        {
            switch (chord)
            {
                case "Escape": StopPlacing(); break;
                case "ArrowLeft": case "Shift+Tab": case "ArrowUp": FocusSlot(-1); break;
                case "ArrowDown": case "ArrowRight": case "Tab": FocusSlot(1); break;
                case "Enter": case "Space":
                    // Enter with no slot focused does nothing.
                    if (_slotFocus >= 0 && _slotFocus < _slots.Count) Place(_slots[_slotFocus].Slot);
                    break;
            }
            // While placing, every key is consumed.
            return true;
        }
        // Foco en el panel de acciones: recorrerlo y activar con Enter o Espacio.
        if (_panelKeys && _panel is not null)
        {
            switch (chord)
            {
                case "Tab": case "ArrowRight": case "ArrowDown":
                    FocusPanel(1); return true;
                case "Shift+Tab": case "ArrowLeft": case "ArrowUp":
                    FocusPanel(-1); return true;
                case "Enter": case "Space":
                    // Only enabled buttons of this panel are clicked.
                    if (Focused is Button b && b.IsEnabled && _panel.Buttons.Contains(b)) b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                    return true;
                case "Escape": _panelKeys = false; Shell.Window.Focus(); Render(); return true;
            }
        }
        var act = chord is null ? null : PosDesignShellRules.KeyAction(chord);
        if (s.Selected is not { } sel) return false;
        switch (act)
        {
            case "moveEarlier": case "moveLater":
                // The key is consumed even when there are no rules or actions.
                if (Rules is not { } r || r.Inspect(sel) is not { } a) return true;
                var step = act == "moveEarlier" ? a.Prev : a.Next;
                if (step.Enabled) Apply(step.Op, sel, true);
                else if (step.Refuse is { } refuse) _overlay.Toast(Names.Refuse(refuse) ?? refuse, false);
                return true;
            case "properties": _sizeOpen = true; _panelKeys = true; Render(); FocusPanel(0); return true;
            case "actions": FocusPanel(0); return true;
            case "rename": OpenLabel(sel); return true;
        }
        return false;
    }

    /// <summary>Mueve el foco entre los botones activos del panel (0 = primero), con vuelta.</summary>
    private void FocusPanel(int step)
    {
        _panelKeys = true;
        if (_panel is null) Render();
        if (_panel is null) return;
        var btns = _panel.Buttons.Where(static b => b.IsEnabled).ToList();
        if (btns.Count == 0) return;
        int cur = Focused is Button f ? btns.IndexOf(f) : -1;
        // The double modulo wraps in both directions. With 4 buttons, cur 0 and step -1 give ((-1
        // % 4) + 4) % 4 = 3, the last button. Step 0, or no panel button focused, goes to the
        // first.
        int next = step == 0 || cur < 0 ? 0 : ((cur + step) % btns.Count + btns.Count) % btns.Count;
        btns[next].Focus(NavigationMethod.Tab);
    }

    // Recorre los huecos de inserción con vuelta.
    private void FocusSlot(int step)
    {
        if (_slots.Count == 0) return;
        // The first press picks an end: forward starts at the first slot, backward at the last.
        // After that the focus wraps with the same double modulo, so with 5 slots, -1 from 0 gives
        // 4.
        _slotFocus = _slotFocus < 0 ? (step > 0 ? 0 : _slots.Count - 1)
            : ((_slotFocus + step) % _slots.Count + _slots.Count) % _slots.Count;
        Render();
    }

    // El elemento bajo el punto: primero los de las listas «⋮», luego el registro del overlay.
    private string? ElementAt(Point p)
    {
        foreach (var e in _extraItems)
            if (e.Box.Contains(p.X, p.Y)) return e.Id;
        var (s, _) = _overlay.Registry.HitTest(p.X, p.Y);
        return s?.Id;
    }

    private void OnPointerDown(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored while placing or dragging.
        if (_placing is not null || _dragId is not null) return;
        var surface = _overlay.Surface;
        var p = e.GetPosition(surface);
        var pt = e.GetCurrentPoint(surface);
        if (e.Pointer.Type == PointerType.Mouse)
        {
            // El botón derecho selecciona y lleva el foco al panel de acciones.
            if (pt.Properties.IsRightButtonPressed)
            {
                if (ElementAt(p) is not { } m) return;
                _mode.Select(m, false);
                // Deferred to a later pass. FocusPanel renders the panel itself if it is still
                // missing.
                Dispatcher.UIThread.Post(() => FocusPanel(0), DispatcherPriority.Background);
                e.Handled = true;
            }
            // Izquierdo: se anota punto e id para arrastrar al moverse; doble clic abre el tamaño.
            else if (pt.Properties.IsLeftButtonPressed)
            {
                _downId = ElementAt(p);
                // A drag can only start from a press on an element.
                _downAt = _downId is null ? null : p;
                if (e.ClickCount == 2 && _downId is not null)
                {
                    _mode.Select(_downId, false);
                    _sizeOpen = true; Render(); e.Handled = true;
                }
            }
            return;
        }
        var id = ElementAt(p);
        if (id is null) return;
        _touch = e.Pointer;
        _touchStart = p;
        _hold?.Stop();
        // The closure keeps this press's id and point, so a later press does not change which
        // element this timer drags.
        var start = p;
        _hold = new(DispatcherPriority.Input) { Interval = TimeSpan.FromMilliseconds(HoldMs) };
        _hold.Tick += (_, _) =>
        {
            _hold?.Stop();
            // A release or scroll before the hold clears _touch, so a tick that arrives late does
            // nothing.
            if (_touch is not { } touch) return;
            BeginDrag(id, start);
            touch.Capture(_layer);
        };
        _hold.Start();
    }

    private void OnPointerMove(object? sender, PointerEventArgs e)
    {
        if (_dragId is not null) return;
        var surface = _overlay.Surface;
        var p = e.GetPosition(surface);
        if (e.Pointer.Type == PointerType.Mouse)
        {
            if (_downAt is not { } d || _downId is not { } id) return;
            // The button was released without a release event being seen here, so the pending
            // press is dropped.
            if (!e.GetCurrentPoint(surface).Properties.IsLeftButtonPressed) { _downAt = null; return; }
            // Por debajo del umbral sigue siendo un clic.
            if (Math.Abs(p.X - d.X) < MouseDragThreshold && Math.Abs(p.Y - d.Y) < MouseDragThreshold) return;
            _downAt = null;
            BeginDrag(id, p);
            // Capture sends the remaining moves and the release to the layer handlers set up in
            // the constructor.
            e.Pointer.Capture(_layer);
            return;
        }
        if (_hold is not { IsEnabled: true } || e.Pointer != _touch) return;
        // Passing the slop on either axis before the hold fires counts as a scroll. The timer is
        // stopped and the pointer forgotten, so the later Tick does not start a drag.
        if (Math.Abs(p.X - _touchStart.X) > TouchSlop || Math.Abs(p.Y - _touchStart.Y) > TouchSlop)
        {
            _hold.Stop();
            _touch = null;
        }
    }

    private void OnPointerUpEarly(object? sender, PointerReleasedEventArgs e)
    {
        if (e.Pointer.Type == PointerType.Mouse) _downAt = null; // soltó antes del umbral: clic normal
        // During a drag, the release is handled on the layer instead.
        if (_dragId is not null || e.Pointer != _touch) return;
        _hold?.Stop();
        _touch = null;
    }

    private void BeginDrag(string id, Point p)
    {
        _mode.Select(id, false);
        _dragId = id;
        _hot = null;
        BuildSlots(id);
        // Colores por recurso del tema, no fijos.
        var ghostText = Ux.Text(NameOf(id), "Garvora.Text.Body", null, true, true);
        _ghost = new() { Child = ghostText, Padding = new(10, 6, 10, 6), CornerRadius = new(8), Opacity = 0.85, IsHitTestVisible = false };
        Ux.Res(_ghost, Border.BackgroundProperty, "Pos.BgPanel");
        Ux.Res(_ghost, Border.BorderBrushProperty, "Pos.Accent");
        _ghost.BorderThickness = new(2);
        Render();
        DragTo(p);
    }

    internal string? Dragging => _dragId;

    internal void DragTo(Point p)
    {
        PosDesignSlot? slot = null;
        var best = double.MaxValue;
        // Entre los huecos que alcanzan el punto (con holgura), el más cercano.
        foreach (var (s, b) in _slots)
        {
            // A slot matches only if the point lies within its box grown by TouchSlop. Among the
            // matches, the closest centre by X+Y distance wins. A point 5 right of one centre and
            // 3 below it scores 8.
            if (!b.Inflate(TouchSlop).Contains(p.X, p.Y)) continue;
            var dist = Math.Abs(p.X - b.CenterX) + Math.Abs(p.Y - b.CenterY);
            if (dist < best) { best = dist; slot = s; }
        }
        // The layer is redrawn only when the active slot changes. Plain pointer movement just
        // moves the ghost.
        if (!Equals(slot, _hot)) { _hot = slot; Render(); }
        // The ghost is offset by TouchSlop, which keeps it from sitting under the pointer or
        // finger.
        if (_ghost is not null) { Canvas.SetLeft(_ghost, p.X + TouchSlop); Canvas.SetTop(_ghost, p.Y + TouchSlop); }
    }

    /// <summary>Mientras se suelta, <see cref="_dropping"/> evita que el
    /// <c>PointerCaptureLost</c> se tome como cancelación.</summary>
    private bool _dropping;

    internal void Drop(Point p)
    {
        DragTo(p);
        // The target slot and the dragged id are read before EndDrag clears _hot and _dragId. The
        // move is applied only afterwards, so the render that follows no longer shows slots or the
        // ghost.
        var drop = _hot;
        var what = _dragId;
        _dropping = true;
        // EndDrag releases the touch capture, which can raise PointerCaptureLost on the layer.
        // While this flag is set, that handler does not treat the event as a cancel. The finally
        // clears the flag even if EndDrag throws.
        try { EndDrag(); }
        finally { _dropping = false; }
        if (drop is not null && what is not null) Apply(drop.Op, what, true);
    }

    /// <summary>Empezar un drag por API.</summary>
    internal void BeginDragForTest(string id, Point p) => BeginDrag(id, p);

    /// <summary>Caja de un hueco actual.</summary>
    internal PosDesignBox? SlotBoxOf(PosDesignSlot slot) => _slots.FirstOrDefault(s => Equals(s.Slot, slot)) is { Slot: not null } h ? h.Box : null;

    private void CancelDrag() => EndDrag();

    private void EndDrag()
    {
        _dragId = null;
        _hot = null;
        _ghost = null;
        _touch?.Capture(null);
        _touch = null;
        _slots.Clear();
        Render();
    }

    private void Render()
    {
        _layer.Children.Clear();
        _panel = null;
        // Nothing is drawn before the layer has been laid out.
        if (_mode.Session is not { Closed: false } s || Rules is not { } r || _layer.Bounds.Width < 1) return;
        // En Listas solo se pinta el panel de acciones del elemento seleccionado.
        if (PosDesignViewState.For(_mode) is { ListActive: true })
        {
            // Clearing the lists empties what the overlay reads through ExtraItems and ExtraZones.
            _extraItems.Clear(); _extraZones.Clear();
            if (s.Selected is { } sel && r.Inspect(sel) is { } a) RenderPanel(a);
            return;
        }
        BuildMoreLists(r);
        foreach (var (z, box) in _moreButtons)
            _layer.Children.Add(MoreToggle(z, box));
        RenderMoreLists(r, s.Selected);
        if (s.Selected is not null) _emptyKey = null;
        RenderEmptyKeys();
        if (_placing is not null || _dragId is not null)
        {
            if (_placing is { } pid && _slots.Count == 0) BuildSlots(pid);
            RenderSlots();
            if (_placing is { } what) RenderPlaceHint(what);
            // The ghost is added last so it is drawn on top.
            if (_ghost is not null) _layer.Children.Add(_ghost);
            return;
        }
        if (_emptyKey is { } cell) { RenderEmptyKeyPanel(cell); return; }
        if (s.Selected is { } selected && r.Inspect(selected) is { } actions) RenderPanel(actions);
    }

    /// <summary>Calcula las listas «⋮» desplegadas de menú y ticket: los elementos de la cinta que no
    /// están a la vista más los propios de la lista, uno por fila bajo su botón (o encima si no cabe).</summary>
    private void BuildMoreLists(PosDesignEditRules r)
    {
        _extraItems.Clear(); _extraZones.Clear(); _moreButtons.Clear();
        if (Shell.TakingView is not { } view) return;
        // Rows are never shorter than 36 dips, even when the terminal's minimum is smaller.
        var min = Math.Max(MinTarget, 36);
        const double width = 260;
        foreach (var (z, moreId, mainProp) in new[] { ("menuBar", "menuMore", "pos-cmd-menu-more"), ("ticketBar", "ticketMore", "pos-cmd-ticket-more") })
        {
            if (Find(view, mainProp) is not { } main || BoxOf(main) is not { } mb) continue;
            _moreButtons.Add((moreId, mb));
            if (_collapsed.Contains(moreId)) continue;
            // The list shows the ribbon's items that are not on screen as real controls, then the
            // list's own items. Distinct keeps each id at its first place.
            var ids = r.Order(z).Where(id => !OnScreenReal(id)).Concat(r.Order(moreId)).Distinct().ToList();
            if (ids.Count == 0) continue;
            // The list is right-aligned to the ⋮ button and kept 4 dips inside the layer. With
            // Right 300 and a layer 1000 wide, x is 40. With Right 200, x is 4.
            var x = Math.Max(4, Math.Min(mb.Right - width, _layer.Bounds.Width - width - 4));
            var y = mb.Bottom + 4;
            var h = ids.Count * min;
            // The list goes below the button if it fits. Otherwise it goes above, but never higher
            // than y 4.
            var top = y + h <= _layer.Bounds.Height ? y : Math.Max(4, mb.Y - 4 - h);
            for (var i = 0; i < ids.Count; i++)
                _extraItems.Add((ids[i], moreId, new PosDesignBox(x, top + i * min, width, min), NameOf(ids[i])));
            _extraZones.Add((moreId, new PosDesignBox(x, top, width, h)));
        }
        // Solo se pide un nuevo escaneo al overlay si la firma de las listas cambió.
        var sig = string.Join(";", _extraItems.Select(static e => $"{e.Id}@{Sig(e.Box)}")) + "|"
                + string.Join(";", _extraZones.Select(static z => z.Zone + Sig(z.Box)));
        if (sig == _extraSig) return;
        _extraSig = sig;
        _overlay.Rescan();
    }

    /// <summary>El elemento está en el registro como control real, no como copia de una lista «⋮».</summary>
    private bool OnScreenReal(string id) =>
        _overlay.Registry.Find(id) is { } s && s.AutomationId != PosDesignOverlay.ExtraAutomationId(id);

    /// <summary>Firma de una caja, redondeada y con cultura invariante.</summary>
    private static string Sig(PosDesignBox b) => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{b.X:0},{b.Y:0},{b.W:0},{b.H:0}");

    /// <summary>Botón transparente sobre el «⋮» de una cinta que pliega o despliega su lista;
    /// se agranda hasta el objetivo mínimo, centrado sobre la caja original.</summary>
    private Control MoreToggle(string zone, PosDesignBox box)
    {
        var btn = PosDesignOverlay.Transparent(false);
        btn.Cursor = new(StandardCursorType.Hand);
        var minTarget = PosDesignViewState.For(_mode)?.Layout.MinTargetDip ?? MinTarget;
        var size = Math.Max(box.W, minTarget);
        var hgt = Math.Max(box.H, minTarget);
        // The hit area grows to the minimum target and stays centred. A 24-wide box with min 36
        // moves 6 to the left.
        box = new(box.X - (size - box.W) / 2, box.Y - (hgt - box.H) / 2, size, hgt);
        AutomationProperties.SetName(btn, Names.ZoneName(zone) ?? zone);
        AutomationProperties.SetAutomationId(btn, "pos-dm-more-toggle-" + PosDesignEditRules.Kebab(zone));
        // Remove returns false when the zone was not collapsed, so a single call toggles it.
        btn.Click += (_, _) => { if (!_collapsed.Remove(zone)) _collapsed.Add(zone); Render(); };
        Place(btn, box);
        return btn;
    }

    /// <summary>Pinta las listas desplegadas: un recuadro de fondo por lista y una fila por elemento;
    /// con «⚠» y aviso los que pertenecen a otra zona.</summary>
    private void RenderMoreLists(PosDesignEditRules r, string? selected)
    {
        foreach (var (z, box) in _extraZones)
        {
            var backdrop = new Border { CornerRadius = new(8), BorderThickness = new(1), IsHitTestVisible = false };
            Ux.Res(backdrop, Border.BackgroundProperty, "Pos.BgPanel");
            Ux.Res(backdrop, Border.BorderBrushProperty, "Pos.Divider");
            Place(backdrop, box);
            _layer.Children.Add(backdrop);
        }
        foreach (var (id, moreId, box, name) in _extraItems)
        {
            var zone = r.ZoneOf(id);
            var misplaced = zone is not null && zone != moreId;
            var tl = Ux.Text((misplaced ? "⚠ " : "") + name, "Garvora.Text.Body", null, id == selected, false);
            tl.VerticalAlignment = VerticalAlignment.Center;
            tl.TextTrimming = TextTrimming.CharacterEllipsis;
            var b = new Border { Child = tl, Padding = new(10, 0, 8, 0), IsHitTestVisible = false };
            if (misplaced) ToolTip.SetTip(b, PosAppStrings.DesignModeWarnOverflow);
            Place(b, box);
            _layer.Children.Add(b);
        }
    }

    /// <summary>Celdas libres de la pad: número de celda y caja, a continuación de la última tecla
    /// real y saltando de fila al llegar al borde de la pad.</summary>
    private IReadOnlyList<(int Cell, PosDesignBox Box)> EmptyKeyBoxes()
    {
        if (Rules is not { } r || !_overlay.Registry.Zones.TryGetValue("functionPad", out var padZone)) return [];
        // Span gives how many free cells are drawn. They are numbered on from the total span of
        // the assigned keys.
        var slots = r.Pad().Span;
        if (slots <= 0) return [];
        var taken = r.Order("functionPad").Select(id => _overlay.Registry.Find(id)?.Box).OfType<PosDesignBox>().ToList();
        // With no assigned key on screen there is no size or position to extend from.
        if (taken.Count == 0) return [];
        var w = taken.Min(static k => k.W);
        var h = taken.Max(static k => k.H);
        // The last key in reading order, by row and then by column, is where the free cells start.
        var last = taken.OrderBy(static k => k.Y).ThenBy(static k => k.X).Last();
        var x0 = last.Right + 4;
        var y = last.Y;
        var cell = r.Pad().Items.Sum(static c => c.Span);
        var result = new List<(int Cell, PosDesignBox Box)>();
        for (var i = 0; i < slots; i++)
        {
            cell++;
            // A cell that would pass the pad's right edge by more than 2 dips wraps to the pad's
            // left edge on the next row.
            if (x0 + w > padZone.Right + 2) { x0 = padZone.X; y += h + 4; }
            result.Add((cell, new(x0, y, w, h)));
            x0 += w + 4;
        }
        return result;
    }

    /// <summary>Un «＋» por celda libre de la pad (salvo bajo una lista desplegada).</summary>
    private void RenderEmptyKeys()
    {
        foreach (var (cell, box) in EmptyKeyBoxes())
        {
            // Cells under an open ⋮ list are not drawn, so they cannot take its presses.
            if (_extraZones.Any(z => Overlaps(z.Box, box))) continue;
            var key = new Button { Content = "＋", Opacity = 0.7, Focusable = false, IsTabStop = false };
            key.Pos(Ux.RoleStyle(_emptyKey == cell ? ButtonKind.Confirm : ButtonKind.Normal));
            AutomationProperties.SetAutomationId(key, "pos-dm-pad-key-empty-" + cell.ToString(System.Globalization.CultureInfo.InvariantCulture));
            AutomationProperties.SetName(key, PosAppStrings.DesignModePadEmpty);
            var c = cell;
            key.Click += (_, _) => { _mode.Select(null, false); _emptyKey = c; Render(); };
            Place(key, box);
            _layer.Children.Add(key);
        }
    }

    /// <summary>Panel de una celda libre: asignar un botón o abrir las propiedades de la pad.</summary>
    private void RenderEmptyKeyPanel(int cell)
    {
        var col = new StackPanel();
        var head = new DockPanel { Margin = new(0, 0, 0, 6) };
        var close = Ux.Button("✕", "pos-dm-act-close", Deselect, ButtonKind.Quiet, true);
        AutomationProperties.SetName(close, PosAppStrings.DesignModeActClose);
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(Ux.Text(PosAppStrings.DesignModePadEmpty + " · " + cell.ToString(System.Globalization.CultureInfo.InvariantCulture), "Garvora.Text.Body", null, true, true));
        col.Children.Add(head);
        // Captured at render time, this value assigns the new button after the current pad items.
        var slot = Rules?.Order("functionPad").Count ?? 0;
        var assign = Ux.Button(PosAppStrings.DesignModePadAssign, "pos-dm-pad-assign", () =>
        {
            _emptyKey = null;
            if (PosDesignLibrary.Of(this) is { } lib) { lib.Open(slot); return; }
            Shell.Open(new PosDesignAssignSheet(this, slot), "design-assign", SheetPlacement.Right, 420);
        }, ButtonKind.Normal, true);
        var props = Ux.Button(PosAppStrings.DesignModeActProps, "pos-dm-act-props", OpenPad, ButtonKind.Normal, true);
        assign.Margin = props.Margin = new(0, 0, 6, 0);
        col.Children.Add(Ux.Row(assign, props));
        var panel = new Border { Child = col, Padding = new(10, 8, 10, 10), CornerRadius = new(12), BorderThickness = new(1) };
        Ux.Res(panel, Border.BackgroundProperty, "Pos.BgPanel");
        Ux.Res(panel, Border.BorderBrushProperty, "Pos.Accent");
        AutomationProperties.SetAutomationId(panel, "pos-dm-actions");
        // If the cell is no longer listed, the default box has width 0, and the panel goes to the
        // bottom.
        var box = EmptyKeyBoxes().FirstOrDefault(e => e.Cell == cell).Box;
        PlaceNear(panel, box.W > 0 ? box : null);
    }

    private void RenderPanel(PosDesignActions a)
    {
        var name = NameOf(a.Id);
        var looks = LookInput;
        var dpm = Shell.Session.ScreenDipPerMm;
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        // Sizes with no millimetre value store null, and the panel gets no mm label for them.
        foreach (var o in a.Sizes) labels[o.Size] = PosDesignEditRules.SizeMm(o.Size, a.Money, looks, dpm) is { } mm ? PosAppStrings.DesignModeSizeMm(mm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture)) : null!;
        // Only a real on-screen control has a box worth measuring. Copies shown in a ⋮ list have
        // none.
        var box = OnScreenReal(a.Id) ? _overlay.Registry.Find(a.Id)!.Box : (PosDesignBox?)null;
        string? warn = null;
        if (box is { } b)
        {
            // Aviso de tamaño pequeño medido sobre la caja real; más estricto para importes.
            if (PosDesignEditRules.SmallMm(looks.Touch, dpm, b.W, b.H, a.Money) is { } mm)
            {
                var mms = mm.ToString("0.#", System.Globalization.CultureInfo.CurrentCulture);
                warn = a.Money ? PosAppStrings.DesignModeWarnSmallMoney(mms) : PosAppStrings.DesignModeWarnSmall(mms);
            }
        }
        // Elemento de una cinta que solo aparece en su lista «⋮»: no cabe a la vista.
        string? warnAll = (a.Zone is "menuBar" or "ticketBar") && box is null && _extraItems.Any(e => e.Id == a.Id)
            ? PosAppStrings.DesignModeWarnOverflow : null;
        // El panel se reconstruye en cada cambio: se recuerda qué botón tenía el foco para devolvérselo.
        var focusedId = _panelKeys && Focused is Button { } fb ? AutomationProperties.GetAutomationId(fb) : null;
        _panel = new(a, name, new(_sizeOpen, _moveOpen, _padSwapOpen, labels, warn, warnAll), this);
        PlaceNear(_panel, BoxOfItem(a.Id));
        // Posted at Input priority so the new panel is attached before focus moves to it.
        if (_panelKeys) Dispatcher.UIThread.Post(() =>
            (_panel?.Buttons.FirstOrDefault(btn => btn.IsEnabled && AutomationProperties.GetAutomationId(btn) == focusedId)
                ?? _panel?.Buttons.FirstOrDefault(btn => btn.IsEnabled))?.Focus(NavigationMethod.Tab), DispatcherPriority.Input);
    }

    /// <summary>Coloca un panel junto a su ancla: encima, debajo o al costado según quepa. En pantallas
    /// estrechas (o con el panel de Listas abajo) va al pie a lo ancho; con panel lateral, arriba a la derecha.</summary>
    private void PlaceNear(Control panel, PosDesignBox? anchor)
    {
        var sceneW = _layer.Bounds.Width;
        var sceneH = _layer.Bounds.Height;
        var touch = sceneW < 760;
        PosDesignFitLayout? fit = null;
        var list = PosDesignViewState.For(_mode);
        if (list is { ListActive: true })
            touch = (fit = list.Layout).ListPanel == PosDesignPanelPlacement.Bottom;
        panel.MaxWidth = touch ? sceneW - 16 : Math.Min(560, sceneW - 16);
        if (fit is { ListPanel: PosDesignPanelPlacement.Side })
        {
            panel.Width = Math.Min(fit.SidePanelWidth, sceneW - 16);
            panel.MaxHeight = Math.Max(120, sceneH - 16);
            Canvas.SetLeft(panel, Math.Max(8, sceneW - panel.Width - 8));
            Canvas.SetTop(panel, 8);
            _layer.Children.Add(panel);
            return;
        }
        if (touch) panel.Width = sceneW - 16;
        _layer.Children.Add(panel);
        // The panel is added and then measured, so its desired size is known before it is placed.
        panel.Measure(new(panel.MaxWidth, double.PositiveInfinity));
        var d = panel.DesiredSize;
        double x, y;
        if (touch || anchor is not { } anc)
        {
            x = 8;
            y = Math.Max(4, sceneH - d.Height - 8);
        }
        else
        {
            x = Math.Max(8, Math.Min(anc.X, sceneW - d.Width - 8));
            // Above is preferred. Below comes next, and the side is the last choice.
            if (anc.Y - d.Height - 8 >= 0) y = anc.Y - d.Height - 8;
            else if (anc.Bottom + 8 + d.Height <= sceneH) y = anc.Bottom + 8;
            else
            {
                // Ni arriba ni debajo: al costado, a la derecha si cabe y si no a la izquierda.
                y = Math.Max(4, Math.Min(anc.Y, sceneH - d.Height - 8));
                x = anc.Right + 8 + d.Width <= sceneW ? anc.Right + 8 : Math.Max(8, anc.X - d.Width - 8);
            }
        }
        Canvas.SetLeft(panel, x);
        Canvas.SetTop(panel, y);
    }

    /// <summary>Pinta los huecos de inserción: al colocar son botones pulsables y enfocables; durante
    /// el arrastre, solo marcos. El hueco activo (bajo el puntero o con foco) se rellena.</summary>
    private void RenderSlots()
    {
        var names = Names;
        for (var i = 0; i < _slots.Count; i++)
        {
            var (slot, box) = _slots[i];
            // A slot is active when it is under the pointer or has keyboard focus.
            var hot = Equals(_hot, slot) || i == _slotFocus;
            var box2 = new Border { CornerRadius = new(6), BorderThickness = new(2), Background = Brushes.Transparent };
            Ux.Res(box2, Border.BorderBrushProperty, "Pos.Accent");
            if (hot) Ux.Res(box2, Border.BackgroundProperty, "Pos.Accent");
            box2.Opacity = hot ? 0.55 : 0.9;
            var slotName = (names.ZoneName(slot.Zone) ?? slot.Zone) + " · " + (slot.Index + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (_placing is not null)
            {
                var pick = PosDesignOverlay.Transparent(true);
                pick.Content = box2;
                pick.Focusable = true;
                pick.Cursor = new(StandardCursorType.Hand);
                AutomationProperties.SetAutomationId(pick, "pos-dm-slot-" + slot.Tail);
                AutomationProperties.SetName(pick, slotName);
                var s = slot;
                pick.Click += (_, _) => Place(s);
                Place(pick, box);
                _layer.Children.Add(pick);
                if (i == _slotFocus) Dispatcher.UIThread.Post(() => pick.Focus(NavigationMethod.Tab), DispatcherPriority.Input);
            }
            else
            {
                // During a drag, frames do not take hits, so moves and the release reach the
                // layer.
                box2.IsHitTestVisible = false;
                Place(box2, box);
                _layer.Children.Add(box2);
            }
        }
    }

    private void RenderPlaceHint(string id)
    {
        // Pulsar sobre el propio elemento cancela la colocación.
        if (BoxOfItem(id) is { } b)
        {
            var cancel0 = PosDesignOverlay.Transparent(false);
            AutomationProperties.SetName(cancel0, PosAppStrings.DesignModePlaceCancel);
            cancel0.Click += (_, _) => StopPlacing();
            Place(cancel0, b);
            // Inserted at index 0 so slot buttons drawn later are on top where they overlap.
            _layer.Children.Insert(0, cancel0);
        }
        var cancel = Ux.Button(PosAppStrings.DesignModePlaceCancel, "pos-dm-place-cancel", StopPlacing, ButtonKind.Normal, true);
        cancel.Margin = new(12, 0, 0, 0);
        var txt = Ux.Text(PosAppStrings.DesignModePlaceHint(NameOf(id)), "Garvora.Text.Body", null, true, true);
        txt.VerticalAlignment = VerticalAlignment.Center;
        var row = Ux.Row(txt, cancel);
        var box = new Border { Child = row, Padding = new(14, 8, 8, 8), CornerRadius = new(10) };
        Ux.Res(box, Border.BackgroundProperty, "Pos.WarningSoft");
        var group = Ux.Group("pos-dm-place-hint", box, PosAppStrings.DesignModePlaceHint(NameOf(id)));
        group.MaxWidth = Math.Max(200, _layer.Bounds.Width - 16);
        _layer.Children.Add(group);
        group.Measure(new(group.MaxWidth, double.PositiveInfinity));
        Canvas.SetLeft(group, Math.Max(8, (_layer.Bounds.Width - group.DesiredSize.Width) / 2));
        Canvas.SetTop(group, 8);
    }

    /// <summary>
    /// Edges that only touch do not count as overlap.
    /// </summary>
    private static bool Overlaps(PosDesignBox a, PosDesignBox b) =>
        a.X < b.Right && b.X < a.Right && a.Y < b.Bottom && b.Y < a.Bottom;

    /// <summary>
    /// The registry is checked first, then the ⋮ rows.
    /// </summary>
    private PosDesignBox? BoxOfItem(string id) =>
        _overlay.Registry.Find(id) is { } s ? s.Box
        : _extraItems.FirstOrDefault(i => i.Id == id) is { Id: not null } e ? e.Box : null;

    private static void Place(Control el, PosDesignBox box)
    {
        Canvas.SetLeft(el, box.X);
        Canvas.SetTop(el, box.Y);
        el.Width = Math.Max(0, box.W);
        el.Height = Math.Max(0, box.H);
    }

    private static Control? Find(Visual root, string automationId)
    {
        Control? hit = null;
        PosDesignOverlay.Walk(root, c =>
        {
            // The first match with a non-zero width wins. Controls with no width are skipped.
            if (hit is null && AutomationProperties.GetAutomationId(c) == automationId && c.Bounds.Width > 0)
                hit = c;
        });
        return hit;
    }

    private PosDesignBox? BoxOf(Control c)
    {
        // Returns null when the control and the layer share no visual root.
        if (c.TranslatePoint(new Point(0, 0), _layer) is not { } p) return null;
        return new(p.X, p.Y, c.Bounds.Width, c.Bounds.Height);
    }
}
