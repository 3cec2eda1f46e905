namespace Garvora.Pos.Catalog;

public sealed partial record PosCommandContext
{
    /// <summary>Открытых счетов точки (команда «открытые счета»).</summary>
    public int OpenBillsCount { get; init; }
    /// <summary>Открыто окно чаевых после оплаты.</summary>
    public bool TipAfterOpen { get; init; }
    /// <summary>Быстрая оплата наличными без сдачи включена на экране.</summary>
    public bool FastCheckout { get; init; }
}

/// <summary>Элемент экрана, который точка включает своим признаком (<see cref="Flag"/>), и включён ли он без признака.</summary>
public sealed record PosScreenElement(string Id, string Flag, bool DefaultOn);

/// <summary>Элементы экрана, которые включаются признаком точки, а не только раскладкой.</summary>
public static class PosScreenCatalog
{
    private static readonly IReadOnlyDictionary<string, PosScreenElement> Elements = new Dictionary<string, PosScreenElement>(StringComparer.Ordinal)
    {
        ["fastCheckout"] = new("fastCheckout", "fastCheckout", false),
    };

    /// <summary>Элемент с признаком; null — элемент признаком не включается.</summary>
    public static PosScreenElement? Element(string id) => Elements.GetValueOrDefault(id);
}
