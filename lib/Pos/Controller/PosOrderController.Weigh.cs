using Garvora.Orders.Hall;
using Garvora.Pos.Scale;

namespace Garvora.Pos.Controller;

/// <summary>Товар на вес: пока экран взвешивания подключён, нажатие на такой товар просит вес, а не добавляет строку.</summary>
public sealed partial class PosOrderController
{
    private int _weighScreens;

    /// <summary>Экран должен взвесить товар и вернуть вес через <see cref="ConfirmWeigh"/>.</summary>
    public event Action<PosWeighRequest>? WeighRequested;

    /// <summary>Подключает экран взвешивания; освобождение отключает его.</summary>
    public IDisposable AttachWeighScreen()
    {
        _weighScreens++;
        return new WeighScreen(this);
    }

    /// <summary>Вес для запроса: строка товара с этим весом (кг) по цене за килограмм.</summary>
    public void ConfirmWeigh(PosWeighRequest request, double kg)
    {
        if (kg <= 0 || MenuItem(request.ItemId) is not { } item) return;
        AddLine(item, new Dictionary<string, string>(), [], 1, true, kg, false, null);
    }

    /// <summary>Нажатие на весовой товар при подключённом экране: запрос веса вместо строки.</summary>
    private bool AskWeight(CdnMenuItem item)
    {
        if (item.SoldByWeight != true || _weighScreens == 0 || WeighRequested is null) return false;
        WeighRequested(new PosWeighRequest(item.Id, item.Name, item.Price));
        return true;
    }

    private sealed class WeighScreen(PosOrderController owner) : IDisposable
    {
        private bool _gone;

        public void Dispose()
        {
            if (_gone) return;
            _gone = true;
            owner._weighScreens--;
        }
    }
}
