using Garvora.Core.Models;
using Garvora.Core.Support;
using Garvora.Core.Telemetry;
using Garvora.Device;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Часть сессии, которую зовут окно и оболочка: выбор точки, место запуска, экран кассы, журналы
/// устройства, сигнал Wi-Fi.</summary>
public sealed partial class PosSession
{
    private DeviceLogs? _deviceLogs;

    /// <summary>Имя этого компьютера для других устройств точки.</summary>
    public static string? ComputerName => string.IsNullOrWhiteSpace(Environment.MachineName) ? null : Environment.MachineName;

    /// <summary>Имя кассы для других устройств: заданное в настройках кассы, иначе имя компьютера.</summary>
    public string? RegisterName => string.IsNullOrWhiteSpace(Prefs.RegisterName) ? ComputerName : Prefs.RegisterName;

    /// <summary>Отчёты об ошибках приложения (задаёт окно).</summary>
    public ErrorTelemetry? Telemetry { get; set; }

    /// <summary>Окно выбора принтера (задаёт оболочка): точка, вид документа → выбор; null — закрыто без выбора.</summary>
    public Func<string, string, Task<Garvora.Orders.Bill.PrinterPick?>>? PickPrinter { get; set; }

    /// <summary>Сигнал Wi-Fi этой кассы.</summary>
    public PosWifiSignal WifiSignal { get; } = new();

    /// <summary>Точки на выбор (лист выбора точки открыт); null — лист закрыт.</summary>
    public StateCell<IReadOnlyList<LocationInfo>?> LocationChoice { get; } = new(null);

    /// <summary>Сменить точку можно, когда их несколько и заказ не начат.</summary>
    public bool CanSwitchLocation => AllLocations.Count > 1 && !OrderStarted;

    /// <summary>Заказ начат: в чеке есть строки или он дополняет заказ (пустой новый чек — не начат).</summary>
    private bool OrderStarted => Controller.Taking.Value is { Active: true } t && (t.Lines.Count > 0 || t.TargetOrder is not null);

    /// <summary>Журнал устройства уходит в облако, когда есть вход (с сетевым стартом).</summary>
    public void AttachDeviceLogs(DeviceLogs? logs) => _deviceLogs = logs;

    /// <summary>Окно снова активно: досылка уже разбужена окном; обновить сводку доставки.</summary>
    public void OnWindowActivated()
    {
        _activations++;
        WifiSignal.Refresh();
        _ = RefreshSyncHealthAsync();
    }

    /// <summary>Открывает лист выбора точки; false — выбирать не из чего.</summary>
    public bool OfferLocationSwitch()
    {
        if (!CanSwitchLocation)
        {
            return false;
        }
        LocationChoice.Value = AllLocations;
        return true;
    }

    /// <summary>Касса работает на выбранной точке: выбор хранится в pos-prefs.json, новый заказ — на ней.</summary>
    public void ChooseLocation(string locationId)
    {
        Prefs.ShiftLocationId = locationId;
        TakingLocationId = null;
        LocationChoice.Value = null;
        if (!OrderStarted)
        {
            Controller.StartNewOrder(null, locationId);
        }
        LocationsChanged?.Invoke();
        BindLan();
    }

    public void DismissLocationChoice()
    {
        if (LocationChoice.Value is not null)
        {
            LocationChoice.Value = null;
        }
    }

    /// <summary>Место запуска из входа кодом с устройства: точка и экран кассы берутся один раз.</summary>
    public void ExpectLaunchPlace(PosLaunchPlace place)
    {
        // Точки ещё не прочитаны: заказ начнёт StartTakingAsync на точке из настроек, куда её записал вход.
        if (AllLocations.Count == 0) return;
        place.Apply(ChooseLocation, w => SelectWorkspace(place.LocationId, w));
    }

    /// <summary>Экран кассы (зал или бар) для точки; хранится в настройках кассы.</summary>
    public void SelectWorkspace(string locationId, string? workspaceId)
    {
        Prefs.SetWorkspaceChoice(locationId, workspaceId);
        Log.Info("session", $"экран кассы {workspaceId ?? "по маршрутизации"} на точке {locationId}");
        Controller.ReapplyViewSettings(locationId);
        LocationsChanged?.Invoke();
    }

    /// <summary>Выход с забыванием: оператор по PIN снят, настройки этой учётной записи на кассе стёрты.</summary>
    public void ForgetMeOnThisRegister()
    {
        Operator.Value = new OperatorUiState(null, null);
        RecomputePermissions();
        Prefs.ForgetAccount();
    }

    /// <summary>Диагональ экрана задана (здесь или с другого места): хранится на кассе для размеров экрана.</summary>
    public void SetScreenManualDiag(Garvora.Pos.Data.PosScreenDiagEntry? entry) => Prefs.ScreenManualDiag = entry?.Inches;
}
