namespace Garvora.Pos.Controller;

/// <summary>
/// Окно клиента, как его читает карточка поиска: вкладка ("find" — поиск, "card" — карточка клиента чека),
/// справочник гостей выключен у точки или ещё грузится, карточка клиента чека.
/// </summary>
public sealed partial record PosCustomerUi
{
    public string Tab { get; init; } = "find";
    public bool DirectoryOff { get; init; }
    public bool LoadingSources { get; init; }
    /// <summary>Карточка клиента чека; null — не читалась.</summary>
    public PosCustomerCard? Card { get; init; }
}

/// <summary>Карточка клиента: грузится ли, история визитов, долг (null — не известен), абонементы.</summary>
public sealed record PosCustomerCard(bool Loading, PosCustomerHistory? History, double? Debt, IReadOnlyList<PosCustomerMembership>? Memberships);

/// <summary>История клиента у точки: имя, визиты, потрачено, последний визит (ISO).</summary>
public sealed record PosCustomerHistory(string? Name, int Visits, double Spent, string LastAt);

/// <summary>Абонемент клиента: план, осталось визитов или остаток (в копейках, в своей валюте).</summary>
public sealed record PosCustomerMembership(string PlanName, int? VisitsRemaining, long? BalanceMinor, string? Currency);

/// <summary>Найденный клиент: телефон, имя, последние цифры карты, визиты и долг, если известны.</summary>
public sealed record PosCustomerHit(string Phone, string? Name, string? CardLast4, int? Visits, double? Debt);
