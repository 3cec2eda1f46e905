// Stand-in for the Garvora cloud's web sign-in hand-off: a signed-in till asks for a one-time code, the admin site
// (here: whoever posts the code back) exchanges it once, within five minutes, for the same staff member's tokens.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class WebSignInRoutes
{
    private static readonly TimeSpan Life = TimeSpan.FromMinutes(5);

    public static void Map(WebApplication app, Accounts accounts)
    {
        var codes = new ConcurrentDictionary<string, (Staff Staff, DateTimeOffset Until)>(StringComparer.Ordinal);

        app.MapPost("/api/web-signin", (HttpRequest req) =>
        {
            if (accounts.Check(req) is not { } staff) return Results.Unauthorized();
            var code = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
            codes[code] = (staff, DateTimeOffset.UtcNow + Life);
            return Results.Json(new JsonObject { ["code"] = code, ["expiresIn"] = (int)Life.TotalSeconds });
        });

        app.MapPost("/api/web-signin/exchange", async (HttpRequest req) =>
        {
            var code = (string?)(await AuthRoutes.Body(req))["code"] ?? "";
            return codes.TryRemove(code, out var grant) && grant.Until > DateTimeOffset.UtcNow
                ? Results.Json(accounts.Open(grant.Staff))
                : Results.Json(new JsonObject { ["error"] = "invalid_code" }, statusCode: 401);
        });
    }
}
