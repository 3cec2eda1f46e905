namespace Garvora.Pos;

public sealed partial class PosPrefs
{
    /// <summary>Долгое нажатие на команду печати открывает настройку её документа (по умолчанию да).</summary>
    public bool PrintDocsLongPress
    {
        get => !Read<bool>(false, "printDocsLongPressOff");
        set => Write(false, "printDocsLongPressOff", !value);
    }
}
