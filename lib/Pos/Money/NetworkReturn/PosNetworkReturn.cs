/*
 * Records and rules for refunding, at this drawer, a sale found in another location's receipt
 * registry: where the sale was made, whether the owner allows it, the wording, and the checks.
 * PosNetworkReturnTexts.ForLocale picks the language, and Fill puts values into its placeholders.
 * PosNetworkReturn.BlockText says whether a chosen refund must be refused. HasRemaining asks
 * ReceiptsMath.Remaining whether the sale and its refunds in Basis leave any quantity above 1e-9.
 * LookupErrorText turns a NetworkLookupError into the message shown.
 */
namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>Точка сети, где был продан чек, который возвращают здесь.</summary>
public sealed record NetworkOrigin(string LocationId, string Name);

/// <summary>Возврат по чеку другой точки сети разрешён владельцем.</summary>
public sealed record NetworkReturnPolicy(bool Enabled);

/// <summary>Слова возврата по чеку другой точки сети.</summary>
public sealed record PosNetworkReturnTexts(string Title, string Command, string CommandOff, string OriginNote, string OriginRules,
    string CashOnly, string SearchLabel, string Search, string Close, string Intro, string Searching, string WhereLabel,
    string WhereAll, string UnknownLocation, string Partial, string Truncated, string NothingFound, string ReceiptOf,
    string RefundedSoFar, string FullyRefunded, string Refund, string Exchange, string BadQuery, string Unavailable, string OtherCurrency)
{
    /// <summary>
    /// English is chosen only when the locale starts with "en" (any case); null and every other
    /// locale get Russian. Both branches pass their strings by position, so they must follow the
    /// record's parameter order, and a new field must be added to both. The placeholders {name},
    /// {count}, {number}, {amount} and {currency} stay literal until Fill replaces them.
    /// </summary>
    public static PosNetworkReturnTexts ForLocale(string? locale) => locale?.StartsWith("en", StringComparison.OrdinalIgnoreCase) == true
        ? new("Return from another location", "Return a receipt of another location", "Returns across locations are off",
            "Sold at {name}", "Refunded at the prices of that receipt; the money leaves this drawer.",
            "A card refund of another location's receipt goes through that location's terminal: refund cash here.",
            "Receipt number, order number or receipt id", "Find", "Close",
            "Finds a sale in the receipt registries of the other locations.", "Searching…", "Where", "All locations",
            "Unknown location", "{count} location(s) did not answer: the list may be incomplete.",
            "Only the newest matches are shown: narrow the search.", "Nothing found.", "Receipt {number} · {name}",
            "Refunded so far: {amount}", "Already returned in full", "Refund", "Exchange",
            "Type a receipt number, an order number or a receipt id.", "The receipt registries did not answer. Try again.",
            "Sold in {currency}: this drawer pays in another currency, so the receipt is returned where it was sold.")
        : new("Возврат из другой точки", "Возврат по чеку другой точки", "Возврат между точками выключен",
            "Продано: {name}", "Возврат по ценам того чека; деньги выдаются из этой кассы.",
            "Возврат на карту по чеку другой точки идёт через её терминал: здесь — только наличными.",
            "Номер чека, номер заказа или id чека", "Найти", "Закрыть",
            "Ищет продажу в реестрах чеков других точек.", "Ищем…", "Где", "Все точки",
            "Неизвестная точка", "Не ответили точки: {count}. Список может быть неполным.",
            "Показаны только последние совпадения: уточните поиск.", "Ничего не найдено.", "Чек {number} · {name}",
            "Уже возвращено: {amount}", "Уже возвращён полностью", "Возврат", "Обмен",
            "Введите номер чека, номер заказа или id чека.", "Реестры чеков не ответили. Попробуйте ещё раз.",
            "Продано в {currency}: эта касса платит в другой валюте, чек возвращают там, где его продали.");

    /// <summary>Подсказка кассиру при возврате чека точки <paramref name="locationId"/>.</summary>
    public string CashierOf(string locationId) => locationId.Length == 0 ? "" : OriginRules;

    /// <summary>
    /// Replaces each "{name}" ordinally and leaves other placeholders untouched. For example,
    /// Fill("Receipt {number} · {name}", "number", "42") gives "Receipt 42 · {name}", so a second
    /// call is needed for the location name.
    /// </summary>
    public static string Fill(string text, string name, string value) => text.Replace("{" + name + "}", value, StringComparison.Ordinal);
}

/// <summary>Правила возврата по чеку другой точки.</summary>
public static class PosNetworkReturn
{
    /// <summary>Почему так вернуть нельзя; null — можно. Карта другой точки здесь не возвращается; чек в другой валюте,
    /// чем <paramref name="currency"/> этой кассы, — тоже: по ценам того чека из этой кассы его не выдать.</summary>
    public static string? BlockText(PosNetworkReturnTexts t, NetworkOrigin origin, Receipt target, ReceiptPayMethod method, string currency) =>
        target.Currency is { Length: > 0 } sold && !string.Equals(sold, currency, StringComparison.OrdinalIgnoreCase)
            ? PosNetworkReturnTexts.Fill(t.OtherCurrency, "currency", sold)
            : method == ReceiptPayMethod.Card && target.LocationId != "" && target.LocationId == origin.LocationId ? t.CashOnly : null;

    /// <summary>По чеку ещё есть что вернуть.</summary>
    public static bool HasRemaining(NetworkMatch m) => ReceiptsMath.Remaining(m.Receipt, m.Basis).Values.Any(q => q > 1e-9);

    /// <summary>
    /// Any reason other than BadQuery, which today means Unavailable, gets the "did not answer"
    /// text.
    /// </summary>
    public static string LookupErrorText(PosNetworkReturnTexts t, NetworkLookupError reason) =>
        reason == NetworkLookupError.BadQuery ? t.BadQuery : t.Unavailable;
}
