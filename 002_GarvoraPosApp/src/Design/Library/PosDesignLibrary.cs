using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using Garvora.Pos.App.Design.Commands;
using Garvora.Pos.App.Design.Fit;
using Garvora.Pos.App.Design.ListMode;
using Garvora.Pos.App.Design.Shell;
using Garvora.Pos.App.Screens;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Design.Session;
using Garvora.Pos.Design.Texts;

namespace Garvora.Pos.App.Design.Library;

/// <summary>
/// La biblioteca a nivel venta: un listado filtrado con dos caras —
/// «Añadir» y «Asignar al hueco n». Los botones propios van aparte, con su
/// asistente. Elegir crea el elemento vía <see cref="PosDesignEditor"/> y lo deja
/// seleccionado; si el sitio no le cabe, el listado se queda abierto.
/// </summary>
public sealed class PosDesignLibrary
{
    /// <summary>
    /// Weak tables, so a library never keeps its mode or editor alive; an entry goes when its key
    /// is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PosDesignMode, PosDesignLibrary> ByMode = new();
    private static readonly ConditionalWeakTable<PosDesignEditor, PosDesignLibrary> ByEditor = new();
    private readonly PosDesignMode _mode;
    private readonly PosDesignEditor _editor;
    /// <summary>
    /// Empty when the sale window has no name.
    /// </summary>
    internal string WindowName => Names.WindowName("sale") ?? "";

    internal string? BusinessType => Shell.TakingView?.DesignBusinessType;

    /// <summary>Altura mínima de objetivo del modo (dip); 36 si no hay vista.</summary>
    internal double MinTarget => PosDesignViewState.For(_mode)?.Layout.MinTargetDip ?? 36;

    /// <summary>Los dos tamaños más estrechos del modo
    /// (<see cref="PosDesignLayoutMode.Narrowest"/> y Narrow).</summary>
    internal bool Narrow =>
        PosDesignViewState.For(_mode)?.Layout.Mode is
            Garvora.Pos.App.Design.Fit.PosDesignLayoutMode.Narrowest
            or Garvora.Pos.App.Design.Fit.PosDesignLayoutMode.Narrow;

    /// <summary>A tamaños estrechos y por debajo de 560 px la fila pasa a dos:
    /// nombre+acciones y ámbito debajo.</summary>
    internal bool RowButtonsUnder
    {
        get
        {
            // A width of 0 means the shell is not measured yet, and the row stays on one line.
            if (!Narrow) return false;
            double w = Shell.Bounds.Width;
            return w > 0 && w < 560;
        }
    }

    /// <summary>El suelo de un objetivo destructivo: 12 mm, nunca por debajo de
    /// <see cref="MinTarget"/>.</summary>
    internal double DangerTarget
    {
        get
        {
            double mm = PosDesignViewState.For(_mode)?.Layout.MmPerDip ?? 0;
            // A non-positive scale falls back to MinTarget. Example: MmPerDip 0.2 gives ceil(12 /
            // 0.2) = 60 dip; with MinTarget 36 the floor is 60.
            return mm <= 0 ? MinTarget : Math.Max(MinTarget, Math.Ceiling(12.0 / mm));
        }
    }

    internal bool AtLimit => Rules is { } r && PosDesignLibraryRules.AtLimit(r);

    private PosDesignLibrary(PosDesignMode mode, PosDesignEditor editor)
    {
        _mode = mode;
        _editor = editor;
        _mode.ActionRequested += OnAction;
        _mode.Changed += OnChanged;
    }

    /// <summary>Enchufa la biblioteca a un modo de diseño activo.</summary>
    public static PosDesignLibrary Attach(PosDesignMode mode, PosDesignEditor editor)
    {
        var lib = new PosDesignLibrary(mode, editor);
        // El acceso ＋ vive en la tira de ajuste (Design/Fit).
        PosDesignFitBar.Add ??= m => For(m) is { } l && m.Active ? l.AddButton() : null;
        ByMode.AddOrUpdate(mode, lib);
        ByEditor.AddOrUpdate(editor, lib);
        return lib;
    }

    /// <summary>La biblioteca enchufada a un editor, si la hay.</summary>
    public static PosDesignLibrary? Of(PosDesignEditor editor) =>
        ByEditor.TryGetValue(editor, out var lib) ? lib : null;

    public static PosDesignLibrary? For(PosDesignMode mode) =>
        ByMode.TryGetValue(mode, out var lib) ? lib : null;

    internal PosShell Shell => _mode.Shell;
    internal PosDesignModeNamesTexts Names => _mode.Names;
    internal PosDesignEditRules? Rules => _editor.Rules;
    internal event Action? Changed;
    internal string? LastZone { get; set; }

    private void OnChanged()
    {
        if (!_mode.Active)
        {
            // Fuera del modo se cierran sus hojas y la biblioteca se suelta.
            Shell.CloseAll<PosDesignLibrarySheet>();
            Shell.CloseAll<PosDesignButtonWizard>();
            Shell.CloseAll<PosDesignRemoveConfirm>();
            _mode.ActionRequested -= OnAction;
            _mode.Changed -= OnChanged;
            // Removes the entry only while it still maps to this instance, so a newer library
            // attached to the same mode keeps its entry.
            if (ByMode.TryGetValue(_mode, out var lib) && ReferenceEquals(lib, this))
                ByMode.Remove(_mode);
            return;
        }
        Changed?.Invoke();
    }

    private void OnAction(string action)
    {
        if (action == "library") Open();
    }

    /// <summary>La oferta a mostrar; vacía si el editor no está listo.</summary>
    internal IReadOnlyList<PosDesignLibItem> Items(int? padSlot)
    {
        // With no rules or a missing or closed session, nothing is offered.
        if (Rules is not { } r || _mode.Session is not { Closed: false } ses) return [];
        var view = Shell.TakingView;
        return PosDesignLibraryRules.Build(r, id => view?.DesignDrawable(id) ?? false,
            _editor.NameOf, ses.Current,
            padSlot, BusinessType);
    }

    internal PosDesignLibOrder? Order { get; set; }

    private Button AddButton()
    {
        // El accesible lleva el nombre COMPLETO, no el recortado de la etiqueta
        // visible.
        var b = Ux.Button("＋ " + PosAppStrings.DesignModeAdd, "pos-dm-add",
            () => Open(), ButtonKind.Normal, true);
        AutomationProperties.SetName(b, PosAppStrings.DesignModeAdd);
        ToolTip.SetTip(b, PosAppStrings.DesignModeLibTitle + " (Insert, Ctrl+L)");
        return b;
    }

    /// <summary>Abre el listado: para añadir, o para asignar a un hueco.</summary>
    public void Open(int? padSlot = null)
    {
        // Only one sheet at a time: opening is refused while any sheet is already shown.
        if (!_mode.Active || Shell.HasSheets) return;
        var (side, wide) = SheetSize(400);
        Shell.Open(new PosDesignLibrarySheet(this, padSlot),
            padSlot is null ? "design-library" : "design-assign", side, wide);
    }

    /// <summary>Lado de la hoja y su anchura según el tamaño del modo.</summary>
    private (SheetPlacement Side, double Width) SheetSize(double wide)
    {
        var layout = PosDesignViewState.For(_mode)?.Layout.Mode ?? PosDesignLayoutMode.Medium;
        // Falls back to 1024 while the shell has no measured width.
        double shell = Shell.Bounds.Width > 0 ? Shell.Bounds.Width : 1024;
        return layout switch
        {
            // A los dos tamaños estrechos la hoja ocupa todo el ancho.
            PosDesignLayoutMode.Narrowest or PosDesignLayoutMode.Narrow => (SheetPlacement.Right, shell),
            // En Medio, dos tercios del ancho como poco.
            PosDesignLayoutMode.Medium => (SheetPlacement.Right, Math.Max(wide, Math.Round(shell * 2.0 / 3))),
            _ => (SheetPlacement.Right, wide)
        };
    }

    /// <summary>Añade un elemento con un solo op. Si el editor no lo acepta, el
    /// listado se queda abierto; si lo acepta, a tamaños estrechos o desde un hueco
    /// se cierra, y el elemento queda seleccionado.</summary>
    internal void Put(PosDesignLibItem item, JsonObject op)
    {
        var layout = PosDesignViewState.For(_mode)?.Layout.Mode;
        bool narrow = layout is PosDesignLayoutMode.Narrowest or PosDesignLayoutMode.Narrow;
        // A padAssign op means the pick came from a slot, which closes the sheet even when wide.
        bool fromFace = PosDesignJson.Str(op["op"]) == "padAssign";
        _editor.Apply(op, item.Id, true);
        // Solo cuenta lo que el editor aceptó.
        if (_editor.Rules?.ZoneOf(item.Id) == null) return;
        if (narrow || fromFace) Shell.CloseAll<PosDesignLibrarySheet>();
        _mode.Select(item.Id);
    }

    // ── Botones propios ───────────────────────────────────

    /// <summary>Los elementos que el operador puede enlazar. Los enlazables se
    /// cargan una vez en segundo plano; <paramref name="loaded"/> avisa al llegar.</summary>
    internal PosDesignCbRefs Refs(Action? loaded)
    {
        var refs = Shell.TakingView?.DesignButtonRefs() ?? PosDesignCbRefs.Empty;
        // A load starts at most once at a time. Links must be absent, not failed and not in
        // flight, and a view and a callback must exist. Refs(null) never starts one.
        if (_links is null && !_linksFailed && !_linksLoading
            && Shell.TakingView is { } view && loaded is not null)
        {
            _linksLoading = true;
            _ = LoadLinks(view, loaded);
        }
        // A failure is reported as an empty Link list with LinkFailed set.
        return _linksFailed
            ? refs with { Link = [], LinkFailed = true }
            : refs with { Link = _links };
    }

    /// <summary>Otro intento del enlazable tras un fallo.</summary>
    internal PosDesignCbRefs RetryLinks(Action loaded)
    {
        // Clearing both flags lets Refs start a new load, unless one is still in flight.
        _linksFailed = false;
        _links = null;
        return Refs(loaded);
    }

    private bool _linksLoading;
    private bool _linksFailed;

    private IReadOnlyList<PosDesignCbRef>? _links;

    private async Task LoadLinks(OrderTakingView view, Action loaded)
    {
        IReadOnlyList<PosDesignCbRef>? got = null;
        try { got = await view.DesignLinksAsync(); }
        finally
        {
            _linksLoading = false;
            _links = got;                     // null = falló: el diálogo lo dice
            _linksFailed = got is null;
            loaded();
        }
    }

    /// <summary>Abre el asistente de un botón propio nuevo.</summary>
    internal void OpenWizard(int? padSlot = null)
    {
        Shell.CloseAll<PosDesignLibrarySheet>();
        var (side, wide) = SheetSize(480);
        // Refs(null) uses whatever links are already loaded and starts no load.
        var draft = PosDesignLibraryRules.StartDraft(Refs(null), AtLimit);
        Shell.Open(new PosDesignButtonWizard(this, draft, 1, padSlot: padSlot),
            "design-own-button", side, Math.Min(wide, Math.Max(480, wide)));
    }

    /// <summary>El botón a editar: del diseño validado o, si no, del crudo
    /// saneado.</summary>
    internal PosCustomButton? EditableButton(string id)
    {
        var ses = _mode.Session;
        if (ses is null || ses.Closed) return null;
        var raw = ses.Current["design"]?["buttons"]?[id] as JsonObject;
        // The validated design is preferred; the sanitized raw entry covers buttons the rules do
        // not yet hold.
        return Rules?.Design.Button(id)
            ?? (raw is null ? null : PosCustomButtons.Sanitize(raw));
    }

    public void EditButton(string id, bool fromStart = false)
    {
        var ses = _mode.Session;
        if (ses is null || ses.Closed) return;
        var cb = EditableButton(id);
        if (cb is null) return;     // sin botón no hay nada que editar
        // el nombre del elemento enlazado
        string? refName = Refs(null).Of(cb.Kind)?.FirstOrDefault(x => x.Id == cb.Ref)?.Name;
        Shell.CloseAll<PosDesignLibrarySheet>();
        var (side, wide) = SheetSize(480);
        var draft = PosDesignLibraryRules.EditDraft(id, cb, refName);
        // Starting over drops the linked element and opens at step 1; otherwise the wizard opens
        // at step 2.
        if (fromStart) draft = draft with { Ref = null, RefName = null };
        Shell.Open(
            new PosDesignButtonWizard(this, draft, fromStart ? 1 : 2, cb, padSlot: null),
            "design-own-button", side, Math.Max(480, wide));
    }

    public void AskRemove(string id, string? label = null)
    {
        string name = label ?? _editor.NameOf(id);
        Shell.Open(new PosDesignRemoveConfirm(this, name,
            () => { _editor.Apply(PosDesignOp.RemoveButton(id), id); if (_mode.Session?.Selected == id) _mode.Select(null); }),
            "design-remove-button", SheetPlacement.Center, 440);
    }

    internal bool FinishWizard(PosDesignCbDraft d, JsonObject op)
    {
        var ses = _mode.Session;
        // A closed session counts as finished, so the wizard can close.
        if (ses is null || ses.Closed) return true;
        // Editar: un solo op sobre el botón existente.
        if (d.EditId is { } edit)
        {
            Shell.CloseAll<PosDesignButtonWizard>();
            _editor.Apply(op, edit);
            return true;
        }
        // Añadir: el id nuevo es el que no estaba antes.
        var prev = PosCustomButtons.Raw(ses.Current["design"]).Select(kv => kv.Key).ToList();
        string label = PosDesignLibraryRules.LabelFor(d) ?? d.RefName ?? d.Ref ?? "";
        // A non-null result from Apply means failure. Example label: "＋ Coffee · Bar", where the
        // zone's display name falls back to its raw id.
        if (_mode.Apply(op, "＋ " + label + " · " + (Names.ZoneName(d.Zone ?? "") ?? d.Zone)) is not null)
            return false;   // falló: el asistente sigue abierto
        Shell.CloseAll<PosDesignButtonWizard>();
        var now = PosCustomButtons.Raw(_mode.Session?.Current["design"]).Select(kv => kv.Key);
        // If no new id shows up, nothing is selected.
        if (PosDesignLibraryRules.NewButtonId(prev, now) is { } newId)
            _mode.Select(newId);
        return true;
    }
}
