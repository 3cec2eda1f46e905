using Garvora.Core.Models;
using Garvora.Orders.Hall;
using Garvora.Orders.Taking;
using Garvora.Pos.Service.Appointments;

namespace Garvora.Pos.Controller;

/// <summary>Расчёт по записи: визит открывается новым чеком с услугой записи по цене сотрудника.</summary>
public sealed partial class PosOrderController
{
    private AppointmentVisit? _visit;

    /// <summary>Визит в чеке на экране; чек сменился или строка услуги ушла — визита нет.</summary>
    public AppointmentVisit? AppointmentVisit =>
        _visit is { } v && Taking.Value.Active && Taking.Value.Lines.Any(l => l.LineId == v.LineId) ? v : null;

    /// <summary>
    /// Открывает визит по записи: проверка записи, новый чек точки и строка услуги (цена сотрудника, если он её задал).
    /// </summary>
    public async Task<VisitOpenResult> OpenAppointmentVisitAsync(Reservation r, string locationId,
        Func<string, VisitCatalogHit?> catalog, IReadOnlyList<ProviderOffering> offerings, CancellationToken ct)
    {
        var verdict = PosAppointmentCheckout.Check(r, catalog);
        if (verdict.Outcome != VisitOpenOutcome.Opened) return verdict;
        var hit = catalog(r.ServiceId!)!;
        StartNewOrder(location: locationId);
        await MenuLoad.WaitAsync(ct);
        var price = TicketLine.Round(PosAppointmentCheckout.Price(hit, offerings));
        var line = new TicketLine
        {
            LineId = NewLineId(),
            ItemId = hit.Id,
            Name = hit.Name,
            Quantity = 1,
            ItemPrice = price,
            PriceOverride = price != hit.Price ? price : null,
        };
        Set(t => t with { Lines = [.. t.Lines, line] });
        _visit = new AppointmentVisit(r.Id, locationId, r.Name, r.Phone, r.ResourceId, line.LineId);
        return verdict;
    }

    /// <summary>Страница предоплаты записи на сайте точки.</summary>
    public Task<string> VisitWebCheckoutUrlAsync(string reservationId, string locationId, string adminWebBase, string? locale,
        CancellationToken ct) =>
        Task.FromResult($"{adminWebBase.TrimEnd('/')}/{LocaleOf(locale)}/book/{Uri.EscapeDataString(locationId)}/visit/{Uri.EscapeDataString(reservationId)}/deposit");

    /// <summary>Страница записи гостя открытого визита на следующий раз (тот же сотрудник); без визита — null.</summary>
    public Task<string?> BookVisitUrlAsync(string adminWebBase, string? locale, CancellationToken ct)
    {
        if (AppointmentVisit is not { } v) return Task.FromResult<string?>(null);
        var query = new List<string> { "name=" + Uri.EscapeDataString(v.GuestName) };
        if (!string.IsNullOrEmpty(v.Phone)) query.Add("phone=" + Uri.EscapeDataString(v.Phone));
        if (!string.IsNullOrEmpty(v.ProviderSub)) query.Add("provider=" + Uri.EscapeDataString(v.ProviderSub));
        return Task.FromResult<string?>($"{adminWebBase.TrimEnd('/')}/{LocaleOf(locale)}/book/{Uri.EscapeDataString(v.LocationId)}?{string.Join("&", query)}");
    }

    private static string LocaleOf(string? locale) => string.IsNullOrEmpty(locale) ? "en" : locale.Split('-', '_')[0];
}
