// Stand-in for the Garvora cloud's object storage: buckets are folders under the data dir, an object is a file
// named by its key. GET/PUT/DELETE by key and LIST by prefix; what is answered is what was stored.
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace Garvora.CloudStub;

internal sealed class Buckets(string root)
{
    /// <summary>(bucket, key, etag) after every write.</summary>
    public event Action<string, string, string>? Written;

    public string? PathOf(string bucket, string key)
    {
        var parts = key.Split('/');
        if (bucket.Contains('/') || bucket is "" or "." or ".." || parts.Any(p => p is "" or "." or ".."))
            return null;
        return Path.Combine([root, bucket, .. parts]);
    }

    public static string ETag(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes))[..32];

    public string Put(string bucket, string key, byte[] bytes)
    {
        var path = PathOf(bucket, key)!;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Written aside (outside every bucket, so no listing shows it) and moved in: a read at the same time gets the
        // old object or the new one, never half of it.
        var tmp = Path.Combine(root, Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(tmp, bytes);
        File.Move(tmp, path, true);
        var etag = ETag(bytes);
        Written?.Invoke(bucket, key, etag);
        return etag;
    }

    public JsonArray List(string bucket, string prefix)
    {
        var dir = Path.Combine(root, bucket);
        var list = new JsonArray();
        if (!Directory.Exists(dir)) return list;
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var key = Path.GetRelativePath(dir, file).Replace(Path.DirectorySeparatorChar, '/');
            if (!key.StartsWith(prefix, StringComparison.Ordinal)) continue;
            var info = new FileInfo(file);
            list.Add(new JsonObject
            {
                ["key"] = key,
                ["size"] = info.Length,
                ["etag"] = ETag(File.ReadAllBytes(file)),
                ["modified"] = info.LastWriteTimeUtc.ToString("O"),
            });
        }
        return list;
    }

    /// <summary>Writes the seed objects ("bucket/key": json) that are not stored yet.</summary>
    public void Seed(JsonObject? objects)
    {
        foreach (var (path, value) in objects ?? new JsonObject())
        {
            var slash = path.IndexOf('/');
            var file = PathOf(path[..slash], path[(slash + 1)..])!;
            if (!File.Exists(file))
                Put(path[..slash], path[(slash + 1)..], System.Text.Encoding.UTF8.GetBytes(value!.ToJsonString()));
        }
    }
}

internal static class StorageRoutes
{
    public static void Map(WebApplication app, Buckets buckets, Accounts accounts)
    {
        // Images are read by the picture loader without a token; every other bucket needs a signed-in staff.
        bool Allowed(HttpRequest req, string bucket) =>
            (bucket == "garvora-images" && req.Method == "GET") || accounts.Check(req) is not null;

        app.MapGet("/s3/{bucket}", (HttpRequest req, string bucket, string? prefix) =>
            !Allowed(req, bucket) ? Results.Unauthorized() : Results.Json(buckets.List(bucket, prefix ?? "")));

        app.MapGet("/s3/{bucket}/{**key}", (HttpRequest req, HttpResponse res, string bucket, string key) =>
        {
            if (!Allowed(req, bucket)) return Results.Unauthorized();
            if (buckets.PathOf(bucket, key) is not { } path) return Results.BadRequest();
            if (!File.Exists(path)) return Results.NotFound();
            var bytes = File.ReadAllBytes(path);
            res.Headers.ETag = "\"" + Buckets.ETag(bytes) + "\"";
            return Results.Bytes(bytes, "application/octet-stream");
        });

        // Update feed and packages ({ApiBase}/updates/{app}/linux/{channel}/latest.json): objects of the
        // garvora-updates bucket, put there with PUT /s3/garvora-updates/…; read without sign-in.
        app.MapGet("/api/updates/{**key}", (string key) =>
            buckets.PathOf("garvora-updates", key) is { } path && File.Exists(path)
                ? Results.File(path, key.EndsWith(".json") ? "application/json" : "application/octet-stream")
                : Results.NotFound());

        app.MapPut("/s3/{bucket}/{**key}", async (HttpRequest req, HttpResponse res, string bucket, string key) =>
        {
            if (!Allowed(req, bucket)) return Results.Unauthorized();
            if (buckets.PathOf(bucket, key) is null) return Results.BadRequest();
            using var ms = new MemoryStream();
            await req.Body.CopyToAsync(ms);
            res.Headers.ETag = "\"" + buckets.Put(bucket, key, ms.ToArray()) + "\"";
            return Results.Ok();
        });

        app.MapDelete("/s3/{bucket}/{**key}", (HttpRequest req, string bucket, string key) =>
        {
            if (!Allowed(req, bucket)) return Results.Unauthorized();
            if (buckets.PathOf(bucket, key) is not { } path) return Results.BadRequest();
            if (!File.Exists(path)) return Results.NotFound();
            File.Delete(path);
            return Results.NoContent();
        });
    }
}
