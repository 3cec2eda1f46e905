/*
 * Builds a read-only dish card as a sheet, adding a section to one StackPanel only when the item
 * has data for it: photo, name with price, an unavailable notice, description, allergen chips,
 * nutrition, disclaimer, cooking time, specs and combo contents. The finished body goes into
 * PosSheet.Frame with an Add button, and with an Edit button beside it when an edit action is
 * given. One disabled flag, set from the stoplist check or the off-schedule argument, turns off
 * the Add button and makes the Enter key do nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Core.Money;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Screens;

/// <summary>Dish detail card for waiters: photo, name, price,
/// description, allergens, nutrition, cooking time, specs, combo includes, and an Add button.
/// Photo uses <see cref="TakingPictures.Frame"/>.</summary>
public sealed class DishCardView : UserControl, IPosSheet
{
    private readonly bool _disabled;
    private readonly Action _add;

    public DishCardView(CdnMenuItem item, string currency, string locale, string? photoUrl, Action close, Action add, Action? edit = null, bool offSchedule = false, string? allergenDisclaimer = null)
    {
        _add = add;
        // True when the item itself is disabled or the menu period is off schedule; the Add button
        // and OnEnter both read it.
        _disabled = TakingScreen.IsDisabled(item) || offSchedule;
        var body = new StackPanel();
        if (photoUrl != null)
        {
            // The photo frame is built only when a URL is given, with the name's monogram and an
            // id-based colour passed as placeholder arguments.
            var photo = TakingPictures.Frame(photoUrl, null, 260,
                TakingScreen.Monogram(item.Name), TakingScreen.PlaceholderArgb(item.Id));
            photo.Margin = new Thickness(0, 0, 0, 12);
            body.Children.Add(photo);
        }
        var price = Ux.Title(Ux.Price(item.Price, currency));
        price.Margin = new Thickness(12, 0, 0, 0);
        body.Children.Add(Ux.Split(Ux.Section(item.Name), price));
        // When both causes apply, the stoplist message wins because the item check is tested
        // first.
        if (_disabled)
            body.Children.Add(ScreenTone.Error(TakingScreen.IsDisabled(item) ? PosAppStrings.PosStoplist : PosAppStrings.ServiceMenuPeriodOffSchedule));

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var desc = Ux.Text(item.Description!, "Garvora.Text.Body", null, false, selectable: true);
            desc.Margin = new Thickness(0, 6, 0, 0);
            body.Children.Add(desc);
        }

        var allergens = Allergens.Normalize(item.Allergens);
        if (allergens.Count > 0)
        {
            var names = AllergenNames.For(locale);
            var chips = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            foreach (var a in allergens)
            {
                // Each chip shows the allergen's emoji and its localized label; the cast below
                // relies on Soft holding the TextBlock made by Toned as its Child.
                var chip = ScreenTone.Soft(ScreenTone.Toned(Allergens.EmojiOf(a) + " " + Allergens.Label(a, names),
                    "Pos.DangerText", "Garvora.Text.Body"),
                    "Pos.BgSurface",
                    new Thickness(8, 4, 8, 4),
                    new Thickness(0, 0, 6, 4));
                ((TextBlock)chip.Child!).TextWrapping = TextWrapping.NoWrap;
                chips.Children.Add(chip);
            }

            var warning = ScreenTone.Soft(Ux.Column(4,
                    ScreenTone.Toned("⚠️ " + PosAppStrings.PosTakingDishAllergens, "Pos.DangerText", "Garvora.Text.Body", bold: true),
                    chips),
                "Pos.DangerSoft", new Thickness(10), new Thickness(0, 12, 0, 0));
            body.Children.Add(Ux.Group("pos-dish-allergens", warning, PosAppStrings.PosTakingDishAllergens));
        }

        // Each nutrition value is added only when it is present, so a dish with only calories and
        // fats shows two parts joined by " · ".
        var nutr = new List<string>();
        if (item.Calories is { } kcal) nutr.Add(PosAppStrings.PosTakingDishKcal(QtyFormat.FormatQty(kcal)));
        if (item.Proteins is { } p) nutr.Add(PosAppStrings.PosTakingDishProteins(QtyFormat.FormatQty(p)));
        if (item.Fats is { } f) nutr.Add(PosAppStrings.PosTakingDishFats(QtyFormat.FormatQty(f)));
        if (item.Carbs is { } c) nutr.Add(PosAppStrings.PosTakingDishCarbs(QtyFormat.FormatQty(c)));
        if (nutr.Count > 0)
        {
            body.Children.Add(Heading(PosAppStrings.PosTakingDishNutrition));
            var line = string.Join(" · ", nutr);
            body.Children.Add(Ux.Group("pos-dish-nutrition", Ux.Text(line, "Garvora.Text.Body", null, false, selectable: true), line));
        }

        if (!string.IsNullOrWhiteSpace(allergenDisclaimer))
        {
            // The disclaimer is trimmed for display; the null-forgiving operator holds because
            // blank or null text was ruled out just above.
            var notice = Ux.Muted(allergenDisclaimer!.Trim());
            notice.FontStyle = FontStyle.Italic;
            notice.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(Ux.Group("pos-dish-allergen-disclaimer", notice, allergenDisclaimer.Trim()));
        }

        // Cooking time is shown only when it is present and above zero, so zero hides the line.
        if (item.CookingTime is { } prep && prep > 0)
        {
            var prepLine = Ux.Text(PosAppStrings.PosTakingDishCookingTime(QtyFormat.FormatQty(prep)), "Garvora.Text.Body", null, false, selectable: true);
            prepLine.Margin = new Thickness(0, 8, 0, 0);
            body.Children.Add(prepLine);
        }

        // Specs with a blank name or value are dropped; a unit is appended after a space, so value
        // 250 with unit g reads "250 g".
        var specs = item.Specs.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Value)).ToList();
        if (specs.Count > 0)
        {
            body.Children.Add(Heading(PosAppStrings.PosTakingDishSpecs));
            foreach (var spec in specs)
            {
                var value = string.IsNullOrWhiteSpace(spec.Unit) ? spec.Value : spec.Value + " " + spec.Unit;
                var row = Ux.Split(Ux.Muted(spec.Name), Ux.Text(value, "Garvora.Text.Body", null, bold: true));
                row.Margin = new Thickness(0, 2, 0, 2);
                body.Children.Add(row);
            }
        }

        var includes = item.ComboIncludes.Where(ci => !string.IsNullOrWhiteSpace(ci.Name)).ToList();
        if (includes.Count > 0)
        {
            body.Children.Add(Heading(PosAppStrings.PosTakingDishIncludes));
            // The count prefix appears only above one: quantity 2 gives "• 2 × Name", while
            // quantity 1 gives just "• Name".
            foreach (var ci in includes)
                body.Children.Add(Ux.Text("• " + (ci.Quantity > 1 ? QtyFormat.FormatQty(ci.Quantity) + " × " : "") + ci.Name, "Garvora.Text.Body", null, false, selectable: true));
        }

        // The button is created disabled when the dish cannot be ordered, matching the check in
        // OnEnter.
        var addBtn = Ux.Button(PosAppStrings.PosTakingDishAdd, Ux.Id("pos-dish-add"), add, ButtonKind.Primary, enabled: !_disabled);
        addBtn.HorizontalAlignment = HorizontalAlignment.Left;
        addBtn.MinHeight = 52;

        // Without an edit action the Add button alone is the footer, and the return stops the
        // second Content assignment.
        if (edit == null)
        {
            Content = PosSheet.Frame(item.Name, body, close, "pos-dish-card", addBtn);
            return;
        }

        var editBtn = Ux.Button("✏ " + PosAppStrings.ServiceItemEditTitle, Ux.Id("pos-dish-edit"), edit);
        editBtn.MinHeight = 52;
        Content = PosSheet.Frame(item.Name, body, close, "pos-dish-card", Ux.Split(addBtn, editBtn));
    }

    /// <summary>Hardware Enter activates the dish action: Add when orderable, nothing when disabled.</summary>
    public bool OnEnter()
    {
        // Returns true whether or not the add action ran.
        if (!_disabled) _add();
        return true;
    }

    /// <summary>
    /// Section heading with extra space above, shared by the nutrition, specs and includes
    /// sections.
    /// </summary>
    private static TextBlock Heading(string text)
    {
        var h = Ux.Section(text);
        h.Margin = new Thickness(0, 12, 0, 4);
        return h;
    }
}
