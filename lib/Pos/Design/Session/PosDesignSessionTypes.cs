using System.Text.Json.Nodes;
using Garvora.Pos.Design.Model;

namespace Garvora.Pos.Design.Session;

/// Откуда открыт режим настройки.
public enum PosDesignVia { Menu, Command, Keys, SafeBanner }

/// Как подтверждён вход: без подтверждения, PIN руководителя или руководитель издалека.
public enum PosDesignApproval { None, Pin, Remote }

public enum PosDesignExitKind { Saved, Later, Discard }

public enum PosDesignExitOutcome { Saved, SavedLocal, SavedLater, AutoSavedLater, Discarded, NoFile, Denied, Failed }

public enum PosDesignEscStep { None, ClearSelection, ExitNow, AskExit }

public enum PosDesignEntryStep { Open, BlockedPayment, BlockedDevice, PaymentInProgress, CheckoutSessionActive, SheetLocked, Unsaved, Resume }

/// Открытый чек: пустой, с несохранёнными строками или уже сохранённый заказ.
public enum PosDesignTicket { Empty, Unsaved, Saved }

public enum PosDesignDirection { Left, Right, Up, Down }

/// Кто правит: вошедший или утвердивший по PIN.
public sealed record PosDesignActor(string? Sub, string? Name, string Role);

/// Чем занята касса в момент входа.
public sealed record PosDesignEntryFacts(bool Paying, bool Drawer, bool Terminal, bool CanDesign, bool Locked,
    PosDesignTicket Ticket, bool HasDraft);

/// Состояние кассы, с которым открыта сессия.
public sealed record PosDesignCoreState(bool Approved, bool TicketOpen);

/// Отказ шага правки: код для текста и журнала.
public sealed record PosDesignOpError(string Code);

/// Элемент, который можно выбрать: путь (id) и зона.
public sealed record PosDesignSelectable(string Path, string Zone);

/// Где отказано в записи: сессия уже закрыта.
public enum PosDesignWritePoint { Apply, Undo, Redo, Draft }

public sealed record PosWriteRefusal(PosDesignWritePoint Point);

/// Страж записи сессии: сообщает об отказе в записи после закрытия.
public sealed class PosDesignWriteGate
{
    public event Action<PosWriteRefusal>? Refused;

    internal bool Allow(bool closed, PosDesignWritePoint point)
    {
        if (!closed) return true;
        Refused?.Invoke(new PosWriteRefusal(point));
        return false;
    }
}

/// Устройство и время, с которыми идёт правка.
public sealed class PosDesignContext
{
    public string Platform { get; init; } = "";
    public string? DeviceId { get; init; }
    public string? DeviceName { get; init; }
    public string? FormFactor { get; init; }
    public string Now { get; init; } = "";
}

/// Что взято при входе: файл точки, профиль, его часть для форм-фактора, ключ файла.
public sealed record PosDesignStart(JsonObject File, string Workspace, JsonObject? Part, PosDesignContext Context,
    string LocationId, string? Key, PosScreenDesignOptions View);

/// <summary>
/// Черновик правки: шаги поверх части профиля, с устройством, форм-фактором, временем начала,
/// целью сохранения (device или workspace) и ключом файла, на который он лёг.
/// </summary>
public sealed record PosDesignDraft(string LocationId, string? DeviceId, string Workspace, string? FormFactor,
    string StartedAt, IReadOnlyList<JsonObject> Ops, string Target = "device", string? Key = null)
{
    public JsonObject ToJson() => new()
    {
        ["locationId"] = LocationId,
        ["deviceId"] = DeviceId,
        ["workspace"] = Workspace,
        ["formFactor"] = FormFactor,
        ["startedAt"] = StartedAt,
        ["target"] = Target,
        ["key"] = Key,
        ["ops"] = new JsonArray(Ops.Select(o => (JsonNode?)o.DeepClone()).ToArray()),
    };

    public static PosDesignDraft? FromJson(JsonNode? n)
    {
        if (n is not JsonObject o || PosDesignJson.Str(o["locationId"]) is not { } loc || PosDesignJson.Str(o["workspace"]) is not { } ws)
            return null;
        var ops = (o["ops"] as JsonArray)?.OfType<JsonObject>().Select(x => (JsonObject)x.DeepClone()).ToList() ?? [];
        return new PosDesignDraft(loc, PosDesignJson.Str(o["deviceId"]), ws, PosDesignJson.Str(o["formFactor"]),
            PosDesignJson.Str(o["startedAt"]) ?? "", ops, PosDesignJson.Str(o["target"]) ?? "device", PosDesignJson.Str(o["key"]));
    }
}

/// Запуск с безопасным видом: ключ командной строки.
public static class PosDesignSafeView
{
    public static bool InArgs(IEnumerable<string>? args) =>
        args?.Any(a => a is "--safe-view" or "--safe") == true;
}

/// <summary>
/// Серия касаний по версии: пять касаний с паузой не больше двух секунд включают или выключают
/// безопасный вид; более долгая пауза начинает серию заново.
/// </summary>
public sealed class PosSafeViewTapCounter
{
    public const int Needed = 5;
    public static readonly TimeSpan Gap = TimeSpan.FromSeconds(2);
    private readonly Func<DateTimeOffset> _now;
    private DateTimeOffset _last;
    private int _count;

    public PosSafeViewTapCounter() : this(() => DateTimeOffset.UtcNow) { }
    public PosSafeViewTapCounter(Func<DateTimeOffset> now) => _now = now;

    public readonly record struct TapResult(int Count, bool Enable);

    public TapResult Tap()
    {
        var now = _now();
        _count = now - _last <= Gap ? _count + 1 : 1;
        _last = now;
        if (_count < Needed) return new TapResult(_count, false);
        _count = 0;
        return new TapResult(Needed, true);
    }
}
