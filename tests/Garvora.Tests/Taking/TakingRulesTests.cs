/*
 * Exercises the pure rule helpers the order ticket relies on: modifier pricing and picking, line
 * notes, keypad bindings and macros, co-purchase upsell, menu periods, unknown barcodes, kitchen
 * reprint and the search hint. Each test builds its inputs in memory and calls static methods or
 * small matchers directly, asserting on what they return. No screen is started. The only shared
 * state is the read-only Toppings group used by the modifier test.
 */
using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Catalog;
using Garvora.Pos.Controller;
using Garvora.Pos.Service.Keypad;
using Garvora.Pos.Service.Upsell;
using Xunit;

namespace Garvora.Tests.Taking;

/// <summary>Rules the ticket leans on, without the stand-in.</summary>
public sealed class TakingRulesTests
{
    /// <summary>
    /// Min 1 and Max 2 bound the counted picks, Free 1 makes the first counted pick cost nothing,
    /// and the prefixes are the marks a pick can carry, keyed "group:option" in the prefix maps
    /// below.
    /// </summary>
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
        // An empty prefix map, so no pick is marked.
        var none = new Dictionary<string, string>();
        // The first pick is free; bacon doubled with "extra" costs 160.
        var picked = new Dictionary<string, IReadOnlyList<string>> { ["top"] = ["cheese", "bacon"] };
        Assert.Equal(160, ModifierGroups.Price([Toppings], picked, new Dictionary<string, string> { ["top:bacon"] = "extra" }));
        // A "no" pick neither costs nor counts: with onion marked "no" a third pick still fits under the ceiling.
        var prefixes = new Dictionary<string, string> { ["top:onion"] = "no" };
        // Toggle returns a new pick list with bacon appended after the existing picks.
        var three = ModifierGroups.Toggle(Toppings, ["onion", "cheese"], "bacon", prefixes);
        Assert.Equal(["onion", "cheese", "bacon"], three);
        // Full (two counted picks): one more is not taken.
        Assert.Same(three, ModifierGroups.Toggle(Toppings, three, "pickles", prefixes));
        // A group with Min 1 and no picks is reported by its id.
        Assert.Equal(["top"], ModifierGroups.Validate([Toppings], new Dictionary<string, IReadOnlyList<string>>(), none));
        // Cheese and bacon are two picks, inside 1..2, so nothing is reported.
        Assert.Empty(ModifierGroups.Validate([Toppings], picked, none));
    }

    [Fact]
    public void LineNoteKeepsPresetMarksApartFromFreeText()
    {
        string[] presets = ["Без лука", "Острое"];
        // Parsing splits the text into the preset "Острое" and the free text "подать позже";
        // Toggle then switches "Без лука" on.
        var draft = LineNoteDraft.Parse("Острое, подать позже", presets).Toggle("Без лука");
        // Compose writes the presets in their list order, then the free text, joined by ", ".
        Assert.Equal("Без лука, Острое, подать позже", draft.Compose(presets));
        // Composing a parsed composition gives the same text, so repeated edits do not drift.
        Assert.Equal(draft.Compose(presets), LineNoteDraft.Parse(draft.Compose(presets), presets).Compose(presets));
    }

    [Fact]
    public void KeypadMacroFiresOnlyWhenTypedFasterThanAPerson()
    {
        // A trigger takes either a key stroke or, like "#LATTE" below, a typed text; this one
        // takes F5.
        var f5 = new KeypadTrigger(new KeypadStroke("F5", false, false, false, false), null);
        // Put takes a binding list and a binding and returns the new list; here it starts from an
        // empty one.
        var bindings = PosKeypad.Put(
            PosKeypad.Put([], new KeypadBinding("a", f5, "search.focus", null)),
            new KeypadBinding("b", new KeypadTrigger(null, "#LATTE"), "discount.apply", "150"));
        var m = new PosKeypadMatcher(bindings);
        // Key finds the binding whose trigger is this stroke.
        Assert.Equal("a", m.Key(new KeypadStroke("F5", false, false, false, false))?.Id);
        // A 150 % discount cannot run, so the macro is not offered at all.
        Assert.False(m.HasMacros);
        // Putting a binding with the existing id "b" replaces it, now with a 15 % discount that
        // can run.
        m = new PosKeypadMatcher(PosKeypad.Put(bindings, new KeypadBinding("b", new KeypadTrigger(null, "#LATTE"), "discount.apply", "15")));
        // Typed with 12 against 50 the macro fires; with 180 against the same 50 it does not, as
        // for text typed faster than a person could.
        Assert.Equal("b", m.Macro("#LATTE", 12, 50)?.Id);
        Assert.Null(m.Macro("#LATTE", 180, 50));
        // Binding F5 again takes it over from the first binding.
        Assert.Equal(["b", "c"], PosKeypad.Put(bindings, new KeypadBinding("c", f5, "payment.open", null)).Select(b => b.Id));
    }
    [Fact]
    public void UpsellSuggestsWhatIsBoughtTogetherAndDropsItWithItsItem()
    {
        // For latte the table lists three items with scores; "gone" has the highest score.
        var table = CopurchaseClient.Parse("""{"pairs": {"latte": [{"itemId": "candy", "score": 0.1}, {"itemId": "croissant", "score": 0.4}, {"itemId": "gone", "score": 0.9}]}}""");
        var ui = new TakingUi
        {
            Categories =
            [
                new CdnCategory
                {
                    Id = "c", Name = "C",
                    Items =
                    [
                        new CdnMenuItem { Id = "latte", Name = "Латте", Price = 220 },
                        new CdnMenuItem { Id = "croissant", Name = "Круассан", Price = 180 },
                        new CdnMenuItem { Id = "candy", Name = "Конфеты", Price = 900, Stoplist = true },
                    ],
                },
            ],
        };
        // A snapshot of the empty ticket is the baseline JustAdded compares against.
        var seen = PosUpsell.Snapshot([]);
        ui = ui with { Lines = [new TicketLine { ItemId = "latte", Name = "Латте", Quantity = 1 }] };
        // Against the empty baseline, the one new line's item is the one just added.
        Assert.Equal("latte", PosUpsell.JustAdded(seen, ui.Lines));
        // Highest share first; an item off the menu or on the stop list is not offered.
        var offer = PosUpsell.ForAdded(ui, "latte", table, null);
        // Only the croissant is left: candy is on the stop list and "gone" is not on the menu. Its
        // price comes from the menu item.
        Assert.Equal([new UpsellSuggestion("croissant", "Круассан", 180)], offer);
        // The anchor ties the offer to the latte it was made for.
        var anchor = new UpsellAnchor("latte", null);
        // With no co-purchase table there is nothing to suggest.
        Assert.Empty(PosUpsell.ForAdded(ui, "latte", null, null));
        // Once the croissant is on the ticket it is no longer offered; once the latte goes, nothing is.
        Assert.Single(PosUpsell.Reconcile(offer, anchor, ui.Lines).Suggestions);
        Assert.Empty(PosUpsell.Reconcile(offer, anchor, [new TicketLine { ItemId = "croissant", Quantity = 1 }, ui.Lines[0]]).Suggestions);
        // An empty ticket clears the anchor itself.
        Assert.Null(PosUpsell.Reconcile(offer, anchor, []).Anchor);
        // The location's appearance may fold the suggestions into a button under the ticket's submit keys.
        Assert.True(Garvora.Pos.Taking.PosTicketWeb.UpsellFolded("""{"upsellFold": "submit", "ticketHeader": "monitor"}""", true));
        // The same fold setting with false as the second argument does not fold.
        Assert.False(Garvora.Pos.Taking.PosTicketWeb.UpsellFolded("""{"upsellFold": "submit"}""", false));
        Assert.False(Garvora.Pos.Taking.PosTicketWeb.HeaderToggle(Garvora.Pos.Taking.PosTicketWeb.HeaderMode("""{"ticketHeader": "monitor"}""")));
    }
    [Fact]
    public void MenuPeriodSwitchHoldsUntilTheNextScheduledStart()
    {
        // The periods are listed out of start order; which one runs is decided by start time, not
        // by position.
        var file = PosMenuPeriod.Parse("""{"periods": [{"id": "lunch", "label": "Обед", "start": "12:00"}, {"id": "breakfast", "label": "Завтрак", "start": "07:00"}, {"id": "dinner", "label": "Ужин", "start": "17:00"}]}""");
        var now = new DateTimeOffset(2026, 12, 15, 9, 30, 0, TimeSpan.Zero);
        // At 9:30 UTC breakfast (07:00) has started and lunch (12:00) has not.
        Assert.Equal("breakfast", PosMenuPeriod.CurrentId(file, now, "UTC"));
        var form = PosMenuPeriod.Form(file, now, "UTC");
        // No override has been picked yet.
        Assert.Null(form.Active);
        // The choices are the two periods other than the running breakfast, in start order.
        Assert.Equal(["lunch", "dinner"], form.Choices.Select(c => c.SourceId));
        // Dinner switched on at 9:30 lasts until lunch starts at 12:00, then the schedule is back.
        var picked = PosMenuPeriod.Parse(PosMenuPeriod.Write(PosMenuPeriod.Pick(file, form.Choices[1], now, "UTC")));
        Assert.Equal("dinner", PosMenuPeriod.CurrentId(picked, now, "UTC"));
        Assert.Equal("12:00", PosMenuPeriod.UntilLabel(picked.Override!, "UTC"));
        // Three hours later it is 12:30, past lunch's start, so the override no longer applies.
        Assert.Equal("lunch", PosMenuPeriod.CurrentId(picked, now.AddHours(3), "UTC"));
        // Revert drops the override without waiting for the next start.
        Assert.Null(PosMenuPeriod.Revert(picked).Override);
        // A dish of the dinner menu cannot be sold at breakfast; one without periods always can.
        var menu = new CdnMenu { Items = [new CdnMenuItem { Id = "steak", Periods = ["dinner"] }, new CdnMenuItem { Id = "tea" }] };
        // The steak, limited to dinner, is off at breakfast; the tea, with no periods, is not.
        Assert.Equal([true, false], PosMenuPeriod.MarkOffPeriod(menu, "breakfast").Items.Select(i => i.OffPeriod));
        // Under the dinner override both can be sold.
        Assert.Equal([false, false], PosMenuPeriod.MarkOffPeriod(menu, PosMenuPeriod.CurrentId(picked, now, "UTC")).Items.Select(i => i.OffPeriod));
    }
    [Fact]
    public void UnknownMarkedCodeIsNotSoldByPrice()
    {
        var s = new Garvora.Pos.Money.FreePrice.PosFreePriceSettings();
        var op = new Garvora.Pos.Money.FreePrice.FreePriceOperator("st-1", true, true);
        var open = new Garvora.Pos.Money.FreePrice.FreePriceOrderState(false);
        // An open-amount line of 150 whose name carries the scanned number.
        var input = new Garvora.Pos.Money.FreePrice.OpenAmountInput("l1", 150, 1, "Товар 4600000000999", "no_card", null, null);
        const string marked = "0104600000000999215abcdEFGH12";
        // The marked code is refused with "barcode.marked", although the same input with a plain
        // code is allowed for this operator, as the next call shows.
        Assert.Equal("barcode.marked", PosBarcodeUnknown.EvaluateSellByPrice(s, op, open, "RU", null, input, marked, true).Refusal);
        // An ordinary EAN goes by the open-amount rules: allowed for a cashier with the right.
        Assert.True(PosBarcodeUnknown.EvaluateSellByPrice(s, op, open, "RU", null, input, "4600000000999", true).Ok);
    }
    [Fact]
    public void KitchenReprintNeedsASentOrderAndACashiersApproval()
    {
        // A fresh ticket with no target order has nothing to reprint.
        Assert.Equal(Garvora.Pos.Taking.Reorder.PosKitchenReprint.Why.NoOrder, Garvora.Pos.Taking.Reorder.PosKitchenReprint.WhyOff(new TakingUi()));
        var sent = new TakingUi { TargetOrder = new Garvora.Core.Models.OrderSummary { OrderId = "o1", Status = "open" } };
        // An open order with no lines sent yet reports NotSent.
        Assert.Equal(Garvora.Pos.Taking.Reorder.PosKitchenReprint.Why.NotSent, Garvora.Pos.Taking.Reorder.PosKitchenReprint.WhyOff(sent));
        sent = sent with { SentLines = [new TicketLine { LineId = "l1", ItemId = "soup", Quantity = 1 }] };
        // One sent line is enough for the reprint to be offered.
        Assert.Equal(Garvora.Pos.Taking.Reorder.PosKitchenReprint.Why.None, Garvora.Pos.Taking.Reorder.PosKitchenReprint.WhyOff(sent));
        Assert.True(Garvora.Pos.Money.PosPermissions.Of("cashier", null).ReprintNeedsApproval);
        Assert.False(Garvora.Pos.Money.PosPermissions.Of("manager", null).ReprintNeedsApproval);
    }
    [Fact]
    public void SearchHintSaysWhatWasFoundAndWhatWasJustAdded()
    {
        var t = PosCatalogSearchTexts.ForLocale("en");
        TicketLine[] before = [new TicketLine { LineId = "a", Name = "Latte", Quantity = 1 }];
        TicketLine[] after = [before[0] with { Quantity = 3 }];
        // Added compares the two tickets: the latte went from 1 to 3, so it returns the name with
        // the difference, 2.
        var added = Garvora.Pos.Host.TakingMenuPanel.Added(before, after)!.Value;
        Assert.Equal(("Latte", 2d), added);
        var at = new DateTime(2026, 12, 15, 9, 0, 0);
        var last = new Garvora.Pos.Host.TakingMenuPanel.LastAdded(added.Item1, added.Item2, at);
        // One second after the add, with an empty query, the hint reports the last added item.
        Assert.Equal("Added: Latte × 2", Garvora.Pos.Host.TakingMenuPanel.SearchHint(t, "", 0, null, last, at.AddSeconds(1))!.Text);
        // A minute later the added hint has run out and there is no hint.
        Assert.Null(Garvora.Pos.Host.TakingMenuPanel.SearchHint(t, "", 0, null, last, at.AddMinutes(1)));
        // A query with no hits gives a warning-toned hint.
        Assert.Equal(Garvora.Pos.Host.TakingMenuPanel.HintTone.Warning, Garvora.Pos.Host.TakingMenuPanel.SearchHint(t, "xyz", 0, null, null, at)!.Tone);
        // With hits, the hint shows the count and the name Enter would add.
        Assert.Equal("Found: 2 · Enter adds Latte", Garvora.Pos.Host.TakingMenuPanel.SearchHint(t, "la", 2, "Latte", null, at)!.Text);
    }
}
