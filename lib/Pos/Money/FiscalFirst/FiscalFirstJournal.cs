using System.Text.Json.Nodes;

namespace Garvora.Pos.Money.FiscalFirst;

/// <summary>
/// Журнал недоведённых fiscal-first оплат кассы: по заказу — что пробито (способ, сумма, номер чека), какие оплаты
/// надо записать на заказ и прошла ли уже карта. Общий у листа оплаты и экрана заказа; с путём — переживает перезапуск.
/// </summary>
public sealed class FiscalFirstJournal
{
    /// <summary>Запись журнала: ожидание, оплаты для облака, чек ККТ (номер, признак), списана ли карта.</summary>
    public sealed record Entry(FiscalFirstPending Pending, JsonArray Payments, JsonObject? Fiscal, bool CardCharged);

    private readonly object _gate = new();
    private readonly string? _path;
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public FiscalFirstJournal(string? path = null)
    {
        _path = path;
        if (path is null || !File.Exists(path)) return;
        try
        {
            foreach (var n in JsonNode.Parse(File.ReadAllText(path)) as JsonArray ?? [])
            {
                if (n is not JsonObject o || (string?)o["orderId"] is not { } id) continue;
                var p = new FiscalFirstPending(id, (string?)o["locationId"] ?? "", (string?)o["method"] ?? "cash", (double?)o["amount"] ?? 0, (string?)o["fiscalNo"], (double?)o["change"] ?? 0);
                _entries[id] = new Entry(p, o["payments"]?.DeepClone() as JsonArray ?? [], o["fiscal"]?.DeepClone() as JsonObject, (bool?)o["cardCharged"] ?? false);
            }
        }
        catch (System.Text.Json.JsonException)
        {
        }
    }

    /// <summary>Меняется при каждой записи и снятии.</summary>
    public event Action? Changed;

    public void Put(Entry entry)
    {
        lock (_gate) { _entries[entry.Pending.OrderId] = entry; Save(); }
        Changed?.Invoke();
    }

    public void Remove(string orderId)
    {
        bool removed;
        lock (_gate) { removed = _entries.Remove(orderId); if (removed) Save(); }
        if (removed) Changed?.Invoke();
    }

    public Entry? Of(string orderId)
    {
        lock (_gate) return _entries.GetValueOrDefault(orderId);
    }

    /// <summary>Ожидающие оплаты точки; null — всех точек.</summary>
    public IReadOnlyList<FiscalFirstPending> At(string? locationId)
    {
        lock (_gate)
            return _entries.Values.Select(e => e.Pending)
                .Where(p => locationId is null || string.Equals(p.LocationId, locationId, StringComparison.OrdinalIgnoreCase)).ToList();
    }

    private void Save()
    {
        if (_path is null) return;
        var arr = new JsonArray();
        foreach (var e in _entries.Values)
            arr.Add(new JsonObject
            {
                ["orderId"] = e.Pending.OrderId, ["locationId"] = e.Pending.LocationId, ["method"] = e.Pending.Method,
                ["amount"] = e.Pending.Amount, ["fiscalNo"] = e.Pending.FiscalNo, ["payments"] = e.Payments.DeepClone(),
                ["fiscal"] = e.Fiscal?.DeepClone(), ["cardCharged"] = e.CardCharged, ["change"] = e.Pending.Change,
            });
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        File.WriteAllText(_path, arr.ToJsonString());
    }
}
