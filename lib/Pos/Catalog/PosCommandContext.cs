namespace Garvora.Pos.Catalog;

/// <summary>
/// Что известно экрану, когда решается, какие команды доступны: общие признаки экрана и факты, которые добавляют
/// обработчики команд (<see cref="With"/>: ключ «команда.признак»). Контекст не меняется: With отдаёт новый.
/// </summary>
public sealed partial record PosCommandContext
{
    private IReadOnlyDictionary<string, object?> _facts = new Dictionary<string, object?>(StringComparer.Ordinal);

    /// <summary>Открыт экран приёма заказа.</summary>
    public bool Taking { get; init; }
    /// <summary>Есть шаг оплаты.</summary>
    public bool Checkout { get; init; }
    public bool ShiftOpen { get; init; }
    public bool ShiftBusy { get; init; }
    public bool CanHallAdmin { get; init; }
    public bool Online { get; init; }
    /// <summary>Чек можно отправить сейчас.</summary>
    public bool CanSubmit { get; init; }
    public bool MoveLinesOption { get; init; }
    public bool DiscardOption { get; init; }
    /// <summary>Заказов, ждущих выдачи.</summary>
    public int HandoffCount { get; init; }

    /// <summary>Новый контекст с фактом <paramref name="key"/> (прежнее значение заменяется).</summary>
    public PosCommandContext With(string key, object? value)
    {
        var facts = new Dictionary<string, object?>(_facts, StringComparer.Ordinal) { [key] = value };
        return this with { _facts = facts };
    }

    /// <summary>Новый контекст со счётчиком <paramref name="key"/> (число на значке команды; 0 — без значка).</summary>
    public PosCommandContext WithCount(string key, int count) => With(key, Math.Max(0, count));

    /// <summary>Счётчик; не задан — 0.</summary>
    public int Count(string key) => _facts.GetValueOrDefault(key) is int n ? n : 0;

    /// <summary>Факт как есть; null — не задан.</summary>
    public object? Fact(string key) => _facts.GetValueOrDefault(key);

    /// <summary>Факт-признак: true, только если задан и равен true.</summary>
    public bool Is(string key) => _facts.GetValueOrDefault(key) is true;

    /// <summary>Признаки "&lt;id&gt;.on", что задали обработчики: команда включена или выключена.</summary>
    public IEnumerable<(string Id, bool On)> OnFlags() =>
        _facts.Where(f => f.Key.EndsWith(".on", StringComparison.Ordinal) && f.Value is bool).Select(f => (f.Key[..^3], (bool)f.Value!));
}

/// <summary>Команда, как её показывает экран: доступна ли и число на значке (0 — без значка).</summary>
public sealed record PosCommandState(string Id, bool Enabled, int Badge = 0);
