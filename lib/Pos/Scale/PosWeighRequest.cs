namespace Garvora.Pos.Scale;

/// <summary>Запрос взвешивания от экрана заказа: товар на вес, его название и цена за килограмм.</summary>
public sealed record PosWeighRequest(string ItemId, string Name, double PricePerKg);
