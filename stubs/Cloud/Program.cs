// Stand-in for the Garvora cloud: staff sign-in (one-time code printed to the console), the brand it hands
// back (every address points at this program), bucket storage on disk, the WebSocket feed, a generic RPC
// store, the error-report journal and the update feed. Not the real service; it only lets the till's own code
// run against something on this machine.
using System.Net;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

public static class CloudServer
{
    public static async Task Main(string[] args)
    {
        var app = Build(args);
        await app.RunAsync();
    }

    /// <summary>Builds the stand-in. Settings: <c>--port N</c> (or GARVORA_CLOUD_PORT; 0 picks a free one),
    /// <c>--data DIR</c> (or GARVORA_CLOUD_DATA), <c>--seed FILE</c>, <c>--token-ttl SECONDS</c>, <c>--bundle-ttl SECONDS</c> (station bundles).
    /// It binds 127.0.0.1 only.</summary>
    public static WebApplication Build(string[] args)
    {
        string? Arg(string name, string env) =>
            args.SkipWhile(a => a != name).Skip(1).FirstOrDefault() ?? Environment.GetEnvironmentVariable(env);

        var port = int.Parse(Arg("--port", "GARVORA_CLOUD_PORT") ?? "5080");
        var data = Path.GetFullPath(Arg("--data", "GARVORA_CLOUD_DATA") ?? "cloud-data");
        var seed = Arg("--seed", "GARVORA_CLOUD_SEED") ?? Path.Combine(AppContext.BaseDirectory, "seed.json");
        var ttl = int.Parse(Arg("--token-ttl", "GARVORA_CLOUD_TOKEN_TTL") ?? "3600");
        var bundleTtl = int.Parse(Arg("--bundle-ttl", "GARVORA_CLOUD_BUNDLE_TTL") ?? "604800");

        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, port));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        app.UseWebSockets();

        var seedJson = JsonNode.Parse(File.ReadAllText(seed))!.AsObject();
        var buckets = new Buckets(Path.Combine(data, "buckets"));
        // The seed's dates stand as on its first day: the schedule starts today, the gift cards expire as many days later.
        var days = WorkShiftRoutes.MoveSeedDays(seedJson);
        foreach (var card in (seedJson["journals"]?["giftcards"] as JsonArray ?? []).OfType<JsonObject>().Where(c => c["expiresAt"] is not null))
            card["expiresAt"] = DateTimeOffset.Parse((string)card["expiresAt"]!).AddDays(days).ToString("O");
        buckets.Seed(seedJson["objects"]?.AsObject());
        var accounts = new Accounts(seedJson, Path.Combine(data, "auth.json"), TimeSpan.FromSeconds(ttl));
        var feed = new Feed();
        buckets.Written += (bucket, key, etag) =>
            feed.Publish(new JsonObject { ["type"] = "object", ["bucket"] = bucket, ["key"] = key, ["etag"] = etag }.ToJsonString());
        var rpc = new RpcStore(Path.Combine(data, "rpc"));
        rpc.Seed(seedJson["journals"]?.AsObject());

        app.MapGet("/brand", (HttpRequest req) => Brand(req));
        AuthRoutes.Map(app, accounts);
        StorageRoutes.Map(app, buckets, accounts);
        feed.Map(app, accounts);
        rpc.Map(app, accounts);
        OrderRoutes.Map(app, buckets, accounts, feed);
        PaymentRoutes.Map(app, buckets, accounts, feed);
        OrderRoutes.MapKitchen(app, buckets, accounts, feed);
        KitchenPauseRoutes.Map(app, accounts, rpc, feed);
        StaffRoutes.Map(app, accounts, rpc, seedJson);
        CashShiftRoutes.Map(app, buckets, accounts, rpc);
        WorkShiftRoutes.Map(app, buckets, accounts, rpc);
        TaskRoutes.Map(app, buckets, accounts, rpc);
        ReceiptRoutes.Map(app, buckets, accounts, rpc, Path.Combine(data, "receipts"));
        ReceiptSendRoutes.Map(app, accounts, rpc);
        OrderMoveRoutes.Map(app, buckets, accounts, feed);
        PaymentAdjustRoutes.Map(app, buckets, accounts, feed);
        LayawayRoutes.Map(app, buckets, accounts, feed);
        PayLinkRoutes.Map(app, buckets, accounts, feed);
        StationRoutes.Map(app, accounts, rpc, seedJson, TimeSpan.FromSeconds(bundleTtl));
        DiagRoutes.Map(app, accounts, rpc);
        StaffCredentialRoutes.Map(app, accounts, rpc, seedJson);
        ApprovalRoutes.Map(app, accounts, rpc);
        CompanionRoutes.Map(app, accounts, rpc, seedJson);
        StoredValueRoutes.Map(app, accounts, rpc);
        StockReserveRoutes.Map(app, accounts, rpc);
        SchoolPosRoutes.Map(app, accounts, rpc);
        HotelRoutes.Map(app, accounts, rpc);
        MembershipRoutes.Map(app, accounts, rpc);
        AdScreenRoutes.Map(app, buckets, accounts, rpc);
        CouponRoutes.Map(app, buckets, accounts, rpc, seedJson);
        ManagerAssistRoutes.Map(app, accounts, rpc, feed);
        BirthdayRoutes.Map(app, buckets, accounts, rpc, seedJson);
        WebSignInRoutes.Map(app, accounts);
        OrdersAggregateRoutes.Map(app, buckets, accounts);
        TipDeclareRoutes.Map(app, accounts, rpc);
        GuestRoutes.Map(app, buckets, accounts, rpc, feed);
        KitchenPrintRoutes.Map(app, accounts, data, buckets);
        // Area routes (cash-shift, receipts, …) go here: one file per area with a static Map(app, …).

        app.Lifetime.ApplicationStarted.Register(() =>
            Console.WriteLine($"[cloud-stub] {string.Join(", ", app.Urls)} данные: {data}"));
        return app;
    }

    /// <summary>The brand the till signs in to: every address is this program.</summary>
    internal static JsonObject Brand(HttpRequest req)
    {
        var self = $"{req.Scheme}://{req.Host}";
        return new JsonObject
        {
            ["domain"] = req.Host.Host,
            ["circuit"] = "Garvora",
            ["apiBase"] = self + "/api",
            ["wsUrl"] = $"ws://{req.Host}/ws",
            ["storageBase"] = self + "/s3",
            ["dataBucket"] = "garvora-data",
            ["ordersBucket"] = "garvora-orders",
            ["imagesBase"] = self + "/s3/garvora-images",
            ["adminWebBase"] = self + "/admin",
        };
    }
}
