using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// <summary>
/// Сессия правки на кассе: часть профиля, шаги правки поверх неё с отменой и возвратом, выбор
/// элемента. Текущая часть — базовая часть с применёнными шагами по порядку.
/// </summary>
public sealed class PosDesignSession : IDisposable
{
    private readonly JsonObject _base;
    private readonly List<JsonObject> _ops = [];
    private readonly Stack<JsonObject> _redo = new();

    private PosDesignSession(PosDesignStart start, PosDesignCoreState core)
    {
        Start = start;
        Core = core;
        _base = (JsonObject?)start.Part?.DeepClone() ?? new JsonObject { ["design"] = new JsonObject() };
        Current = (JsonObject)_base.DeepClone();
    }

    /// <summary>
    /// Открывает сессию; черновик для продолжения применяется шаг за шагом, отклонённые шаги
    /// (файл за это время изменился) пропускаются.
    /// </summary>
    public static PosDesignSession Open(PosDesignStart start, PosDesignCoreState core, PosDesignDraft? resume)
    {
        var s = new PosDesignSession(start, core);
        foreach (var op in resume?.Ops ?? [])
            if (PosDesignOps.Apply(s.Current, (JsonObject)op.DeepClone()) is null) s._ops.Add((JsonObject)op.DeepClone());
        return s;
    }

    /// Часть профиля для форм-фактора.
    public static JsonObject? PartFor(JsonObject? workspace, string? formFactor) => PosDesignFile.PartFor(workspace, formFactor);

    public PosDesignStart Start { get; }
    public PosDesignCoreState Core { get; }
    public PosDesignWriteGate Gate { get; } = new();

    /// Текущая часть с применёнными шагами.
    public JsonObject Current { get; private set; }
    public IReadOnlyList<JsonObject> Ops => _ops;
    public bool Dirty => _ops.Count > 0;
    public bool CanUndo => _ops.Count > 0;
    public bool CanRedo => _redo.Count > 0;
    public string? Selected { get; private set; }
    public bool Closed { get; private set; }
    public PosDesignExitKind? ExitKind { get; private set; }
    public string? ExitTarget { get; private set; }

    /// Раскладка экрана по текущей части.
    public PosScreenDesign Resolve() => new(Current, Start.View);

    /// <summary>
    /// Вид точки с черновиком: профиль правки с текущей частью показан на экране (его раскладка и
    /// панель функций), блок "appearance" текущей части — поверх оформления файла.
    /// </summary>
    public Garvora.Pos.Controller.PosViewSettings PreviewSettings(Garvora.Pos.Controller.PosViewSettings raw)
    {
        var view = Current["appearance"] is JsonObject ap ? raw with { AppearanceJson = ap.ToJsonString() } : raw;
        var file = (JsonObject)Start.File.DeepClone();
        if (PosDesignSave.WorkspacesRaw(file)?[Start.Workspace] is not JsonObject ws) return view;
        PosDesignFile.PutPart(ws, Start.Context.FormFactor, (JsonObject)Current.DeepClone());
        return view with
        {
            Workspace = Garvora.Pos.Catalog.PosActiveWorkspace.Of(file, Start.Workspace, Start.Context.DeviceId),
            Screen = Garvora.Pos.Catalog.PosScreenView.Of((JsonObject)Current.DeepClone(),
                Enum.GetValues<Garvora.Pos.Catalog.PosFormFactor>().Where(f => Garvora.Pos.Catalog.PosFormFactors.Id(f) == Start.Context.FormFactor)
                    .Select(f => (Garvora.Pos.Catalog.PosFormFactor?)f).FirstOrDefault() ?? raw.Screen.FormFactor),
        };
    }

    /// Выбираемые элементы: видимые элементы зон по порядку.
    public IReadOnlyList<PosDesignSelectable> Selectable() =>
        Resolve().Zones.SelectMany(z => z.Value.Select(id => new PosDesignSelectable(id, z.Key))).ToList();

    /// Выбор элемента части (null снимает выбор). false — сессия закрыта или элемента нет.
    public bool Select(string? id)
    {
        if (Closed) return false;
        if (id is not null && !PosDesignOps.Known(PosDesignOps.Design(Current), id)) return false;
        Selected = id;
        return true;
    }

    /// Применяет шаг; при отказе часть не меняется и возвращается ошибка с кодом.
    public PosDesignOpError? Apply(JsonObject op)
    {
        if (!Gate.Allow(Closed, PosDesignWritePoint.Apply)) return new PosDesignOpError("closed");
        var copy = (JsonObject)op.DeepClone();
        if (PosDesignOps.Apply(Current, copy) is { } code) return new PosDesignOpError(code);
        _ops.Add(copy);
        _redo.Clear();
        return null;
    }

    public bool Undo()
    {
        if (!Gate.Allow(Closed, PosDesignWritePoint.Undo) || _ops.Count == 0) return false;
        _redo.Push(_ops[^1]);
        _ops.RemoveAt(_ops.Count - 1);
        Replay();
        return true;
    }

    public bool Redo()
    {
        if (!Gate.Allow(Closed, PosDesignWritePoint.Redo) || _redo.Count == 0) return false;
        var op = _redo.Pop();
        if (PosDesignOps.Apply(Current, op) is not null) return false;
        _ops.Add(op);
        return true;
    }

    private void Replay()
    {
        var part = (JsonObject)_base.DeepClone();
        foreach (var op in _ops) PosDesignOps.Apply(part, op);
        Current = part;
        if (Selected is { } sel && !PosDesignOps.Known(PosDesignOps.Design(part), sel)) Selected = null;
    }

    /// Черновик для сохранения или откладывания: шаги правки с устройством и временем начала.
    public PosDesignDraft ToDraft(string target = "device") => new(Start.LocationId, Start.Context.DeviceId, Start.Workspace,
        Start.Context.FormFactor, Start.Context.Now, _ops.Select(o => (JsonObject)o.DeepClone()).ToList(), target, Start.Key);

    public void Exit(PosDesignExitKind kind, string target)
    {
        if (Closed) return;
        ExitKind = kind;
        ExitTarget = target;
        Closed = true;
    }

    public void Dispose() => Closed = true;
}
