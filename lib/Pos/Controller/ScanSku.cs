namespace Garvora.Pos.Controller;

/// <summary>SKU, выбранный сканом или из матрицы товара: вариант, его подпись и цена единицы.</summary>
public sealed record ScanSku(string VariantId, string? Label, double Price);
