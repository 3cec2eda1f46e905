namespace Garvora.Core.Orders;

/// <summary>Выбор, с которым открывается окно опций товара (повтор строки, быстрая плитка).</summary>
public sealed record PosItemOptionsPreset
{
    public IReadOnlyDictionary<string, string> Variants { get; init; } = new Dictionary<string, string>();
    public IReadOnlyList<string> Addons { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyList<string>> Modifiers { get; init; } = new Dictionary<string, IReadOnlyList<string>>();
    public int Quantity { get; init; } = 1;
}
