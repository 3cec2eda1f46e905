// Stand-in for the remote-support service: the coordinator (relay) that pairs a station with an
// operator by support code, and the operator's viewer. Not the real service and not a real viewer:
//   relay [--port N]                       binds 127.0.0.1 (GARVORA_REMOTE_RELAY_PORT; 0 picks a free port)
//   view --relay URL --code CODE [--request] [--scope manage|read] [--name N] [--kind garvora|account]
//        [--firm F] [--tap ID] [--out DIR]  joins as the operator, asks for a frame and the tree, taps
namespace Garvora.RemoteViewerStub;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args.FirstOrDefault() == "view")
            return await Viewer.RunAsync(args);
        var app = Relay.Build(args);
        await app.RunAsync();
        return 0;
    }

    internal static string? Arg(string[] args, string name, string? env = null) =>
        args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? (env is null ? null : Environment.GetEnvironmentVariable(env));
}
