namespace Garvora.Pos.Host;

/// <summary>Состояние отправленной строки на кухне, как его показывает значок строки.</summary>
public enum SentLineStatus
{
    New,
    Preparing,
    Ready,
    Served,
    Cancelled,
}

public static partial class TakingScreen
{
    /// <summary>Значок строки по её статусу на кухне (те же статусы, что у <see cref="Taking.PosTicketWeb.LineStatus"/>).</summary>
    public static SentLineStatus StatusOf(string? workflowStatus) => workflowStatus switch
    {
        "cooking" => SentLineStatus.Preparing,
        "ready" => SentLineStatus.Ready,
        "served" => SentLineStatus.Served,
        "cancelled" or "rejected" => SentLineStatus.Cancelled,
        _ => SentLineStatus.New,
    };
}
