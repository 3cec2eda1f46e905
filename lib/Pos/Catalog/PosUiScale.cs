namespace Garvora.Pos.Catalog;

/// <summary>Масштаб экрана кассы: обычный или крупнее.</summary>
public enum PosUiScale
{
    Md,
    Lg,
}

/// <summary>С какой стороны экрана стоит чек.</summary>
public enum PosTicketSide
{
    Right,
    Left,
}
