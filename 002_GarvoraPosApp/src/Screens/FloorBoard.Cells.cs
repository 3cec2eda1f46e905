namespace Garvora.Pos.App.Screens;

internal sealed partial class FloorBoard
{
    /// <summary>Клетки схемы в пиксели холста. Сдвиг вида даёт перенос холста (ApplyOffset), здесь только масштаб.</summary>
    private double Sx(double cells) => cells * _view.Scale;

    private double Sy(double cells) => cells * _view.Scale;
}
