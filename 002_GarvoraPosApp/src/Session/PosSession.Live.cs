using System.Text.Json.Nodes;
using Garvora.Pos.Controller;

namespace Garvora.Pos.App.Session;

public sealed partial class PosSession
{
    private PosSettingsLive? _settingsLive;

    /// <summary>Отправка кадра другим устройствам через живую ленту облака; null — ленты нет (облачный WS выключен).</summary>
    public Func<JsonObject, CancellationToken, Task<bool>>? SendCloudFrame => Monitor.LiveFeed is { } feed ? feed.SendAsync : null;

    /// <summary>Настройки точек вживую: сообщения ленты облака о смене настроек перечитывают вид экрана.</summary>
    public PosSettingsLive SettingsLive
    {
        get
        {
            if (_settingsLive is not null) return _settingsLive;
            _settingsLive = new PosSettingsLive(Controller);
            if (Monitor.LiveFeed is { } feed)
            {
                feed.Frame += f =>
                {
                    if ((string?)f["type"] is { } type) _settingsLive.OnMessage(type, f);
                };
            }
            return _settingsLive;
        }
    }
}

public sealed partial class PosSession
{
    /// <summary>Список заказов аккаунта из облака (с сохранённой копией) и личные данные гостей заказов.</summary>
    public Garvora.Auth.Orders.OrdersLiveList OrdersLive { get; }
}
