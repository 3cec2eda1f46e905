using System.Net;
using System.Text.Json.Nodes;
using Garvora.Core.Staff;
using Garvora.Device;
using Garvora.Orders.Pay;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Оператор кассы по PIN: смена оператора, одобрения защищённых действий (PIN сотрудника, чья роль по правам
/// владельца может одобрять) и запор кассы. PIN и бейдж проверяет облако ({ApiBase}/staff/pin); на кассе
/// PIN не хранится. Запор записан в настройках и переживает перезапуск.
/// </summary>
public sealed partial class PosOperatorModel
{
    private const int MaxInput = 64;
    private readonly StaffApi _staff;
    private readonly StateCell<OperatorUiState> _current;
    private readonly Func<PosPermissionsConfig?> _permissions;
    private readonly Action<PinOperator> _setOperator;
    private readonly PosPrefs _prefs;
    private readonly Func<string> _locale;
    private readonly Action _openManage;
    private TaskCompletionSource<ReceiptApproval?>? _approval;

    public PosOperatorModel(
        StaffApi staff, StateCell<OperatorUiState> current, Func<PosPermissionsConfig?> permissions,
        Action<PinOperator> setOperator, PosPrefs prefs, Func<string> locale, Action openManage)
    {
        _staff = staff;
        _current = current;
        _permissions = permissions;
        _setOperator = setOperator;
        _prefs = prefs;
        _locale = locale;
        _openManage = openManage;
    }

    /// <summary>Панель PIN: открыта ли, зачем, что набрано.</summary>
    public StateCell<PinPadUiState> Pad { get; } = new(PinPadUiState.Closed);

    public string Locale => _locale();

    public PinOperator? Operator => _current.Value.Operator;

    public bool IsLocked => Pad.Value.Request is PinPadRequest.Lock;

    public static bool CanSubmit(PinPadUiState st) => st.Request is not null && !st.Busy && st.Value.Length > 0;

    /// <summary>Знак с клавиатуры, экранной панели или считывателя бейджа.</summary>
    public void Key(char c)
    {
        var st = Pad.Value;
        if (st.Request is null || st.Busy || st.Value.Length >= MaxInput)
        {
            return;
        }
        if (!char.IsAsciiLetterOrDigit(c) && c is not ('%' or ';' or '?' or '=' or '^'))
        {
            return;
        }
        Pad.Value = st with { Value = st.Value + c, Error = null };
    }

    public void Digit(char d) => Key(d);

    public void Backspace()
    {
        var st = Pad.Value;
        if (st.Busy || st.Value.Length == 0)
        {
            return;
        }
        Pad.Value = st with { Value = st.Value[..^1], Error = null };
    }

    /// <summary>
    /// Просит PIN сотрудника, который вправе одобрить действие. null — отменили (или касса заперта).
    /// Новый запрос отменяет прежний, ещё не отвеченный.
    /// </summary>
    public Task<ReceiptApproval?> RequestApprovalAsync(ApprovalKind kind, string? detail = null) =>
        RequestApprovalAsync(new PinPadRequest.Approve(kind, detail));

    /// <summary>Одобрение действия со своим запросом панели (правка товара, смена меню, привязка штрихкода).</summary>
    public Task<ReceiptApproval?> RequestApprovalAsync(PinPadRequest request)
    {
        if (IsLocked)
        {
            return Task.FromResult<ReceiptApproval?>(null);
        }
        _approval?.TrySetResult(null);
        var asked = new TaskCompletionSource<ReceiptApproval?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _approval = asked;
        // Новая просьба — без итога и заметки прежнего удалённого одобрения.
        _ticket = null;
        Remote.Cancel();
        Remote.SetNote("");
        Pad.Value = new PinPadUiState(request, "", null, false);
        return asked.Task;
    }

    /// <summary>Для журнала действия: кто на кассе и чьё одобрение.</summary>
    public OperatorAudit BuildAudit(ReceiptApproval? approval = null) => new(Operator, approval);

    /// <summary>Режим станции (вход в облако отозван): кассира сменяет PIN станции в её выборе сотрудника —
    /// облако PIN не проверит.</summary>
    public Action? StationPick { get; set; }

    public void OpenSwitch()
    {
        if (IsLocked)
        {
            return;
        }
        CancelApproval();
        if (StationPick is { } pick)
        {
            pick();
            return;
        }
        Pad.Value = new PinPadUiState(new PinPadRequest.Switch(), "", null, false);
    }

    /// <summary>Снимает оператора по PIN: касса снова работает от учётной записи и её роли.</summary>
    public void Reset()
    {
        if (IsLocked)
        {
            return;
        }
        CancelApproval();
        _setOperator(null!);
        StationPick?.Invoke();
    }

    /// <summary>Запирает кассу до PIN любого сотрудника; <paramref name="note"/> — чем или кем заперта.</summary>
    public void Lock(string? note)
    {
        CancelApproval();
        var by = note ?? Operator?.Name;
        _prefs.OperatorLock = by ?? "";
        Pad.Value = new PinPadUiState(new PinPadRequest.Lock(by), "", null, false);
    }

    /// <summary>Касса была заперта до перезапуска — запирается снова.</summary>
    public void RestoreLock()
    {
        if (_prefs.OperatorLock is { } by)
        {
            Pad.Value = new PinPadUiState(new PinPadRequest.Lock(by.Length == 0 ? null : by), "", null, false);
        }
    }

    /// <summary>Выход из учётной записи с экрана запора: запор снимается, вход — заново.</summary>
    public void ReleaseLockForSignOut()
    {
        _prefs.OperatorLock = null;
        Pad.Value = PinPadUiState.Closed;
    }

    /// <summary>Закрывает панель (запор так не снимается); ждущий одобрения получает отказ.</summary>
    public void Close()
    {
        if (IsLocked)
        {
            return;
        }
        CancelApproval();
        Pad.Value = PinPadUiState.Closed;
    }

    /// <summary>Из смены оператора — в управление доступом сотрудников.</summary>
    public void OpenManage()
    {
        Close();
        _openManage();
    }

    private void CancelApproval()
    {
        var asked = _approval;
        _approval = null;
        asked?.TrySetResult(null);
    }

    public async Task SubmitAsync()
    {
        var st = Pad.Value;
        if (!CanSubmit(st))
        {
            return;
        }
        if (StaffBadge.Credential(st.Value) is not { } credential)
        {
            Pad.Value = st with { Value = "", Error = PosAppStrings.PosPinInvalid };
            return;
        }
        Pad.Value = st with { Busy = true, Error = null };
        PinOperator? op;
        try
        {
            op = await FindAsync(credential);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Pad.Value = Pad.Value with { Busy = false, Value = "", Error = PosAppStrings.PosPinNetworkError };
            return;
        }
        if (op is null)
        {
            Pad.Value = Pad.Value with { Busy = false, Value = "", Error = PosAppStrings.PosPinInvalid };
            return;
        }
        switch (st.Request)
        {
            case PinPadRequest.Lock:
                _prefs.OperatorLock = null;
                Pad.Value = PinPadUiState.Closed;
                _setOperator(op);
                break;
            case PinPadRequest.Switch:
                Pad.Value = PinPadUiState.Closed;
                _setOperator(op);
                break;
            default:
                // Одобряет только роль с правом одобрять (права владельца из облака).
                if (!PosPermissions.Of(op.Role, _permissions()).CanApprove)
                {
                    Pad.Value = Pad.Value with { Busy = false, Value = "", Error = PosAppStrings.ServiceErrNoRights };
                    return;
                }
                var kind = st.Request is PinPadRequest.Approve a ? a.Kind : ApprovalKind.Settings;
                var detail = (st.Request as PinPadRequest.Approve)?.Detail;
                var asked = _approval;
                _approval = null;
                // PIN ответил на просьбу: запрос администратору, если ждёт, снимается.
                Remote.Cancel();
                Pad.Value = PinPadUiState.Closed;
                asked?.TrySetResult(new ReceiptApproval(op.Sub, op.Name, op.Role, kind, detail, DateTimeOffset.UtcNow));
                break;
        }
    }

    /// <summary>Сотрудник по PIN или бейджу; null — такого нет.</summary>
    private async Task<PinOperator?> FindAsync(string credential)
    {
        try
        {
            var found = await _staff.PostAsync("staff/pin", new JsonObject { ["pin"] = credential }, CancellationToken.None);
            return found is null ? null : new PinOperator((string)found["sub"]!, (string?)found["name"] ?? "", (string?)found["role"]);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }
    }
}
