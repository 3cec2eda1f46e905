namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>Точка сети, где был продан чек, который возвращают здесь.</summary>
public sealed record NetworkOrigin(string LocationId, string Name);

/// <summary>Возврат по чеку другой точки сети разрешён владельцем.</summary>
public sealed record NetworkReturnPolicy(bool Enabled);

/// <summary>Слова возврата по чеку другой точки сети.</summary>
public sealed record PosNetworkReturnTexts(string Title, string Command, string CommandOff, string OriginNote, string OriginRules,
    string CashOnly)
{
    public static PosNetworkReturnTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Return from another location", "Return a receipt of another location", "Returns across locations are off",
            "Sold at {name}", "Refunded at the prices of that receipt; the money leaves this drawer.",
            "A card refund of another location's receipt goes through that location's terminal: refund cash here.")
        : new("Возврат из другой точки", "Возврат по чеку другой точки", "Возврат между точками выключен",
            "Продано: {name}", "Возврат по ценам того чека; деньги выдаются из этой кассы.",
            "Возврат на карту по чеку другой точки идёт через её терминал: здесь — только наличными.");

    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}

/// <summary>Правила возврата по чеку другой точки.</summary>
public static class PosNetworkReturn
{
    /// <summary>Почему так вернуть нельзя; null — можно. Карта другой точки здесь не возвращается.</summary>
    public static string? BlockText(PosNetworkReturnTexts t, NetworkOrigin origin, Receipt target, ReceiptPayMethod method) =>
        method == ReceiptPayMethod.Card && target.LocationId != "" && target.LocationId == origin.LocationId ? t.CashOnly : null;
}
