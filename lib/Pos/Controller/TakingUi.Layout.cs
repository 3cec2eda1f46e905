using Garvora.Pos.Service.LabelPrint;

namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Раскладка добавок экрана (для этикеток с добавками); null — её нет.</summary>
    public TakingLayout? Layout { get; init; }
}
