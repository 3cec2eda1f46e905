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
/// автопечати и значения по умолчанию.</summary>
public sealed record PrintDocDef(string Kind, string Group, string Title, string Hint, IReadOnlyList<string> Fields,
    IReadOnlyList<string> Auto, JsonObject Defaults)
{
    public bool Has(string field) => Fields.Contains(field);
}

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

    private PosPrintDocCatalog(IReadOnlyList<PrintDocDef> docs, PrintDocsLimits limits)
    {
        Docs = docs;
        Limits = limits;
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
            (string)d["title"]!, (string)d["hint"]!, Strings(d["fields"]), Strings(d["auto"]), d["defaults"]!.DeepClone().AsObject())).ToList();
        return new PosPrintDocCatalog(docs, new PrintDocsLimits((int)limits["copiesMin"]!, (int)limits["copiesMax"]!, (int)limits["textChars"]!));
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

    /// <summary>Поворот печати в градусах (0 или 90).</summary>
    public int Rotate => (int?)Value("rotate") ?? 0;

    /// <summary>Пустых строк после документа; null — как у принтера.</summary>
    public int? FeedBottom => (int?)Value("feedBottom");

    /// <summary>События, по которым документ печатается сам.</summary>
    public IReadOnlyList<string> AutoOn => (Value("autoOn") as JsonArray ?? []).Select(x => (string?)x).OfType<string>().ToList();

    /// <summary>Блок документа включён (не задан — включён).</summary>
    public bool Block(string id) => (bool?)Value("blocks." + id) ?? true;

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
            if ((await DocsAsync(level, ct))[kind] is JsonObject body)
                own[level] = body.DeepClone().AsObject();
        return own;
    }

    public async Task<PrintDocEffective?> EffectiveAsync(string kind, CancellationToken ct) =>
        PosPrintDocCatalog.Current.Def(kind) is { } def ? PrintDocEffective.Of(def, await OwnAsync(kind, ct)) : null;

    /// <summary>Записать тело документа на уровне; null — убрать своё тело уровня (дальше действует верхний).</summary>
    public async Task SaveAsync(PrintDocLevel level, string kind, JsonObject? body, CancellationToken ct)
    {
        var docs = await DocsAsync(level, ct);
        if (body is null) docs.Remove(kind);
        else docs[kind] = body.DeepClone();
        await storage.PutBytesAsync(bucket, KeyOf(level), Encoding.UTF8.GetBytes(new JsonObject { ["docs"] = docs }.ToJsonString()), ct);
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

/// <summary>Пробная печать шаблона: шапка, образец строки и итога, подвал — столько копий, сколько в шаблоне.</summary>
public static class PrintDocTestPage
{
    public static PrintDocument Of(PrintDocEffective eff, string title, string sampleItem, string total, string? channel, int? width = null)
    {
        var lines = new List<PrintLine>();
        foreach (var line in eff.Text(false, channel).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            lines.Add(PrintLine.Of(line, "center"));
        lines.Add(PrintLine.Of(title, "center", true));
        lines.Add(PrintLine.Rule);
        lines.Add(PrintLine.Cols(sampleItem, "1 x 100"));
        lines.Add(PrintLine.Cols(total, "100", true));
        lines.Add(PrintLine.Rule);
        foreach (var line in eff.Text(true, channel).Split('\n', StringSplitOptions.RemoveEmptyEntries))
            lines.Add(PrintLine.Of(line, "center"));
        return new PrintDocument(width, Enumerable.Repeat(lines, Math.Max(1, eff.Copies)).SelectMany(x => x.Append(new PrintLine { Type = "feed", Count = 2 })).ToList());
    }
}
