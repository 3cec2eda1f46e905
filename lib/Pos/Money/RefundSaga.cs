using System.Text.Json;
using System.Text.Json.Serialization;
using Garvora.Orders.Pay;

namespace Garvora.Pos.Money;

/// <summary>Состояние одного шага возврата.</summary>
public enum RefundStep
{
    /// <summary>Шаг не нужен (например, наличные при возврате на карту).</summary>
    NA,
    /// <summary>Шаг начат, итога ещё нет.</summary>
    Acting,
    Done,
    /// <summary>Ответ не пришёл: сделано или нет — неизвестно; повтор безопасен (тот же ключ).</summary>
    Unknown,
    /// <summary>Ответ пришёл, но не читается.</summary>
    Ambiguous,
    Failed,
    /// <summary>Наличные ещё не выданы.</summary>
    CashOut,
}

/// <summary>
/// Возврат по чеку как сага: реестр (облако) → выдача наличных → чек возврата на ККТ. Каждый шаг записывается на диск
/// до и после, повтор шага идёт с тем же ключом (Id), так что продолжение после сбоя не возвращает дважды.
/// Пока реестр не принял возврат, сагу можно выбросить.
/// </summary>
public sealed record RefundSaga
{
    public string Id { get; init; } = "";
    public string LocationId { get; init; } = "";
    public string? ShiftId { get; init; }
    public string SaleId { get; init; } = "";
    /// <summary>Продажа, как её видела касса при возврате.</summary>
    public Receipt? Sale { get; init; }
    /// <summary>Чек возврата из реестра (после принятия).</summary>
    public Receipt? Refund { get; init; }
    public Dictionary<int, double> Qty { get; init; } = [];
    public bool Full { get; init; }
    public string? Reason { get; init; }
    public ReceiptPayMethod Method { get; init; }
    /// <summary>Сумма возврата по форме (до ответа реестра).</summary>
    public double Amount { get; init; }
    public bool? Restock { get; init; }
    /// <summary>E-mail для кода депозита (возврат депозитом магазина).</summary>
    public string? CreditEmail { get; init; }
    public OperatorAudit? Audit { get; init; }
    /// <summary>ISO 8601.</summary>
    public string CreatedAt { get; init; } = "";
    public RefundStep Registry { get; init; } = RefundStep.Acting;
    public RefundStep Cash { get; init; } = RefundStep.NA;
    public RefundStep Fiscal { get; init; } = RefundStep.Acting;
    public int? FiscalNumber { get; init; }

    [JsonIgnore]
    public bool RegistryAccepted => Registry == RefundStep.Done;

    [JsonIgnore]
    public bool Finished => Registry == RefundStep.Done && (Cash is RefundStep.Done or RefundStep.NA) && Fiscal == RefundStep.Done;
}

/// <summary>Итог возврата: чек возврата, ответ ККТ (null — ККТ не ответила), остались ли недоделанные шаги.</summary>
public sealed record RefundOutcome(Receipt Refund, Garvora.Pos.Host.FiscalSaleOutcome? Fiscal, bool Incomplete);

/// <summary>Саги возвратов на диске: по файлу на сагу, запись через временный файл.</summary>
public sealed class RefundSagaStore
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    private readonly string _dir;
    private readonly object _gate = new();

    public RefundSagaStore(string dir) => _dir = dir;

    /// <summary>Саги в каталоге данных кассы.</summary>
    public static RefundSagaStore CreateDefault(string dataRoot) => new(Path.Combine(dataRoot, "refund-sagas"));

    private string FileOf(string id) => Path.Combine(_dir, id + ".json");

    public void Save(RefundSaga saga)
    {
        lock (_gate)
        {
            Directory.CreateDirectory(_dir);
            var tmp = FileOf(saga.Id) + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(saga, Json));
            File.Move(tmp, FileOf(saga.Id), true);
        }
    }

    public RefundSaga? Get(string id)
    {
        lock (_gate)
            return File.Exists(FileOf(id)) ? JsonSerializer.Deserialize<RefundSaga>(File.ReadAllText(FileOf(id)), Json) : null;
    }

    /// <summary>Недоигранные саги (все, что на диске), старые первыми.</summary>
    public IReadOnlyList<RefundSaga> All(string? locationId = null)
    {
        lock (_gate)
        {
            if (!Directory.Exists(_dir)) return [];
            return Directory.EnumerateFiles(_dir, "*.json")
                .Select(f => JsonSerializer.Deserialize<RefundSaga>(File.ReadAllText(f), Json)!)
                .Where(s => locationId is null || s.LocationId == locationId)
                .OrderBy(s => s.CreatedAt, StringComparer.Ordinal)
                .ToList();
        }
    }

    public bool Delete(string id)
    {
        lock (_gate)
        {
            if (!File.Exists(FileOf(id))) return false;
            File.Delete(FileOf(id));
            return true;
        }
    }
}
