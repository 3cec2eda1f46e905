namespace Garvora.Pos.App.Session;

/// <summary>
/// Вопрос кассиру: присоединить ли второй открытый счёт к отложенному счёту, который сейчас собирается — текст
/// вопроса и подписи двух ответов (открыть счёт отдельно или объединить).
/// </summary>
public sealed record BillMergeAsk(string Text, string OpenLabel, string MergeLabel);
