using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Service.Keypad;

/// <summary>Что нужно действию раскладки: ничего, товар, категорию или процент.</summary>
public enum KeypadArg
{
    None,
    Item,
    Category,
    Percent,
}

/// <summary>Нажатие клавиши с модификаторами; <see cref="Code"/> — код клавиши (<see cref="PosKeypadCodes"/>).</summary>
public sealed record KeypadStroke(string Code, bool Ctrl, bool Alt, bool Shift, bool Meta);

/// <summary>Чем запускается биндинг: клавишей (<see cref="Stroke"/>) или макросом — строкой, которую программируемая
/// клавиатура «печатает» очень быстро (<see cref="Macro"/>).</summary>
public sealed record KeypadTrigger(KeypadStroke? Stroke, string? Macro);

/// <summary>Биндинг раскладки: триггер, действие и его аргумент.</summary>
public sealed record KeypadBinding(string Id, KeypadTrigger Trigger, string ActionId, string? ActionArg);

/// <summary>Действие, которое можно повесить на клавишу; <see cref="OnPc"/> — предлагается на этой кассе.</summary>
public sealed record KeypadAction(string Id, KeypadArg Arg, bool OnPc = true);

/// <summary>Раскладка клавиш кассы: действия, проверка, подписи, файл выгрузки.</summary>
public static class PosKeypad
{
    public static readonly IReadOnlyList<KeypadAction> Actions =
    [
        new("dish.add", KeypadArg.Item),
        new("category.select", KeypadArg.Category),
        new("search.focus", KeypadArg.None),
        new("search.clear", KeypadArg.None),
        new("payment.open", KeypadArg.None),
        new("order.save", KeypadArg.None),
        new("order.cancel", KeypadArg.None),
        new("discount.apply", KeypadArg.Percent),
        new("drawer.open", KeypadArg.None),
        new("operator.switch", KeypadArg.None),
        new("settings.hardware", KeypadArg.None),
    ];

    public static KeypadAction? Action(string? id) => Actions.FirstOrDefault(a => a.Id == id);

    /// <summary>Биндинг выполним: действие известно и его аргумент годен (процент — больше 0 и не больше 100).</summary>
    public static bool Runs(KeypadBinding b) => Action(b.ActionId) is { } a && a.Arg switch
    {
        KeypadArg.None => true,
        KeypadArg.Percent => double.TryParse(b.ActionArg, NumberStyles.Float, CultureInfo.InvariantCulture, out var p) && p > 0 && p <= 100,
        _ => !string.IsNullOrEmpty(b.ActionArg),
    };

    /// <summary>«Ctrl+Shift+F5», макрос — «⌨ abc».</summary>
    public static string Label(KeypadTrigger t)
    {
        if (t.Stroke is { } s)
        {
            var parts = new List<string>();
            if (s.Ctrl) parts.Add("Ctrl");
            if (s.Alt) parts.Add("Alt");
            if (s.Shift) parts.Add("Shift");
            if (s.Meta) parts.Add("Meta");
            parts.Add(s.Code);
            return string.Join('+', parts);
        }
        return "⌨ " + (t.Macro ?? "");
    }

    /// <summary>Другой биндинг с тем же триггером; null — триггер свободен.</summary>
    public static KeypadBinding? Taken(IReadOnlyList<KeypadBinding> list, KeypadTrigger t, string exceptId) =>
        list.FirstOrDefault(b => b.Id != exceptId && b.Trigger == t);

    /// <summary>Список с биндингом: заменяет тот же id и вытесняет другой с тем же триггером.</summary>
    public static IReadOnlyList<KeypadBinding> Put(IReadOnlyList<KeypadBinding> list, KeypadBinding binding)
    {
        var next = list.Where(b => b.Trigger != binding.Trigger || b.Id == binding.Id).ToList();
        var at = next.FindIndex(b => b.Id == binding.Id);
        if (at >= 0) next[at] = binding;
        else next.Add(binding);
        return next;
    }

    public static string NewId() => Guid.NewGuid().ToString("N")[..10];

    public static string ExportFileName(DateTimeOffset now) =>
        "keypad-bindings-" + now.ToLocalTime().ToString("yyyyMMdd-HHmm", CultureInfo.InvariantCulture) + ".json";

    /// <summary>Файл раскладки: {"version":1,"exportedAt":…,"bindings":[…]}.</summary>
    public static string ToFile(IReadOnlyList<KeypadBinding> list, DateTimeOffset? now)
    {
        var root = new JsonObject
        {
            ["version"] = 1,
            ["bindings"] = new JsonArray(list.Select(b => (JsonNode)new JsonObject
            {
                ["id"] = b.Id,
                ["stroke"] = b.Trigger.Stroke is { } s ? new JsonObject
                {
                    ["code"] = s.Code, ["ctrl"] = s.Ctrl, ["alt"] = s.Alt, ["shift"] = s.Shift, ["meta"] = s.Meta,
                } : null,
                ["macro"] = b.Trigger.Macro,
                ["action"] = b.ActionId,
                ["arg"] = b.ActionArg,
            }).ToArray()),
        };
        if (now is { } at) root["exportedAt"] = at.ToString("O", CultureInfo.InvariantCulture);
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Биндинги из файла; без триггера или действия запись пропускается. Не JSON — <see cref="JsonException"/>.
    /// Пустой или null текст — <paramref name="fallback"/> (или пустой список).</summary>
    public static IReadOnlyList<KeypadBinding> Parse(string? text, IReadOnlyList<KeypadBinding>? fallback)
    {
        if (string.IsNullOrWhiteSpace(text)) return fallback ?? [];
        var list = new List<KeypadBinding>();
        foreach (var o in (JsonNode.Parse(text)?["bindings"] as JsonArray ?? []).OfType<JsonObject>())
        {
            KeypadStroke? stroke = o["stroke"] is JsonObject s && (string?)s["code"] is { Length: > 0 } code
                ? new KeypadStroke(code, (bool?)s["ctrl"] ?? false, (bool?)s["alt"] ?? false, (bool?)s["shift"] ?? false, (bool?)s["meta"] ?? false)
                : null;
            var macro = (string?)o["macro"] is { Length: > 0 } m ? m : null;
            if ((stroke is null && macro is null) || (string?)o["action"] is not { Length: > 0 } action) continue;
            var trigger = new KeypadTrigger(stroke, stroke is null ? macro : null);
            list = [.. Put(list, new KeypadBinding((string?)o["id"] is { Length: > 0 } id ? id : NewId(), trigger, action, (string?)o["arg"]))];
        }
        return list;
    }
}

/// <summary>Раскладка этой кассы в файле (keypad-bindings.json в данных кассы).</summary>
public sealed class PosKeypadStore(string path)
{
    /// <summary>Битый файл читается как пустая раскладка.</summary>
    public IReadOnlyList<KeypadBinding> Load()
    {
        try
        {
            return File.Exists(path) ? PosKeypad.Parse(File.ReadAllText(path), null) : [];
        }
        catch (Exception e) when (e is JsonException or IOException)
        {
            return [];
        }
    }

    /// <summary>Пишет список; false — файл не записан, старый остаётся.</summary>
    public bool Save(IReadOnlyList<KeypadBinding> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, PosKeypad.ToFile(list, null));
            File.Move(tmp, path, true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>Поиск биндинга по нажатию или по макросу.</summary>
public sealed class PosKeypadMatcher(IReadOnlyList<KeypadBinding> bindings)
{
    private readonly IReadOnlyList<KeypadBinding> _runs = bindings.Where(PosKeypad.Runs).ToList();

    public bool IsEmpty => _runs.Count == 0;
    public bool HasMacros => _runs.Any(b => b.Trigger.Macro is not null);

    public KeypadBinding? Key(KeypadStroke stroke) => _runs.FirstOrDefault(b => b.Trigger.Stroke == stroke);

    /// <summary>Макрос совпал, если строка та же и напечатана быстрее человека: наибольшая пауза не больше
    /// <paramref name="limitMs"/>.</summary>
    public KeypadBinding? Macro(string raw, long maxGapMs, long limitMs) =>
        maxGapMs > limitMs ? null : _runs.FirstOrDefault(b => b.Trigger.Macro is { } m && m == raw);
}
