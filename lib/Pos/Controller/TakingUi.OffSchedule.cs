using Garvora.Orders.Hall;

namespace Garvora.Pos.Controller;

public sealed partial record TakingUi
{
    /// <summary>
    /// Товар вне периода меню: без <paramref name="periodId"/> — вне текущего (отмечено при загрузке меню), с ним —
    /// товар с периодами, среди которых этого нет.
    /// </summary>
    public bool OffSchedule(CdnMenuItem item, string? periodId) =>
        periodId is null ? item.OffPeriod : item.Periods.Count > 0 && !item.Periods.Contains(periodId);
}
