namespace Garvora.Orders.Hall;

/// <summary>Геометрия схемы: порядок рисования, рамки повёрнутых элементов, попадание касанием, подписи.</summary>
public static class FloorGeometry
{
    /// <summary>
    /// Слои снизу вверх: области, декор, места. Внутри слоя порядок схемы сохраняется, так что позднее
    /// нарисованный элемент лежит выше.
    /// </summary>
    public static IReadOnlyList<FloorElement> DrawOrder(IReadOnlyList<FloorElement> elements) =>
        elements.Select((e, i) => (e, i))
            .OrderBy(p => p.e.IsArea ? 0 : p.e.IsBindable ? 2 : 1)
            .ThenBy(p => p.i)
            .Select(p => p.e)
            .ToList();

    /// <summary>Описанный прямоугольник элемента с учётом поворота вокруг центра.</summary>
    public static FloorRect ElementAabb(FloorElement el)
    {
        var (cx, cy) = (el.X + el.W / 2, el.Y + el.H / 2);
        var rad = (el.Rotation ?? 0) * Math.PI / 180;
        var (cos, sin) = (Math.Abs(Math.Cos(rad)), Math.Abs(Math.Sin(rad)));
        var hw = (el.W * cos + el.H * sin) / 2;
        var hh = (el.W * sin + el.H * cos) / 2;
        return new FloorRect(cx - hw, cy - hh, cx + hw, cy + hh);
    }

    /// <summary>
    /// Элемент под точкой (клетки), сверху вниз по порядку рисования. Точка переводится в систему элемента
    /// (обратный поворот), так что повёрнутый стол ловится по своей форме; допуск — в клетках. Места имеют
    /// приоритет: касание рядом со столом над областью выбирает стол. Области и стены не выбираются.
    /// </summary>
    public static FloorElement? HitTest(IReadOnlyList<FloorElement> drawOrder, double x, double y, double tolerance)
    {
        FloorElement? best = null;
        var bestDistance = double.MaxValue;
        for (var i = drawOrder.Count - 1; i >= 0; i--)
        {
            var el = drawOrder[i];
            if (!el.IsBindable) continue;
            var (lx, ly) = ToLocal(el, x, y);
            // Расстояние от точки до прямоугольника элемента: 0 — внутри.
            var dx = Math.Max(0, Math.Max(el.X - lx, lx - (el.X + el.W)));
            var dy = Math.Max(0, Math.Max(el.Y - ly, ly - (el.Y + el.H)));
            var d = Math.Sqrt(dx * dx + dy * dy);
            if (d == 0) return el;
            if (d <= tolerance && d < bestDistance)
            {
                best = el;
                bestDistance = d;
            }
        }
        return best;
    }

    private static (double X, double Y) ToLocal(FloorElement el, double x, double y)
    {
        if (el.Rotation is not { } deg || deg == 0) return (x, y);
        var (cx, cy) = (el.X + el.W / 2, el.Y + el.H / 2);
        var rad = -deg * Math.PI / 180;
        var (cos, sin) = (Math.Cos(rad), Math.Sin(rad));
        var (rx, ry) = (x - cx, y - cy);
        return (cx + rx * cos - ry * sin, cy + rx * sin + ry * cos);
    }

    /// <summary>Подпись элемента без своей: бар и кухня подписываются, остальное — нет.</summary>
    public static string? DefaultLabel(FloorElement el, string bar, string kitchen) => el.ResolvedKind switch
    {
        "bar" => bar,
        "kitchen" => kitchen,
        _ => null,
    };

    /// <summary>Меньшая сторона самого маленького места (клетки); null — мест нет.</summary>
    public static double? MinTargetCells(HallPlan hall)
    {
        var sides = hall.Elements.Where(e => e.IsBoundPlace).Select(e => Math.Min(e.W, e.H)).Where(s => s > 0).ToList();
        return sides.Count == 0 ? null : sides.Min();
    }
}

/// <summary>Области зала: залы внутри и террасы, рамка схемы, рамка показа одной области.</summary>
public static class FloorAreas
{
    public static IReadOnlyList<FloorArea> AreasOf(HallPlan hall) =>
        hall.Elements.Where(e => e.IsArea)
            .Select(e => new FloorArea(e.Id, e.Label, e.X, e.Y, e.W, e.H, e.ResolvedKind == "terrace"))
            .ToList();

    /// <summary>Несколько областей — над схемой появляются кнопки областей.</summary>
    public static bool IsMultiArea(HallPlan hall) => AreasOf(hall).Count > 1;

    /// <summary>Подпись кнопки области: своя, иначе имя зала с номером (с 1).</summary>
    public static string Label(FloorArea area, int index, string hallName) =>
        string.IsNullOrWhiteSpace(area.Label) ? $"{hallName} {index + 1}" : area.Label;

    /// <summary>
    /// Рамка всего, что нарисовано: элементы (с поворотом) и области; снизу — клетка под плашки заказов, если
    /// они есть. Пустой зал — его заявленный размер, не меньше клетки.
    /// </summary>
    public static FloorRect SchemeBounds(HallPlan hall, bool bottomPlates)
    {
        if (hall.Elements.Count == 0) return new FloorRect(0, 0, Math.Max(1, hall.Width), Math.Max(1, hall.Height) + (bottomPlates ? 1 : 0));
        var boxes = hall.Elements.Select(FloorGeometry.ElementAabb).ToList();
        var r = new FloorRect(boxes.Min(b => b.X0), boxes.Min(b => b.Y0), boxes.Max(b => b.X1), boxes.Max(b => b.Y1));
        return r with { Y1 = r.Y1 + (bottomPlates ? 1 : 0) };
    }

    /// <summary>Рамка одной области (с клеткой под плашки); null — такой области нет.</summary>
    public static FloorRect? FocusRect(HallPlan hall, string areaId, bool bottomPlates) =>
        AreasOf(hall).FirstOrDefault(a => a.Id == areaId) is { } a
            ? new FloorRect(a.X, a.Y, a.X + a.W, a.Y + a.H + (bottomPlates ? 1 : 0))
            : null;
}
