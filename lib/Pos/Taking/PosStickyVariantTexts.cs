namespace Garvora.Pos.Taking;

/// <summary>Тексты липкого варианта (русский; английский для "en"). Подстановки — {имя}.</summary>
public sealed record PosStickyVariantTexts
{
    public string Cmd { get; init; } = "";
    /// <summary>{v}</summary>
    public string CmdArmed { get; init; } = "";
    public string CmdHint { get; init; } = "";
    public string CmdArmedHint { get; init; } = "";
    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string None { get; init; } = "";
    public string Custom { get; init; } = "";
    public string CustomAdd { get; init; } = "";
    public string Apply { get; init; } = "";
    public string Cancel { get; init; } = "";

    public static string Fill(string template, string name, string value) =>
        template.Replace("{" + name + "}", value, StringComparison.Ordinal);

    public static PosStickyVariantTexts ForLocale(string? locale) =>
        locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true ? En : Ru;

    private static readonly PosStickyVariantTexts Ru = new()
    {
        Cmd = "Вариант для всех",
        CmdArmed = "Вариант: {v}",
        CmdHint = "Выбранный вариант (размер, объём) сам ставится у следующих товаров.",
        CmdArmedHint = "Нажмите, чтобы снять вариант.",
        Title = "Вариант для следующих товаров",
        Body = "Товары, у которых есть такой вариант, добавятся с ним без окна выбора.",
        None = "В меню нет общих вариантов. Введите свой.",
        Custom = "Свой вариант",
        CustomAdd = "Добавить",
        Apply = "Применить",
        Cancel = "Отмена",
    };

    private static readonly PosStickyVariantTexts En = new()
    {
        Cmd = "Variant for all",
        CmdArmed = "Variant: {v}",
        CmdHint = "The chosen variant (size, volume) is set on the next items by itself.",
        CmdArmedHint = "Tap to clear the variant.",
        Title = "Variant for the next items",
        Body = "Items that have this variant are added with it, without the options window.",
        None = "The menu has no shared variants. Type your own.",
        Custom = "Own variant",
        CustomAdd = "Add",
        Apply = "Apply",
        Cancel = "Cancel",
    };
}

/// <summary>Признаки команды липкого варианта.</summary>
public static class PosStickyVariantCommands
{
    public static class Facts
    {
        /// <summary>Признак «выбрано вариантов: n» ("sticky.count.n"), по нему зона команд может показать число.</summary>
        public static string Count(int n) => "sticky.count." + Math.Max(0, n).ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}

/// <summary>Маркировка строк: маркированный товар продаётся отдельной строкой по одной штуке.</summary>
public static class PosMarking
{
    /// <summary>Строке можно поставить код маркировки: ещё без кода, штучная (1 шт.), не весовая, не отправлена.</summary>
    public static bool Markable(Garvora.Orders.Taking.TicketLine line) =>
        !line.IsMarked && !line.SoldByWeight && !line.IsCompanion && !line.HasSent && line.Quantity == 1;

    /// <summary>
    /// Строка, из-за которой маркированную строку <paramref name="lineId"/> нельзя оставить как есть: другая строка
    /// того же товара без кода (её бы слили с маркированной); null — таких нет.
    /// </summary>
    public static string? BlockedBy(IReadOnlyList<Garvora.Orders.Taking.TicketLine> lines, string lineId) =>
        lines.FirstOrDefault(l => l.LineId == lineId) is { } line
            ? lines.FirstOrDefault(l => l.LineId != lineId && l.ItemId == line.ItemId && !l.IsMarked)?.LineId
            : null;
}
