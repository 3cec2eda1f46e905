using System.Text.Json.Nodes;
using Garvora.Print.Bridge;

namespace Garvora.Pos.Service.OrderReady;

/// <summary>Витрина (точка или сайт заказов), чьи номера вызываются: id (домен) и имя для табло.</summary>
public sealed record PosProperty(string Id, string DisplayName);

/// <summary>Табло вызова у кассы (дисплей моста, POST /display): заголовок — чья витрина, строка — вызов.</summary>
public sealed class PosCallDisplay(Func<CancellationToken, bool, Task<BridgeLink>> link)
{
    /// <summary>Вывод строки под заголовком <paramref name="title"/>; ответ моста не ждёт никто, кроме вызова.</summary>
    public Func<string, Task> Show(string? title) => async text =>
    {
        var bridge = await link(CancellationToken.None, false);
        await bridge.Send("POST", "/display", new JsonObject { ["title"] = title, ["text"] = text }.ToJsonString(),
            TimeSpan.FromSeconds(5), CancellationToken.None);
    };
}
