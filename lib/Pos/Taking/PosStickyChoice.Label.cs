namespace Garvora.Pos.Taking;

public sealed partial record PosStickyChoice
{
    /// <summary>Подпись варианта, как её показывает экран.</summary>
    public string Label => PosStickyVariant.Label(Text);
}
