/*
 * Builds combo lines and keeps them in the ticket. Each combo line is priced at the combo price
 * plus the add-on of every chosen slot item. Its chosen items follow it as companion lines with
 * ids of the form "comboLineId:slotId", and no price is set on them. AddComboLine,
 * SetComboSelections and ApplyComboSuggestion all price the line through ComboLine and then place
 * the output of Companions straight after it. IsCompanionOf finds those companions again by their
 * id prefix, so a re-pick or removal takes them out together with the combo line.
 */
using Garvora.Core.Money;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>
/// Комбо: строка комбо по цене комбо с надбавками выбранных пунктов; выбранные пункты идут за ней строками-спутниками
/// (для кухни, без цены).
/// </summary>
public sealed partial class PosOrderController
{
    /// <summary>Нажали на комбо: экран должен спросить пункты слотов.</summary>
    public event Action<CdnMenuItem>? ComboAddRequested;

    /// <summary>Почему пункт нельзя выбрать в комбо (нет в меню, в стопе); null — можно.</summary>
    public Task<Func<string, PosComboBlock?>> ComboBlocksAsync(CancellationToken ct = default)
    {
        // The menu is read once, so the returned function checks against this snapshot even if the
        // menu is replaced later.
        var menu = _menu;
        Func<string, PosComboBlock?> blocked = id => menu?.Item(id) is not { } item ? PosComboBlock.Missing
            : item.Stoplist ? PosComboBlock.Unavailable
            : null;
        return Task.FromResult(blocked);
    }

    /// <summary>Строка комбо с выбором слотов (слот → товар).</summary>
    public void AddComboLine(CdnMenuItem combo, IReadOnlyDictionary<string, string> selections, int quantity = 1)
    {
        // Ignored while the ticket is not active or for a quantity below one.
        if (!Taking.Value.Active || quantity < 1) return;
        var lineId = NewLineId();
        var line = ComboLine(combo, selections, new TicketLine
        {
            LineId = lineId,
            ItemId = combo.Id,
            Name = combo.Name,
            Quantity = quantity,
            GuestNo = Taking.Value.ActiveGuestNo > 0 ? Taking.Value.ActiveGuestNo : null,
        });
        // The companions go directly after their combo line, and any line being edited is dropped.
        Set(t => t with { Lines = [.. t.Lines, line, .. Companions(line)], Editing = null, EditingPreset = null });
    }

    /// <summary>Меняет выбор новой строки комбо; false — строки нет или она уже отправлена.</summary>
    public bool SetComboSelections(string lineId, IReadOnlyDictionary<string, string> selections)
    {
        var t = Taking.Value;
        // Only unsent lines in Lines are searched, so a sent combo line gives false. A combo that
        // is gone from the menu also gives false.
        if (t.Lines.FirstOrDefault(l => l.LineId == lineId && !l.IsCompanion) is not { } line || MenuItem(line.ItemId) is not { } combo)
            return false;
        // The new price and selections are built from the existing line, so its id, quantity and
        // guest stay the same.
        var changed = ComboLine(combo, selections, line);
        Set(x =>
        {
            var lines = new List<TicketLine>();
            // Old companions are dropped by prefix, and the new ones are inserted where the combo
            // line stands. If the line vanished before Set ran, its companions are still dropped,
            // but nothing is added.
            foreach (var l in x.Lines.Where(l => !IsCompanionOf(l, lineId)))
            {
                if (l.LineId != lineId) { lines.Add(l); continue; }
                lines.Add(changed);
                lines.AddRange(Companions(changed));
            }
            return x with { Lines = lines };
        });
        return true;
    }

    /// <summary>Собирает строки предложения в одну строку комбо.</summary>
    public void ApplyComboSuggestion(string signature)
    {
        var t = Taking.Value;
        // The suggestion is recomputed from the current ticket, so a signature the screen showed
        // earlier is ignored once the lines have changed.
        if (PosComboSuggest.ForTicket(t) is not { } s || s.Signature != signature || MenuItem(s.ComboId) is not { } combo) return;
        // These are the ticket lines the suggestion matched to slots; they are replaced by the one
        // combo line.
        var gone = s.LineBySlot.Values.ToHashSet(StringComparer.Ordinal);
        // A suggested combo always has quantity 1 and no guest number.
        var line = ComboLine(combo, s.ItemBySlot, new TicketLine { LineId = NewLineId(), ItemId = combo.Id, Name = combo.Name, Quantity = 1 });
        Set(x => x with { Lines = [.. x.Lines.Where(l => !gone.Contains(l.LineId)), line, .. Companions(line)] });
    }

    /// <summary>
    /// The set is copied rather than changed in place, so the previous state value is left as it
    /// was.
    /// </summary>
    public void DismissComboSuggestion(string signature) =>
        Set(t => t with { DismissedCombos = new HashSet<string>(t.DismissedCombos) { signature } });

    private TicketLine ComboLine(CdnMenuItem combo, IReadOnlyDictionary<string, string> selections, TicketLine line)
    {
        // Only slots with a non-empty pick count, and picks for unknown slot ids are ignored. The
        // item name falls back to the item id when the menu lacks it.
        var picked = PosComboSuggest.SlotsOf(combo.ComboSlots)
            .Where(s => selections.TryGetValue(s.Id, out var item) && !string.IsNullOrEmpty(item))
            .Select(s => new OrderComboSelection(s.Id, selections[s.Id], MenuItem(selections[s.Id])?.Name ?? selections[s.Id],
                PosComboSuggest.ChoiceDelta(s, selections[s.Id])))
            .ToList();
        // For example, a combo at 10.00 with add-ons of 1.50 and 0.50 gets 12.00, passed through
        // MoneyMath.Round.
        return line with
        {
            ItemPrice = MoneyMath.Round(combo.Price + picked.Sum(p => p.Delta)),
            ComboSelections = picked,
            OptionNames = picked.Select(p => p.Name).ToList(),
        };
    }

    /// <summary>
    /// A pick in slot "drink" of line "L7" becomes line "L7:drink". It takes the combo's quantity,
    /// guest and course.
    /// </summary>
    private static IEnumerable<TicketLine> Companions(TicketLine combo) =>
        combo.ComboSelections.Select(p => new TicketLine
        {
            LineId = combo.LineId + ":" + p.Slot,
            ItemId = p.ItemId,
            Name = p.Name,
            Quantity = combo.Quantity,
            GuestNo = combo.GuestNo,
            Course = combo.Course,
            IsCompanion = true,
        });

    /// <summary>
    /// The colon keeps prefixes apart: "L12:drink" does not start with "L1:", so it is not taken
    /// for a companion of "L1".
    /// </summary>
    public static bool IsCompanionOf(TicketLine l, string comboLineId) =>
        l.IsCompanion && l.LineId.StartsWith(comboLineId + ":", StringComparison.Ordinal);
}
