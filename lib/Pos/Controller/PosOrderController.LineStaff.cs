using Garvora.Orders.Taking;
using Garvora.Pos.Taking.LineStaff;

namespace Garvora.Pos.Controller;

/// <summary>Исполнитель строк: вид позиции строки и запись сотрудника на новые строки чека.</summary>
public sealed partial class PosOrderController
{
    /// <summary>Вид позиции строки по меню ("service" и т. п.); товара нет в меню или вид не задан — null.</summary>
    public string? LineItemType(TicketLine line) =>
        _menu?.Categories.SelectMany(c => c.Items).FirstOrDefault(i => i.Id == line.ItemId)?.ItemType;

    /// <summary>
    /// Есть ли уже оплата по заказу на экране: записывать сотрудников на оплаченный заказ нельзя. Новый чек — нет.
    /// </summary>
    public Task<bool> LineStaffPartlyPaidAsync(CancellationToken ct) =>
        Task.FromResult(Taking.Value.TargetOrder is { Status: "paid" });

    /// <summary>
    /// Записывает сотрудника (null — снимает) на новые строки чека: на услугу — исполнителем, на товар — продавцом.
    /// Отправленные строки не меняются. Ответ — сколько строк изменено.
    /// </summary>
    public int SetLineStaff(IReadOnlyCollection<string> lineIds, string? sub)
    {
        var changed = 0;
        Set(t => t with
        {
            Lines = t.Lines.Select(l =>
            {
                if (!lineIds.Contains(l.LineId)) return l;
                changed++;
                return PosLineStaff.Role(l, LineItemType(l)) == LineStaffRole.Provider
                    ? l with { ProviderSub = sub }
                    : l with { SellerSub = sub };
            }).ToList(),
        });
        return changed;
    }
}
