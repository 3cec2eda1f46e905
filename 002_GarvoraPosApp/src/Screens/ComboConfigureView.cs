/*
 * Shows a modal dialog for configuring a combo and returns the chosen menu item for each slot, or
 * null if the dialog is cancelled. Each slot becomes a card with a row of chips, and every chip
 * tap writes to the shared draft dictionary. The tap then calls refresh, which rebuilds the whole
 * body from that draft and updates the dialog's primary button. The draft is seeded from the
 * previous selection and the block rules before the first render. It is handed back only when the
 * dialog is confirmed and no slot is still missing.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Pos.App.Ui;
using Garvora.Pos.OrderKitchen;
using Garvora.Pos.Taking;
using Garvora.UI.Controls;

namespace Garvora.Pos.App.Screens;

/// <summary>
/// Карточка комбо: выбор пункта в каждом слоте — тап. Выбор копится в черновике, отмена его не
/// сохраняет, подтверждение фиксирует весь комплект разом.
/// </summary>
internal static class ComboConfigureView
{
    /// <summary>Диалог выбора. Результат: словарь «слот → пункт меню» или null при отмене.
    /// blocked — причина, по которой пункт нельзя выбрать, или null;
    /// nameOf — имя по id (страховка выбора, который уже не виден в меню).</summary>
    public static async Task<IReadOnlyDictionary<string, string>?> ShowAsync(Control anchor,
        CdnMenuItem combo, IReadOnlyList<OrderComboSelection>? previous,
        Func<string, PosComboBlock?> blocked, Func<string, string> nameOf,
        string currency, PosKitchenTexts t, bool adding = false)
    {
        var slots = PosComboSuggest.SlotsOf(combo.ComboSlots);
        // Черновик с первого рендера: переоткрытие начинается с прошлого набора.
        var draft = new Dictionary<string, string>(PosComboConfigure.Defaults(slots, previous, blocked), StringComparer.Ordinal);
        var edit = previous is not null && !adding; // даже пустой previous — правка, не первый набор
        // The dialog keeps this one ContentControl for its whole life, and refresh swaps only its
        // Content, so no new dialog content has to be assigned.
        var body = new ContentControl { IsTabStop = false, Focusable = false };
        // Stays null during the first refresh call, which is why refresh checks it before touching
        // the primary button.
        GarvoraDialog? dialog = null;

        // Nothing is patched in place: the whole list is rebuilt from the draft, so selection
        // marks, warnings and price always match the current draft.
        void refresh()
        {
            var col = Ux.Column(14, Array.Empty<Control>());
            foreach (var s in slots)
            {
                var slot = s.Id;
                var required = PosComboSuggest.SlotRequired(s);
                var title = string.IsNullOrWhiteSpace(s.Name) ? t.ComboTitle : s.Name;
                var hint = Ux.Muted(" · " + (required ? t.ComboRequired : t.ComboOptional));
                hint.VerticalAlignment = VerticalAlignment.Bottom;
                var head = new WrapPanel
                {
                    Children =
                    {
                        Ux.Section(title),
                        hint,
                    },
                };
                var row = new WrapPanel();
                // If the slot has no key in the draft, current stays null, and that marks the
                // "none" chip as selected.
                draft.TryGetValue(slot, out var current);
                // Only optional slots can be cleared, and clearing removes the key instead of
                // storing an empty value.
                if (!required)
                    row.Children.Add(Ux.Chip(t.ComboNone, string.IsNullOrEmpty(current),
                        Ux.Id("pos-combo-none-" + slot), () => { draft.Remove(slot); refresh(); }));
                // A null Choices list counts as empty, and choices with no ItemId are never
                // offered.
                var offered = (s.Choices ?? new()).Where(c => !string.IsNullOrEmpty(c.ItemId)).ToList();
                var notes = new List<string>();
                foreach (var c in offered)
                {
                    var itemId = c.ItemId;
                    var why = blocked(itemId);
                    // A delta of −50 adds "  −" and the price of 50 to the name, while a delta of
                    // 0 shows the name alone.
                    var delta = PosComboSuggest.ChoiceDelta(s, itemId);
                    var chip = Ux.Chip(nameOf(itemId)
                        + (delta != 0 ? "  " + (delta > 0 ? "+" : "−") + Ux.Price(Math.Abs(delta), currency) : ""), current == itemId,
                        Ux.Id("pos-combo-choice-" + slot + "-" + itemId),
                        () => { draft[slot] = itemId; refresh(); });
                    // A blocked choice stays visible but disabled, and its reason appears in the
                    // tooltip, in the help text and as a note under the row.
                    if (why is { } w)
                    {
                        var text = BlockText(t, w);
                        chip.IsEnabled = false;
                        ToolTip.SetTip(chip, text);
                        ToolTip.SetShowOnDisabled(chip, true);
                        AutomationProperties.SetHelpText(chip, text);
                        notes.Add(nameOf(itemId) + " — " + text);
                    }
                    row.Children.Add(chip);
                }
                var stack = Ux.Column(4, head, row);
                // This covers slots with no usable choice, including an empty list, and applies
                // whether the slot is optional or required; the missing warning is checked only
                // otherwise.
                if (!offered.Any(c => blocked(c.ItemId) is null))
                    stack.Children.Add(Ux.Group("pos-combo-slot-empty-" + slot,
                        ScreenTone.Error(t.ComboSlotEmpty, "Garvora.Text.Caption"), t.ComboSlotEmpty));
                else if (required && (string.IsNullOrEmpty(current) || blocked(current) is not null))
                    // Обязательный слот без пункта или с заблокированным пунктом: экран говорит,
                    // чего не хватает, а не только гасит подтверждение.
                    stack.Children.Add(Ux.Group("pos-combo-slot-missing-" + slot,
                        ScreenTone.Toned(t.ComboMissing, "Pos.WarningText", "Garvora.Text.Caption"), t.ComboMissing));
                foreach (var n in notes) stack.Children.Add(Ux.Muted(n));
                // Карточка слота — UserControl вокруг стека; тест находит её по AutomationId.
                var slotCell = new UserControl { Content = stack, IsTabStop = false, Focusable = false };
                AutomationProperties.SetAutomationId(slotCell, Ux.Id("pos-combo-slot-" + slot));
                AutomationProperties.SetName(slotCell, title);
                col.Children.Add(slotCell);
            }
            // MaxHeight 560 keeps tall combos scrollable inside the dialog.
            body.Content = new ScrollViewer { Content = col, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 560 };
            // Primary живёт в диалоге, а не в кнопке внутри карточки: он должен быть виден независимо
            // от того, сколько слотов и пунктов прокручено.
            if (dialog is not null)
            {
                dialog.PrimaryText = confirmText();
                dialog.IsPrimaryEnabled = complete();
            }
        }

        string confirmText()
        {
            // The shown total is the combo's base price plus the surcharge that
            // PosComboConfigure.DraftSurcharge computes from the current draft.
            var surcharge = PosComboConfigure.DraftSurcharge(slots, draft);
            return (edit ? t.ComboSave : t.ComboAdd) + " · " + Ux.Price(combo.Price + surcharge, currency);
        }

        // The combo is complete when PosComboConfigure.Missing returns an empty list for the
        // current draft.
        bool complete() => PosComboConfigure.Missing(slots, draft, blocked).Count == 0;

        // Fills the body before the dialog exists, and the initializer below computes its own
        // primary text and state.
        refresh();
        dialog = new GarvoraDialog
        {
            Title = "🍔 " + combo.Name,
            Content = body,
            PrimaryText = confirmText(),
            SecondaryText = t.Cancel,
            IsPrimaryEnabled = complete(),
            PrimaryTestId = Ux.Id("pos-combo-confirm"),
            SecondaryTestId = Ux.Id("pos-combo-cancel"),
        };
        // complete() is checked again after the dialog closes, so a confirmation that is no longer
        // complete still returns null; the returned dictionary is the live draft itself.
        return await GarvoraDialogs.ShowAsync(anchor, dialog.TestId("pos-combo-sheet")) && complete()
            ? draft : null;
    }

    /// <summary>
    /// Any block value not listed here gets the marking text.
    /// </summary>
    public static string BlockText(PosKitchenTexts t, PosComboBlock b) => b switch
    {
        PosComboBlock.Missing => t.BlockMissing,
        PosComboBlock.Unavailable => t.BlockUnavailable,
        PosComboBlock.RuAlcohol => t.BlockRuAlcohol,
        _ => t.BlockRuMarking,
    };
}
