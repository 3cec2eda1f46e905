using System.Text.Json.Nodes;
using Garvora.Core.Models;
using Garvora.Orders.Hall;

namespace Garvora.Pos.Controller;

/// <summary>Что контроллер заказа берёт снаружи: заказы точки, меню, кто работает и где.</summary>
public sealed partial class PosControllerServices
{
    public IOrdersPosHost Orders { get; init; } = null!;
    public IMenuSource Menu { get; init; } = null!;
    /// <summary>Матрицы SKU; null — их нет.</summary>
    public IProductsSource? Products { get; init; }
    /// <summary>Кто вошёл в кассу; null — пока не известно.</summary>
    public Func<StaffIdentity?> Staff { get; init; } = () => null;
    /// <summary>Облако сейчас достижимо (в режиме станции — нет).</summary>
    public Func<bool> IsOnline { get; init; } = () => true;
    /// <summary>Id этой кассы: пишется в каждый отправленный заказ.</summary>
    public string StationId { get; init; } = "";
    /// <summary>Правила отмены отправленных строк точки.</summary>
    public Func<string?, Taking.VoidPolicy> VoidPolicyOf { get; init; } = _ => new Taking.VoidPolicy(true, false, true);
    /// <summary>Точка смены, когда заказ начат без точки.</summary>
    public Func<string?> HomeLocationId { get; init; } = () => null;
    /// <summary>Столы точки (коды столов); null — экран работает без списка столов.</summary>
    public Func<string, CancellationToken, Task<IReadOnlyList<Garvora.Orders.Hall.TableCode>>>? Tables { get; init; }
}

public sealed partial class PosControllerOptions
{
    public string Locale { get; init; } = "ru";
    /// <summary>Сбой фоновой работы контроллера (загрузка меню, отправка): исключение и что делалось.</summary>
    public Action<Exception, string>? OnError { get; init; }
}

/// <summary>Заказы точек, как их видит касса: список точек и заказов, сохранение нового заказа или дополнения.</summary>
public interface IOrdersPosHost
{
    IReadOnlyList<LocationInfo> Locations { get; }
    IReadOnlyList<OrderSummary> Orders { get; }
    /// <summary>Список заказов изменился.</summary>
    event Action? Changed;
    /// <summary>Сохраняет заказ (новый или дополнение <see cref="OrderTicket.OrderId"/>); ответ — id и номер.</summary>
    Task<OrderSummary> SubmitAsync(OrderTicket ticket, CancellationToken ct);
    /// <summary>Команда кухне по заказу ({"action": "fire"|"reprint"|"rush", …}); ответ — заказ после неё.</summary>
    Task<OrderSummary> KitchenAsync(string locationId, string orderId, JsonObject command, CancellationToken ct);
    Task<IReadOnlyList<OrderKitchen.KitchenMsg>> KitchenMessagesAsync(string locationId, string orderId, CancellationToken ct);
    /// <summary>Строки сохранённого заказа, как их хранит облако.</summary>
    Task<IReadOnlyList<Garvora.Orders.Taking.TicketLine>> LinesAsync(OrderSummary order, CancellationToken ct);
    /// <summary>Событие журнала рисков.</summary>
    Task RecordRiskAsync(JsonObject entry, CancellationToken ct);
    Task<OrderKitchen.KitchenMsg> SendKitchenMessageAsync(string locationId, string orderId, string text, CancellationToken ct);
}

/// <summary>Меню точки.</summary>
public interface IMenuSource
{
    Task<CdnMenu> LoadAsync(string locationId, CancellationToken ct);
}

/// <summary>Матрицы SKU владельца по товару.</summary>
public interface IProductsSource
{
    Task<IReadOnlyDictionary<string, Catalog.PosSkuProduct>> LoadAsync(CancellationToken ct);
}

/// <summary>Итог отправки чека: id сохранённого заказа (null — не сохранён) и поставлен ли он в очередь.</summary>
public sealed record SubmitResult(string? OrderId, bool Queued)
{
    public static readonly SubmitResult None = new(null, false);
}
