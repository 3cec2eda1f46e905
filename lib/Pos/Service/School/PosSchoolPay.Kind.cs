namespace Garvora.Pos.Service.School;

public static partial class PosSchoolPay
{
    private static readonly string[] SchoolTypes = ["school", "education", "kindergarten", "university", "college"];

    /// <summary>Точка — столовая учебного заведения (по типу бизнеса): ей доступна оплата со счёта ученика.</summary>
    public static bool IsSchool(string? businessType) =>
        businessType is not null && SchoolTypes.Any(t => businessType.Contains(t, StringComparison.OrdinalIgnoreCase));
}
