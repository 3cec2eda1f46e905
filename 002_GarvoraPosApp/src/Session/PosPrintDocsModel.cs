namespace Garvora.Pos.App.Session;

/// <summary>Раскладка листа «Печать документов»: три колонки (список, настройки, образец), две (настройки и
/// образец, список — отдельным шагом) или шаги по одному.</summary>
public enum PrintDocsLayout
{
    Trio,
    Duo,
    Steps,
}

/// <summary>Модель листа «Печать документов» (каталог документов, уровни, поля, образец, сохранение).
/// Здесь пока только выбор раскладки по ширине окна.</summary>
public sealed partial class PosPrintDocsModel
{
    /// <summary>Три колонки — от 1180, две — от 680, уже — шагами.</summary>
    public static PrintDocsLayout LayoutFor(double windowWidth) =>
        windowWidth >= 1180 ? PrintDocsLayout.Trio : windowWidth >= 680 ? PrintDocsLayout.Duo : PrintDocsLayout.Steps;
}
