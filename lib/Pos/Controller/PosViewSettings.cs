using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>
/// Вид экрана приёма заказа точки — из файла настроек точки (pos-settings.json, см.
/// <see cref="PosViewSettingsRepository.LocationPath"/>). Чего в файле нет, то берётся по умолчанию.
/// </summary>
public sealed partial record PosViewSettings
{
    /// <summary>Вид без файла точки.</summary>
    public static PosViewSettings Default { get; } = new();

    /// <summary>Поле заметки к заказу.</summary>
    public bool ShowOrderNote { get; init; } = true;
    /// <summary>Ввод кода товара с цифровой панели.</summary>
    public bool ShowCodeNumpad { get; init; }
    /// <summary>Переключатель типа заказа в чеке.</summary>
    public bool ShowOrderTypeToggle { get; init; } = true;
    /// <summary>Выбор стола кнопкой, а не списком.</summary>
    public bool TablePickerButton { get; init; }
    /// <summary>Цифровая панель сама у числовых полей; null — как у сенсорной кассы.</summary>
    public bool? TouchNumpadAuto { get; init; }
    /// <summary>Через сколько часов открытый счёт считается забытым; 0 — не отмечать.</summary>
    public double StaleBillHours { get; init; }
    /// <summary>Столбцы списка товаров; 0 — по ширине.</summary>
    public int CatalogListColumns { get; init; }
    /// <summary>Порядок плиток категорий, id по порядку.</summary>
    public IReadOnlyList<string> TileOrder { get; init; } = [];
    /// <summary>Порядок категорий в дереве: id родителя ("" — корень) → id детей по порядку.</summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> CategoryOrder { get; init; } =
        new Dictionary<string, IReadOnlyList<string>>();
    /// <summary>Блок "appearance" файла как текст JSON; null — его нет.</summary>
    public string? AppearanceJson { get; init; }
    /// <summary>Разделы окна оплаты, которые показывает точка ("payOptions": {"shown": [...]}).</summary>
    public IReadOnlyList<string> PayOptionsShown { get; init; } = [];
    /// <summary>Порядок разделов окна оплаты ("payOptions": {"order": [...]}).</summary>
    public IReadOnlyList<string> PayOptionsOrder { get; init; } = [];

    /// <summary>Вид из текста файла; пустой или битый файл — вид по умолчанию.</summary>
    public static PosViewSettings Parse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return Default;
        JsonObject? o;
        try { o = JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { return Default; }
        if (o is null) return Default;
        var d = Default;
        bool Flag(string key, bool def) => o[key] is JsonValue v && v.TryGetValue(out bool b) ? b : def;
        double Num(string key) => o[key] is JsonValue v && v.TryGetValue(out double n) ? n : 0;
        static IReadOnlyList<string> Ids(JsonNode? n) =>
            n is JsonArray a ? a.Select(x => x is JsonValue v && v.TryGetValue(out string? s) ? s : null)
                .OfType<string>().ToList() : [];
        var order = new Dictionary<string, IReadOnlyList<string>>();
        if (o["categoryOrder"] is JsonObject co)
            foreach (var (parent, kids) in co) order[parent] = Ids(kids);
        return WithLayout(new PosViewSettings
        {
            ShowOrderNote = Flag("showOrderNote", d.ShowOrderNote),
            ShowCodeNumpad = Flag("showCodeNumpad", d.ShowCodeNumpad),
            ShowOrderTypeToggle = Flag("showOrderTypeToggle", d.ShowOrderTypeToggle),
            TablePickerButton = Flag("tablePickerButton", d.TablePickerButton),
            TouchNumpadAuto = o["touchNumpadAuto"] is JsonValue t && t.TryGetValue(out bool tb) ? tb : null,
            StaleBillHours = Math.Max(0, Num("staleBillHours")),
            CatalogListColumns = Math.Max(0, (int)Num("catalogListColumns")),
            TileOrder = Ids(o["tileOrder"]),
            CategoryOrder = order,
            AppearanceJson = o["appearance"] is JsonObject ap ? ap.ToJsonString() : null,
            PayOptionsShown = Ids(o["payOptions"]?["shown"]),
            PayOptionsOrder = Ids(o["payOptions"]?["order"]),
        }, o);
    }
}

/// <summary>Вид экрана точки для контроллера заказа.</summary>
public interface IViewSettingsSource
{
    Task<PosViewSettings> LoadAsync(string locationId, CancellationToken ct);
}

public sealed partial class PosControllerServices
{
    /// <summary>Вид экрана точки; null — всегда вид по умолчанию.</summary>
    public IViewSettingsSource? ViewSettings { get; init; }
}

public sealed partial record TakingUi
{
    /// <summary>Вид экрана точки чека.</summary>
    public PosViewSettings View { get; init; } = PosViewSettings.Default;
}
