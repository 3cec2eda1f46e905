namespace Garvora.Orders.State;

/// <summary>
/// Ячейка состояния экрана: хранит текущее значение и сообщает подписчикам о каждой замене.
/// </summary>
public sealed class StateCell<T>
{
    private T _value;

    public StateCell(T value) => _value = value;

    /// <summary>Срабатывает после каждой записи значения, с новым значением.</summary>
    public event Action<T>? Changed;

    public T Value
    {
        get => _value;
        set
        {
            _value = value;
            Changed?.Invoke(value);
        }
    }

    /// <summary>Заменяет значение результатом функции от текущего.</summary>
    public void Update(Func<T, T> change) => Value = change(_value);
}
