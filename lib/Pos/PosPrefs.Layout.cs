using Garvora.Pos.Catalog;

namespace Garvora.Pos;

/// <summary>Вид экрана заказа на этой кассе: выбор кассы поверх вида точки.</summary>
public sealed partial class PosPrefs
{
    /// <summary>Меню плитками или списком: заданное на кассе, иначе как на точке.</summary>
    public PosLayout Layout => CatalogViewChoice.Value;

    /// <summary>Переход по категориям: заданный на кассе, иначе как на точке.</summary>
    public PosCategoryNavMode CategoryNav => CategoryNavChoiceResolved.Value;

    /// <summary>Геометрия экрана заказа: масштаб и сторона чека, заданные на кассе, поверх геометрии точки.</summary>
    public PosTakingGeometry TakingGeometry(PosTakingGeometry site) => site with
    {
        UiScale = UiScaleChoice ?? site.UiScale,
        TicketSide = TicketSideChoice ?? site.TicketSide,
    };
}
