namespace Garvora.Pos.App.Screens;

internal sealed partial class FloorBoard
{
    /// <summary>Клетки схемы в пиксели холста. Сдвиг вида даёт перенос холста (ApplyOffset), здесь только масштаб.</summary>
    private double Sx(double cells) => cells * _view.Scale;

    private double Sy(double cells) => cells * _view.Scale;

    /// <summary>Подписи областей — в левом верхнем углу каждой, поверх мест; не помещается — не рисуется.</summary>
    private void DrawAreaLabels()
    {
        for (var i = 0; i < _areas.Count; i++)
        {
            var area = _areas[i];
            var w = area.W * _view.Scale;
            if (FitLabel(Garvora.Orders.Hall.FloorAreas.Label(area, i, _hall.Name), w * 0.9,
                    Math.Min(w, area.H * _view.Scale) * 0.12, null) is not { } label) continue;
            Place(label, Sx(area.X) + 6, Sy(area.Y) + 4);
            _content.Children.Add(label);
        }
    }
}
