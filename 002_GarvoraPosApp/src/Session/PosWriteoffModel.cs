using Garvora.Device;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;
using Garvora.Pos.Print;
using Garvora.Pos.Taking;

namespace Garvora.Pos.App.Session;

/// <summary>Окно списания: открыто ли, позиции чека, запись в работе, ошибка, нужно ли одобрение менеджера.</summary>
public sealed record WriteoffUiState(bool Open = false, IReadOnlyList<PosWriteoffItem>? Items = null, bool Busy = false,
    string? Error = null, bool NeedsApproval = false);

/// <summary>
/// Списание позиций текущего чека с причиной: запись в журнал списаний точки в облаке ({ApiBase}/rpc/writeoffs-{точка}),
/// акт на чековый принтер по желанию, затем чек очищается. Без права отмены у роли — PIN менеджера.
/// </summary>
public sealed class PosWriteoffModel
{
    readonly PosSession _session;
    readonly PosOperatorModel _operator;
    Action? _done;

    public PosWriteoffModel(PosSession session, PosOperatorModel op)
    {
        _session = session;
        _operator = op;
    }

    public StateCell<WriteoffUiState> State { get; } = new(new WriteoffUiState());

    public static string ReasonLabel(string id) => id switch
    {
        "waste" => PosAppStrings.WriteoffReasonWaste,
        "spoiled" => PosAppStrings.WriteoffReasonSpoiled,
        "broken" => PosAppStrings.WriteoffReasonBroken,
        "staff" => PosAppStrings.WriteoffReasonStaff,
        _ => PosAppStrings.WriteoffReasonOther,
    };

    /// <summary>Открывает окно над строками чека; done — что сделать после записи (новый чек).</summary>
    public void Open(Action done)
    {
        if (State.Value.Busy) return;
        _done = done;
        State.Value = new WriteoffUiState(true, PosWriteoff.ItemsOf(_session.Controller.Taking.Value.Lines),
            NeedsApproval: _session.Operator.Value.Permissions?.CanVoid != true);
    }

    public void Dismiss()
    {
        if (State.Value.Busy) return;
        _done = null;
        State.Value = new WriteoffUiState();
    }

    public async Task ConfirmAsync(PosWriteoffDraft draft)
    {
        var st = State.Value;
        if (!st.Open || st.Busy || st.Items is not { Count: > 0 } items) return;
        var loc = _session.Controller.Taking.Value.Location?.Id ?? _session.CurrentLocation?.Id;
        if (loc is null) return;
        ReceiptApproval? approval = null;
        if (st.NeedsApproval && (approval = await _operator.RequestApprovalAsync(ApprovalKind.Void, PosAppStrings.WriteoffTitle)) is null)
            return;
        State.Value = st with { Busy = true, Error = null };
        var by = _session.Acting;
        var at = DateTimeOffset.UtcNow;
        try
        {
            await _session.StaffApi.PostAsync("/rpc/writeoffs-" + loc,
                PosWriteoff.Record(loc, items, draft, by?.Sub, by?.Name, approval?.BySub, at), _session.Life);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _session.Log.Warn("writeoff", "списание не записано", ex);
            State.Value = State.Value with { Busy = false, Error = PosAppStrings.WriteoffSaveFailed };
            return;
        }
        if (draft.Print)
            await _session.SlipPrinter.PrintAsync(loc, PosWriteoff.Blank(PosAppStrings.WriteoffTitle, PosAppStrings.WriteoffReasonLabel,
                ReasonLabel(draft.Reason), items, draft.Note, by?.Name, at), SlipPrinter.NewOpId(), _session.PrecheckText(), _session.Life);
        var done = _done;
        _done = null;
        State.Value = new WriteoffUiState();
        _session.ShowFlash(PosAppStrings.WriteoffSaved);
        done?.Invoke();
    }
}
