namespace Garvora.Pos.Catalog;

/// <summary>Меню, из которого продаёт касса: меню точки и язык его названий.</summary>
public sealed record PosMenuCatalog(string MenuId, string Language)
{
    /// <summary>Меню с прайс-листом: id меню для базовых цен, "id@прайс-лист" — для прайс-листа.</summary>
    public string Id(string? priceList) => string.IsNullOrWhiteSpace(priceList) ? MenuId : MenuId + "@" + priceList.Trim();
}
