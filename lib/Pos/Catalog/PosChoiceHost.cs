using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Controller;
using Garvora.Pos.Design.Model;
using Garvora.Pos.Money;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Catalog;

/// <summary>Как показать группу выбора: вид ("segments", "split", "sheet", "pinned", "button"; "" — как экран сам) и запоминать ли выбор.</summary>
public sealed record PosChoiceView(string Style, bool Remember);

/// <summary>Экран, на котором плитки меню зависят от выбора (липкий вариант меняет цены).</summary>
public interface IPosChoiceScreen
{
    void RebuildGrids();
}

/// <summary>
/// Выборы экрана продажи (тип заказа, количество, липкий вариант) у одного контроллера: вид группы по оформлению
/// профиля, последнее выбранное и выбор, запомненный для нового чека. Запомненное хранится в pos-prefs.json по
/// учётной записи, точке, кассе, профилю и кассиру и служит только в той смене, в которой выбрано.
/// </summary>
public sealed class PosChoiceHost
{
    private static readonly ConditionalWeakTable<PosOrderController, PosChoiceHost> Hosts = new();
    private static readonly Dictionary<string, PosChoiceView> Shown = new(StringComparer.Ordinal);

    private readonly PosOrderController _ctl;
    private PosPrefsChoiceStore _store;
    private StateCell<CashShiftUiState> _shift;
    private string _scope = "";
    private bool _freshSeen;

    private PosChoiceHost(PosOrderController ctl, PosPrefsChoiceStore store, StateCell<CashShiftUiState> shift)
    {
        _ctl = ctl;
        _store = store;
        _shift = shift;
    }

    /// <summary>Последнее выбранное количество (заготовка кнопки количества); null — не выбиралось.</summary>
    public int? QtyLast { get; set; }

    /// <summary>Последний выбранный липкий вариант.</summary>
    public IReadOnlyList<PosStickyChoice> StickyLast { get; set; } = [];

    /// <summary>Экран, чьи плитки перестраиваются после выбора липкого варианта (null — нечего перестраивать).</summary>
    public IPosChoiceScreen? TakingScreen { get; set; }

    /// <summary>Хозяин выборов контроллера: один на контроллер, хранилище и смена берутся последние.</summary>
    public static PosChoiceHost Attach(PosOrderController ctl, PosPrefsChoiceStore store, StateCell<CashShiftUiState> shift)
    {
        var host = Hosts.GetValue(ctl, c => new PosChoiceHost(c, store, shift));
        host._store = store;
        host._shift = shift;
        return host;
    }

    /// <summary>Чей выбор запоминается: учётная запись, точка, касса, профиль, кассир.</summary>
    public void Sync(string? account, string? locationId, string? deviceId, string? workspaceId, string? operatorSub) =>
        _scope = string.Join("|", account ?? "", locationId ?? "", deviceId ?? "", workspaceId ?? "", operatorSub ?? "");

    private string? ShiftId => _shift.Value.Current is { IsOpen: true } s ? s.Id : null;

    private bool Remember(string id) => _ctl.ChoiceRemember?.Invoke(id) == true;

    /// <summary>
    /// Начат новый пустой чек, которого ещё не видели: true один раз на чек. Пока чек не пустой, выбранный в нём тип
    /// заказа запоминается (если оформление велит помнить).
    /// </summary>
    public bool TakeFresh()
    {
        var ui = _ctl.Taking.Value;
        if (!ui.Active) return false;
        if (ui.Lines.Count > 0 || ui.TargetOrder is not null)
        {
            _freshSeen = false;
            if (Remember("orderType") && _store.Get(_scope, "orderType", ShiftId) != ui.OrderType)
                _store.Set(_scope, "orderType", ui.OrderType, ShiftId);
            return false;
        }
        if (_freshSeen) return false;
        _freshSeen = true;
        return true;
    }

    /// <summary>Новому чеку — запомненный тип заказа этой смены.</summary>
    public void ApplyToFreshTicket()
    {
        if (!Remember("orderType")) return;
        if (_store.Get(_scope, "orderType", ShiftId) is { } type && type != _ctl.Taking.Value.OrderType)
            _ctl.SetOrderType(type);
    }

    /// <summary>Оформление выбора id в профиле: часть форм-фактора, иначе базовая, иначе оформление профиля.</summary>
    public static JsonObject? RawLook(PosWorkspace? workspace, PosFormFactor? formFactor, string id)
    {
        if (workspace is null) return null;
        var part = (formFactor is { } f ? workspace.Layout?[PosFormFactors.Id(f)] as JsonObject : null)
            ?? workspace.Layout?["base"] as JsonObject;
        var design = part?["design"] as JsonObject ?? workspace.Design;
        return design?["looks"]?[id] as JsonObject;
    }

    /// <summary>
    /// Вид группы выбора: стиль из оформления, если касса его умеет (<paramref name="claims"/>); иначе "" — экран
    /// показывает выбор по-своему. Не влезающая в ряд кнопка с выбором становится листом, не влезающие закреплённые —
    /// кнопкой с выбором.
    /// </summary>
    public static PosChoiceView View(PosWorkspace? workspace, PosFormFactor? formFactor, string id, string zoneRender,
        bool? fitsSplit, IReadOnlyDictionary<string, IReadOnlyCollection<string>> claims, bool? fitsPinned)
    {
        var look = RawLook(workspace, formFactor, id);
        var can = claims.GetValueOrDefault(id) ?? [];
        var style = PosDesignJson.Str(look?["style"]);
        if (style is null || !can.Contains(style)) style = "";
        string Or(string other) => can.Contains(other) ? other : "";
        if (zoneRender != "row" && style is "split" or "pinned") style = Or("sheet");
        if (style == "pinned" && fitsPinned == false) style = can.Contains("split") ? "split" : Or("sheet");
        if (style == "split" && fitsSplit == false) style = Or("sheet");
        var remember = look?["remember"] is JsonValue v && v.TryGetValue(out bool on) && on;
        return new PosChoiceView(style, remember);
    }

    /// <summary>Вид, которым выбор показан последний раз.</summary>
    public static void Record(string id, PosChoiceView view)
    {
        lock (Shown) Shown[id] = view;
    }

    /// <summary>Тип заказа, на который чек переходит сам при выборе стола ("autoTable" в оформлении); null — не переходит.</summary>
    public static string? AutoTableTarget(PosWorkspace? workspace, PosFormFactor? formFactor) =>
        PosDesignJson.Str(RawLook(workspace, formFactor, "orderType")?["autoTable"]);
}

/// <summary>Запомненные выборы в pos-prefs.json ("choices": {кто: {выбор: {value, shift}}}).</summary>
public sealed class PosPrefsChoiceStore(PosPrefs prefs)
{
    /// <summary>Запомненное значение; выбранное в другой смене не в счёт.</summary>
    public string? Get(string scope, string id, string? shiftId)
    {
        var entry = prefs.Choices?[scope]?[id];
        return PosDesignJson.Str(entry?["shift"]) == shiftId ? PosDesignJson.Str(entry?["value"]) : null;
    }

    public void Set(string scope, string id, string? value, string? shiftId)
    {
        var all = prefs.Choices ?? new JsonObject();
        var mine = all[scope] as JsonObject ?? (JsonObject)(all[scope] = new JsonObject());
        mine[id] = new JsonObject { ["value"] = value, ["shift"] = shiftId };
        prefs.Choices = all;
    }
}
