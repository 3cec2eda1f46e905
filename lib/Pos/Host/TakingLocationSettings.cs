using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>
/// Настройки приёма заказа по точкам (users/{owner}/locations/{loc}/settings.json): читаются один раз на точку
/// (<see cref="WarmAsync"/>), дальше отвечают из памяти. Пока файл не прочитан или не читается — правила по умолчанию.
/// Другие области добавляют свои разделы в этот же класс (partial).
/// </summary>
public sealed partial class TakingLocationSettings
{
    private readonly Func<CancellationToken, Task<string?>> _ownerOf;
    private readonly Func<string, CancellationToken, Task<string>> _readJson;
    private readonly Action<Exception>? _onWarning;
    private readonly ConcurrentDictionary<string, JsonObject> _loaded = new(StringComparer.Ordinal);

    public TakingLocationSettings(Func<CancellationToken, Task<string?>> ownerOf,
        Func<string, CancellationToken, Task<string>> readJson, Action<Exception>? onWarning)
    {
        _ownerOf = ownerOf;
        _readJson = readJson;
        _onWarning = onWarning;
    }

    public static string PathOf(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/settings.json";

    public bool IsLoaded(string? locationId) => locationId is not null && _loaded.ContainsKey(locationId);

    /// <summary>Читает настройки точки; сбой чтения — предупреждение и правила по умолчанию до следующей попытки.</summary>
    public async Task WarmAsync(string locationId)
    {
        try
        {
            var owner = await _ownerOf(CancellationToken.None);
            if (owner is null) return;
            // Файла настроек нет (пустой текст) — правила по умолчанию.
            var text = await _readJson(PathOf(owner, locationId), CancellationToken.None);
            var json = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text) as JsonObject;
            _loaded[locationId] = json ?? new JsonObject();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _onWarning?.Invoke(e);
        }
    }

    /// <summary>Раздел настроек точки; null — нет раздела или настройки не прочитаны.</summary>
    public JsonObject? Section(string? locationId, string name) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) ? o[name] as JsonObject : null;

    /// <summary>Правила отмены отправленных строк: {"void": {"requireReason", "wasteChoice", "pin"}}.
    /// По умолчанию причина нужна, выбора списания нет, PIN нужен тому, кто сам отменять не вправе.</summary>
    public VoidPolicy PolicyOf(string? locationId)
    {
        var v = Section(locationId, "void");
        return new VoidPolicy(
            RequireReason: (bool?)v?["requireReason"] ?? true,
            WasteChoice: (bool?)v?["wasteChoice"] ?? false,
            NeedsPin: (bool?)v?["pin"] ?? true);
    }

    /// <summary>Проверка возраста точки: {"ageCheck": {"on", "minAge", "categories": [...], "items": [...]}}; без
    /// раздела — выключена (свой возраст товара в меню тогда тоже не проверяется).</summary>
    public Taking.AgeCheckSettings AgeCheckOf(string? locationId)
    {
        var a = Section(locationId, "ageCheck");
        if (a is null || (bool?)a["on"] != true) return Taking.AgeCheckSettings.Off;
        static IReadOnlyList<string> Ids(JsonNode? n) =>
            (n as JsonArray ?? []).Select(x => (string?)x ?? "").Where(x => x.Length > 0).ToList();
        return new Taking.AgeCheckSettings(true, (int?)a["minAge"] ?? 18, Ids(a["categories"]), Ids(a["items"]));
    }

    /// <summary>Правила работы точки: {"work": {"autoLockMinutes", "keyboardShortcuts", "sound", "autoNextAfterPay",
    /// "instantPayKeys"}}; без раздела — правила по умолчанию.</summary>
    public PosWorkSite WorkSiteOf(string? locationId)
    {
        var d = new PosWorkSite();
        if (Section(locationId, "work") is not { } w) return d;
        return d with
        {
            AutoLockMinutes = (int?)w["autoLockMinutes"] ?? d.AutoLockMinutes,
            KeyboardShortcuts = (bool?)w["keyboardShortcuts"] ?? d.KeyboardShortcuts,
            Sound = Enum.TryParse<PosFeedbackSound>((string?)w["sound"], true, out var sound) ? sound : d.Sound,
            AutoNextAfterPay = (bool?)w["autoNextAfterPay"] ?? d.AutoNextAfterPay,
            InstantPayKeys = (string?)w["instantPayKeys"],
        };
    }

    /// <summary>Свои причины отмены точки; пусто — у точки их нет.</summary>
    public IReadOnlyList<string> ReasonsOf(string? locationId) =>
        locationId is not null && _loaded.TryGetValue(locationId, out var o) && o["voidReasons"] is JsonArray a
            ? a.Select(n => (string?)n ?? "").Where(s => s.Trim().Length > 0).ToList()
            : [];
}
