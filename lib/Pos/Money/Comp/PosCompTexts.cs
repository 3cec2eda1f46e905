namespace Garvora.Pos.Money.Comp;

/// <summary>Тексты угощения (comp) и питания персонала на строке — итоги правки строки (русский; английский для
/// "en"). Подстановки — {имя}. Тексты листа питания персонала (нормы и т. п.) добавит его часть.</summary>
public sealed partial record PosCompTexts
{
    public string Comp { get; init; } = "";
    public string StaffMeal { get; init; } = "";
    public string CompDone { get; init; } = "";
    public string CompRemoved { get; init; } = "";
    public string CompPickLine { get; init; } = "";
    public string CompGone { get; init; } = "";
    public string NeedsNetwork { get; init; } = "";
    public string UnsentFirst { get; init; } = "";
    public string BlockedDelivery { get; init; } = "";
    public string BlockedPaid { get; init; } = "";
    public string SaveError { get; init; } = "";

    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    public static PosCompTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosCompTexts Ru = new()
    {
        Comp = "Угостить",
        StaffMeal = "Питание персонала",
        CompDone = "Строка за счёт заведения",
        CompRemoved = "Угощение снято",
        CompPickLine = "Выберите строку в чеке",
        CompGone = "Этой строки уже нет в чеке",
        NeedsNetwork = "Нужна сеть: строка уже в облаке",
        UnsentFirst = "Сначала отправьте строку",
        BlockedDelivery = "Заказ уже выдан — менять нельзя",
        BlockedPaid = "Заказ оплачен — менять нельзя",
        SaveError = "Не сохранилось",
    };

    private static readonly PosCompTexts En = new()
    {
        Comp = "On the house",
        StaffMeal = "Staff meal",
        CompDone = "The line is on the house",
        CompRemoved = "On-the-house removed",
        CompPickLine = "Pick a line on the ticket",
        CompGone = "That line is no longer on the ticket",
        NeedsNetwork = "Needs the network: the line is already in the cloud",
        UnsentFirst = "Send the line first",
        BlockedDelivery = "The order was handed over — it cannot change",
        BlockedPaid = "The order is paid — it cannot change",
        SaveError = "Not saved",
    };
}
