using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;

namespace Garvora.Pos.Money;

/// <summary>Проданный подарочный сертификат: код (показывается один раз), номинал, ушёл ли код покупателю письмом.</summary>
public sealed record IssuedGiftCard(string Code, string CardId, double Amount, bool Emailed);

/// <summary>Погашение долга не принято облаком: сумма больше долга (остаток — <see cref="Balance"/>) или не больше нуля.</summary>
public sealed class DebtRepayRefused(double balance) : Exception($"repay over the balance {balance}")
{
    public double Balance { get; } = balance;
}

/// <summary>
/// Продажи вне заказа через облако: погашение долга гостя ({ApiBase}/debt-repay, журнал долгов точки) и продажа
/// подарочного сертификата ({ApiBase}/giftcard-sale, журнал карт). Деньги считает облако: сверх долга не гасит.
/// </summary>
public sealed class StoredValueSale(StaffApi api)
{
    /// <summary>Должники точки: остаток по журналу долгов больше нуля, самые большие долги первыми.</summary>
    public async Task<IReadOnlyList<DebtBalance>> DebtorsAsync(string locationId, CancellationToken ct)
    {
        var records = ((await api.GetAsync("/rpc/debts-" + locationId, ct))?.AsArray() ?? [])
            .Select(r => r?["body"] as JsonObject).OfType<JsonObject>()
            .Select(b => new DebtRecord((string?)b["phone"] ?? "", (string?)b["name"], (double?)b["amount"] ?? 0, (string?)b["orderId"]))
            .ToList();
        return Debts.Balances(records).Where(b => b.Balance > 0.005).OrderByDescending(b => b.Balance).ToList();
    }

    /// <summary>Гасит долг гостя; ответ — остаток долга. Сверх долга — <see cref="DebtRepayRefused"/>.</summary>
    public async Task<double> RepayAsync(string locationId, DebtGuest guest, double amount, string method, string opId, CancellationToken ct)
    {
        try
        {
            var json = await api.PostAsync("/debt-repay", new JsonObject
            {
                ["locationId"] = locationId, ["phone"] = guest.Phone, ["name"] = guest.Name,
                ["amount"] = amount, ["method"] = method, ["opId"] = opId,
            }, ct);
            return (double?)json?["balance"] ?? 0;
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.Conflict)
        {
            var left = await DebtorsAsync(locationId, ct);
            throw new DebtRepayRefused(left.FirstOrDefault(b => b.Phone == guest.Phone)?.Balance ?? 0);
        }
    }

    /// <summary>Продаёт сертификат на сумму; облако выпускает код и кладёт номинал в журнал карт.</summary>
    public async Task<IssuedGiftCard> SellGiftCardAsync(string locationId, double amount, string method, string? email, string opId,
        CancellationToken ct)
    {
        var json = (await api.PostAsync("/giftcard-sale", new JsonObject
        {
            ["locationId"] = locationId, ["amountMinor"] = (long)Math.Round(amount * 100, MidpointRounding.AwayFromZero),
            ["method"] = method, ["email"] = email, ["opId"] = opId,
        }, ct))!;
        return new IssuedGiftCard((string)json["code"]!, (string?)json["cardId"] ?? "", ((long?)json["amountMinor"] ?? 0) / 100d,
            (bool?)json["emailed"] ?? false);
    }
}
