namespace Garvora.Core.Models;

/// <summary>Точка продаж, как её отдаёт облако (locations.json владельца).</summary>
public sealed partial record LocationInfo
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    /// <summary>Название для экрана: имя точки, а без него — её id.</summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Name) ? Id : Name;
    /// <summary>Код валюты ISO 4217; пустая строка — не задан.</summary>
    public string Currency { get; init; } = "";
    /// <summary>Код страны ISO 3166-1 alpha-2.</summary>
    public string? Country { get; init; }
    public string? Timezone { get; init; }
    public string? Address { get; init; }
    /// <summary>Тип заведения ("restaurant", "cafe", "retail", "hotel", …).</summary>
    public string? BusinessType { get; init; }
    /// <summary>Префикс точки в хранилище картинок.</summary>
    public string? S3Prefix { get; init; }
    /// <summary>Скидка за оплату наличными, в процентах.</summary>
    public double CashDiscountPercent { get; init; }
    public bool OnlinePaymentEnabled { get; init; }
    public string? MerchantId { get; init; }
    /// <summary>Правила точки (часовой пояс для «до конца дня», смен и расписаний).</summary>
    public LocationPointRules? PointRules { get; init; }
    /// <summary>Язык точки (чеки, экран гостя); null — язык кассы.</summary>
    public string? Language { get; init; }
    /// <summary>Другие языки, на которых гостю можно выдать чек и экран.</summary>
    public IReadOnlyList<string> GuestLanguages { get; init; } = [];
    /// <summary>Предлагаемые чаевые, в процентах.</summary>
    public IReadOnlyList<double>? TipPresets { get; init; }
}

/// <summary>Правила точки: её часовой пояс (IANA); null — пояс кассы.</summary>
public sealed record LocationPointRules(string? Timezone);
