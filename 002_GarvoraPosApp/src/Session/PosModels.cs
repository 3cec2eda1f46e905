namespace Garvora.Pos.App.Session;

/// <summary>
/// Модели экранов оболочки кассы над одной сессией. Эта часть — оператор по PIN, касса в облаке и наборы
/// станций; модели областей (смена, чеки, карта, …) добавляются их частями этого класса.
/// </summary>
public sealed partial class PosModels
{
    public PosModels(PosSession session)
    {
        Session = session;
        Operator = new PosOperatorModel(session.StaffApi, session.Operator, () => session.Permissions, session.SetOperator,
            session.Prefs, () => session.Locale, () => session.StaffCredentials.Open());
        Register = new PosRegisterModel(session, Operator);
        StationSet = new PosStationSetModel(session);
    }

    public PosSession Session { get; }
    public PosOperatorModel Operator { get; }
    public PosRegisterModel Register { get; }
    public PosStationSetModel StationSet { get; }

    /// <summary>Оболочка загружена: состояние кассы в облаке и наборы станций.</summary>
    public void Start()
    {
        Register.Start();
        _ = StationSet.WarmAsync();
        // Чип смены на чеке показывает смену облака сразу, а не только после открытия листа смены.
        _ = Shift.RefreshAsync();
        Session.LocationsChanged -= RefreshShiftOfNewLocation;
        Session.LocationsChanged += RefreshShiftOfNewLocation;
    }

    /// <summary>Точка кассы сменилась или стала известна после старта: смена — этой точки, чаевые после оплаты
    /// предлагаются только к заказу этой точки.</summary>
    private void RefreshShiftOfNewLocation()
    {
        if (Session.CurrentLocation?.Id is { } id && id != Shift.State.Value.LocationId) _ = Shift.RefreshAsync();
        if (_tipAfter?.State.Value.Target is { } tip && tip.LocationId != Session.CurrentLocation?.Id) _tipAfter.Dismiss();
    }
}
