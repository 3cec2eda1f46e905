namespace Garvora.Pos.Money.NetworkReturn;

/// <summary>Почему поиск чека по сети не удался целиком.</summary>
public enum NetworkLookupError { BadQuery, Unavailable }

/// <summary>Поиск не удался: <see cref="Reason"/> говорит почему.</summary>
public sealed class NetworkLookupFailure(NetworkLookupError reason) : Exception("поиск чека по сети: " + reason)
{
    public NetworkLookupError Reason { get; } = reason;
}

/// <summary>Найденная продажа другой точки: <see cref="Basis"/> — она и её возвраты (по ним считается остаток),
/// <see cref="Refunded"/> — сколько по ней уже вернули.</summary>
public sealed record NetworkMatch(string LocationId, Receipt Receipt, IReadOnlyList<Receipt> Basis, double Refunded);

/// <summary>Итог поиска: найденное, точки, чей реестр не ответил, и обрезан ли список.</summary>
public sealed record NetworkLookupResult(IReadOnlyList<NetworkMatch> Matches, IReadOnlyList<string> Failed, bool Truncated);

/// <summary>Поиск продажи по номеру чека, номеру заказа или id чека в реестрах точек сети.</summary>
public static class NetworkLookup
{
    /// <summary>Больше стольких совпадений не показывается.</summary>
    public const int MaxMatches = 20;

    /// <summary>Ищет в каждой точке из <paramref name="locationIds"/>; точка без реестра — без чеков, точка,
    /// чей реестр не открылся, — в <see cref="NetworkLookupResult.Failed"/>. Не ответил никто — <see cref="NetworkLookupError.Unavailable"/>.</summary>
    public static async Task<NetworkLookupResult> SearchAsync(IReadOnlyList<string> locationIds, string query,
        Func<string, CancellationToken, Task<IReadOnlyList<Receipt>?>> receiptsOf, CancellationToken ct)
    {
        var token = query.Trim().TrimStart('#').Trim();
        if (token.Length == 0 || token.Any(char.IsWhiteSpace)) throw new NetworkLookupFailure(NetworkLookupError.BadQuery);
        var matches = new List<NetworkMatch>();
        var failed = new List<string>();
        foreach (var loc in locationIds)
        {
            IReadOnlyList<Receipt>? receipts;
            try
            {
                receipts = await receiptsOf(loc, ct);
            }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                failed.Add(loc);
                continue;
            }
            foreach (var sale in (receipts ?? []).Where(r => r.Type == "sale" && Matches(r, token)))
            {
                var basis = receipts!.Where(r => r.Id == sale.Id || r.Type == "refund" && r.OriginalReceiptId == sale.Id).ToList();
                var refunded = ReceiptsMath.Round2(basis.Where(r => r.Type == "refund").Sum(r => Math.Abs(r.Total)));
                matches.Add(new NetworkMatch(loc, sale, basis, refunded));
            }
        }
        if (locationIds.Count > 0 && failed.Count == locationIds.Count) throw new NetworkLookupFailure(NetworkLookupError.Unavailable);
        var ordered = matches.OrderByDescending(m => m.Receipt.IssuedAt, StringComparer.Ordinal).ToList();
        return new NetworkLookupResult(ordered.Take(MaxMatches).ToList(), failed, ordered.Count > MaxMatches);
    }

    /// <summary>Цифры — номер чека или заказа; иначе номер заказа или начало id чека (от 4 знаков).</summary>
    private static bool Matches(Receipt r, string token) =>
        token.All(char.IsDigit) && int.TryParse(token, out var n) && r.Number == n
        || string.Equals(r.OrderNumber, token, StringComparison.OrdinalIgnoreCase)
        || token.Length >= 4 && r.Id.StartsWith(token, StringComparison.OrdinalIgnoreCase);
}
