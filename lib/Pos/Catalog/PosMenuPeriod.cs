using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Catalog;

/// <summary>Период меню точки (завтрак, обед, …): начинается в <see cref="Start"/> по времени точки и идёт до
/// начала следующего (последний — до первого следующего дня).</summary>
public sealed record MenuPeriodDef(string Id, string Label, TimeOnly Start);

/// <summary>Период, включённый вручную вне расписания, до <see cref="Until"/> (следующей смены по расписанию).</summary>
public sealed record MenuPeriodOverride(string SourceId, string? Label, DateTimeOffset Until);

/// <summary>Период, на который можно переключить; <see cref="At"/> — его начало по расписанию («12:00»).</summary>
public sealed record MenuPeriodChoice(string SourceId, string Label, string At);

/// <summary>Что показывает лист периодов: действующая ручная смена и куда можно переключить.</summary>
public sealed record MenuPeriodForm(MenuPeriodOverride? Active, IReadOnlyList<MenuPeriodChoice> Choices);

/// <summary>Лист периодов меню: открыт ли, идёт ли запись, форма (null — ещё читается), ошибка.</summary>
public sealed record MenuPeriodUiState(bool Open, bool Busy, MenuPeriodForm? Form, string? Error)
{
    public static readonly MenuPeriodUiState Closed = new(false, false, null, null);
}

/// <summary>Файл периодов меню точки: расписание и ручная смена.</summary>
public sealed record MenuPeriodFile(IReadOnlyList<MenuPeriodDef> Periods, MenuPeriodOverride? Override);

/// <summary>Периоды меню и их скидки: расписание, ручная смена, подписи. Файл —
/// <c>users/{owner}/locations/{loc}/menu-periods.json</c>:
/// <c>{"periods": [{"id", "label", "start": "07:00"}…], "override": {"sourceId", "label", "until"} | null}</c>.</summary>
public static class PosMenuPeriod
{
    public static string PathOf(string ownerId, string locationId) => $"users/{ownerId}/locations/{locationId}/menu-periods.json";

    /// <summary>Процент для подписи: 10 → «10%», 12.5 → «12.5%».</summary>
    public static string PercentLabel(double percent) => percent.ToString("0.##", CultureInfo.InvariantCulture) + "%";

    /// <summary>До скольки действует ручная смена, по времени точки: «17:00».</summary>
    public static string UntilLabel(MenuPeriodOverride active, string? timezone) =>
        TimeZoneInfo.ConvertTime(active.Until, PosItemStopWriter.ZoneOf(timezone)).ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>Разбор файла; нет файла (null) или битый — пустое расписание. Периоды — по времени начала.</summary>
    public static MenuPeriodFile Parse(string? json)
    {
        JsonObject? o = null;
        try { o = json is null ? null : JsonNode.Parse(json) as JsonObject; }
        catch (System.Text.Json.JsonException) { }
        var periods = (o?["periods"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(p => (Id: (string?)p["id"], Label: (string?)p["label"], Start: (string?)p["start"]))
            .Where(p => !string.IsNullOrEmpty(p.Id) && TimeOnly.TryParseExact(p.Start, "HH:mm", out _))
            .Select(p => new MenuPeriodDef(p.Id!, p.Label ?? p.Id!, TimeOnly.ParseExact(p.Start!, "HH:mm")))
            .OrderBy(p => p.Start).ToList();
        MenuPeriodOverride? ov = null;
        if (o?["override"] is JsonObject v && (string?)v["sourceId"] is { Length: > 0 } src
            && DateTimeOffset.TryParse((string?)v["until"], CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var until))
            ov = new MenuPeriodOverride(src, (string?)v["label"], until);
        return new MenuPeriodFile(periods, ov);
    }

    public static string Write(MenuPeriodFile file) => new JsonObject
    {
        ["periods"] = new JsonArray(file.Periods.Select(p => (JsonNode)new JsonObject
        {
            ["id"] = p.Id, ["label"] = p.Label, ["start"] = p.Start.ToString("HH:mm", CultureInfo.InvariantCulture),
        }).ToArray()),
        ["override"] = file.Override is { } v
            ? new JsonObject { ["sourceId"] = v.SourceId, ["label"] = v.Label, ["until"] = v.Until.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) }
            : null,
    }.ToJsonString();

    /// <summary>Период по расписанию в момент <paramref name="now"/>: последний начавшийся сегодня, а до
    /// первого — вчерашний последний. null — расписания нет.</summary>
    public static MenuPeriodDef? Scheduled(IReadOnlyList<MenuPeriodDef> periods, DateTimeOffset now, string? timezone)
    {
        if (periods.Count == 0) return null;
        var t = TimeOnly.FromDateTime(TimeZoneInfo.ConvertTime(now, PosItemStopWriter.ZoneOf(timezone)).DateTime);
        return periods.LastOrDefault(p => p.Start <= t) ?? periods[^1];
    }

    /// <summary>Ручная смена, если она ещё действует.</summary>
    public static MenuPeriodOverride? ActiveOverride(MenuPeriodFile file, DateTimeOffset now) =>
        file.Override is { } v && v.Until > now && file.Periods.Any(p => p.Id == v.SourceId) ? v : null;

    /// <summary>Период, что действует сейчас: ручная смена, иначе расписание.</summary>
    public static string? CurrentId(MenuPeriodFile file, DateTimeOffset now, string? timezone) =>
        ActiveOverride(file, now)?.SourceId ?? Scheduled(file.Periods, now, timezone)?.Id;

    /// <summary>Следующая смена периода по расписанию после <paramref name="now"/> (ближайшее начало периода).</summary>
    public static DateTimeOffset NextSwitch(IReadOnlyList<MenuPeriodDef> periods, DateTimeOffset now, string? timezone)
    {
        var zone = PosItemStopWriter.ZoneOf(timezone);
        var local = TimeZoneInfo.ConvertTime(now, zone);
        DateTimeOffset? best = null;
        foreach (var p in periods)
        {
            for (var day = 0; day <= 1; day++)
            {
                var wall = local.Date.AddDays(day) + p.Start.ToTimeSpan();
                var at = new DateTimeOffset(wall, zone.GetUtcOffset(wall));
                if (at > now && (best is null || at < best)) best = at;
            }
        }
        return best ?? now.AddDays(1);
    }

    /// <summary>Форма листа: действующая ручная смена и все периоды, кроме того, что действует сейчас.</summary>
    public static MenuPeriodForm Form(MenuPeriodFile file, DateTimeOffset now, string? timezone)
    {
        var current = CurrentId(file, now, timezone);
        return new MenuPeriodForm(ActiveOverride(file, now),
            file.Periods.Where(p => p.Id != current)
                .Select(p => new MenuPeriodChoice(p.Id, p.Label, p.Start.ToString("HH:mm", CultureInfo.InvariantCulture)))
                .ToList());
    }

    /// <summary>Файл после выбора <paramref name="choice"/>: ручная смена до следующей смены по расписанию.</summary>
    public static MenuPeriodFile Pick(MenuPeriodFile file, MenuPeriodChoice choice, DateTimeOffset now, string? timezone) =>
        file with { Override = new MenuPeriodOverride(choice.SourceId, choice.Label, NextSwitch(file.Periods, now, timezone)) };

    /// <summary>Меню в периоде <paramref name="currentId"/>: товары других периодов отмечены
    /// <see cref="CdnMenuItem.OffPeriod"/>. Без периода (расписания нет) — меню как есть.</summary>
    public static CdnMenu MarkOffPeriod(CdnMenu menu, string? currentId)
    {
        CdnMenuItem Mark(CdnMenuItem i) => i with { OffPeriod = currentId is not null && i.Periods.Count > 0 && !i.Periods.Contains(currentId) };
        if (currentId is null) return menu;
        return menu with
        {
            Items = menu.Items.Select(Mark).ToList(),
            Categories = menu.Categories.Select(c => c with { Items = c.Items.Select(Mark).ToList() }).ToList(),
        };
    }

    /// <summary>Файл после возврата к расписанию.</summary>
    public static MenuPeriodFile Revert(MenuPeriodFile file) => file with { Override = null };
}
