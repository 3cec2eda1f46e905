using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Pos.Controller;

/// <summary>Продажа, чек ККТ которой не пробит: оплата записана, чек ждёт повтора.</summary>
public sealed record FiscalSaleRecord(string OrderId, string LocationId, JsonObject Receipt, string Error, DateTimeOffset At);

/// <summary>
/// Продажи без чека ККТ на этой кассе: последняя — для восстановления после сбоя (Z, отмена чека, открытие смены,
/// повтор). Пробитый повтор убирает продажу из списка. Список хранится в файле и переживает перезапуск кассы.
/// </summary>
public sealed class FiscalSales
{
    private readonly object _gate = new();
    private readonly string _file;
    private readonly List<FiscalSaleRecord> _records;

    public FiscalSales(string file)
    {
        _file = file;
        try { _records = File.Exists(file) ? JsonSerializer.Deserialize<List<FiscalSaleRecord>>(File.ReadAllText(file)) ?? [] : []; }
        catch (JsonException) { _records = []; }
    }

    /// <summary>Последняя продажа без чека; null — таких нет.</summary>
    public FiscalSaleRecord? Latest
    {
        get { lock (_gate) return _records.Count > 0 ? _records[^1] : null; }
    }

    public FiscalSaleRecord? Find(string orderId)
    {
        lock (_gate) return _records.LastOrDefault(r => string.Equals(r.OrderId, orderId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Записывает продажу без чека (повторная запись того же заказа заменяет прежнюю).</summary>
    public void Record(FiscalSaleRecord record)
    {
        lock (_gate)
        {
            _records.RemoveAll(r => r.OrderId == record.OrderId);
            _records.Add(record);
            Save();
        }
    }

    /// <summary>Чек пробит: продажа больше не ждёт.</summary>
    public void Printed(string orderId)
    {
        lock (_gate)
        {
            if (_records.RemoveAll(r => r.OrderId == orderId) > 0) Save();
        }
    }

    private void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
        var tmp = _file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_records));
        File.Move(tmp, _file, true);
    }
}
