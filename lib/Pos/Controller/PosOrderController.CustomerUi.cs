using System.Globalization;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Controller;

/// <summary>Окно клиента чека: поиск, новый по телефону, вкладки.</summary>
public sealed partial record PosCustomerUi(bool Open, string Query, string Phone, IReadOnlyList<PosDirectoryRow> Hits)
{
    public static PosCustomerUi Closed { get; } = new(false, "", "", []);
}

public sealed partial record TakingUi
{
    /// <summary>Вкладка окна клиента без клиента (0 — найти).</summary>
    public int CustomerTab { get; init; }
    /// <summary>Движение привязанного клиента; null — клиента нет.</summary>
    public PosCustomerMovement? Movement { get; init; }
    /// <summary>Клиенты, привязанные на этой кассе, последние первыми.</summary>
    public PosDirectoryView CustomerMovement { get; init; } = PosDirectoryView.Empty;
}

/// <summary>Окно клиента: справочник клиентов, привязанных на этой кассе, и покупки клиента по заказам точки.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Сколько дней назад ещё показывает справочник без запроса.</summary>
    private const int CustomerPeriodDays = 30;

    private readonly List<(PosTicketCustomer Customer, DateTimeOffset At)> _customerBook = [];
    private DateTimeOffset? _soldFrom;
    private IReadOnlyList<PosTicketCustomer> _cloudGuests = [];

    public StateCell<PosCustomerUi> CustomerUi { get; } = new(PosCustomerUi.Closed);

    public void OpenCustomer()
    {
        _soldFrom = null;
        CustomerUi.Value = new PosCustomerUi(true, "", "", CustomerDirectory(""));
        Set(t => t with { CustomerMovement = Book(), CustomerTab = 0 });
        ReloadCustomerSold();
        _ = LoadCloudGuestsAsync();
    }

    public void CloseCustomer() => CustomerUi.Value = PosCustomerUi.Closed;

    public void SetCustomerQuery(string? query) =>
        CustomerUi.Update(u => u with { Query = (query ?? "").Trim(), Hits = CustomerDirectory(query) });

    public void SetCustomerPhone(string? phone) => CustomerUi.Update(u => u with { Phone = (phone ?? "").Trim() });

    /// <summary>Привязывает клиента по набранному телефону (и имени); false — телефон не годится или чек отправляется.</summary>
    public async Task<bool> SaveCustomerAsync(string? name = null)
    {
        var phone = CustomerUi.Value.Phone;
        if (await AttachCustomerAsync(new PosTicketCustomer(phone, name), null) is not null) return false;
        Set(t => t with { CustomerMovement = Book() });
        ReloadCustomerSold();
        return true;
    }

    /// <summary>Вкладка окна: без клиента — своя вкладка окна, с клиентом — вкладка его карточки.</summary>
    public void SetCustomerTab(int tab) =>
        Set(t => t.Customer is { } c ? t with { Customer = c with { Tab = tab } } : t with { CustomerTab = tab });

    /// <summary>Строка справочника в пределах периода (последние 30 дней); без времени — всегда.</summary>
    public bool FilterCustomerPeriod(PosDirectoryRow row) =>
        row.At is not { } at || at >= DateTimeOffset.UtcNow.AddDays(-CustomerPeriodDays);

    /// <summary>Перечитывает покупки и движение привязанного клиента по заказам точки.</summary>
    public void ReloadCustomerSold() => Set(t => t.Customer is { } c
        ? t with { Customer = c with { Sold = SoldOf(c, t.Location?.Id) }, Movement = MovementOf(c, t.Location?.Id) }
        : t with { Movement = null });

    /// <summary>Покупки с даты строки; ответ — перечитать их (экран зовёт после перерисовки).</summary>
    public Action SetCustomerSoldFrom(PosDirectoryRow row)
    {
        _soldFrom = row.At;
        return ReloadCustomerSold;
    }

    /// <summary>
    /// Клиенты кассы под запрос: цифры телефона или часть имени; пустой запрос — все клиенты кассы, непустой — и гости
    /// владельца из облака.
    /// </summary>
    private IReadOnlyList<PosDirectoryRow> CustomerDirectory(string? query)
    {
        var q = (query ?? "").Trim();
        var digits = PosCustomer.Digits(q);
        return Book().Rows.Concat(q.Length == 0 ? [] : _cloudGuests.Select(g => Row(g, null)))
            .Where(r => q.Length == 0
                || (digits.Length > 0 && r.Key.Contains(digits, StringComparison.Ordinal))
                || r.Title.Contains(q, StringComparison.CurrentCultureIgnoreCase))
            .DistinctBy(r => r.Key)
            .ToList();
    }

    /// <summary>Гости владельца из облака (users/{owner}/guests.json), пока лента облака включена; потом запрос повторяется.</summary>
    private async Task LoadCloudGuestsAsync()
    {
        if (_services.Guests is not { } dir || !await dir.CloudEnabled(CancellationToken.None)
            || await dir.OwnerId(CancellationToken.None) is not { Length: > 0 } owner) return;
        try
        {
            var json = JsonNode.Parse(await dir.GetBytes(dir.Bucket(), $"users/{owner}/guests.json", CancellationToken.None));
            _cloudGuests = (json?["guests"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(g => new PosTicketCustomer((string?)g["phone"] ?? "", (string?)g["name"])).ToList();
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _options.OnError?.Invoke(e, "справочник гостей");
            return;
        }
        if (CustomerUi.Value.Open) SetCustomerQuery(CustomerUi.Value.Query);
    }

    /// <summary>Привязанные на кассе клиенты, по одному на телефон, последние первыми.</summary>
    private PosDirectoryView Book()
    {
        var texts = PosCustomerTexts.ForLocale(Taking.Value.Locale);
        lock (_customerBook)
            return new PosDirectoryView(texts.Fill(texts.TabMovement, null), _customerBook
                .DistinctBy(e => PosCustomer.Digits(e.Customer.Phone))
                .Select(e => Row(e.Customer, e.At))
                .ToList());
    }

    private static PosDirectoryRow Row(PosTicketCustomer c, DateTimeOffset? at) => new(PosCustomer.Digits(c.Phone),
        string.IsNullOrWhiteSpace(c.Name) ? PosCustomer.Mask(c.Phone) : c.Name, PosCustomer.Mask(c.Phone), at);

    /// <summary>Заказы точки на имя клиента (с даты, выбранной в покупках), новые первыми.</summary>
    private IEnumerable<Core.Models.OrderSummary> OrdersOf(PosTicketCustomer c, string? locationId) =>
        string.IsNullOrWhiteSpace(c.Name) ? []
        : _services.Orders.Orders.Where(o => (locationId is null || o.LocationId == locationId)
            && string.Equals(o.CustomerName?.Trim(), c.Name.Trim(), StringComparison.CurrentCultureIgnoreCase));

    private PosDirectoryView SoldOf(PosTicketCustomer c, string? locationId)
    {
        var texts = PosCustomerTexts.ForLocale(Taking.Value.Locale);
        var rows = OrdersOf(c, locationId)
            .Select(o => new PosDirectoryRow(o.OrderId,
                "#" + o.OrderNumber.ToString(CultureInfo.InvariantCulture),
                o.TotalAmount.ToString("0.00", CultureInfo.InvariantCulture),
                DateTimeOffset.TryParse(o.SessionStart, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : null))
            .Where(r => _soldFrom is not { } from || r.At is not { } at || at >= from)
            .OrderByDescending(r => r.At)
            .ToList();
        return new PosDirectoryView(texts.SoldTitle, rows);
    }

    private PosCustomerMovement MovementOf(PosTicketCustomer c, string? locationId)
    {
        var orders = OrdersOf(c, locationId).ToList();
        return new PosCustomerMovement(
            orders.Count(o => o.Status is "paid" or "completed" or "closed"),
            orders.Count(o => o.Status is "cancelled" or "rejected" or "refunded"));
    }
}
