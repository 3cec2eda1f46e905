using System.Globalization;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Money;

/// <summary>Рабочая смена сотрудника по графику: начало и конец (ISO со смещением).</summary>
public sealed record WorkShift(string Id, string Start, string End, string? LocationId);

/// <summary>Запрос на изменение рабочей смены: строки графика и проверка времени.</summary>
public static class ShiftChange
{
    /// <summary>Строка выбора: «пн 15.12 · 09:00–18:00» по местному времени смены.</summary>
    public static string RowText(WorkShift s) =>
        DateTimeOffset.TryParse(s.Start, CultureInfo.InvariantCulture, DateTimeStyles.None, out var start)
        && DateTimeOffset.TryParse(s.End, CultureInfo.InvariantCulture, DateTimeStyles.None, out var end)
            ? start.ToString("ddd dd.MM", CultureInfo.CurrentCulture) + " · " + start.ToString("HH:mm", CultureInfo.InvariantCulture)
              + "–" + end.ToString("HH:mm", CultureInfo.InvariantCulture)
            : s.Start + "–" + s.End;

    /// <summary>Время ЧЧ:ММ смены из её начала или конца.</summary>
    public static string TimeOf(string iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at.ToString("HH:mm", CultureInfo.InvariantCulture) : "";

    /// <summary>Верное время ЧЧ:ММ (0–23, 0–59).</summary>
    public static bool ValidTime(string text) =>
        TimeOnly.TryParseExact(text.Trim(), ["H:mm", "HH:mm"], CultureInfo.InvariantCulture, DateTimeStyles.None, out _);

    public static IReadOnlyList<WorkShift> Parse(JsonNode? body) =>
        (body?["shifts"] as JsonArray ?? []).OfType<JsonObject>()
            .Select(s => new WorkShift((string?)s["id"] ?? "", (string?)s["start"] ?? "", (string?)s["end"] ?? "", (string?)s["locationId"]))
            .Where(s => s.Id.Length > 0).ToList();
}

/// <summary>Экран запроса на изменение смены.</summary>
public sealed record ShiftChangeUiState
{
    public bool Open { get; init; }
    public bool Loading { get; init; }
    /// <summary>Текст вместо списка, когда смен нет.</summary>
    public string? Empty { get; init; }
    public IReadOnlyList<WorkShift>? Shifts { get; init; }
    public string Name { get; init; } = "";
    public string? SelectedId { get; init; }
    public string Start { get; init; } = "";
    public string End { get; init; } = "";
    public string Reason { get; init; } = "";
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public WorkShift? Selected => Shifts?.FirstOrDefault(s => s.Id == SelectedId);
}
