namespace Garvora.Device;

/// <summary>Значение состояния с уведомлением: каждая запись <see cref="Value"/> сообщает подписчикам
/// <see cref="Changed"/> новое значение (на потоке записи).</summary>
public sealed class StateCell<T>
{
    private T _value;

    public StateCell(T value) => _value = value;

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

    /// <summary>Записывает значение, вычисленное из текущего.</summary>
    public void Update(Func<T, T> change) => Value = change(_value);
}
