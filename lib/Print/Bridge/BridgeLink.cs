namespace Garvora.Print.Bridge;

/// <summary>Путь к мосту для устройств (печать, очередь заданий): локальный, по LAN или никакого.
/// <see cref="Send"/> — вызов моста по этому пути: метод, путь, тело, время ожидания.</summary>
public sealed record BridgeLink(string Route, Func<string, string, string?, TimeSpan, CancellationToken, Task<BridgeHttpReply>> Send)
{
    public const string LocalRoute = "local";
    public const string LanRoute = "lan";

    /// <summary>Моста нет: каждый вызов — <see cref="BridgeHttpReply.NoAnswer"/>.</summary>
    public static readonly BridgeLink None = new("none",
        (_, _, _, _, _) => Task.FromResult<BridgeHttpReply>(new BridgeHttpReply.NoAnswer("no bridge")));

    public bool Reachable => Route != None.Route;
}
