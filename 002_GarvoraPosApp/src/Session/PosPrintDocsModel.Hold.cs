namespace Garvora.Pos.App.Session;

public sealed partial class PosPrintDocsModel
{
    /// <summary>
    /// Документ печати, который открывает долгое нажатие на команду: пречек, чек, кухонный бегунок; у других команд
    /// документа нет (null).
    /// </summary>
    public static string? KindOfCommand(string commandId) => commandId switch
    {
        "precheck" or "precheckLang" => "pos.precheck",
        "printReceipt" or "lastReceipt" => "pos.receipt",
        "sendKitchen" or "kitchenReprint" => "kitchen.ticket",
        _ => null,
    };

    /// <summary>Долгое нажатие на команду печати открывает её документ (настройка этой кассы).</summary>
    public bool LongPressEnabled
    {
        get => PosPrintDocsModels.LongPressEnabled(_session);
        set => _session.Prefs.PrintDocsLongPress = value;
    }
}

public static partial class PosPrintDocsModels
{
    public static bool LongPressEnabled(PosSession session) => session.Prefs.PrintDocsLongPress;
}
