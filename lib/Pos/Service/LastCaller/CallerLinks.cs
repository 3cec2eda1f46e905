using System.Globalization;
using System.Runtime.CompilerServices;
using Garvora.Pos.Controller;

namespace Garvora.Pos.Service.LastCaller;

/// <summary>Как начать чек по звонку.</summary>
public enum CallerTicketMode
{
    Pickup,
    Delivery,
}

/// <summary>Звонок, по которому начат чек: id звонка, точка и заказ, сохранённый из этого чека (null — ещё нет).</summary>
public sealed record CallerLink(string CallId, string LocationId, string? OrderId);

/// <summary>Звонки, что прошли мимо кассы: с какого времени журнал стоял и время каждого пропущенного звонка.</summary>
public sealed record CallerAbsence(DateTimeOffset StableAt, IReadOnlyList<string> BridgedIds);

/// <summary>Правила «Последнего звонка».</summary>
public static class PosCaller
{
    /// <summary>
    /// Какими чеками можно ответить на звонок: навынос, когда касса выбирает тип заказа, и доставка, когда её можно
    /// начать. Пусто — чек по звонку не начать.
    /// </summary>
    public static IReadOnlyList<CallerTicketMode> Modes(bool orderTypes, bool delivery) =>
        !orderTypes ? [] : delivery ? [CallerTicketMode.Pickup, CallerTicketMode.Delivery] : [CallerTicketMode.Pickup];
}

/// <summary>
/// Связь звонка с чеком кассы (одна на контроллер заказа): какой звонок привёл к чеку, какой заказ из него вышел,
/// и какие звонки сменились на табло, не дождавшись чека.
/// </summary>
public sealed class CallerLinks
{
    private static readonly ConditionalWeakTable<PosOrderController, CallerLinks> All = new();
    private readonly object _gate = new();
    private readonly List<DateTimeOffset> _unanswered = [];
    private string? _boardLocation;
    private CallerAbsence? _absence;

    private CallerLinks(PosOrderController ctl)
    {
        // Заказ, в который сохранился связанный чек, становится заказом звонка.
        ctl.Saved += order => Adopt(order.OrderId, order.LocationId);
    }

    private void Adopt(string orderId, string locationId)
    {
        lock (_gate)
            if (Current is { OrderId: null } link && link.LocationId == locationId)
                Current = link with { OrderId = orderId };
    }

    public static CallerLinks Of(PosOrderController ctl) => All.GetValue(ctl, c => new CallerLinks(c));

    public CallerLink? Current { get; private set; }

    /// <summary>Чек начат по звонку: прежняя связь заменяется, пропущенные до него звонки больше не копятся.</summary>
    public void Start(string callId, string locationId)
    {
        lock (_gate)
        {
            Current = new CallerLink(callId, locationId, null);
            _unanswered.Clear();
        }
    }

    public void Clear()
    {
        lock (_gate) Current = null;
    }

    /// <summary>Снимает связь, если это всё ещё она.</summary>
    public void ClearIf(CallerLink link)
    {
        lock (_gate)
            if (Equals(Current, link)) Current = null;
    }

    /// <summary>За этот звонок ещё ждут заказа: чек по нему начат, заказа пока нет.</summary>
    public bool Awaiting(CallerCallRecord call)
    {
        lock (_gate) return Current is { OrderId: null } link && link.CallId == call.CallId;
    }

    /// <summary>
    /// Новый звонок на табло точки. Звонок, которого сменил более новый без чека по нему, пропущен кассой: такие
    /// копятся в отчёт (см. <see cref="TakeAbsenceReport"/>). Смена точки начинает счёт заново.
    /// </summary>
    public void NoteBoardOrder(string locationId, DateTimeOffset received)
    {
        lock (_gate)
        {
            if (_boardLocation != locationId)
            {
                _boardLocation = locationId;
                _unanswered.Clear();
            }
            if (_unanswered.Count > 0 && received <= _unanswered[^1]) return;
            _unanswered.Add(received);
            if (_unanswered.Count < 2) return;
            var missed = _unanswered.Take(_unanswered.Count - 1).ToList();
            _absence = new CallerAbsence(_absence?.StableAt ?? missed[0],
                [.. _absence?.BridgedIds ?? [], .. missed.Select(m => m.ToString("O", CultureInfo.InvariantCulture))]);
            _unanswered.RemoveRange(0, missed.Count);
        }
    }

    /// <summary>Накопленный отчёт о пропущенных звонках (для владельца, вошедшего сейчас); отдаётся один раз.</summary>
    public CallerAbsence? TakeAbsenceReport(string? owner)
    {
        lock (_gate)
        {
            var report = _absence;
            _absence = null;
            return report;
        }
    }
}
