using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Auth.Storage;

namespace Garvora.Pos.Print;

/// <summary>Уровень, на котором задан шаблон документа: весь аккаунт, точка (рабочее место) или эта касса.
/// Нижний уровень перекрывает верхний поле за полем.</summary>
public enum PrintDocLevel
{
    Default,
    Workspace,
    Device,
}

/// <summary>Документ каталога: вид, группа, ключи названия и подсказки, какие поля у него есть, события
/// автопечати, блоки, поля движка v2 и значения по умолчанию. Routing "station" — печатается по станции.</summary>
public sealed record PrintDocDef(string Kind, string Group, string Title, string Hint, IReadOnlyList<string> Fields,
    IReadOnlyList<string> Auto, JsonObject Defaults)
{
    public string Routing { get; init; } = "role";
    public IReadOnlyList<PrintDocBlockDef> Blocks { get; init; } = [];
    public IReadOnlyList<string> V2 { get; init; } = [];
    public IReadOnlyList<PrintDocV2BlockDef> V2Blocks { get; init; } = [];
    /// <summary>Готовые наборы полей (ключ названия и тело, которое ложится на уровень).</summary>
    public IReadOnlyList<(string Id, string Title, JsonObject Body)> Presets { get; init; } = [];

    public bool Has(string field) => Fields.Contains(field);
}

/// <summary>Блок документа, который включают и выключают (ключ названия — Title).</summary>
public sealed record PrintDocBlockDef(string Id, string Title);

/// <summary>Блок движка v2 в части документа (header, items, totals, footer); Default null — без умолчания
/// (три состояния: как выше, вкл, выкл).</summary>
public sealed record PrintDocV2BlockDef(string Id, string Part, string Title, bool? Default);

/// <summary>Списки выбора движка v2 и пределы графических кодов.</summary>
public sealed record PrintDocsV2Catalog(IReadOnlyList<string> CodeKind, IReadOnlyList<string> CodeSize, IReadOnlyList<string> Align,
    IReadOnlyList<string> Cut, IReadOnlyList<string> PayMethods, IReadOnlyList<string> KitchenSort, IReadOnlyList<string> KitchenSplit,
    IReadOnlyList<string> KitchenChanges, IReadOnlyList<string> KitchenModifiers, int CodesMax, int CodeValueChars, int CodeCaptionChars);

/// <summary>Сопроводительный лист: размеры (мм), ориентации, поле по умолчанию (мм).</summary>
public sealed record PrintDocsSheetCatalog(IReadOnlyList<(string Name, double Width, double Height)> Sizes, IReadOnlyList<string> Orientations, int Margin);

/// <summary>Страница сопроводительного листа для образца: размер, поля (мм), логотип и реквизиты.</summary>
public sealed record SheetPage(string Size, double WidthMm, double HeightMm, double Top, double Right, double Bottom, double Left, bool Logo, bool Requisites);

/// <summary>Шаблон этикетки каталога: вид, ключи названия и подсказки, что на ней может быть, значения по умолчанию.</summary>
public sealed record PrintLabelDef(string Kind, string Title, string Hint, IReadOnlyList<string> Content, JsonObject Defaults)
{
    /// <summary>Этикетка как документ без полей — для слияния уровней.</summary>
    public PrintDocDef AsDoc() => new(Kind, "label", Title, Hint, [], [], Defaults);
}

/// <summary>Этикетки каталога: размеры (мм), списки выбора и шаблоны.</summary>
public sealed record PrintLabelsCatalog(IReadOnlyList<(string Name, double Width, double Height)> Sizes,
    IReadOnlyDictionary<string, IReadOnlyList<string>> Enums, IReadOnlyList<PrintLabelDef> Kinds);

/// <summary>Этикетка для образца: размер, строки текста, код (null — без кода), вывод.</summary>
public sealed record LabelPage(double WidthMm, double HeightMm, IReadOnlyList<string> Lines, string? Code, string Output);

/// <summary>Общие списки каталога: каналы продаж.</summary>
public sealed record PrintDocsEnums(IReadOnlyList<string> Channels);

/// <summary>Части документа, у которых свой размер текста.</summary>
public static class PrintDocFont
{
    public static IReadOnlyList<string> PartNames { get; } = ["header", "items", "totals", "footer"];
}

/// <summary>Графический код на документе: qr или barcode, значение (с полями {number}…), сверху или снизу, подпись,
/// размер, выравнивание.</summary>
public sealed record PrintCode(string Kind, string Value, string Place, string? Caption, string? Size, string? Align)
{
    public JsonObject ToJson() => new() { ["kind"] = Kind, ["value"] = Value, ["place"] = Place, ["caption"] = Caption, ["size"] = Size, ["align"] = Align };

    public static PrintCode Of(JsonObject o) => new((string?)o["kind"] ?? "qr", (string?)o["value"] ?? "", (string?)o["place"] ?? "bottom",
        (string?)o["caption"], (string?)o["size"], (string?)o["align"]);
}

/// <summary>Запасной принтер документа.</summary>
public sealed record PrintDocFallback(string DeviceId, string? BridgeId, string? Name);

/// <summary>Кухонный чек v2: порядок строк, разделение, изменения, модификаторы; флаги (null — не задан).</summary>
public sealed record PrintDocKitchen(string Sort, string Split, string Changes, string Modifiers, bool? MergeSame, bool? CutByCourse, bool? Count)
{
    public JsonObject ToJson() => new() { ["sort"] = Sort, ["split"] = Split, ["changes"] = Changes, ["modifiers"] = Modifiers,
        ["mergeSame"] = MergeSame, ["cutByCourse"] = CutByCourse, ["count"] = Count };
}

/// <summary>Когда документ печатается сам: каналы и способы оплаты (null — любые), не печатать при электронном
/// чеке, спрашивать.</summary>
public sealed record PrintDocAutoWhen(IReadOnlyList<string>? Channels, IReadOnlyList<string>? PayMethods, bool? SkipIfDigital, bool? Ask);

/// <summary>Поля движка v2 действующего шаблона (null — не задано).</summary>
public sealed record PrintDocV2Settings(int? FeedTop, bool? Markup, PrintDocFallback? Fallback, bool? Beep, bool? Drawer, string? Cut, int? PrepLead);

/// <summary>Куда печатается документ: mode "role" (чековый принтер кассы), "ask" (спросить), "group" (группа принтеров
/// точки), "device" (принтер моста), "fiscal" (ККТ).</summary>
public sealed record PrintDocPrinter(string Mode, string? DeviceId, string? BridgeId, string? GroupId, string? Name)
{
    public static readonly PrintDocPrinter Role = new("role", null, null, null, null);

    public JsonObject ToJson() => new() { ["mode"] = Mode, ["deviceId"] = DeviceId, ["bridgeId"] = BridgeId, ["groupId"] = GroupId, ["name"] = Name };

    public static PrintDocPrinter Of(JsonNode? node) => node is JsonObject o
        ? new((string?)o["mode"] ?? "role", (string?)o["deviceId"], (string?)o["bridgeId"], (string?)o["groupId"], (string?)o["name"])
        : Role;
}

/// <summary>Пределы полей шаблона.</summary>
public sealed record PrintDocsLimits(int CopiesMin, int CopiesMax, int TextChars);

/// <summary>Каталог документов печати из файла print-docs-catalog.json, вшитого в сборку.</summary>
public sealed class PosPrintDocCatalog
{
    public static PosPrintDocCatalog Current { get; } = Load();

    public IReadOnlyList<PrintDocDef> Docs { get; }

    public PrintDocsLimits Limits { get; }

    public PrintDocsV2Catalog V2 { get; }

    public PrintDocsEnums Enums { get; }

    public PrintDocsSheetCatalog Sheet { get; private init; } = new([], [], 0);

    public PrintLabelsCatalog Labels { get; private init; } = new([], new Dictionary<string, IReadOnlyList<string>>(), []);

    private PosPrintDocCatalog(IReadOnlyList<PrintDocDef> docs, PrintDocsLimits limits, PrintDocsV2Catalog v2, PrintDocsEnums enums)
    {
        Docs = docs;
        Limits = limits;
        V2 = v2;
        Enums = enums;
    }

    public PrintDocDef? Def(string? kind) => Docs.FirstOrDefault(d => d.Kind == kind);

    private static PosPrintDocCatalog Load()
    {
        using var stream = typeof(PosPrintDocCatalog).Assembly.GetManifestResourceStream("print-docs-catalog.json")
            ?? throw new InvalidOperationException("нет каталога документов печати");
        var root = JsonNode.Parse(stream)!.AsObject();
        var limits = root["limits"]!;
        static IReadOnlyList<string> Strings(JsonNode? n) => (n as JsonArray ?? []).Select(x => (string)x!).ToList();
        var docs = root["docs"]!.AsArray().OfType<JsonObject>().Select(d => new PrintDocDef((string)d["kind"]!, (string)d["group"]!,
            (string)d["title"]!, (string)d["hint"]!, Strings(d["fields"]), Strings(d["auto"]), d["defaults"]!.DeepClone().AsObject())
        {
            Routing = (string?)d["routing"] ?? "role",
            Blocks = (d["blocks"] as JsonArray ?? []).OfType<JsonObject>().Select(b => new PrintDocBlockDef((string)b["id"]!, (string)b["title"]!)).ToList(),
            V2 = Strings(d["v2"]),
            V2Blocks = (d["v2Blocks"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(b => new PrintDocV2BlockDef((string)b["id"]!, (string)b["part"]!, (string)b["title"]!, (bool?)b["default"])).ToList(),
            Presets = (d["presets"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(x => ((string)x["id"]!, (string)x["title"]!, x["body"]!.DeepClone().AsObject())).ToList(),
        }).ToList();
        var v2 = root["v2"]!;
        return new PosPrintDocCatalog(docs, new PrintDocsLimits((int)limits["copiesMin"]!, (int)limits["copiesMax"]!, (int)limits["textChars"]!),
            new PrintDocsV2Catalog(Strings(v2["codeKind"]), Strings(v2["codeSize"]), Strings(v2["align"]), Strings(v2["cut"]),
                Strings(v2["payMethods"]), Strings(v2["kitchenSort"]), Strings(v2["kitchenSplit"]), Strings(v2["kitchenChanges"]),
                Strings(v2["kitchenModifiers"]), (int)v2["codesMax"]!, (int)v2["codeValueChars"]!, (int)v2["codeCaptionChars"]!),
            new PrintDocsEnums(Strings(root["enums"]?["channels"])))
        {
            Sheet = new PrintDocsSheetCatalog(
                (root["sheet"]?["sizes"] as JsonArray ?? []).OfType<JsonObject>().Select(x => ((string)x["name"]!, (double)x["width"]!, (double)x["height"]!)).ToList(),
                Strings(root["sheet"]?["orientations"]), (int?)root["sheet"]?["margin"] ?? 10),
            Labels = new PrintLabelsCatalog(
                (root["labels"]?["sizes"] as JsonArray ?? []).OfType<JsonObject>().Select(x => ((string)x["name"]!, (double)x["width"]!, (double)x["height"]!)).ToList(),
                (root["labels"]?["enums"] as JsonObject ?? []).ToDictionary(kv => kv.Key, kv => Strings(kv.Value)),
                (root["labels"]?["kinds"] as JsonArray ?? []).OfType<JsonObject>().Select(x => new PrintLabelDef((string)x["kind"]!, (string)x["title"]!,
                    (string)x["hint"]!, Strings(x["content"]), x["defaults"]!.DeepClone().AsObject())).ToList()),
        };
    }
}

/// <summary>Действующий шаблон документа: значения каталога, поверх — уровень аккаунта, точки и кассы.
/// <see cref="SourceOf"/> говорит, с какого уровня пришло поле (null — из каталога).</summary>
public sealed class PrintDocEffective
{
    private readonly Dictionary<string, PrintDocLevel> _sources;

    public PrintDocDef Def { get; }

    public JsonObject Body { get; }

    private PrintDocEffective(PrintDocDef def, JsonObject body, Dictionary<string, PrintDocLevel> sources)
    {
        Def = def;
        Body = body;
        _sources = sources;
    }

    /// <summary>Слои по порядку уровней; у уровня нет своего тела — он пропускается.</summary>
    public static PrintDocEffective Of(PrintDocDef def, IReadOnlyDictionary<PrintDocLevel, JsonObject> own)
    {
        var body = def.Defaults.DeepClone().AsObject();
        var sources = new Dictionary<string, PrintDocLevel>(StringComparer.Ordinal);
        foreach (var level in Enum.GetValues<PrintDocLevel>())
            if (own.TryGetValue(level, out var layer))
                Merge(body, layer, "", level, sources);
        return new PrintDocEffective(def, body, sources);
    }

    private static void Merge(JsonObject into, JsonObject layer, string prefix, PrintDocLevel level, Dictionary<string, PrintDocLevel> sources)
    {
        foreach (var (key, value) in layer)
        {
            var path = prefix + key;
            if (value is JsonObject obj)
            {
                if (into[key] is not JsonObject inner) into[key] = inner = new JsonObject();
                Merge(inner, obj, path + ".", level, sources);
                continue;
            }
            into[key] = value?.DeepClone();
            sources[path] = level;
        }
    }

    /// <summary>Уровень, задавший поле по пути ("font.size", "byChannel.pickup.header"; у поля-объекта — самый нижний
    /// из уровней его частей); null — значение каталога.</summary>
    public PrintDocLevel? SourceOf(string path) => _sources.TryGetValue(path, out var level)
        ? level
        : _sources.Where(kv => kv.Key.StartsWith(path + ".", StringComparison.Ordinal)).Select(kv => (PrintDocLevel?)kv.Value).Max();

    public JsonNode? Value(string path)
    {
        JsonNode? node = Body;
        foreach (var part in path.Split('.'))
            node = (node as JsonObject)?[part];
        return node;
    }

    public bool Enabled => (bool?)Value("enabled") ?? true;

    /// <summary>Шрифт: шаг размера текста (small, normal, large, xl), размер строк позиций, шрифт принтера (a, b).</summary>
    public sealed record FontOf(string Size, string Items, string Face);

    public FontOf Font => new((string?)Value("font.size") ?? "normal", (string?)Value("font.items") ?? "normal", (string?)Value("font.face") ?? "a");

    /// <summary>Язык документа (location, ui) и второй язык (guest, none).</summary>
    public sealed record LangOf(string Primary, string Second);

    public LangOf Lang => new((string?)Value("lang.primary") ?? "location", (string?)Value("lang.second") ?? "none");

    /// <summary>Картинки сверху и снизу: none, logo или id загруженной картинки.</summary>
    public sealed record ImagesOf(string? Top, string? Bottom);

    public ImagesOf Images => new((string?)Value("images.top"), (string?)Value("images.bottom"));

    public PrintDocPrinter Printer => PrintDocPrinter.Of(Value("printer"));

    public PrintDocV2Settings V2Fields => new((int?)Value("feedTop"), (bool?)Value("markup"),
        Value("fallback") is JsonObject f && (string?)f["deviceId"] is { } fd ? new PrintDocFallback(fd, (string?)f["bridgeId"], (string?)f["name"]) : null,
        (bool?)Value("beep"), (bool?)Value("drawer"), (string?)Value("cut"), (int?)Value("prepLead"));

    /// <summary>Кухонный чек; не заданное — первое значение списка каталога.</summary>
    public PrintDocKitchen Kitchen
    {
        get
        {
            var v2 = PosPrintDocCatalog.Current.V2;
            return new((string?)Value("kitchen.sort") ?? v2.KitchenSort[0], (string?)Value("kitchen.split") ?? v2.KitchenSplit[0],
                (string?)Value("kitchen.changes") ?? v2.KitchenChanges[0], (string?)Value("kitchen.modifiers") ?? v2.KitchenModifiers[0],
                (bool?)Value("kitchen.mergeSame"), (bool?)Value("kitchen.cutByCourse"), (bool?)Value("kitchen.count"));
        }
    }

    public PrintDocAutoWhen AutoWhen => new(Strings(Value("autoWhen.channels")), Strings(Value("autoWhen.payMethods")),
        (bool?)Value("autoWhen.skipIfDigital"), (bool?)Value("autoWhen.ask"));

    private static IReadOnlyList<string>? Strings(JsonNode? n) => n is JsonArray a ? a.Select(x => (string?)x).OfType<string>().ToList() : null;

    public IReadOnlyList<PrintCode> Codes => (Value("codes") as JsonArray ?? []).OfType<JsonObject>().Select(PrintCode.Of).ToList();

    /// <summary>Поворот печати в градусах (0 или 90).</summary>
    public int Rotate => (int?)Value("rotate") ?? 0;

    /// <summary>Пустых строк после документа; null — как у принтера.</summary>
    public int? FeedBottom => (int?)Value("feedBottom");

    /// <summary>События, по которым документ печатается сам.</summary>
    public IReadOnlyList<string> AutoOn => (Value("autoOn") as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList();

    /// <summary>Блок документа включён (не задан — включён).</summary>
    public bool Block(string id) => Block(id, true);

    /// <summary>Блок документа: заданное на уровнях, иначе <paramref name="fallback"/> (настройка точки).</summary>
    public bool Block(string id, bool fallback) => (bool?)Value("blocks." + id) ?? fallback;

    public int Copies => (int?)Value("copies") ?? 1;

    /// <summary>Шапка или подвал для канала (свой текст канала, иначе общий).</summary>
    public string Text(bool footer, string? channel)
    {
        var field = footer ? "footer" : "header";
        return (channel is null ? null : (string?)Value("byChannel." + channel + "." + field)) ?? (string?)Value(field) ?? "";
    }
}

/// <summary>
/// Шаблоны документов по уровням в хранилище (бакет данных): аккаунт — users/{owner}/print-docs.json, точка —
/// users/{owner}/locations/{loc}/print-docs.json, касса — .../devices/{device}/print-docs.json. В файле уровня —
/// тела документов по виду: {"docs": {"pos.receipt": {...}}}.
/// </summary>
public sealed class PrintDocLayers(Garvora.Sync.IS3Storing storage, string bucket, string ownerId, string locationId, string deviceId)
{
    /// <summary>Тела документов, как они были прочитаны (уровень, вид) → JSON или null: по ним видно, что другой
    /// экран изменил документ после чтения.</summary>
    private readonly Dictionary<(PrintDocLevel, string), string?> _seen = [];

    /// <summary>Область уровней: владелец, точка и касса.</summary>
    public string Scope => ownerId + "/" + locationId + "/" + deviceId;

    public string KeyOf(PrintDocLevel level) => level switch
    {
        PrintDocLevel.Default => $"users/{ownerId}/print-docs.json",
        PrintDocLevel.Workspace => $"users/{ownerId}/locations/{locationId}/print-docs.json",
        _ => $"users/{ownerId}/locations/{locationId}/devices/{deviceId}/print-docs.json",
    };

    /// <summary>Тела документа <paramref name="kind"/> на каждом уровне, где оно есть.</summary>
    public async Task<IReadOnlyDictionary<PrintDocLevel, JsonObject>> OwnAsync(string kind, CancellationToken ct)
    {
        var own = new Dictionary<PrintDocLevel, JsonObject>();
        foreach (var level in Enum.GetValues<PrintDocLevel>())
        {
            var body = (await DocsAsync(level, ct))[kind] as JsonObject;
            _seen[(level, kind)] = body?.ToJsonString();
            if (body != null) own[level] = body.DeepClone().AsObject();
        }
        return own;
    }

    public async Task<PrintDocEffective?> EffectiveAsync(string kind, CancellationToken ct) =>
        PosPrintDocCatalog.Current.Def(kind) is { } def ? PrintDocEffective.Of(def, await OwnAsync(kind, ct)) : null;

    /// <summary>Записать тело документа на уровне; null — убрать своё тело уровня (дальше действует верхний).
    /// Документ, который после чтения (<see cref="OwnAsync"/>) изменили в другом месте, не перезаписывается —
    /// <see cref="PrintDocConflictException"/>; <paramref name="force"/> пишет поверх.</summary>
    public async Task SaveAsync(PrintDocLevel level, string kind, JsonObject? body, CancellationToken ct, bool force = false)
    {
        var docs = await DocsAsync(level, ct);
        if (!force && _seen.TryGetValue((level, kind), out var seen) && (docs[kind] as JsonObject)?.ToJsonString() != seen)
            throw new PrintDocConflictException(level, kind);
        if (body is null) docs.Remove(kind);
        else docs[kind] = body.DeepClone();
        await storage.PutBytesAsync(bucket, KeyOf(level), Encoding.UTF8.GetBytes(new JsonObject { ["docs"] = docs }.ToJsonString()), ct);
        _seen[(level, kind)] = (docs[kind] as JsonObject)?.ToJsonString();
    }

    /// <summary>Тела документов уровня по виду (файла уровня нет — пусто).</summary>
    public async Task<JsonObject> DocsAsync(PrintDocLevel level, CancellationToken ct)
    {
        try
        {
            return JsonNode.Parse(await storage.DownloadTextAsync(bucket, KeyOf(level), ct))?["docs"]?.DeepClone() as JsonObject ?? new JsonObject();
        }
        catch (Exception e) when (StorageErrors.IsNotFound(e))
        {
            return new JsonObject();
        }
    }
}

/// <summary>Документ на уровне изменили в другом месте после того, как его прочитали здесь.</summary>
public sealed class PrintDocConflictException(PrintDocLevel level, string kind) : Exception($"шаблон {kind} ({level}) изменён в другом месте")
{
    public PrintDocLevel Level { get; } = level;
    public string Kind { get; } = kind;
}

/// <summary>Сохранённые на кассе тела документов, которые облако ещё не приняло (файл JSON): (уровень, вид) → тело
/// или null (убрать своё тело уровня).</summary>
public sealed class PrintDocPending(string path)
{
    public sealed record Entry(string Scope, PrintDocLevel Level, string Kind, JsonObject? Body);

    private List<Entry> Read() => File.Exists(path)
        ? (JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? []).OfType<JsonObject>().Select(e => new Entry((string)e["scope"]!,
            Enum.Parse<PrintDocLevel>((string)e["level"]!), (string)e["kind"]!, e["body"]?.DeepClone() as JsonObject)).ToList()
        : [];

    private void Write(List<Entry> entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        File.WriteAllText(tmp, new JsonArray(entries.Select(e => (JsonNode?)new JsonObject
        {
            ["scope"] = e.Scope, ["level"] = e.Level.ToString(), ["kind"] = e.Kind, ["body"] = e.Body?.DeepClone(),
        }).ToArray()).ToJsonString());
        File.Move(tmp, path, true);
    }

    /// <summary>Записи области (владелец/точка/касса).</summary>
    public IReadOnlyList<Entry> Of(string scope) => Read().Where(e => e.Scope == scope).ToList();

    public void Put(Entry entry)
    {
        var all = Read();
        all.RemoveAll(e => e.Scope == entry.Scope && e.Level == entry.Level && e.Kind == entry.Kind);
        all.Add(entry);
        Write(all);
    }

    public void Remove(string scope, PrintDocLevel level, string kind)
    {
        var all = Read();
        if (all.RemoveAll(e => e.Scope == scope && e.Level == level && e.Kind == kind) > 0) Write(all);
    }
}

/// <summary>Тексты шапки и подвала шаблона для канала, по строкам.</summary>
public static class PosPrintDocResolver
{
    public static (IReadOnlyList<string> Top, IReadOnlyList<string> Bottom) Texts(PrintDocEffective eff, string? channel) =>
        (Lines(eff.Text(false, channel)), Lines(eff.Text(true, channel)));

    private static IReadOnlyList<string> Lines(string text) => text.Length == 0 ? [] : text.Split('\n');
}

/// <summary>ККТ моста, на которую можно печатать нефискальный документ.</summary>
public sealed record FiscalKkt(string DeviceId, string Name, bool Offline);

/// <summary>Слова печати документа на ККТ.</summary>
public sealed record FiscalPrintTexts(string Option, string DeviceFormat, string Hint, string OldPos, string PreviewNote, string NoKkt, string KktOffline)
{
    public string Device(string name) => DeviceFormat.Replace("{name}", name, StringComparison.Ordinal);

    public static FiscalPrintTexts ForLocale(string? locale) => locale?.StartsWith("ru", StringComparison.OrdinalIgnoreCase) == true
        ? new("На ККТ", "ККТ {name}", "Документ печатается на ленте кассового аппарата, без фискального признака.",
            "Старые кассы печатают его на чековом принтере.", "На ККТ лента уже: образец — по ширине ККТ.",
            "Мост не видит ни одной ККТ.", "Выбранная ККТ не в сети.")
        : new("On the fiscal register", "Register {name}", "The document prints on the fiscal register's tape, not as a fiscal receipt.",
            "Older tills print it on the receipt printer.", "The register's tape is narrower: the sample follows its width.",
            "The bridge sees no fiscal register.", "The chosen fiscal register is offline.");
}

/// <summary>Пробная печать шаблона: шапка, образец строки и итога, подвал — столько копий, сколько в шаблоне.</summary>
public static class PrintDocTestPage
{
    public static PrintDocument Of(PrintDocEffective eff, string title, string sampleItem, string total, string? channel, int? width = null)
    {
        var lines = new List<PrintLine>();
        var (top, bottom) = PosPrintDocResolver.Texts(eff, channel);
        foreach (var line in top)
            lines.Add(PrintLine.Of(line, "center"));
        lines.Add(PrintLine.Of(title, "center", true));
        lines.Add(PrintLine.Rule);
        lines.Add(PrintLine.Cols(sampleItem, "1 x 100"));
        lines.Add(PrintLine.Cols(total, "100", true));
        lines.Add(PrintLine.Rule);
        foreach (var line in bottom)
            lines.Add(PrintLine.Of(line, "center"));
        return new PrintDocument(width, lines).Copies(eff.Copies);
    }
}

/// <summary>
/// Картинки шаблонов владельца в бакете данных: PNG в оттенках серого users/{owner}/print-images/{id}.png и их список
/// users/{owner}/print-images.json ([{id, name}]). Логотип — users/{owner}/logo.png.
/// </summary>
public sealed class PrintDocImages(Garvora.Sync.IS3Storing storage, string bucket, string ownerId)
{
    private string IndexKey => $"users/{ownerId}/print-images.json";

    public string KeyOf(string id) => $"users/{ownerId}/print-images/{id}.png";

    public async Task<IReadOnlyList<(string Id, string Name)>> ListAsync(CancellationToken ct)
    {
        try
        {
            return (JsonNode.Parse(await storage.DownloadTextAsync(bucket, IndexKey, ct)) as JsonArray ?? []).OfType<JsonObject>()
                .Select(x => ((string)x["id"]!, (string?)x["name"] ?? "")).ToList();
        }
        catch (Exception e) when (StorageErrors.IsNotFound(e))
        {
            return [];
        }
    }

    public async Task<bool> HasLogoAsync(CancellationToken ct)
    {
        try
        {
            return (await storage.GetBytesAsync(bucket, $"users/{ownerId}/logo.png", ct)).Length > 0;
        }
        catch (Exception e) when (StorageErrors.IsNotFound(e))
        {
            return false;
        }
    }

    /// <summary>Серое изображение (байт на точку) — в PNG и в список; <paramref name="replacing"/> — загруженная
    /// картинка, которую новая заменяет (уходит из списка). Возвращает id новой.</summary>
    public async Task<string> PutAsync(int width, int height, byte[] gray, string name, string? replacing, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N")[..12];
        await storage.PutBytesAsync(bucket, KeyOf(id), Png(width, height, gray), ct);
        var list = (await ListAsync(ct)).Where(x => x.Id != replacing).Append((id, name)).ToList();
        await storage.PutBytesAsync(bucket, IndexKey, Encoding.UTF8.GetBytes(new JsonArray(list.Select(x =>
            (JsonNode?)new JsonObject { ["id"] = x.Item1, ["name"] = x.Item2 }).ToArray()).ToJsonString()), ct);
        return id;
    }

    private static byte[] Png(int width, int height, byte[] gray)
    {
        using var bitmap = new SkiaSharp.SKBitmap(new SkiaSharp.SKImageInfo(width, height, SkiaSharp.SKColorType.Gray8, SkiaSharp.SKAlphaType.Opaque));
        for (var y = 0; y < height; y++)
            System.Runtime.InteropServices.Marshal.Copy(gray, y * width, bitmap.GetPixels() + y * bitmap.RowBytes, width);
        using var data = bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
