namespace Garvora.Pos.Service.Parcels;

/// <summary>Выдача посылок в пункте выдачи: страница выдачи в админке, в браузере.</summary>
public static class PosParcelHandover
{
    private static readonly string[] PickupTypes = ["pickup", "parcel"];

    /// <summary>Точка — пункт выдачи посылок (по типу бизнеса).</summary>
    public static bool IsPickupPoint(string? businessType) =>
        businessType is not null && PickupTypes.Any(t => businessType.Contains(t, StringComparison.OrdinalIgnoreCase));

    /// <summary>Адрес страницы выдачи посылок на языке кассы.</summary>
    public static string HandoverUrl(string adminWebBase, string? locale) =>
        $"{adminWebBase.TrimEnd('/')}/{(string.IsNullOrEmpty(locale) ? "en" : locale.Split('-', '_')[0])}/parcels/handover";
}
