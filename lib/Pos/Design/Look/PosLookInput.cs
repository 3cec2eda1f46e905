namespace Garvora.Pos.Design.Look;

/// Экран, для которого считается вид: сенсорный ли, плотность (dip на мм), класс размера, крупный интерфейс.
public sealed partial record PosLookInput(bool Touch, double? DipPerMm, string? SizeClass, bool Large)
{
    /// Высота кнопки размера size в dip: крупный интерфейс и сенсорный экран прибавляют.
    public double ButtonDip(string size)
    {
        var dip = size switch { "icon" => 36d, "sm" => 40d, "lg" => 64d, _ => 48d };
        if (Touch) dip += 8;
        return Large ? Math.Round(dip * 1.25) : dip;
    }
}
