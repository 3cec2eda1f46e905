namespace Garvora.Pos.Design.Look;

public sealed partial record PosLookInput
{
    /// Наименьшая цель касания в dip: 9 мм (денежная кнопка — 12 мм) при известной плотности,
    /// иначе высота обычной кнопки этого экрана.
    public double Floor(bool money)
    {
        if (DipPerMm is double dpm && dpm > 0) return Math.Round((money ? 12 : 9) * dpm);
        return ButtonDip(money ? "lg" : "md");
    }
}
