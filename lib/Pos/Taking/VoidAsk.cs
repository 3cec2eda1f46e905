namespace Garvora.Pos.Taking;

/// <summary>Куда идёт отменённое блюдо: назад на склад или в списание.</summary>
public enum VoidDisposition
{
    ReturnToStock,
    Waste,
}

public static class VoidDispositions
{
    /// <summary>Как вид пишется в заказе: "return" или "waste".</summary>
    public static string Wire(VoidDisposition d) => d == VoidDisposition.Waste ? "waste" : "return";
}

/// <summary>Правила отмены отправленных строк точки: нужна ли причина, предлагается ли списание, нужен ли PIN
/// тому, кто сам отменять не вправе.</summary>
public sealed record VoidPolicy(bool RequireReason, bool WasteChoice, bool NeedsPin);

/// <summary>Согласие на отмену: какие блюда и по каким правилам.</summary>
public sealed record VoidAsk(IReadOnlyList<string> Names, VoidPolicy Policy, string Detail);

/// <summary>Ответ кассира на отмену: причина, куда блюдо, и кто одобрил, если нужно было.</summary>
public sealed record VoidAnswer(string? Reason, VoidDisposition Disposition, Garvora.Orders.Taking.ReceiptApproval? Approval = null);
