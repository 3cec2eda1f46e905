using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Service.Keypad;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Rules the ticket leans on, without the stand-in.</summary>
public sealed class TakingRulesTests
{
    private static readonly CdnModifierGroup Toppings = new()
    {
        Id = "top", Name = "Toppings", Min = 1, Max = 2, Free = 1, Prefixes = ["extra", "no"],
        Options =
        [
            new CdnModifierOption { Id = "cheese", Name = "Сыр", Price = 50 },
            new CdnModifierOption { Id = "bacon", Name = "Бекон", Price = 80 },
            new CdnModifierOption { Id = "onion", Name = "Лук", Price = 20 },
        ],
    };

    [Fact]
    public void ModifierPricesCountFreeOptionsPrefixesAndBounds()
    {
        var none = new Dictionary<string, string>();
        // The first pick is free; bacon doubled with "extra" costs 160.
        var picked = new Dictionary<string, IReadOnlyList<string>> { ["top"] = ["cheese", "bacon"] };
        Assert.Equal(160, ModifierGroups.Price([Toppings], picked, new Dictionary<string, string> { ["top:bacon"] = "extra" }));
        // A "no" pick neither costs nor counts: with onion marked "no" a third pick still fits under the ceiling.
        var prefixes = new Dictionary<string, string> { ["top:onion"] = "no" };
        var three = ModifierGroups.Toggle(Toppings, ["onion", "cheese"], "bacon", prefixes);
        Assert.Equal(["onion", "cheese", "bacon"], three);
        // Full (two counted picks): one more is not taken.
        Assert.Same(three, ModifierGroups.Toggle(Toppings, three, "pickles", prefixes));
        Assert.Equal(["top"], ModifierGroups.Validate([Toppings], new Dictionary<string, IReadOnlyList<string>>(), none));
        Assert.Empty(ModifierGroups.Validate([Toppings], picked, none));
    }

    [Fact]
    public void LineNoteKeepsPresetMarksApartFromFreeText()
    {
        string[] presets = ["Без лука", "Острое"];
        var draft = LineNoteDraft.Parse("Острое, подать позже", presets).Toggle("Без лука");
        Assert.Equal("Без лука, Острое, подать позже", draft.Compose(presets));
        Assert.Equal(draft.Compose(presets), LineNoteDraft.Parse(draft.Compose(presets), presets).Compose(presets));
    }

    [Fact]
    public void KeypadMacroFiresOnlyWhenTypedFasterThanAPerson()
    {
        var f5 = new KeypadTrigger(new KeypadStroke("F5", false, false, false, false), null);
        var bindings = PosKeypad.Put(
            PosKeypad.Put([], new KeypadBinding("a", f5, "search.focus", null)),
            new KeypadBinding("b", new KeypadTrigger(null, "#LATTE"), "discount.apply", "150"));
        var m = new PosKeypadMatcher(bindings);
        Assert.Equal("a", m.Key(new KeypadStroke("F5", false, false, false, false))?.Id);
        // A 150 % discount cannot run, so the macro is not offered at all.
        Assert.False(m.HasMacros);
        m = new PosKeypadMatcher(PosKeypad.Put(bindings, new KeypadBinding("b", new KeypadTrigger(null, "#LATTE"), "discount.apply", "15")));
        Assert.Equal("b", m.Macro("#LATTE", 12, 50)?.Id);
        Assert.Null(m.Macro("#LATTE", 180, 50));
        // Binding F5 again takes it over from the first binding.
        Assert.Equal(["b", "c"], PosKeypad.Put(bindings, new KeypadBinding("c", f5, "payment.open", null)).Select(b => b.Id));
    }
}
