using Garvora.Pos.Service.LabelPrint;

namespace Garvora.Pos.Catalog;

/// <summary>Как товар называется в списках кассы.</summary>
public static class PosItemFacts
{
    /// <summary>Имя товара с его кодом на кассе, если он есть ("Хлеб · 102").</summary>
    public static string DisplayLabel(LabelProduct p) => string.IsNullOrWhiteSpace(p.PosCode) ? p.Name : p.Name + " · " + p.PosCode;
}
