using Garvora.Orders.Pay;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Host;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Оператор кассы: одобрение администратором издалека вместо PIN на той же панели.</summary>
public sealed partial class PosOperatorModel
{
    private RemoteApprovalFlow? _remote;
    private RemoteApprovalTicket? _ticket;

    /// <summary>Удалённое одобрение текущей просьбы панели PIN.</summary>
    public RemoteApprovalFlow Remote => _remote ??= new RemoteApprovalFlow(_staff, RemoteAsk, ApplyRemoteAsync);

    public RemoteApprovalTexts RemoteTexts { get; } = new(new PosText(k => PosAppStrings.Table[k]));

    /// <summary>Просьба одобрить с тем, что увидит администратор, если одобрять будут издалека.</summary>
    public Task<ReceiptApproval?> RequestApprovalAsync(ApprovalKind kind, string? detail, RemoteApprovalTicket? ticket)
    {
        var asked = RequestApprovalAsync(kind, detail);
        _ticket = ticket;
        return asked;
    }

    private RemoteApprovalAsk? RemoteAsk() => Pad.Value.Request is PinPadRequest.Approve a
        ? new RemoteApprovalAsk(a.Kind, a.Detail, _ticket, Operator?.Sub, Operator?.Name)
        : null;

    /// <summary>Решение администратора закрывает просьбу так же, как его PIN.</summary>
    private Task<bool> ApplyRemoteAsync(RemoteApprovalRequest r)
    {
        if (_approval is not { } asked || Pad.Value.Request is not PinPadRequest.Approve a) return Task.FromResult(false);
        _approval = null;
        _ticket = null;
        Pad.Value = PinPadUiState.Closed;
        asked.TrySetResult(new ReceiptApproval(r.DecidedBySub ?? "", r.DecidedBy ?? "", r.DecidedByRole, a.Kind, a.Detail, DateTimeOffset.UtcNow)
            { Ticket = r.Id });
        return Task.FromResult(true);
    }
}
