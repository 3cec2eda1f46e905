namespace Garvora.Pos.Catalog;

/// <summary>Команда выбора варианта (SKU) строки ("skuPick") по фактам "sku.*": почему она не сработает.</summary>
public static class PosSkuPickCommands
{
    public enum Why
    {
        NoLine,
        NoMatrix,
        Locked,
    }

    /// <summary>Нет выбранной строки, у товара нет матрицы вариантов или строку уже нельзя править; иначе null.</summary>
    public static Why? WhyOff(PosCommandContext c) =>
        !c.Is("sku.target") ? Why.NoLine
        : !c.Is("sku.matrix") ? Why.NoMatrix
        : !c.Is("sku.editable") ? Why.Locked
        : null;
}
