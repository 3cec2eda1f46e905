using Garvora.Pos.Catalog;

namespace Garvora.Pos;

/// <summary>Вид экрана кассы (меню устройства): каждое значение задано на кассе или берётся с точки.</summary>
public sealed partial class PosPrefs
{
    /// <summary>Вид точки (из её настроек; пока их нет — вид по умолчанию).</summary>
    public PosViewSite ViewSite { get; set; } = new();

    /// <summary>Вид меню, заданный на этой кассе (null — как на точке).</summary>
    public PosLayout? LayoutChoice
    {
        get => ReadEnum<PosLayout>("layout");
        set => Write(false, "layout", value?.ToString());
    }

    public PosChoice<PosLayout> CatalogViewChoice => new(ViewSite.Layout, LayoutChoice);

    /// <summary>Режим работы, заданный на этой кассе (null — как на точке).</summary>
    public PosServiceMode? ServiceModeChoice
    {
        get => ReadEnum<PosServiceMode>("serviceMode");
        set => Write(false, "serviceMode", value?.ToString());
    }

    public PosChoice<PosServiceMode> ServiceModeResolved => new(ViewSite.ServiceMode, ServiceModeChoice);

    /// <summary>Переход по категориям, заданный на этой кассе (null — как на точке).</summary>
    public PosCategoryNavMode? CategoryNavChoice
    {
        get => ReadEnum<PosCategoryNavMode>("categoryNav");
        set => Write(false, "categoryNav", value?.ToString());
    }

    public PosChoice<PosCategoryNavMode> CategoryNavChoiceResolved => new(ViewSite.CategoryNav, CategoryNavChoice);

    /// <summary>Масштаб, заданный на этой кассе (null — как на точке).</summary>
    public PosUiScale? UiScaleChoice
    {
        get => ReadEnum<PosUiScale>("uiScale");
        set => Write(false, "uiScale", value?.ToString());
    }

    public PosChoice<PosUiScale> UiScaleChoiceResolved => new(ViewSite.UiScale, UiScaleChoice);

    /// <summary>Сторона чека, заданная на этой кассе (null — как на точке).</summary>
    public PosTicketSide? TicketSideChoice
    {
        get => ReadEnum<PosTicketSide>("ticketSide");
        set => Write(false, "ticketSide", value?.ToString());
    }

    public PosChoice<PosTicketSide> TicketSideChoiceResolved => new(ViewSite.TicketSide, TicketSideChoice);

    private T? ReadEnum<T>(string key) where T : struct, Enum =>
        Enum.TryParse<T>(Read<string>(false, key), out var v) ? v : null;
}

/// <summary>Вид, который задаёт точка.</summary>
public sealed record PosViewSite
{
    public PosLayout Layout { get; init; } = PosLayout.Tiles;
    public PosServiceMode ServiceMode { get; init; } = PosServiceMode.Counter;
    public PosCategoryNavMode CategoryNav { get; init; } = PosCategoryNavMode.Strip;
    public PosUiScale UiScale { get; init; } = PosUiScale.Md;
    public PosTicketSide TicketSide { get; init; } = PosTicketSide.Right;
}
