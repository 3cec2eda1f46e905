namespace Garvora.Pos.App.Design.Library;

public sealed partial class PosDesignButtonWizard
{
    /// <summary>
    /// Последний шаг мастера: новая кнопка — вид и цель, подпись и значок, место; правка или
    /// кнопка для уже выбранной ячейки панели — без шага места.
    /// </summary>
    private int Last => _d.Editing || _padSlot is not null ? 2 : 3;
}
