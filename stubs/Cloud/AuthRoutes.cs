// Stand-in for the Garvora cloud's sign-in endpoints: e-mail + one-time code, device code approved on a
// plain admin page, social sign-in that simply asks for the staff e-mail, refresh and revoke.
using System.Net;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal static class AuthRoutes
{
    private static JsonObject Error(string code) => new() { ["error"] = code };

    internal static async Task<JsonNode> Body(HttpRequest req) =>
        await JsonNode.ParseAsync(req.Body) ?? new JsonObject();

    public static void Map(WebApplication app, Accounts accounts)
    {
        app.MapPost("/auth/code", async (HttpRequest req) =>
            accounts.SendCode((string?)(await Body(req))["email"] ?? "")
                ? Results.NoContent()
                : Results.Json(Error("unknown_account"), statusCode: 404));

        app.MapPost("/auth/verify", async (HttpRequest req) =>
        {
            var b = await Body(req);
            return accounts.Verify((string?)b["email"] ?? "", (string?)b["code"] ?? "") is { } staff
                ? Results.Json(accounts.Open(staff))
                : Results.Json(Error("invalid_code"), statusCode: 401);
        });

        app.MapPost("/auth/refresh", async (HttpRequest req) =>
            accounts.Refresh((string?)(await Body(req))["refreshToken"] ?? "") is { } tokens
                ? Results.Json(tokens)
                : Results.Json(Error("revoked"), statusCode: 401));

        app.MapPost("/auth/revoke", async (HttpRequest req) =>
        {
            accounts.Revoke((string?)(await Body(req))["refreshToken"] ?? "");
            return Results.NoContent();
        });

        // Device code: the till shows the user code, someone approves it at {AdminWebBase}/device.
        app.MapPost("/auth/device", async (HttpRequest req) =>
        {
            var (device, user) = accounts.StartDevice((string?)(await Body(req))["as"] ?? "device");
            return Results.Json(new JsonObject
            {
                ["deviceCode"] = device,
                ["userCode"] = user,
                ["verificationUri"] = $"{req.Scheme}://{req.Host}/admin/device",
                ["interval"] = 2,
            });
        });

        app.MapPost("/auth/device/token", async (HttpRequest req) =>
        {
            var grant = accounts.PollDevice((string?)(await Body(req))["deviceCode"] ?? "");
            if (grant is null) return Results.Json(Error("expired_token"), statusCode: 400);
            if (grant.ApprovedBy is null) return Results.Json(Error("authorization_pending"), statusCode: 400);
            var tokens = accounts.Open(grant.ApprovedBy);
            tokens["as"] = grant.As;
            tokens["place"] = grant.Place;
            return Results.Json(tokens);
        });

        app.MapGet("/admin/device", () => Results.Content(
            "<form method=post><p>Код: <input name=user_code></p><p>E-mail: <input name=email></p>" +
            "<p>Точка: <input name=location></p><p>Экран кассы: <input name=workspace></p><button>Войти</button></form>",
            "text/html; charset=utf-8"));

        app.MapPost("/admin/device", async (HttpRequest req) =>
        {
            var f = await req.ReadFormAsync();
            var staff = accounts.ByEmail(f["email"]);
            var place = new JsonObject { ["locationId"] = NullIfEmpty(f["location"]), ["workspaceId"] = NullIfEmpty(f["workspace"]) };
            return staff is not null && accounts.ApproveDevice(f["user_code"].ToString(), staff, place)
                ? Results.Content("Готово: касса войдёт сама.", "text/plain; charset=utf-8")
                : Results.Content("Код или e-mail не подходят.", "text/plain; charset=utf-8", statusCode: 400);
        });

        // Social sign-in: the stand-in asks for the staff e-mail and returns to the app's scheme with a code.
        app.MapGet("/auth/social", (HttpRequest req) =>
        {
            var redirect = req.Query["redirect_uri"].ToString();
            if (accounts.ByEmail(req.Query["email"]) is not { } staff)
                return Results.Content(
                    $"<form><input type=hidden name=redirect_uri value=\"{WebUtility.HtmlEncode(redirect)}\">" +
                    $"<input type=hidden name=state value=\"{WebUtility.HtmlEncode(req.Query["state"])}\">" +
                    "<p>E-mail: <input name=email></p><button>Войти</button></form>", "text/html; charset=utf-8");
            var code = accounts.SocialCode(staff);
            return Results.Redirect($"{redirect}?code={code}&state={Uri.EscapeDataString(req.Query["state"].ToString())}");
        });

        app.MapPost("/auth/social/exchange", async (HttpRequest req) =>
            accounts.SpendSocialCode((string?)(await Body(req))["code"] ?? "") is { } staff
                ? Results.Json(accounts.Open(staff))
                : Results.Json(Error("invalid_code"), statusCode: 401));
    }

    private static string? NullIfEmpty(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
