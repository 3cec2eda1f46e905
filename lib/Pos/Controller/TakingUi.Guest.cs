namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>Код купона ещё надо проверить (экран сбрасывает, когда кассир сам ввёл код).</summary>
    public bool CouponNeedsLookup { get; set; }
}
