using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Taking;

/// <summary>Что выбрано в слоте комбо строки.</summary>
public sealed record OrderComboSelection(string Slot, string ItemId, string Name, double Delta);

/// <summary>Предложение собрать строки чека в комбо: какое комбо, какие строки (по слотам), сколько гость сэкономит.</summary>
public sealed record PosComboSuggestion(string ComboId, string Name, IReadOnlyDictionary<string, string> LineBySlot,
    IReadOnlyDictionary<string, string> ItemBySlot, double Savings, string Signature);

/// <summary>Слоты комбо и подсказка собрать комбо из строк чека.</summary>
public static class PosComboSuggest
{
    /// <summary>Слоты, из которых есть что выбрать.</summary>
    public static IReadOnlyList<CdnComboSlot> SlotsOf(IReadOnlyList<CdnComboSlot> slots) =>
        slots.Where(s => s.Id.Length > 0).ToList();

    public static bool SlotRequired(CdnComboSlot s) => s.Required;

    public static double ChoiceDelta(CdnComboSlot s, string itemId) =>
        s.Choices?.FirstOrDefault(c => c.ItemId == itemId)?.Delta ?? 0;

    /// <summary>
    /// Первое комбо меню, все обязательные слоты которого закрываются отдельными новыми строками чека (по одной
    /// штуке, без опций и скидок) дешевле, чем эти строки стоят порознь; отклонённые предложения не повторяются.
    /// </summary>
    public static PosComboSuggestion? ForTicket(TakingUi ui)
    {
        var free = ui.Lines.Where(l => !l.IsCompanion && !l.SoldByWeight && l.Quantity == 1 && l.OptionNames.Count == 0
            && l.LineDiscount is null && l.ComboSelections.Count == 0).ToList();
        foreach (var combo in ui.Categories.SelectMany(c => c.Items).Where(i => i.ComboSlots.Count > 0).DistinctBy(i => i.Id))
        {
            var used = new HashSet<string>(StringComparer.Ordinal);
            var lineBySlot = new Dictionary<string, string>(StringComparer.Ordinal);
            var itemBySlot = new Dictionary<string, string>(StringComparer.Ordinal);
            double separate = 0, together = combo.Price;
            foreach (var slot in SlotsOf(combo.ComboSlots))
            {
                var line = free.FirstOrDefault(l => !used.Contains(l.LineId) && slot.Choices?.Any(c => c.ItemId == l.ItemId) == true);
                if (line is null)
                {
                    if (slot.Required) { lineBySlot.Clear(); break; }
                    continue;
                }
                used.Add(line.LineId);
                lineBySlot[slot.Id] = line.LineId;
                itemBySlot[slot.Id] = line.ItemId;
                separate += line.LineTotal;
                together += ChoiceDelta(slot, line.ItemId);
            }
            if (lineBySlot.Count == 0 || together >= separate) continue;
            var signature = combo.Id + ":" + string.Join(",", lineBySlot.Values.Order(StringComparer.Ordinal));
            if (ui.DismissedCombos.Contains(signature)) continue;
            return new PosComboSuggestion(combo.Id, combo.Name, lineBySlot, itemBySlot, Math.Round(separate - together, 2), signature);
        }
        return null;
    }

    /// <summary>Названия строк, которые уйдут в комбо.</summary>
    public static string ItemsLabel(PosComboSuggestion s, IReadOnlyList<TicketLine> lines) =>
        string.Join(", ", s.LineBySlot.Values.Select(id => lines.FirstOrDefault(l => l.LineId == id)?.Name).OfType<string>());
}

/// <summary>Выбор комбо: начальный выбор, надбавка, чего не хватает, какую строку править.</summary>
public static class PosComboConfigure
{
    /// <summary>Прошлый выбор, если пункт ещё можно выбрать; иначе в обязательном слоте с одним доступным пунктом — он.</summary>
    public static IReadOnlyDictionary<string, string> Defaults(IReadOnlyList<CdnComboSlot> slots,
        IReadOnlyList<OrderComboSelection>? previous, Func<string, OrderKitchen.PosComboBlock?> blocked)
    {
        var draft = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var s in slots)
        {
            if (previous?.FirstOrDefault(p => p.Slot == s.Id) is { } p && blocked(p.ItemId) is null
                && s.Choices?.Any(c => c.ItemId == p.ItemId) == true)
            {
                draft[s.Id] = p.ItemId;
                continue;
            }
            var open = (s.Choices ?? []).Where(c => c.ItemId.Length > 0 && blocked(c.ItemId) is null).ToList();
            if (s.Required && open.Count == 1) draft[s.Id] = open[0].ItemId;
        }
        return draft;
    }

    public static double DraftSurcharge(IReadOnlyList<CdnComboSlot> slots, IReadOnlyDictionary<string, string> draft) =>
        slots.Sum(s => draft.TryGetValue(s.Id, out var item) ? PosComboSuggest.ChoiceDelta(s, item) : 0);

    /// <summary>Обязательные слоты без пункта или с пунктом, который нельзя выбрать.</summary>
    public static IReadOnlyList<string> Missing(IReadOnlyList<CdnComboSlot> slots, IReadOnlyDictionary<string, string> draft,
        Func<string, OrderKitchen.PosComboBlock?> blocked) =>
        slots.Where(s => s.Required && (!draft.TryGetValue(s.Id, out var item) || string.IsNullOrEmpty(item) || blocked(item) is not null))
            .Select(s => s.Id).ToList();

    /// <summary>Строка комбо для правки: выбранная, а без выбора — последняя строка-комбо.</summary>
    public static TicketLine? TargetLine(TakingUi ui, string? selectedId, Func<string, CdnMenuItem?> menuItem)
    {
        bool IsCombo(TicketLine l) => !l.IsCompanion && menuItem(l.ItemId) is { ComboSlots.Count: > 0 };
        return ui.Lines.FirstOrDefault(l => l.LineId == selectedId && IsCombo(l)) ?? ui.Lines.LastOrDefault(IsCombo);
    }

    /// <summary>Править можно только новую строку.</summary>
    public static bool Editable(TakingUi ui, TicketLine line) => ui.Lines.Any(l => l.LineId == line.LineId);
}
