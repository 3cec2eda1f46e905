using Garvora.Device;
using Garvora.Orders.Taking;
using Garvora.Pos.Taking;

namespace Garvora.Pos.Host;

/// <summary>
/// Согласие на отмену отправленных строк: контроллер спрашивает (<see cref="GateAsync"/>), экран показывает
/// <see cref="Ask"/> и отвечает (<see cref="Answer"/>). Тому, кто сам отменять не вправе, нужен PIN старшего.
/// </summary>
public sealed class TakingVoidGate
{
    private readonly Func<string, Task<ReceiptApproval?>> _approve;
    private TaskCompletionSource<VoidAnswer?>? _pending;

    public TakingVoidGate(Func<string, Task<ReceiptApproval?>> approve) => _approve = approve;

    /// <summary>Открытый вопрос; null — ничего не спрашивается.</summary>
    public StateCell<VoidAsk?> Ask { get; } = new(null);

    /// <summary>Спрашивает согласие; null — отказ. Новый вопрос снимает прежний как отказ.
    /// <paramref name="mayVoid"/>: кассир сам вправе отменять (иначе, по правилам точки, нужен PIN).</summary>
    public async Task<VoidAnswer?> GateAsync(VoidAsk ask, bool mayVoid)
    {
        _pending?.TrySetResult(null);
        var pending = new TaskCompletionSource<VoidAnswer?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending = pending;
        Ask.Value = ask;
        VoidAnswer? answer;
        try { answer = await pending.Task; }
        finally
        {
            if (_pending == pending)
            {
                _pending = null;
                Ask.Value = null;
            }
        }
        if (answer is null || mayVoid || !ask.Policy.NeedsPin) return answer;
        return await _approve(ask.Detail) is { } approval ? answer with { Approval = approval } : null;
    }

    public void Answer(VoidAnswer? answer) => _pending?.TrySetResult(answer);

    /// <summary>Причины отмены для выбора: свои причины точки, а без них — встроенные.</summary>
    public static IReadOnlyList<string> ReasonChips(IReadOnlyList<string>? location, string locale, IReadOnlyList<string> builtIn) =>
        location is { Count: > 0 } own ? own : builtIn;

    public static bool CanConfirm(VoidPolicy policy, string reason) => !policy.RequireReason || reason.Trim().Length > 0;

    public static VoidAnswer Compose(VoidPolicy policy, string reason, VoidDisposition disposition) =>
        new(reason.Trim().Length > 0 ? reason.Trim() : null, policy.WasteChoice ? disposition : VoidDisposition.ReturnToStock);
}
