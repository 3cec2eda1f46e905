namespace Garvora.Core.Orders;

/// <summary>Кому и как отдать заказ: кто заберёт, его телефон, к какому времени, куда и пометка.</summary>
public sealed record OrderHandoff(string? Name, string? Phone, string? At, string? Address, string? Note)
{
    /// <summary>Строки для экрана и печати: заданные поля с подписями, по порядку; ничего не задано — пусто.</summary>
    public static IReadOnlyList<string> PrintLines(OrderHandoff? h, HandoffLabels labels)
    {
        if (h is null) return [];
        var lines = new List<string>();
        void Add(string label, string? value)
        {
            if (!string.IsNullOrWhiteSpace(value)) lines.Add(label + ": " + value.Trim());
        }
        Add(labels.Name, h.Name);
        Add(labels.Phone, h.Phone);
        Add(labels.At, h.At);
        Add(labels.Address, h.Address);
        Add(labels.Note, h.Note);
        return lines;
    }
}

/// <summary>Подписи полей выдачи по языку (ru, иначе en).</summary>
public sealed record HandoffLabels(string Name, string Phone, string At, string Address, string Note)
{
    public static HandoffLabels ForLanguage(string? language) =>
        (language ?? "").StartsWith("ru", StringComparison.OrdinalIgnoreCase)
            ? new("Получатель", "Телефон", "Ко времени", "Адрес", "Пометка")
            : new("Recipient", "Phone", "By", "Address", "Note");
}
