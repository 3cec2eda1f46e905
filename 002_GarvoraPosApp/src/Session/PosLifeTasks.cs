namespace Garvora.Pos.App.Session;

/// <summary>Задачи, запущенные кнопкой без ожидания: их сбой не теряется, отмена жизни сеанса — не сбой.</summary>
public static class PosLifeTasks
{
    public static void Track(this CancellationToken life, Task task) =>
        task.ContinueWith(t =>
        {
            if (t.Exception?.GetBaseException() is { } e && !(e is OperationCanceledException && life.IsCancellationRequested))
                System.Diagnostics.Trace.TraceWarning("задача кнопки: " + e);
        }, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);
}
