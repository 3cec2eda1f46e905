namespace Garvora.Orders.Hall;

/// <summary>Вид схемы: пикселей на клетку и сдвиг начала схемы в окне просмотра (px).</summary>
public readonly record struct FloorView(double Scale, double OffsetX, double OffsetY);

/// <summary>
/// Окно просмотра схемы заданной ширины: стартовый вид, вписывание, показ области, масштаб вокруг точки,
/// сдвиг и перевод экранной точки в клетки. Масштаб не опускается ниже половины вписанного и не поднимается
/// выше того, при котором клетка занимает полокна.
/// </summary>
public sealed class FloorViewport
{
    private readonly FloorRect _bounds;
    private readonly double _pad;
    private readonly double _fit;
    private readonly double _start;

    private FloorViewport(FloorRect bounds, double width, double height, double pad, double fit, double start)
    {
        _bounds = bounds;
        ViewportWidth = width;
        ViewportHeight = height;
        _pad = pad;
        _fit = fit;
        _start = start;
    }

    public double ViewportWidth { get; }
    public double ViewportHeight { get; }
    public double MinScale => _fit / 2;
    public double MaxScale => Math.Max(_start, Math.Min(ViewportWidth, ViewportHeight) / 2);

    /// <summary>
    /// Окно под схему: высота — сколько нужно схеме при вписывании по ширине, не больше
    /// <paramref name="maxHeight"/>. Старт — вписанный вид, но самое маленькое место (<paramref name="minCell"/>
    /// клеток) не меньше <paramref name="minTargetPx"/>, чтобы по нему можно было попасть пальцем.
    /// </summary>
    public static FloorViewport Of(FloorRect bounds, double? minCell, double width, double maxHeight, double pad, double minTargetPx)
    {
        var bw = Math.Max(bounds.Width, 0.001);
        var bh = Math.Max(bounds.Height, 0.001);
        var byWidth = Math.Max(0.001, (width - 2 * pad) / bw);
        var height = Math.Max(1, Math.Min(maxHeight, bh * byWidth + 2 * pad));
        var fit = Math.Max(0.001, Math.Min(byWidth, (height - 2 * pad) / bh));
        var start = minCell is > 0 ? Math.Max(fit, minTargetPx / minCell.Value) : fit;
        return new FloorViewport(bounds, width, height, pad, fit, start);
    }

    /// <summary>Вся схема по центру окна.</summary>
    public FloorView Fit() => Centered(_bounds, _fit);

    /// <summary>Стартовый вид: вписанный, а если места мелкие — крупнее, от левого верхнего угла схемы.</summary>
    public FloorView Start() =>
        _start <= _fit ? Fit() : new FloorView(_start, _pad - _bounds.X0 * _start, _pad - _bounds.Y0 * _start);

    /// <summary>Область целиком по центру окна.</summary>
    public FloorView Focus(FloorRect rect)
    {
        var scale = Clamp(Math.Min((ViewportWidth - 2 * _pad) / Math.Max(rect.Width, 0.001),
            (ViewportHeight - 2 * _pad) / Math.Max(rect.Height, 0.001)));
        return Centered(rect, scale);
    }

    /// <summary>Сохранённый вид в пределах масштаба этого окна.</summary>
    public FloorView Keep(FloorView kept) => kept with { Scale = Clamp(kept.Scale) };

    /// <summary>Масштаб в <paramref name="factor"/> раз; точка (x, y) окна остаётся на месте.</summary>
    public FloorView ZoomAt(FloorView view, double x, double y, double factor)
    {
        var scale = Clamp(view.Scale * factor);
        var k = scale / view.Scale;
        return new FloorView(scale, x - (x - view.OffsetX) * k, y - (y - view.OffsetY) * k);
    }

    public FloorView PanBy(FloorView view, double dx, double dy) =>
        view with { OffsetX = view.OffsetX + dx, OffsetY = view.OffsetY + dy };

    /// <summary>Точка окна (px) в клетках схемы.</summary>
    public (double X, double Y) ToCells(FloorView view, double x, double y) =>
        ((x - view.OffsetX) / view.Scale, (y - view.OffsetY) / view.Scale);

    private double Clamp(double scale) => Math.Clamp(scale, MinScale, MaxScale);

    private FloorView Centered(FloorRect rect, double scale) => new(scale,
        (ViewportWidth - rect.Width * scale) / 2 - rect.X0 * scale,
        (ViewportHeight - rect.Height * scale) / 2 - rect.Y0 * scale);
}
