using System.Text;
using System.Text.Json.Nodes;
using Garvora.Pos.Money.Comp;

namespace Garvora.Pos.Host;

/// <summary>Норма питания персонала точки: {"staffMeal": {"perDayCount", "perDayAmount"}} в настройках точки.</summary>
public sealed partial class TakingLocationSettings
{
    /// <summary>Норма точки; без раздела — без предела. Настройки не прочитаны — читаются сейчас.</summary>
    public async Task<StaffMealPolicy> StaffMealPolicyAsync(string locationId, CancellationToken ct)
    {
        if (!IsLoaded(locationId)) await WarmAsync(locationId, ct);
        var s = Section(locationId, "staffMeal");
        return s is null ? StaffMealPolicy.None : new StaffMealPolicy((int?)s["perDayCount"] ?? 0, (double?)s["perDayAmount"] ?? 0);
    }

    /// <summary>
    /// Пишет норму в файл настроек точки, прочие разделы файла остаются; нет файла — он заводится. Сбой чтения или
    /// записи уходит вызывающему, файл тогда не трогается.
    /// </summary>
    public async Task SaveStaffMealPolicyAsync(string locationId, StaffMealPolicy policy,
        Func<string, byte[], CancellationToken, Task> write, CancellationToken ct)
    {
        var owner = await _ownerOf(ct) ?? throw new InvalidOperationException("нет входа");
        var path = PathOf(owner, locationId);
        var text = await _readJson(path, ct);
        var o = text.Length == 0 ? new JsonObject() : JsonNode.Parse(text) as JsonObject ?? new JsonObject();
        o["staffMeal"] = new JsonObject { ["perDayCount"] = policy.PerDayCount, ["perDayAmount"] = policy.PerDayAmount };
        await write(path, Encoding.UTF8.GetBytes(o.ToJsonString()), ct);
        _loaded[locationId] = o;
    }
}
