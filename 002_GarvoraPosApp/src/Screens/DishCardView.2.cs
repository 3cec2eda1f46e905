/*
 * Builds the detail sheet for one menu item: an optional photo, the name beside the price, a
 * stop-list caption, the description, allergen chips, a nutrition line, cooking time, spec rows
 * and combo contents. Each section is added only when its data is present. The constructor stacks
 * everything into one panel and passes it to PosSheet.Frame with the close action and a full-width
 * add button. The disabled state is read once, so the button and the Enter key agree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Garvora.Orders.Hall;
using Garvora.Orders.Logic;
using Garvora.Pos.App.Strings;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Host;

namespace Garvora.Pos.App.Screens;

/// <summary>The dish card: a dish's details with nutrition, specs, what’s included and its allergens. A disabled dish shows no add.</summary>
public sealed class DishCardView : UserControl, IPosSheet
{
    /// <summary>
    /// Set once in the constructor. Both the add button's enabled flag and OnEnter read it.
    /// </summary>
    private readonly bool _disabled;
    private readonly Action _add;

    public DishCardView(CdnMenuItem item, string currency, string locale, string? photoUrl, Action close, Action add)
    {
        _add = add;
        _disabled = TakingScreen.IsDisabled(item);
        var content = new StackPanel();
        // With no photo URL no frame is added. Otherwise the frame gets a monogram and a
        // placeholder colour derived from the item's name and id, at a fixed height of 260.
        if (photoUrl is not null)
        {
            var image = TakingPictures.Frame(photoUrl, width: null, height: 260, TakingScreen.Monogram(item.Name), TakingScreen.PlaceholderArgb(item.Id), 12);
            image.Margin = new Avalonia.Thickness(0, 0, 0, 12);
            content.Children.Add(image);
        }
        var price = Ux.Title(Ux.Price(item.Price, currency));
        price.Margin = new Avalonia.Thickness(12, 0, 0, 0);
        content.Children.Add(Ux.Split(Ux.Section(item.Name), price));
        // Only disabled items get this red stop-list caption under the title.
        if (_disabled) content.Children.Add(Ux.Text(PosAppStrings.PosStoplist, "Garvora.Text.Caption", Ux.Rgb(0xDC2626), false, true));
        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            var description = Ux.Text(item.Description!, "Garvora.Text.Body", null, false, true);
            description.Margin = new Avalonia.Thickness(0, 6, 0, 0);
            content.Children.Add(description);
        }
        // If the normalized list is empty, the whole warning block with its heading is skipped.
        var allergens = Allergens.Normalize(item.Allergens);
        if (allergens.Count > 0)
        {
            var names = AllergenNames.For(locale);
            var tags = new WrapPanel { Margin = new Avalonia.Thickness(0, 4, 0, 0) };
            foreach (var kind in allergens)
            {
                var chip = new Border { CornerRadius = new Avalonia.CornerRadius(8), Padding = new Avalonia.Thickness(8, 4, 8, 4), Margin = new Avalonia.Thickness(0, 0, 6, 4), Background = Ux.Rgb(0xFFFFFF, 0.5) };
                chip.Child = Ux.Text(Allergens.EmojiOf(kind) + " " + Allergens.Label(kind, names), "Garvora.Text.Body", Ux.Rgb(0x7F1D1D), false, false);
                tags.Children.Add(chip);
            }
            var mark = new Border { CornerRadius = new Avalonia.CornerRadius(10), Padding = new Avalonia.Thickness(10), Margin = new Avalonia.Thickness(0, 12, 0, 0), Background = Ux.Rgb(0xFEE2E2) };
            mark.Child = Ux.Column(4,
                Ux.Text("⚠️ " + PosAppStrings.PosTakingDishAllergens, "Garvora.Text.Body", Ux.Rgb(0x7F1D1D), strong: true, wrap: true), tags);
            content.Children.Add(Ux.Group("pos-dish-allergens", mark, PosAppStrings.PosTakingDishAllergens));
        }
        // Each macro is added only when its value is non-null, so a value of zero still shows. For
        // example, Calories 250 and Fats 12 become the kcal text and the fats text joined by " ·
        // ". The joined label is also passed to Ux.Group.
        var nutrition = new List<string>();
        if (item.Calories is { } kcal) nutrition.Add(PosAppStrings.PosTakingDishKcal(QtyFormat.FormatQty(kcal)));
        if (item.Proteins is { } proteins) nutrition.Add(PosAppStrings.PosTakingDishProteins(QtyFormat.FormatQty(proteins)));
        if (item.Fats is { } fats) nutrition.Add(PosAppStrings.PosTakingDishFats(QtyFormat.FormatQty(fats)));
        if (item.Carbs is { } carbs) nutrition.Add(PosAppStrings.PosTakingDishCarbs(QtyFormat.FormatQty(carbs)));
        if (nutrition.Count > 0)
        {
            content.Children.Add(Heading(PosAppStrings.PosTakingDishNutrition));
            var label = string.Join(" · ", nutrition);
            content.Children.Add(Ux.Group("pos-dish-nutrition", Ux.Text(label, "Garvora.Text.Body", null, false, true), label));
        }
        // Unlike nutrition, cooking time also needs a positive value, so 0 or a negative number is
        // hidden.
        if (item.CookingTime is { } minutes && minutes > 0)
        {
            var cooking = Ux.Text(PosAppStrings.PosTakingDishCookingTime(QtyFormat.FormatQty(minutes)), "Garvora.Text.Body", null, false, true);
            cooking.Margin = new Avalonia.Thickness(0, 8, 0, 0);
            content.Children.Add(cooking);
        }
        // A spec row needs both a name and a value. A unit is appended after a space only when
        // non-blank, so Value "330" with Unit "ml" shows "330 ml".
        var specs = item.Specs.Where(s => !string.IsNullOrWhiteSpace(s.Name) && !string.IsNullOrWhiteSpace(s.Value)).ToList();
        if (specs.Count > 0)
        {
            content.Children.Add(Heading(PosAppStrings.PosTakingDishSpecs));
            foreach (var spec in specs)
            {
                var value = string.IsNullOrWhiteSpace(spec.Unit) ? spec.Value : $"{spec.Value} {spec.Unit}";
                var row = Ux.Split(Ux.Muted(spec.Name), Ux.Text(value, "Garvora.Text.Body", null, strong: true, false));
                row.Margin = new Avalonia.Thickness(0, 2, 0, 2);
                content.Children.Add(row);
            }
        }
        // Entries with blank names are dropped. The quantity prefix appears only above 1: quantity
        // 2 of "Fries" shows "• 2 × Fries", while quantity 1 shows "• Fries".
        var includes = item.ComboIncludes.Where(ci => !string.IsNullOrWhiteSpace(ci.Name)).ToList();
        if (includes.Count > 0)
        {
            content.Children.Add(Heading(PosAppStrings.PosTakingDishIncludes));
            foreach (var each in includes)
                content.Children.Add(Ux.Text("• " + (each.Quantity > 1 ? QtyFormat.FormatQty(each.Quantity) + " × " : "") + each.Name, "Garvora.Text.Body", null, false, true));
        }
        // The last argument disables the button for stop-listed items.
        var addButton = Ux.Button(PosAppStrings.PosTakingDishAdd, Ux.Id("pos-dish-add"), add, ButtonKind.Primary, !_disabled);
        addButton.HorizontalAlignment = HorizontalAlignment.Stretch;
        addButton.MinHeight = 52;
        Content = PosSheet.Frame(item.Name, content, close, "pos-dish-card", actions: addButton, grow: true);
    }

    /// <summary>
    /// Enter runs the add action only when the item is not disabled. It reports true in both cases.
    /// </summary>
    public bool OnEnter()
    {
        if (!_disabled) _add();
        return true;
    }

    /// <summary>
    /// Shared section title with 12 above and 4 below, spacing the nutrition, specs and includes
    /// blocks.
    /// </summary>
    private static TextBlock Heading(string text)
    {
        var heading = Ux.Section(text);
        heading.Margin = new Avalonia.Thickness(0, 12, 0, 4);
        return heading;
    }
}
