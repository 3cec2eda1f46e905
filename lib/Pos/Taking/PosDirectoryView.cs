namespace Garvora.Pos.Taking;

/// <summary>Строка справочника: ключ, заголовок, пояснение, когда (для отбора по периоду).</summary>
public sealed record PosDirectoryRow(string Key, string Title, string? Detail, DateTimeOffset? At);

/// <summary>Справочник на экране: заголовок и строки по порядку.</summary>
public sealed record PosDirectoryView(string Head, IReadOnlyList<PosDirectoryRow> Rows)
{
    public static PosDirectoryView Empty { get; } = new("", []);
}

/// <summary>Движение клиента по заказам точки: завершённые и потерянные (отменённые, отклонённые).</summary>
public sealed record PosCustomerMovement(int OutOperations, int LostOperations);
