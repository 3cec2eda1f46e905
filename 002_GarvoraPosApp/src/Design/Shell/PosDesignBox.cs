namespace Garvora.Pos.App.Design.Shell;

/// Прямоугольник элемента на слое настройки (в единицах слоя).
public struct PosDesignBox(double x, double y, double w, double h)
{
    public double X = x, Y = y, W = w, H = h;

    public readonly double Right => X + W;
    public readonly double Bottom => Y + H;
    public readonly double CenterX => X + W / 2;
    public readonly double CenterY => Y + H / 2;

    public readonly bool Contains(double x, double y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// Прямоугольник, расширенный на d со всех сторон.
    public readonly PosDesignBox Inflate(double d) => new(X - d, Y - d, W + 2 * d, H + 2 * d);
}
