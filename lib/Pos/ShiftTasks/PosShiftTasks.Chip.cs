namespace Garvora.Pos.ShiftTasks;

public static partial class PosShiftTasks
{
    /// <summary>Чип «Задачи смены» в шапке чека: показан, если экран его не скрыл ("shiftTasks").</summary>
    public static bool ChipShown(Controller.PosViewSettings view) => view.Screen.Shows("shiftTasks");
}
