using System.Text.Json.Nodes;
using Garvora.Core.Update;
using Garvora.Pos.App.Ui;
using Garvora.Pos.Catalog;
using Garvora.Pos.Display;
using Garvora.Pos.Money;

namespace Garvora.Pos.App.Session;

/// <summary>Сессия кассы: экран покупателя, отчёт об обновлении в записи кассы.</summary>
public sealed partial class PosSession
{
    private (UpdateStage Stage, string? Available, string? Error)? _updateSent;
    private PosSupportDiag? _diag;
    private StaffCredentialsFlow? _staffCredentials;
    private PosStationApi? _stationApi;
    private PosStationHub? _companions;

    /// <summary>Вид этого устройства: по экрану окна кассы и сенсору (выбор на кассе прежде найденного).</summary>
    public PosFormFactor FormFactor => PosDeviceClass.Detect(Prefs.TouchScreen);

    /// <summary>Станция этой кассы в облаке.</summary>
    public PosStationApi StationApi => _stationApi ??= new PosStationApi(StaffApi, DeviceId);

    /// <summary>Телефоны станции (нужен мост кассы); опрос останавливается с концом сессии.</summary>
    public PosStationHub Companions
    {
        get
        {
            if (_companions is not null) return _companions;
            _companions = new PosStationHub(StationApi, () => Bridge.Pair.Value is not null || Bridge.LocalPort.Value is not null, Log);
            Life.Register(_companions.Dispose);
            return _companions;
        }
    }

    /// <summary>Управление PIN и бейджами коллег: управляет вошедший по PIN с правом одобрять или подтвердивший себя.</summary>
    public StaffCredentialsFlow StaffCredentials => _staffCredentials ??= new StaffCredentialsFlow(StaffApi,
        () => Operator.Value.Operator, role => PosPermissions.Of(role, Permissions).CanApprove);

    /// <summary>Диагностика для поддержки (запросы поддержки и обращения кассира).</summary>
    public PosSupportDiag Diag => _diag ??= new PosSupportDiag(this);

    /// <summary>Экран покупателя окна кассы; null — его нет.</summary>
    public IPosCustomerScreen? CustomerScreen { get; set; }

    /// <summary>Состояние обновления кассы (ставит окно).</summary>
    public Func<UpdateReport>? UpdateReport { get; set; }

    /// <summary>Обновление сменило стадию: версия и стадия уходят в запись кассы в облаке (registers/{касса}).</summary>
    public void NotifyUpdateReport()
    {
        if (UpdateReport?.Invoke() is not { } r) return;
        // Прогресс скачивания не отправляется — только смена стадии, предложенной версии или ошибки.
        if (_updateSent == (r.Stage, r.Available, r.Error)) return;
        _updateSent = (r.Stage, r.Available, r.Error);
        var body = new JsonObject
        {
            ["version"] = r.Current,
            ["update"] = new JsonObject
            {
                ["stage"] = r.Stage.ToString(), ["available"] = r.Available, ["error"] = r.Error,
                ["checkedAt"] = r.CheckedAt?.ToString("O"),
            },
        };
        _ = Task.Run(async () =>
        {
            try { await StaffApi.PostAsync("registers/" + Uri.EscapeDataString(DeviceId), body, Life); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
            {
                _updateSent = null;
                Log.Warn("update", "отчёт об обновлении в запись кассы", e);
            }
        });
    }

    /// <summary>Диагональ экрана по монитору (EDID, а как ответит xrandr — по нему); null — неизвестна.</summary>
    public double? ScreenPassportDiagIn
    {
        get
        {
            // Размеры xrandr спрашиваются один раз в фоне; следующее чтение их уже видит.
            PosScreenPassport.Watch(() => { });
            return PosScreenPassport.Probe().DiagonalIn;
        }
    }

    /// <summary>Диагональ, заданная на кассе руками; null — не задана.</summary>
    public PosScreenManualDiag? ScreenManualDiag => Prefs.ScreenManualDiag is { } d ? new PosScreenManualDiag(d) : null;

    /// <summary>Размер экрана: выбранный класс, ручная или измеренная диагональ.</summary>
    public PosScreenSize ScreenSize => PosScreenSize.Of(Prefs.ScreenSizeClass, Prefs.ScreenManualDiag, ScreenPassportDiagIn);

    /// <summary>Сенсорный экран, выбранный на кассе; null — определять самой.</summary>
    public void SetTouchScreen(bool? value) => Prefs.TouchScreen = value;

    /// <summary>Имя кассы, набранное в меню устройства; пустое снимает его.</summary>
    public void SetRegisterName(string? name) => Prefs.RegisterName = name;

    /// <summary>Класс размера экрана, выбранный на кассе; null — по диагонали.</summary>
    public void SetScreenSizeClass(string? id) => Prefs.ScreenSizeClass = id;
}
