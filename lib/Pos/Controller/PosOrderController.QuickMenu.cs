using Garvora.Core.Orders;
using Garvora.Orders.Hall;
using Garvora.Pos.Catalog;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Что сделало нажатие плитки быстрого меню.</summary>
public enum PosQuickTileAction
{
    /// <summary>Строка добавлена в чек.</summary>
    Added,
    /// <summary>Открыто окно опций товара (с выбором плитки или пустое — <see cref="PosQuickTileTap.Plain"/>).</summary>
    Options,
    /// <summary>Товар — комбо: выбор по слотам делает окно комбо.</summary>
    Combo,
    /// <summary>Плитки или её товара нет в меню.</summary>
    Missing,
}

/// <summary>
/// Итог нажатия плитки: действие, товар, сообщение кассиру, количество (с учётом множителя) и выбор комбо,
/// сохранённый в плитке (для окна комбо).
/// </summary>
public sealed record PosQuickTileTap(PosQuickTileAction Action, CdnMenuItem? Item, string? Message, int Quantity,
    IReadOnlyList<OrderComboSelection>? Previous)
{
    /// <summary>Плитка ничего не выбирает, а у товара есть что выбрать: экран открывает обычное окно опций.</summary>
    public bool Plain { get; init; }
}

public sealed partial class PosOrderController
{
    /// <summary>
    /// Нажатие плитки <paramref name="tileId"/> с множителем <paramref name="multiplier"/>: кладёт в чек товар с
    /// выбором плитки и её количеством × множитель. Комбо уходит в окно комбо; плитка без выбора у товара с
    /// опциями или весовой товар — в обычное окно опций (Plain); выбор плитки, который оставляет обязательный
    /// выбор открытым, — в окно опций с выбором плитки. null — чек сейчас не принимает строки.
    /// </summary>
    public Task<PosQuickTileTap?> ApplyQuickTileAsync(string tileId, int multiplier)
    {
        var t = Taking.Value;
        if (!t.Active) return Task.FromResult<PosQuickTileTap?>(null);
        var qty = Math.Max(1, multiplier);
        if (t.View.QuickTiles.GetValueOrDefault(tileId) is not { } tile || MenuItem(tile.ItemId) is not { } item)
            return Task.FromResult<PosQuickTileTap?>(new(PosQuickTileAction.Missing, null, QuickTexts.Missing(t.Locale), qty, null));
        qty *= tile.Quantity;
        if (item.ComboSlots.Count > 0)
            return Task.FromResult<PosQuickTileTap?>(new(PosQuickTileAction.Combo, item, null, qty, tile.Combo.Count > 0 ? tile.Combo : null));
        var hasOptions = item.VariantGroups.Any(g => g.Variants.Count > 0) || item.Addons.Count > 0 || item.Modifiers.Any(g => g.Options.Count > 0);
        if (item.SoldByWeight == true || (!tile.HasChoices && hasOptions))
            return Task.FromResult<PosQuickTileTap?>(new(PosQuickTileAction.Options, item, null, qty, null) { Plain = true });
        if (PosQuickTiles.Extras(item, tile).HasChoice)
        {
            Set(x => x with
            {
                Editing = item,
                EditingPreset = new PosItemOptionsPreset { Variants = tile.Variants, Addons = tile.Addons, Modifiers = tile.Modifiers, Quantity = qty },
            });
            return Task.FromResult<PosQuickTileTap?>(new(PosQuickTileAction.Options, item, null, qty, null));
        }
        AddLine(item, tile.Variants, tile.Addons, qty, false, null, false, null, tile.Modifiers);
        return Task.FromResult<PosQuickTileTap?>(new(PosQuickTileAction.Added, item, null, qty, null));
    }

    private static class QuickTexts
    {
        public static string Missing(string l) => l.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "This tile's item is no longer on the menu." : "Товара этой плитки больше нет в меню.";
    }
}
