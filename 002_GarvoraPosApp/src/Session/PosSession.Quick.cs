using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Garvora.Pos.Catalog;
using Garvora.Pos.Service.QuickMenu;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Session;

/// <summary>Быстрое меню точки, её меню и окно поверх главного окна.</summary>
public sealed partial class PosSession
{
    /// <summary>Вкладки быстрого меню точки чека (строки — id товаров и "qt:id" плиток); всегда хотя бы одна.</summary>
    public IReadOnlyList<IReadOnlyList<string>> QuickMenu =>
        [.. PosQuickTileSave.Tabs(Controller.Taking.Value.View.QuickMenuTabs).Select(t => (IReadOnlyList<string>)t.Rows)];

    /// <summary>Меню точки чека (или смены) и язык его названий: язык точки, иначе язык кассы.</summary>
    public PosMenuCatalog Catalog
    {
        get
        {
            var location = Controller.Taking.Value.Location ?? CurrentLocation;
            return new PosMenuCatalog(location?.Id ?? "", location?.Language is { Length: > 0 } lang ? lang : Locale);
        }
    }

    /// <summary>Права администратора зала в эту минуту (кассир мог смениться, пока открыто окно).</summary>
    public Func<bool> HallProxy => () => CanHallAdmin;

    /// <summary>Показывает окно поверх главного окна кассы, не дожидаясь его закрытия; без окна — ничего.</summary>
    public void CDialog(GarvoraDialog dialog)
    {
        if (Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            _ = GarvoraDialogs.ShowAsync(window, dialog);
    }
}
