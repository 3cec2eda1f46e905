// Stand-in for the hardware bridge: a plain program in place of the real device bridge (fiscal register,
// card terminal, printers, scale, cash drawer). Not the product's bridge: it records what it is asked.
//
//   dotnet run --project stubs/Bridge -- [--port 9101] [--local-port N] [--data DIR] [--weight-g G]
//                                        [--decline-over AMOUNT] [--decline-all] [--new-cert]
// Settings may also come from GARVORA_BRIDGE_PORT, GARVORA_BRIDGE_LOCAL_PORT, GARVORA_BRIDGE_DATA.
using Garvora.BridgeStandIn;

var options = BridgeOptions.Parse(args);
await using var bridge = new BridgeStandIn(options);
await bridge.StartAsync();
Console.WriteLine($"bridge stand-in: LAN https://127.0.0.1:{bridge.Port} (TLS {bridge.ShortFingerprint})"
    + (bridge.LocalPort is int local ? $", local http://127.0.0.1:{local}" : ""));
Console.WriteLine($"bridge stand-in: data in {options.DataDir}");
Console.WriteLine($"bridge stand-in: PIN {bridge.Pin}");
bridge.PinChanged += pin => Console.WriteLine($"bridge stand-in: new PIN {pin}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
