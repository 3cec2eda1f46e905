using Garvora.Core.Models;

namespace Garvora.Pos.Money;

/// <summary>Движение наличных смены: внесение, выплата, инкассация.</summary>
public enum CashMovementType { PayIn, PayOut, Drop }

/// <summary>X — промежуточный отчёт открытой смены, Z — итог закрытой.</summary>
public enum ReportKind { X, Z }

/// <summary>Кассир смены: sub сотрудника и имя (если облако его знает).</summary>
public sealed record ShiftCashier(string Sub, string? Name);

/// <summary>Строка отчёта: сколько операций и на какую сумму.</summary>
public sealed record CashReportLine(int Count, double Total);

/// <summary>
/// Отчёт смены (X или Z), как его считает облако из смены, её движений и оплат точки. Ожидаемые наличные —
/// размен + продажи наличными + внесения − выплаты − инкассации. Слепой отчёт (кассир не видит ожидаемого) прячет
/// наличные продажи и ожидаемую сумму.
/// </summary>
public sealed record CashReport
{
    public string ShiftId { get; init; } = "";
    public ShiftCashier Cashier { get; init; } = new("", null);
    public string OpenedAt { get; init; } = "";
    public string? ClosedAt { get; init; }
    public double OpeningFloat { get; init; }
    public CashReportLine Cash { get; init; } = new(0, 0);
    public CashReportLine Card { get; init; } = new(0, 0);
    public CashReportLine Other { get; init; } = new(0, 0);
    public int OrdersCount { get; init; }
    public double GrossSales { get; init; }
    public CashReportLine? Tips { get; init; }
    public CashReportLine? Tax { get; init; }
    public CashReportLine? Companion { get; init; }
    public CashReportLine? ServiceCharge { get; init; }
    public CashReportLine? CashRounding { get; init; }
    public CashReportLine? Donations { get; init; }
    public double PayIn { get; init; }
    public double PayOut { get; init; }
    public double Drops { get; init; }
    public double ExpectedCash { get; init; }
    public double? CountedCash { get; init; }
    public double? Discrepancy { get; init; }
    public bool Blind { get; init; }
}

/// <summary>Смена кассы. Pending — открыта на кассе, облако ещё не подтвердило.</summary>
public sealed record CashShiftRecord
{
    public string Id { get; init; } = "";
    public string LocationId { get; init; } = "";
    public ShiftCashier Cashier { get; init; } = new("", null);
    public string OpenedAt { get; init; } = "";
    public string? ClosedAt { get; init; }
    public double OpeningFloat { get; init; }
    public bool Pending { get; init; }
    public CashReport? Report { get; init; }
    public bool IsOpen => ClosedAt == null;
}

/// <summary>Показанный отчёт: сам отчёт, его вид и признак «посчитан по местной копии».</summary>
public sealed record ShownReport(CashReport Report, ReportKind Kind, bool Provisional = false);

/// <summary>Требование пересчёта: первый подсчёт разошёлся с ожидаемым больше допуска. Discrepancy null — слепое
/// закрытие (разница кассиру не показывается).</summary>
public sealed record CloseRecount(double FirstCounted, double? Discrepancy, double? Tolerance);

/// <summary>Период истории закрытых смен.</summary>
public enum ShiftHistoryPeriod { Recent, Today, Yesterday, CurrentWeek, LastWeek, CurrentMonth }

/// <summary>Фильтр истории: период и кассир ("" — все).</summary>
public sealed record ShiftHistoryFilter(ShiftHistoryPeriod Period, string CashierSub)
{
    public bool Active => Period != ShiftHistoryPeriod.Recent || CashierSub.Length > 0;
}

public static class ShiftHistoryFilters
{
    public static IReadOnlyList<ShiftHistoryPeriod> All { get; } = Enum.GetValues<ShiftHistoryPeriod>();

    public static string Id(ShiftHistoryPeriod p) => p switch
    {
        ShiftHistoryPeriod.Today => "today",
        ShiftHistoryPeriod.Yesterday => "yesterday",
        ShiftHistoryPeriod.CurrentWeek => "week",
        ShiftHistoryPeriod.LastWeek => "last-week",
        ShiftHistoryPeriod.CurrentMonth => "month",
        _ => "recent",
    };

    /// <summary>Границы периода [from, to) в UTC относительно <paramref name="now"/>; Recent — без границ.</summary>
    public static (DateTimeOffset? From, DateTimeOffset? To) Range(ShiftHistoryPeriod p, DateTimeOffset now)
    {
        var day = new DateTimeOffset(now.Date, now.Offset);
        var week = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
        var month = new DateTimeOffset(now.Year, now.Month, 1, 0, 0, 0, now.Offset);
        return p switch
        {
            ShiftHistoryPeriod.Today => (day, day.AddDays(1)),
            ShiftHistoryPeriod.Yesterday => (day.AddDays(-1), day),
            ShiftHistoryPeriod.CurrentWeek => (week, week.AddDays(7)),
            ShiftHistoryPeriod.LastWeek => (week.AddDays(-7), week),
            ShiftHistoryPeriod.CurrentMonth => (month, month.AddMonths(1)),
            _ => (null, null),
        };
    }
}

/// <summary>Поставщик из справочника облака.</summary>
public sealed record SupplierCard(string Id, string Name);

/// <summary>Контрагент выплаты: имя (вручную или из справочника), документ, категория движения.</summary>
public sealed record SupplierPayout(string? Name, string? Doc, string Category, string? SupplierId);

/// <summary>Состояние экрана смены.</summary>
public sealed record CashShiftUiState
{
    public bool Loading { get; init; }
    public bool Busy { get; init; }
    public string? Error { get; init; }
    public string? LocationId { get; init; }
    public string? LocationName { get; init; }
    public string? LocationCurrency { get; init; }
    /// <summary>Точки на выбор, когда касса не знает своей.</summary>
    public IReadOnlyList<LocationInfo> LocationChoices { get; init; } = [];
    public CashShiftRecord? Current { get; init; }
    /// <summary>Время местной копии смены (мс Unix), когда облако не ответило.</summary>
    public long? CopyAtMs { get; init; }
    public ShownReport? Report { get; init; }
    /// <summary>X перед закрытием: системный подсчёт.</summary>
    public CashReport? CloseXReport { get; init; }
    public bool CloseXProvisional { get; init; }
    public bool CloseOffline { get; init; }
    /// <summary>Причины расхождения, когда облако требует выбрать одну.</summary>
    public IReadOnlyList<string>? CloseReasons { get; init; }
    public CloseRecount? CloseRecount { get; init; }
    public IReadOnlyList<CashShiftRecord>? History { get; init; }
    public ShiftHistoryFilter HistoryFilter { get; init; } = new(ShiftHistoryPeriod.Recent, "");
    public IReadOnlyList<ShiftCashier> HistoryCashiers { get; init; } = [];
    /// <summary>Подсчёт по купюрам включён.</summary>
    public bool CashDenominationCount { get; init; }
    public bool HasOpenShift => Current is { IsOpen: true };
}
