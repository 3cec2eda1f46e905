using Garvora.Orders.Taking;
using Garvora.Pos.Controller;

namespace Garvora.Pos.OrderLifecycle;

/// <summary>Курс, который пора подать: его номер и придержанные строки.</summary>
public sealed record FireCourseStep(int Course, IReadOnlyList<string> LineIds);

/// <summary>Итог подачи курса: удалось ли и почему нет.</summary>
public sealed record FireCourseResult(bool Success, string? Error);

/// <summary>Подача курсов: строки курса старше первого придерживаются на кухне, пока курс не подадут.</summary>
public static class PosFireCourse
{
    /// <summary>Строки заказа на экране, которые уже у кухни.</summary>
    public static IReadOnlyList<TicketLine> OrderLines(TakingUi ui) =>
        ui.TargetOrder is null ? [] : ui.SentLines;

    /// <summary>Наименьший курс с придержанными строками (отменённые не в счёт); null — подавать нечего.</summary>
    public static FireCourseStep? Next(IReadOnlyList<TicketLine> lines)
    {
        var held = lines.Where(l => l.Held && !l.IsCompanion && l.WorkflowStatus is not ("cancelled" or "rejected")).ToList();
        if (held.Count == 0) return null;
        var course = held.Min(l => l.Course ?? 1);
        return new FireCourseStep(course, held.Where(l => (l.Course ?? 1) == course).Select(l => l.LineId).ToList());
    }
}
