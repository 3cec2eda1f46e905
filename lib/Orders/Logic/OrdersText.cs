namespace Garvora.Orders.Logic;

/// <summary>Тексты заказов по ключу из таблицы строк (язык решает таблица).</summary>
public sealed class OrdersText
{
    private readonly Func<string, string> _lookup;

    public OrdersText(Func<string, string> lookup) => _lookup = lookup;

    public string this[string key] => _lookup(key);
}
