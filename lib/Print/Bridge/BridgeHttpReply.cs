namespace Garvora.Print.Bridge;

/// <summary>Ответ моста на HTTP-вызов: ответил (любой статус) или не ответил вовсе.</summary>
public abstract record BridgeHttpReply
{
    private BridgeHttpReply() { }

    /// <summary>Мост ответил: статус HTTP и тело.</summary>
    public sealed record Answered(int Status, string Body) : BridgeHttpReply;

    /// <summary>Ответа нет: моста нет, связь не установлена, сертификат не тот или вышло время.</summary>
    public sealed record NoAnswer(string Reason) : BridgeHttpReply;
}
