using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Garvora.Orders.Bill;
using Garvora.Pos.Print;

namespace Garvora.Pos.App.Session;

/// <summary>Что показано на листе «Печать документов»: документ, уровень, черновик, поиск, вкладка, итог.</summary>
public sealed record PrintDocsUiState
{
    public string? Kind { get; init; }
    public PrintDocLevel Level { get; init; } = PrintDocLevel.Workspace;
    public bool Busy { get; init; }
    public bool Dirty { get; init; }
    public bool Unlocked { get; init; }
    public string? Channel { get; init; }
    public string Search { get; init; } = "";
    public string Tab { get; init; } = "look";
    public bool MoreOpen { get; init; }
    public bool ListStep { get; init; }
    public PrintDocsBanner? Banner { get; init; }
    public string? BannerText { get; init; }
    /// <summary>Ширина ленты образца, мм (58 или 80).</summary>
    public int PreviewMm { get; init; } = 80;
    /// <summary>Бумага принтера этой кассы (null — как скажет принтер).</summary>
    public PrintDocsPaper? PaperDraft { get; init; }
}

/// <summary>Бумага принтера кассы: ширина ленты, мм, и число колонок (null — по ширине).</summary>
public sealed record PrintDocsPaper(int? Width, int? Columns)
{
    /// <summary>Колонок на ленте: заданные, иначе 32 для 58 мм и 42 для 80 мм; ширина не задана — null.</summary>
    public int? Cols => Columns ?? Width switch { 58 => 32, 80 => 42, _ => null };
}

/// <summary>Итог последнего действия листа.</summary>
public enum PrintDocsBanner { Saved, Pending, Error, TestOk, TestQueued, TestFailed }

/// <summary>Шаблоны документов по уровням: выбор документа и уровня, черновик уровня поверх действующего шаблона,
/// сохранение уровня в хранилище (с разрешения менеджера) и пробная печать через мост.</summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>Уровень, где у документа своё тело: <see cref="Here"/> — эта касса или точка этой кассы.</summary>
    public sealed record OwnLevel(PrintDocLevel Level, string Id, string Name, bool Here)
    {
        public string Key => Level.ToString().ToLowerInvariant() + "-" + Id;
    }

    private readonly PosSession _session;
    private readonly Func<Task<bool>> _approve;
    private readonly List<string> _recent = [];
    private IReadOnlyDictionary<PrintDocLevel, JsonObject> _own = new Dictionary<PrintDocLevel, JsonObject>();
    private JsonObject? _draft;
    private JsonObject _deviceDocs = new();
    private int _loadSeq;

    public PosPrintDocsModel(PosSession session, Func<Task<bool>> approve)
    {
        _session = session;
        _approve = approve;
    }

    public event Action? Changed;

    public PrintDocsUiState Ui { get; private set; } = new();

    public PosPrintDocsTexts Texts => PosPrintDocsTexts.ForLocale(_session.Locale);

    public static PrintDocDef? Def(string? kind) => PosPrintDocCatalog.Current.Def(kind);

    public string Title(string key) => Texts.Docs.TryGetValue(key, out var t) ? t : key;

    public string GroupTitle(string group) => Title(group);

    public string EventTitle(string ev) => Title(ev);

    public string? WorkspaceName => _session.CurrentLocation?.DisplayName;

    private void Set(PrintDocsUiState ui)
    {
        Ui = ui;
        Changed?.Invoke();
    }

    /// <summary>Открыть лист (с документом или без).</summary>
    public void Open(string? kind)
    {
        Set(new PrintDocsUiState { Unlocked = Ui.Unlocked, Level = Levels().Contains(PrintDocLevel.Workspace) ? PrintDocLevel.Workspace : PrintDocLevel.Default });
        if (kind != null) Select(kind);
        else _ = LoadAsync(null);
        _ = LoadImagesAsync();
    }

    public void Select(string kind)
    {
        if (Def(kind) is null) return;
        _recent.Remove(kind);
        _recent.Insert(0, kind);
        if (_recent.Count > 4) _recent.RemoveAt(4);
        _draft = null;
        _conflict = null;
        Set(Ui with { Kind = kind, Dirty = false, ListStep = false, Banner = null, BannerText = null, Channel = null });
        _ = LoadAsync(kind);
    }

    public IReadOnlyList<string> Recent() => _recent.ToList();

    public void SetSearch(string? text) => Set(Ui with { Search = text ?? "" });

    /// <summary>Документы каталога, чьё название содержит строку поиска.</summary>
    public IReadOnlyList<PrintDocDef> VisibleDocs()
    {
        var q = Ui.Search.Trim();
        return PosPrintDocCatalog.Current.Docs.Where(d => q.Length == 0 || Title(d.Title).Contains(q, StringComparison.CurrentCultureIgnoreCase)
            || d.Kind.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    /// <summary>Аккаунт, точка (когда точка кассы известна) и эта касса.</summary>
    public IReadOnlyList<PrintDocLevel> Levels() => _session.CurrentLocation is null
        ? [PrintDocLevel.Default]
        : [PrintDocLevel.Default, PrintDocLevel.Workspace, PrintDocLevel.Device];

    public void SetLevel(PrintDocLevel level)
    {
        _draft = null;
        Set(Ui with { Level = level, Dirty = false, Banner = null, BannerText = null });
    }

    public void SetChannel(string? channel) => Set(Ui with { Channel = channel });

    /// <summary>Документ уровня кассы, где лежит её бумага.</summary>
    private const string PaperKind = "device.paper";

    private bool _paperDirty;

    public void SetPaper(PrintDocsPaper? paper)
    {
        _paperDirty = true;
        Set(Ui with { PaperDraft = paper, Dirty = true, Banner = null });
    }

    public void SetTab(string tab) => Set(Ui with { Tab = tab });

    public void SetMoreOpen(bool open) => Set(Ui with { MoreOpen = open });

    public void ShowList(bool list) => Set(Ui with { ListStep = list });

    /// <summary>Шаблон, который печатается на этой кассе, с черновиком редактируемого уровня.</summary>
    public PrintDocEffective? Effective()
    {
        if (Def(Ui.Kind) is not { } def) return null;
        var own = new Dictionary<PrintDocLevel, JsonObject>(_own);
        if (_draft != null) own[Ui.Level] = _draft;
        return PrintDocEffective.Of(def, own);
    }

    /// <summary>Откуда поле: имя уровня ("Default", "Workspace", "Device") или "" — каталог.</summary>
    public string Source(string path) => Effective()?.SourceOf(path)?.ToString() ?? "";

    public string SourceLabel(string source) => source switch
    {
        nameof(PrintDocLevel.Device) => Texts.LevelDevice,
        nameof(PrintDocLevel.Workspace) => Texts.LevelWorkspace,
        nameof(PrintDocLevel.Default) => Texts.LevelPoint,
        _ => Texts.FromCatalog,
    };

    /// <summary>У документа своё тело на этой кассе.</summary>
    public bool OverriddenHere(string kind) => _deviceDocs[kind] is JsonObject;

    /// <summary>Уровни ниже аккаунта, где у выбранного документа своё тело.</summary>
    public IReadOnlyList<OwnLevel> OwnLevels()
    {
        var loc = _session.CurrentLocation;
        if (loc is null) return [];
        return _own.Keys.Where(l => l != PrintDocLevel.Default).Order()
            .Select(l => l == PrintDocLevel.Device ? new OwnLevel(l, _session.DeviceId, _session.DeviceId, true) : new OwnLevel(l, loc.Id, loc.DisplayName, true))
            .ToList();
    }

    public Task ResetOwnAsync(OwnLevel level) => WriteAsync(level.Level, null);

    /// <summary>Убрать своё тело редактируемого уровня: дальше действует верхний.</summary>
    public Task ResetAsync() => WriteAsync(Ui.Level, null);

    public void SetEnabled(bool on) => SetValue("enabled", on);

    /// <summary>Поле задано на редактируемом уровне (в черновике, а без него — в своём теле уровня).</summary>
    public bool SetHere(string path) =>
        (_draft ?? (_own.TryGetValue(Ui.Level, out var own) ? own : null)) is { } body && Value(body, path) is not null;

    /// <summary>Шаги размера текста, от мелкого к крупному.</summary>
    public static string[] FontSizeSteps { get; } = ["small", "normal", "large", "xl"];

    /// <summary>Высота букв шага на ленте, мм.</summary>
    private static double FontMm(string step) => step switch { "small" => 2.0, "large" => 3.5, "xl" => 5.0, _ => 2.5 };

    public string FontSizeValue => Effective()?.Font.Size ?? "normal";

    public string FontSizeLabel => FontSizeValue switch
    {
        "small" => Texts.SizeSmall,
        "large" => Texts.SizeLarge,
        "xl" => Texts.SizeXl,
        _ => Texts.SizeNormal,
    };

    public string FontSizeHint => Texts.FontSizeHint.Replace("{mm}", FontMm(FontSizeValue).ToString("0.#", System.Globalization.CultureInfo.CurrentCulture), StringComparison.Ordinal);

    public bool CanStepFontSize(int delta)
    {
        var i = Array.IndexOf(FontSizeSteps, FontSizeValue) + delta;
        return i >= 0 && i < FontSizeSteps.Length;
    }

    public void StepFontSize(int delta)
    {
        if (CanStepFontSize(delta)) SetValue("font.size", FontSizeSteps[Array.IndexOf(FontSizeSteps, FontSizeValue) + delta]);
    }

    public void SetItemsSize(string size) => SetValue("font.items", size);

    public void SetFontFace(string face) => SetValue("font.face", face);

    public void SetRotate(bool on) => SetValue("rotate", on ? 90 : 0);

    public void SetLang(bool second, string value) => SetValue(second ? "lang.second" : "lang.primary", value);

    public void SetImage(bool bottom, string image) => SetValue(bottom ? "images.bottom" : "images.top", image);

    /// <summary>null — убрать значение с уровня (как у принтера или уровня выше).</summary>
    public void SetFeedBottom(int? lines)
    {
        if (lines is { } n) SetValue("feedBottom", Math.Clamp(n, 0, 20));
        else ResetField("feedBottom");
    }

    public void SetBlock(string id, bool on) => SetValue("blocks." + id, on);

    /// <summary>Принтер документа выбирается целиком (режим, устройство, группа): поле заменяется, не сливается.</summary>
    public void SetPrinter(PrintDocPrinter printer) => SetValue("printer", printer.ToJson());

    public void SetCopies(int n)
    {
        var lim = PosPrintDocCatalog.Current.Limits;
        SetValue("copies", Math.Clamp(n, lim.CopiesMin, lim.CopiesMax));
    }

    public void SetAuto(string ev, bool on)
    {
        var list = (Effective()?.Value("autoOn") as JsonArray ?? []).Select(x => (string?)x).OfType<string>().Where(x => x != ev).ToList();
        if (on) list.Add(ev);
        SetValue("autoOn", new JsonArray(list.Select(x => (JsonNode?)x).ToArray()));
    }

    private string TextPath(bool footer) => (Ui.Channel is { } c ? "byChannel." + c + "." : "") + (footer ? "footer" : "header");

    public void SetText(bool footer, string text) => SetValue(TextPath(footer), text);

    /// <summary>Текст шапки или подвала из черновика; null — черновик его не менял.</summary>
    public string? DraftText(bool footer) => _draft is null ? null : (string?)Value(_draft, TextPath(footer));

    /// <summary>Вернуть поле к значению верхнего уровня: убрать его из черновика уровня.</summary>
    public void ResetField(string path)
    {
        var draft = _draft ??= _own.TryGetValue(Ui.Level, out var own) ? own.DeepClone().AsObject() : new JsonObject();
        var parts = path.Split('.');
        var node = draft;
        foreach (var part in parts[..^1])
            if (node[part] is JsonObject next) node = next;
            else return;
        node.Remove(parts[^1]);
        Set(Ui with { Dirty = true, Banner = null });
    }

    private static JsonNode? Value(JsonObject body, string path)
    {
        JsonNode? node = body;
        foreach (var part in path.Split('.'))
            node = (node as JsonObject)?[part];
        return node;
    }

    private void SetValue(string path, JsonNode? value)
    {
        var draft = _draft ??= _own.TryGetValue(Ui.Level, out var own) ? own.DeepClone().AsObject() : new JsonObject();
        var parts = path.Split('.');
        var node = draft;
        foreach (var part in parts[..^1])
        {
            if (node[part] is not JsonObject next) node[part] = next = new JsonObject();
            node = next;
        }
        node[parts[^1]] = value;
        Set(Ui with { Dirty = true, Banner = null });
    }

    public int PreviewMm() => Ui.PreviewMm;

    public void SetPreviewMm(int mm) => Set(Ui with { PreviewMm = mm });

    /// <summary>Образец документа с черновиком: то же, что уйдёт на пробную печать, на ленте образца (58 мм — 32
    /// колонки, 80 мм — 42).</summary>
    public PrintDocument? Preview() => Effective() is { } eff
        ? PrintDocTestPage.Of(eff, Texts.Sample + " · " + Title(eff.Def.Title), Texts.SampleItem, Texts.Total, Ui.Channel, Ui.PreviewMm == 58 ? 32 : 42)
        : null;

    public PrintDocsBanner? VisibleBanner() => Ui.Banner;

    public string BannerLabel(PrintDocsBanner b) => b switch
    {
        PrintDocsBanner.Saved => Texts.Saved,
        PrintDocsBanner.Pending => Texts.Pending,
        PrintDocsBanner.TestOk => Texts.TestOk,
        PrintDocsBanner.TestQueued => Texts.TestQueued,
        PrintDocsBanner.TestFailed => Texts.TestFailed,
        _ => Texts.SaveFailed,
    };

    /// <summary>Разрешение менеджера на правку печати (один раз за лист).</summary>
    public async Task<bool> UnlockAsync()
    {
        if (Ui.Unlocked) return true;
        var ok = await _approve();
        if (ok) Set(Ui with { Unlocked = true });
        return ok;
    }

    /// <summary>Сохранить черновик редактируемого уровня.</summary>
    public async Task SaveAsync()
    {
        if (Ui.Kind is null || Ui.Busy || !await UnlockAsync()) return;
        if (_paperDirty && await LayersAsync() is { } layers)
        {
            var paper = Ui.PaperDraft is { } p ? new JsonObject { ["width"] = p.Width, ["columns"] = p.Columns } : null;
            try
            {
                await layers.SaveAsync(PrintDocLevel.Device, PaperKind, paper, _session.Life, force: true);
                _paperDirty = false;
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _session.Log.Warn("print-docs", "бумага кассы", e);
            }
        }
        await WriteAsync(Ui.Level, _draft ?? (_own.TryGetValue(Ui.Level, out var own) ? own : new JsonObject()));
    }

    private async Task WriteAsync(PrintDocLevel level, JsonObject? body)
    {
        if (Ui.Kind is not { } kind || Ui.Busy || !await UnlockAsync()) return;
        Set(Ui with { Busy = true, Banner = null, BannerText = null });
        PrintDocLayers? layers = null;
        try
        {
            layers = await LayersAsync() ?? throw new InvalidOperationException("нет входа");
            await layers.SaveAsync(level, kind, body, _session.Life);
            Pending.Remove(layers.Scope, level, kind);
            _conflict = null;
            if (level == Ui.Level) _draft = null;
            Set(Ui with { Busy = false, Dirty = false, Banner = PrintDocsBanner.Saved });
            await LoadAsync(kind);
        }
        catch (PrintDocConflictException e)
        {
            // Документ изменили на другой кассе после чтения: черновик остаётся, поверх не пишем.
            _session.Log.Warn("print-docs", "шаблон изменён в другом месте", e);
            _conflict = kind;
            Set(Ui with { Busy = false, Banner = PrintDocsBanner.Error, BannerText = null });
        }
        catch (Exception e) when (e is not OperationCanceledException && layers != null)
        {
            // Облако не приняло: тело остаётся на кассе и уходит при следующем открытии листа.
            _session.Log.Warn("print-docs", "сохранение шаблона " + kind + " — на кассе до облака", e);
            Pending.Put(new PrintDocPending.Entry(layers.Scope, level, kind, body?.DeepClone().AsObject()));
            if (level == Ui.Level) _draft = null;
            Set(Ui with { Busy = false, Dirty = false, Banner = PrintDocsBanner.Pending, BannerText = null });
            await LoadAsync(kind);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("print-docs", "сохранение шаблона " + kind, e);
            Set(Ui with { Busy = false, Banner = PrintDocsBanner.Error, BannerText = e.Message });
        }
    }

    /// <summary>Пробная страница действующего шаблона документа или этикетки (с черновиком) на чековый принтер кассы через мост.</summary>
    public async Task TestPrintAsync()
    {
        if ((Effective() ?? LabelEffectiveDoc()) is not { } eff || Ui.Busy) return;
        var t = Texts;
        Set(Ui with { Busy = true, Banner = null, BannerText = null });
        var doc = PrintDocTestPage.Of(eff, t.Sample + " · " + Title(eff.Def.Title), t.SampleItem, t.Total, Ui.Channel, Ui.PaperDraft?.Cols);
        var outcome = await _session.SlipPrinter.PrintAsync(_session.CurrentLocation?.Id, doc, SlipPrinter.NewOpId(), _session.PrecheckText(), _session.Life);
        Set(Ui with
        {
            Busy = false,
            Banner = outcome switch
            {
                PrecheckOutcome.Failed => PrintDocsBanner.TestFailed,
                PrecheckOutcome.Queued => PrintDocsBanner.TestQueued,
                _ => PrintDocsBanner.TestOk,
            },
            BannerText = outcome is PrecheckOutcome.Failed f ? f.Reason : null,
        });
    }

    private PrintDocLayers? _layers;

    /// <summary>Уровни этого владельца, точки и кассы; один экземпляр на область — он помнит, что было прочитано.</summary>
    private async Task<PrintDocLayers?> LayersAsync()
    {
        var owner = await _session.Auth.Sessions.CurrentOwnerIdAsync(_session.Life);
        if (string.IsNullOrWhiteSpace(owner)) return null;
        var fresh = new PrintDocLayers(_session.Storage, _session.Auth.Sessions.Brand.DataBucket, owner,
            _session.CurrentLocation?.Id ?? "", _session.DeviceId);
        return _layers is { } known && known.Scope == fresh.Scope ? known : _layers = fresh;
    }

    /// <summary>Тела документа по уровням (поверх — не принятые облаком тела кассы) и документы с телом этой кассы;
    /// сначала в облако уходят тела, сохранённые на кассе. Устаревший ответ отбрасывается.</summary>
    private async Task LoadAsync(string? kind)
    {
        var seq = ++_loadSeq;
        try
        {
            if (await LayersAsync() is not { } layers) return;
            foreach (var p in Pending.Of(layers.Scope))
            {
                try
                {
                    await layers.SaveAsync(p.Level, p.Kind, p.Body, _session.Life, force: true);
                    Pending.Remove(layers.Scope, p.Level, p.Kind);
                }
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    _session.Log.Warn("print-docs", "шаблон с кассы ещё не принят облаком", e);
                    break;
                }
            }
            var own = kind is null ? new Dictionary<PrintDocLevel, JsonObject>() : new Dictionary<PrintDocLevel, JsonObject>(await layers.OwnAsync(kind, _session.Life));
            foreach (var p in Pending.Of(layers.Scope).Where(p => p.Kind == kind))
                if (p.Body is null) own.Remove(p.Level);
                else own[p.Level] = p.Body;
            var device = _session.CurrentLocation is null ? new JsonObject() : await layers.DocsAsync(PrintDocLevel.Device, _session.Life);
            if (seq != _loadSeq) return;
            _own = own;
            _deviceDocs = device;
            if (!_paperDirty)
                Ui = Ui with { PaperDraft = device[PaperKind] is JsonObject p ? new PrintDocsPaper((int?)p["width"], (int?)p["columns"]) : null };
            Changed?.Invoke();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _session.Log.Warn("print-docs", "чтение шаблонов", e);
        }
    }

    private PrintDocPending? _pendingStore;

    private PrintDocPending Pending => _pendingStore ??= new PrintDocPending(Path.Combine(_session.DataRoot, "print-docs-pending.json"));

    /// <summary>Вид документа, чьё сохранение упёрлось в правку с другой кассы.</summary>
    private string? _conflict;

    /// <summary>Что сказать о облаке: документ изменён в другом месте, или его тело лежит на кассе до облака.</summary>
    public PrintDocsCloudState? Notice() =>
        Ui.Kind is { } kind && _conflict == kind ? PrintDocsCloudState.InUse
        : CanDiscardLocal ? PrintDocsCloudState.Local
        : null;

    public string NoticeLabel(PrintDocsCloudState state) => state == PrintDocsCloudState.InUse ? Texts.NoticeInUse : Texts.NoticeLocal;

    /// <summary>У выбранного документа есть тело, сохранённое на кассе и не принятое облаком.</summary>
    public bool CanDiscardLocal => Ui.Kind is { } kind && _layers is { } layers && Pending.Of(layers.Scope).Any(p => p.Kind == kind);

    /// <summary>Убрать тела кассы выбранного документа (с разрешения менеджера); false — не разрешили.</summary>
    public async Task<bool> DiscardLocalAsync()
    {
        if (Ui.Kind is not { } kind || _layers is not { } layers || !await UnlockAsync()) return false;
        foreach (var p in Pending.Of(layers.Scope).Where(p => p.Kind == kind))
            Pending.Remove(layers.Scope, p.Level, kind);
        _conflict = null;
        await LoadAsync(kind);
        return true;
    }
}

/// <summary>Состояние документа относительно облака.</summary>
public enum PrintDocsCloudState { Local, InUse }

/// <summary>Модели экранов печати кассы.</summary>
public static partial class PosPrintDocsModels
{
    private static readonly ConditionalWeakTable<PosSession, PosPrintDocsModel> Models = new();

    /// <summary>Точка, чьи принтеры и шаблоны правит лист: точка кассы ("" — не выбрана).</summary>
    public static string LocationOf(PosSession session) => session.CurrentLocation?.Id ?? "";

    /// <summary>Модель листа «Печать документов» сессии (одна на сессию: недавние документы и разрешение живут в ней).</summary>
    public static PosPrintDocsModel For(PosSession session, Func<Task<bool>> approve) =>
        Models.GetValue(session, s => new PosPrintDocsModel(s, approve));
}
