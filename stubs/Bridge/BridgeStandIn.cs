// Stand-in for the hardware bridge (fiscal register, card terminal, printers, scale, cash drawer).
// A plain device stand-in: it pairs a till with a PIN it prints (DELETE /pair unpairs it), serves its own self-signed TLS
// certificate, lists its devices and records what it is asked (printed text to files, a file a copy, the register's tape
// in fiscal-prints/; fiscal receipts
// numbered in order, labels for the label printer (POST /print/label), register operations — X, Z, shift open, cash in/out, cancel receipt, copy of the last receipt, terminal
// settlement — with the register's shift state, drawer kicks, lines on the call display (display/), card holds for bar pre-authorisation; a print
// queue while the file "printer-offline" is in its data dir: GET /print/jobs, POST /print/jobs/{opId}/retry). Loopback only.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Garvora.BridgeStandIn;

/// <summary>Settings of the stand-in: arguments first, then environment, then defaults.</summary>
public sealed record BridgeOptions
{
    /// <summary>LAN port (TLS, pairing required); 9101 is the documented default, 0 picks a free port.</summary>
    public int Port { get; init; } = 9101;
    /// <summary>Port of the local plain-HTTP endpoint on 127.0.0.1 (no pairing); null means none.</summary>
    public int? LocalPort { get; init; }
    public string DataDir { get; init; } = Path.Combine(Path.GetTempPath(), "garvora-bridge");
    /// <summary>Weight on the scale, grams; the file <c>scale-grams</c> in the data folder overrides it.</summary>
    public int WeightGrams { get; init; }
    /// <summary>Card charges of this amount or more are declined.</summary>
    public decimal? DeclineOver { get; init; }
    public bool DeclineAll { get; init; }
    /// <summary>Make a new certificate at start even if one is kept.</summary>
    public bool NewCertificate { get; init; }

    public static BridgeOptions Parse(string[] args)
    {
        string? Arg(string name, string env)
        {
            var i = Array.IndexOf(args, name);
            return i >= 0 && i + 1 < args.Length ? args[i + 1] : Environment.GetEnvironmentVariable(env);
        }
        var o = new BridgeOptions();
        if (Arg("--port", "GARVORA_BRIDGE_PORT") is { } port) o = o with { Port = int.Parse(port) };
        if (Arg("--local-port", "GARVORA_BRIDGE_LOCAL_PORT") is { } local) o = o with { LocalPort = int.Parse(local) };
        if (Arg("--data", "GARVORA_BRIDGE_DATA") is { } data) o = o with { DataDir = data };
        if (Arg("--weight-g", "GARVORA_BRIDGE_WEIGHT_G") is { } weight) o = o with { WeightGrams = int.Parse(weight) };
        if (Arg("--decline-over", "GARVORA_BRIDGE_DECLINE_OVER") is { } over)
            o = o with { DeclineOver = decimal.Parse(over, System.Globalization.CultureInfo.InvariantCulture) };
        return o with { DeclineAll = args.Contains("--decline-all"), NewCertificate = args.Contains("--new-cert") };
    }
}

/// <summary>The stand-in server. Start, read <see cref="Pin"/> and <see cref="Port"/>, dispose to stop.</summary>
public sealed partial class BridgeStandIn : IAsyncDisposable
{
    private readonly BridgeOptions _o;
    private readonly object _gate = new();
    private readonly HashSet<string> _tokens;
    private X509Certificate2 _cert;
    private WebApplication? _app;
    private int _weightGrams;

    public BridgeStandIn(BridgeOptions options)
    {
        _o = options;
        Directory.CreateDirectory(_o.DataDir);
        _weightGrams = _o.WeightGrams;
        _cert = _o.NewCertificate || !File.Exists(CertPath) ? MakeCertificate() : LoadCertificate();
        _tokens = File.Exists(TokensPath)
            ? JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(TokensPath)) ?? new()
            : new();
        Pin = NewPin();
    }

    /// <summary>The PIN a till must give to pair; a new one is made after each pairing.</summary>
    public string Pin { get; private set; }
    public event Action<string>? PinChanged;
    public int Port { get; private set; }
    public int? LocalPort { get; private set; }
    public string Fingerprint => Convert.ToHexString(SHA256.HashData(_cert.RawData));
    /// <summary>As the till shows it for comparing: the first 16 hex digits in groups of 4.</summary>
    public string ShortFingerprint => string.Join(" ", Fingerprint[..16].Chunk(4).Select(c => new string(c)));
    public int WeightGrams { get => _weightGrams; set => _weightGrams = value; }
    public string DataDir => _o.DataDir;

    private string CertPath => Path.Combine(_o.DataDir, "bridge-cert.pfx");
    private string TokensPath => Path.Combine(_o.DataDir, "tokens.json");

    public async Task StartAsync()
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k =>
        {
            k.Listen(IPAddress.Loopback, _o.Port, l => l.UseHttps(h => h.ServerCertificateSelector = (_, _) => _cert));
            if (_o.LocalPort is int local)
                k.Listen(IPAddress.Loopback, local);
        });
        _app = builder.Build();
        _app.Use(async (ctx, next) =>
        {
            // The LAN side (TLS) answers paired tills only; the local side trusts this machine.
            if (ctx.Request.IsHttps && ctx.Request.Path != "/pair" && !Authorized(ctx))
            {
                ctx.Response.StatusCode = 401;
                await ctx.Response.WriteAsJsonAsync(new { error = "unpaired" });
                return;
            }
            await next(ctx);
        });
        _app.MapPost("/pair", Pair);
        _app.MapDelete("/pair", Unpair);
        _app.MapGet("/devices", () => Results.Json(new { devices = Devices() }));
        _app.MapGet("/scale/weight", () => Results.Json(new { grams = Weight(), stable = true, unit = "g" }));
        _app.MapPost("/drawer/open", DrawerOpen);
        _app.MapPost("/print", Print);
        _app.MapPost("/print/label", PrintLabel);
        _app.MapGet("/print/jobs", () => Results.Json(new { jobs = Jobs().Select(j => new { opId = j.OpId, deviceId = j.Printer, role = "printer", attempts = j.Attempts, lastErr = j.LastErr, queuedAt = j.QueuedAt }) }));
        _app.MapPost("/print/jobs/{opId}/retry", (string opId) => RetryJob(opId));
        _app.MapPost("/fiscal/sale", FiscalSale);
        _app.MapGet("/fiscal/status", FiscalStatus);
        _app.MapPost("/fiscal/x", () => FiscalOp("x", null));
        _app.MapPost("/fiscal/z", () => FiscalOp("z", null));
        _app.MapPost("/fiscal/shift/open", () => FiscalOp("open", null));
        _app.MapPost("/fiscal/cash", async (HttpRequest request) => FiscalOp("cash", await JsonNode.ParseAsync(request.Body) as JsonObject));
        _app.MapPost("/fiscal/receipt/cancel", () => FiscalOp("cancel", null));
        _app.MapPost("/fiscal/copy", FiscalCopy);
        _app.MapPost("/display", async (HttpRequest request) =>
        {
            // The till's call display: each shown line is kept as text (title, then the line).
            var body = await JsonNode.ParseAsync(request.Body) as JsonObject;
            File.WriteAllText(Next("display", "display.txt"), $"{(string?)body?["title"]}\n{(string?)body?["text"]}\n");
            return Results.Json(new { shown = true });
        });
        _app.MapPost("/card/settle", () => FiscalOp("settle", null));
        _app.MapPost("/card/charge", CardCharge);
        MapPreauth(_app);
        MapCardVoid(_app);
        await _app.StartAsync();
        foreach (var address in _app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses)
        {
            var uri = new Uri(address);
            if (uri.Scheme == "https") Port = uri.Port;
            else LocalPort = uri.Port;
        }
    }

    /// <summary>Makes and keeps a new certificate; paired tills must refuse it until paired again.</summary>
    public void RenewCertificate() => _cert = MakeCertificate();

    public async ValueTask DisposeAsync()
    {
        if (_app is not null)
            await _app.DisposeAsync();
    }

    private bool Authorized(HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        lock (_gate)
            return header.StartsWith("Bearer ") && _tokens.Contains(header[7..]);
    }

    private async Task<IResult> Pair(HttpRequest request)
    {
        var body = await JsonNode.ParseAsync(request.Body);
        var pin = body?["pin"]?.GetValue<string>();
        lock (_gate)
        {
            if (pin != Pin)
                return Results.Json(new { error = "pin" }, statusCode: 403);
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
            _tokens.Add(token);
            File.WriteAllText(TokensPath, JsonSerializer.Serialize(_tokens));
            Pin = NewPin();
            PinChanged?.Invoke(Pin);
            return Results.Json(new { token, name = "Garvora bridge stand-in" });
        }
    }

    /// <summary>A paired till unpairs: its token is no longer accepted.</summary>
    private IResult Unpair(HttpContext ctx)
    {
        if (!Authorized(ctx)) return Results.Json(new { error = "unpaired" }, statusCode: 401);
        lock (_gate)
        {
            _tokens.Remove(ctx.Request.Headers.Authorization.ToString()[7..]);
            File.WriteAllText(TokensPath, JsonSerializer.Serialize(_tokens));
        }
        return Results.Json(new { ok = true });
    }

    private static object[] Devices() => new object[]
    {
        new { id = "kkt-1", role = "fiscal", name = "Fiscal register (stand-in)", health = "ok" },
        new { id = "terminal-1", role = "terminal", name = "Card terminal (stand-in)", health = "ok" },
        new { id = "printer-receipt", role = "printer", name = "Receipt printer (stand-in)", health = "ok" },
        new { id = "printer-kitchen", role = "printer", name = "Kitchen printer (stand-in)", health = "ok" },
        new { id = "printer-label", role = "labelPrinter", name = "Label printer (stand-in)", health = "ok" },
        new { id = "scale-1", role = "scale", name = "Scale (stand-in)", health = "ok" },
        new { id = "drawer-1", role = "drawer", name = "Cash drawer (stand-in)", health = "ok" },
    };

    private int Weight()
    {
        var file = Path.Combine(_o.DataDir, "scale-grams");
        return File.Exists(file) && int.TryParse(File.ReadAllText(file).Trim(), out var g) ? g : _weightGrams;
    }

    private IResult DrawerOpen()
    {
        lock (_gate)
            File.AppendAllText(Path.Combine(_o.DataDir, "drawer.log"), DateTime.UtcNow.ToString("O") + " kick\n");
        return Results.Json(new { opened = true });
    }

    /// <summary>A print of "text", "copies" times, on "printer" (the receipt printer without one). With "role": "fiscal" it
    /// goes on the register's tape (its id, else the bridge's register), kept apart from the printers' prints in
    /// fiscal-prints/.</summary>
    private async Task<IResult> Print(HttpRequest request)
    {
        var body = await JsonNode.ParseAsync(request.Body);
        var fiscal = body?["role"]?.GetValue<string>() == "fiscal";
        var printer = body?["printer"]?.GetValue<string>() is { Length: > 0 } id ? id : fiscal ? "kkt-1" : "printer-receipt";
        var text = body?["text"]?.GetValue<string>() ?? "";
        var copies = Math.Max(1, body?["copies"]?.GetValue<int>() ?? 1);
        // While the file "printer-offline" is in the data dir the printer is away: the job waits in the bridge's queue.
        if (!fiscal && File.Exists(Path.Combine(_o.DataDir, "printer-offline")))
        {
            var opId = body?["operationId"]?.GetValue<string>() ?? Guid.NewGuid().ToString("N");
            lock (_gate)
            {
                var jobs = Jobs().Where(j => j.OpId != opId).ToList();
                jobs.Add(new PrintJob(opId, printer, text, DateTimeOffset.UtcNow, 1, "printer offline", copies));
                SaveJobs(jobs);
            }
            return Results.Json(new { queued = true, job = opId }, statusCode: 202);
        }
        return Results.Json(new { printed = true, job = Write(fiscal ? "fiscal-prints" : "prints", printer, text, copies) });
    }

    /// <summary>Each copy of a print is a numbered file of its own; the job is named by the last.</summary>
    private string Write(string folder, string printer, string text, int copies)
    {
        var file = "";
        for (var i = 0; i < copies; i++)
            File.WriteAllText(file = Next(folder, printer + ".txt"), text);
        return Path.GetFileNameWithoutExtension(file);
    }

    /// <summary>A label for the label printer: its text goes to labels/NNNNNN-{printer}.txt (size, barcode symbology and
    /// data, then the label's text), its rendered barcode (PNG, base64 "png") beside it as .png. A label sent again
    /// with the same "operationId" is not printed twice.</summary>
    private async Task<IResult> PrintLabel(HttpRequest request)
    {
        var body = await JsonNode.ParseAsync(request.Body);
        var printer = body?["printer"]?.GetValue<string>() ?? "printer-label";
        var opId = body?["operationId"]?.GetValue<string>();
        var done = Path.Combine(_o.DataDir, "labels", "ops.txt");
        lock (_gate)
            if (opId is not null && File.Exists(done) && File.ReadLines(done).Contains(opId))
                return Results.Json(new { printed = true, repeated = true });
        var file = Next("labels", printer + ".txt");
        var code = body?["barcode"];
        File.WriteAllText(file, $"{body?["widthMm"]}x{body?["heightMm"]} mm\n"
            + (code is null ? "" : $"{code["symbology"]}: {code["data"]?.GetValue<string>()}\n")
            + (body?["text"]?.GetValue<string>() ?? ""));
        if (body?["png"]?.GetValue<string>() is { } png)
            File.WriteAllBytes(Path.ChangeExtension(file, ".png"), Convert.FromBase64String(png));
        lock (_gate)
            if (opId is not null)
                File.AppendAllText(done, opId + "\n");
        return Results.Json(new { printed = true, job = Path.GetFileNameWithoutExtension(file) });
    }

    /// <summary>A job waiting in the bridge's print queue (print-jobs.json).</summary>
    private sealed record PrintJob(string OpId, string Printer, string Text, DateTimeOffset QueuedAt, int Attempts, string? LastErr, int Copies = 1);

    private string JobsPath => Path.Combine(_o.DataDir, "print-jobs.json");

    private List<PrintJob> Jobs()
    {
        lock (_gate)
            return File.Exists(JobsPath) ? JsonSerializer.Deserialize<List<PrintJob>>(File.ReadAllText(JobsPath)) ?? [] : [];
    }

    private void SaveJobs(List<PrintJob> jobs) => File.WriteAllText(JobsPath, JsonSerializer.Serialize(jobs));

    /// <summary>Another try of a waiting job: printed (and gone from the queue) when the printer is back, else one attempt more.</summary>
    private IResult RetryJob(string opId)
    {
        PrintJob? job;
        lock (_gate)
        {
            var jobs = Jobs();
            job = jobs.FirstOrDefault(j => j.OpId == opId);
            if (job is null) return Results.NotFound();
            jobs.Remove(job);
            if (File.Exists(Path.Combine(_o.DataDir, "printer-offline")))
            {
                jobs.Add(job with { Attempts = job.Attempts + 1 });
                SaveJobs(jobs);
                return Results.Json(new { queued = true, job = opId }, statusCode: 202);
            }
            SaveJobs(jobs);
        }
        return Results.Json(new { printed = true, job = Write("prints", job.Printer, job.Text, job.Copies) });
    }

    private async Task<IResult> FiscalSale(HttpRequest request)
    {
        var body = await new StreamReader(request.Body).ReadToEndAsync();
        // A receipt sent again with the same "operationId" is not printed twice: the recorded one answers.
        var op = JsonNode.Parse(body)?["operationId"]?.GetValue<string>();
        var dir = Path.Combine(_o.DataDir, "fiscal");
        var file = op is null || !Directory.Exists(dir) ? null : Directory.GetFiles(dir).Order(StringComparer.Ordinal)
            .FirstOrDefault(f => new FileInfo(f).Length > 0 && JsonNode.Parse(File.ReadAllText(f))?["operationId"]?.GetValue<string>() == op);
        if (file is not null)
            body = File.ReadAllText(file);
        // A receipt left open on the register (see receipt-open) keeps it from opening another.
        else if (File.Exists(ReceiptOpenPath))
            return Results.Json(new { error = "receipt_open" }, statusCode: 409);
        else
        {
            lock (_gate)
            {
                // A register opens its shift with the first receipt after a Z.
                var st = KktState();
                if ((bool?)st["shiftOpen"] != true)
                {
                    st["shiftOpen"] = true;
                    st["shiftNumber"] = ((int?)st["shiftNumber"] ?? 0) + 1;
                    st["cashMinor"] = 0L;
                    File.WriteAllText(Path.Combine(_o.DataDir, "fiscal-state.json"), st.ToJsonString());
                }
            }
            File.WriteAllText(file = Next("fiscal", "receipt.json"), body);
        }
        var number = int.Parse(Path.GetFileName(file)[..6]);
        return Results.Json(new { number, fiscalSign = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(body)))[..10] });
    }

    /// <summary>The register prints a copy of its last receipt (kept under fiscal-copies/); no receipt yet — 409.</summary>
    private IResult FiscalCopy()
    {
        var dir = Path.Combine(_o.DataDir, "fiscal");
        var last = Directory.Exists(dir) ? Directory.GetFiles(dir).Order(StringComparer.Ordinal).LastOrDefault() : null;
        if (last is null) return Results.Json(new { error = "no_receipt" }, statusCode: 409);
        File.WriteAllText(Next("fiscal-copies", "copy.json"), File.ReadAllText(last));
        return Results.Json(new { number = int.Parse(Path.GetFileName(last)[..6]) });
    }

    private IResult FiscalStatus()
    {
        var dir = Path.Combine(_o.DataDir, "fiscal");
        var last = Directory.Exists(dir) ? Directory.GetFiles(dir).Length : 0;
        var st = KktState();
        return Results.Json(new
        {
            ready = true,
            lastReceipt = last,
            shift = (bool?)st["shiftOpen"] == true ? "open" : "closed",
            shiftNumber = (int?)st["shiftNumber"] ?? 0,
            lastZ = (string?)st["lastZ"],
            receiptOpen = File.Exists(ReceiptOpenPath),
            cashMinor = (long?)st["cashMinor"] ?? 0,
        });
    }

    /// <summary>The register's own state (fiscal-state.json): shift open and its number, cash in it, last Z.
    /// The file <c>receipt-open</c> in the data folder makes the register report a receipt left open.</summary>
    private JsonObject KktState()
    {
        var file = Path.Combine(_o.DataDir, "fiscal-state.json");
        return File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file))!.AsObject() : new JsonObject();
    }

    private string ReceiptOpenPath => Path.Combine(_o.DataDir, "receipt-open");

    /// <summary>A register operation (X, Z, shift open, cash in/out, cancel receipt, terminal settlement): checked against
    /// the register's state, recorded in order under fiscal-ops/ and answered with its number.</summary>
    private IResult FiscalOp(string op, JsonObject? body)
    {
        lock (_gate)
        {
            var st = KktState();
            var open = (bool?)st["shiftOpen"] == true;
            var cash = (long?)st["cashMinor"] ?? 0;
            string? error = op switch
            {
                "z" or "x" when !open => "shift_closed",
                "open" when open => "shift_open",
                "cash" when (long?)body?["amountMinor"] is not > 0 => "amount",
                "cash" when !open => "shift_closed",
                "cash" when (int?)body?["sign"] < 0 && (long)body!["amountMinor"]! > cash => "no_cash",
                "cancel" when !File.Exists(ReceiptOpenPath) => "no_receipt",
                _ => null,
            };
            if (error != null)
                return Results.Json(new { error }, statusCode: 409);
            var now = DateTime.UtcNow.ToString("O");
            switch (op)
            {
                case "open":
                    st["shiftOpen"] = true;
                    st["shiftNumber"] = ((int?)st["shiftNumber"] ?? 0) + 1;
                    st["cashMinor"] = 0L;
                    break;
                case "z":
                    st["shiftOpen"] = false;
                    st["lastZ"] = now;
                    break;
                case "cash":
                    st["cashMinor"] = cash + Math.Sign((int?)body!["sign"] ?? 1) * (long)body["amountMinor"]!;
                    break;
                case "cancel":
                    File.Delete(ReceiptOpenPath);
                    break;
            }
            File.WriteAllText(Path.Combine(_o.DataDir, "fiscal-state.json"), st.ToJsonString());
            var record = new JsonObject { ["op"] = op, ["at"] = now, ["shiftNumber"] = (int?)st["shiftNumber"] ?? 0, ["body"] = body?.DeepClone() };
            var file = Next("fiscal-ops", op + ".json");
            File.WriteAllText(file, record.ToJsonString());
            return Results.Json(new { number = int.Parse(Path.GetFileName(file)[..6]), op, shiftNumber = (int?)st["shiftNumber"] ?? 0, cashMinor = (long?)st["cashMinor"] ?? 0 });
        }
    }

    private async Task<IResult> CardCharge(HttpRequest request)
    {
        var body = await JsonNode.ParseAsync(request.Body);
        var amount = body?["amount"]?.GetValue<decimal>() ?? 0;
        var declined = _o.DeclineAll || amount <= 0 || _o.DeclineOver is { } over && amount >= over;
        lock (_gate)
            File.AppendAllText(Path.Combine(_o.DataDir, "card.log"),
                $"{DateTime.UtcNow:O} {amount.ToString(System.Globalization.CultureInfo.InvariantCulture)} {(declined ? "declined" : "approved")} {(string?)body?["opId"]}\n");
        return declined
            ? Results.Json(new { approved = false, reason = amount <= 0 ? "amount" : "declined" })
            : Results.Json(new { approved = true, auth = Convert.ToHexString(RandomNumberGenerator.GetBytes(3)) });
    }

    /// <summary>Next numbered file in a folder of the data dir: 000001-name, 000002-name…</summary>
    private string Next(string folder, string name)
    {
        lock (_gate)
        {
            var dir = Path.Combine(_o.DataDir, folder);
            Directory.CreateDirectory(dir);
            var n = Directory.GetFiles(dir).Length + 1;
            var file = Path.Combine(dir, $"{n:000000}-{name}");
            File.WriteAllText(file, "");
            return file;
        }
    }

    private static string NewPin() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("000000");

    private X509Certificate2 MakeCertificate()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=garvora-bridge-standin", key, HashAlgorithmName.SHA256);
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
        File.WriteAllBytes(CertPath, made.Export(X509ContentType.Pfx));
        return LoadCertificate();
    }

    private X509Certificate2 LoadCertificate() => X509CertificateLoader.LoadPkcs12FromFile(CertPath, null);
}
