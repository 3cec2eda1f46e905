using System.Text.Json.Nodes;
using Garvora.Core.Support;
using Garvora.Device;
using Garvora.Pos.App.Strings;
using Garvora.Pos.Data;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>
/// Касса как её видит облако ({ApiBase}/registers/{id}): работает, заперта издалека или выведена из работы,
/// и диагональ её экрана. Состояние перечитывается раз в минуту; снять запор можно PIN того, кто вправе одобрять.
/// </summary>
public sealed class PosRegisterModel
{
    public enum ScreenDiagResult
    {
        Saved,
        Failed,
    }

    private static readonly TimeSpan Period = TimeSpan.FromMinutes(1);
    private readonly PosSession _session;
    private readonly PosOperatorModel _operator;
    // Срок сессии, взятый, пока она жива: после выхода её источник закрыт и Life бросает.
    private readonly CancellationToken _life;
    private Timer? _timer;

    public PosRegisterModel(PosSession session, PosOperatorModel op)
    {
        _session = session;
        _operator = op;
        _life = session.Life;
    }

    public StateCell<PosRegisterScreen> Screen { get; } = new(PosRegisterScreen.Active);
    public StateCell<string?> Error { get; } = new(null);

    /// <summary>Диагональ экрана этой кассы, как она записана в облаке.</summary>
    public PosScreenDiagEntry? ScreenDiag { get; private set; }

    /// <summary>В облаке другая диагональ, чем знала касса (задали с другого места).</summary>
    public event Action<PosScreenDiagEntry>? ScreenDiagSeen;

    private string Path => "registers/" + Uri.EscapeDataString(_session.DeviceId);

    /// <summary>Перечитывает состояние раз в минуту, пока жива сессия: её закрытие останавливает таймер.</summary>
    public void Start()
    {
        if (_timer is not null) return;
        _timer = new Timer(_ => _ = RefreshAsync(), null, TimeSpan.Zero, Period);
        _life.Register(_timer.Dispose);
    }

    public async Task RefreshAsync()
    {
        if (_life.IsCancellationRequested)
        {
            _timer?.Dispose();
            return;
        }
        try
        {
            Apply(await _session.StaffApi.GetAsync(Path, _life));
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Без сети касса остаётся в последнем известном состоянии.
            _session.Log.Warn("register", "состояние кассы", e);
        }
    }

    private void Apply(JsonNode? node)
    {
        // Только смена состояния: одинаковое каждую минуту не перестраивает лист запора и не закрывает PIN.
        if (PosRegisterScreen.Parse(node) is var screen && screen != Screen.Value) Screen.Value = screen;
        if (node?["screenDiag"] is { } diag)
        {
            var entry = new PosScreenDiagEntry(diag.GetValueKind() == System.Text.Json.JsonValueKind.Number ? diag.GetValue<double>() : null, (string?)node["at"]);
            if (ScreenDiag?.Inches != entry.Inches)
            {
                ScreenDiag = entry;
                ScreenDiagSeen?.Invoke(entry);
            }
        }
    }

    /// <summary>Снимает запор (или возвращает кассу в работу) по PIN сотрудника с правом одобрять.</summary>
    public async Task UnlockAsync()
    {
        var approval = await _operator.RequestApprovalAsync(ApprovalKind.Register, null);
        if (approval is null)
        {
            return;
        }
        try
        {
            Apply(await _session.StaffApi.PostAsync(Path,
                new JsonObject { ["state"] = "active", ["approvedBy"] = approval.BySub, ["reason"] = null }, _session.Life));
            Error.Value = null;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Error.Value = PosAppStrings.PosPinNetworkError;
        }
    }

    public async Task<ScreenDiagResult> SetScreenDiagAsync(double? inches)
    {
        try
        {
            await _session.StaffApi.PostAsync(Path, new JsonObject { ["screenDiag"] = inches }, _session.Life);
            ScreenDiag = new PosScreenDiagEntry(inches, DateTimeOffset.UtcNow.ToString("O"));
            return ScreenDiagResult.Saved;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            _session.Log.Warn("register", "диагональ экрана", e);
            return ScreenDiagResult.Failed;
        }
    }
}
