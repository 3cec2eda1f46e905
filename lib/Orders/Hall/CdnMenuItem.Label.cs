namespace Garvora.Orders.Hall;

/// <summary>Размер этикетки товара (мм), заданный в каталоге.</summary>
public sealed record LabelDimensions(double WidthMm, double HeightMm);

public sealed partial record CdnMenuItem
{
    /// <summary>Свой размер этикетки товара (labelDimensions в меню); null — по шаблону точки.</summary>
    public LabelDimensions? LabelDimensions { get; init; }
}
