/*
 * Tests error telemetry against a local HttpListener that plays the telemetry endpoint. The
 * listener answers 503 while _down is set, otherwise the next queued status or 200, and it records
 * only bodies it answered with 200. Reports are spooled as JSON files in a temp directory, so a
 * refused send leaves the file for a later instance to ship. A 400 answer drops the report. Device
 * log shipping sends only complete lines and resumes from a cursor file.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Garvora.Core.Telemetry;
using Xunit;

namespace Garvora.Tests.Core;

public sealed class ErrorTelemetryTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory, which holds the report spool, the device log and
    /// the cursor file. Dispose removes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-telemetry-").FullName;
    private readonly HttpListener _listener = new();
    private readonly Uri _endpoint;
    /// <summary>
    /// Status codes to answer with, in order. Access is guarded by the lock on _received, as the
    /// listener loop does.
    /// </summary>
    private readonly Queue<int> _answers = new();
    /// <summary>
    /// volatile because the listener loop reads it on a pool thread while the test sets it.
    /// </summary>
    private volatile bool _down;
    /// <summary>
    /// Bodies of requests answered with 200, in arrival order.
    /// </summary>
    private readonly List<JsonObject> _received = new();

    public ErrorTelemetryTests()
    {
        // Binding port 0 makes the OS pick a free loopback port, which is then released so
        // HttpListener can use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // HttpListener prefixes must end with a slash. Telemetry also builds its endpoint from
        // this URI.
        _endpoint = new Uri($"http://127.0.0.1:{port}/api/telemetry/");
        _listener.Prefixes.Add(_endpoint.ToString());
        _listener.Start();
        // The loop handles one request at a time. Stopping the listener makes GetContextAsync
        // throw, and that ends the loop.
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var reader = new StreamReader(ctx.Request.InputStream))
                {
                    var body = JsonNode.Parse(await reader.ReadToEndAsync())!.AsObject();
                    lock (_received)
                    {
                        // An outage wins, then a queued answer, then 200. For example, with 400
                        // queued and _down false, the first request gets 400 and is not recorded,
                        // and the next gets 200.
                        ctx.Response.StatusCode = _down ? 503 : _answers.Count > 0 ? _answers.Dequeue() : 200;
                        if (ctx.Response.StatusCode == 200) _received.Add(body);
                    }
                }
                ctx.Response.Close();
            }
        });
    }

    public void Dispose()
    {
        _listener.Stop();
        TestDirs.Remove(_dir);
    }

    /// <summary>
    /// Each call builds a new ErrorTelemetry over the same directory, so a second instance sees
    /// files the first left behind. The tag app=pos set here is expected on every report.
    /// </summary>
    private ErrorTelemetry Telemetry(HttpClient http) => new(
        new TelemetryOptions(_dir, () => _endpoint, "1.2.3", new Dictionary<string, string> { ["app"] = "pos" }),
        ErrorTelemetry.HttpSender(http), NullLog.Instance);

    [Fact]
    public async Task CapturedErrorWaitsOnDiskWhileRefusedAndIsSentAfterRestart()
    {
        using var http = new HttpClient();
        _down = true;
        var first = Telemetry(http);
        first.AddBreadcrumb("navigation", "pos/payment");
        first.Capture(new InvalidOperationException("касса"), "pos.bill-print", true, "error", new Dictionary<string, string> { ["step"] = "print" });
        await first.SendPendingAsync();
        // The 503 answer left exactly one report file on disk.
        Assert.Single(Directory.GetFiles(_dir, "*.json"));

        _down = false;
        // A new instance acts as a restart and ships the file the first one left.
        await Telemetry(http).SendPendingAsync();

        Assert.Empty(Directory.GetFiles(_dir, "*.json"));
        var report = Assert.Single(_received);
        Assert.Equal("касса", (string?)report["message"]);
        Assert.Equal("pos.bill-print", (string?)report["source"]);
        Assert.Equal("print", (string?)report["tags"]!["step"]);
        Assert.Equal("pos", (string?)report["tags"]!["app"]);
        Assert.Equal("pos/payment", (string?)report["breadcrumbs"]![0]!["message"]);
    }

    [Fact]
    public async Task RejectedReportIsDroppedAndDeviceLogShipsOnlyNewWholeLines()
    {
        using var http = new HttpClient();
        var telemetry = Telemetry(http);
        // Queued under the same lock the listener takes.
        lock (_received) { _answers.Enqueue(400); }
        telemetry.CaptureMessage("Bill print: step: off", "warning", null, "pos.bill-print");
        await telemetry.SendPendingAsync();
        // After a 400 the file is deleted rather than kept for retry.
        Assert.Empty(Directory.GetFiles(_dir, "*.json"));
        Assert.Empty(_received);

        var logPath = Path.Combine(_dir, "pos.log");
        // "half" has no trailing newline, so it is not yet a whole line.
        File.WriteAllText(logPath, "one\ntwo\nhalf");
        var logs = new DeviceLogs(telemetry, logPath, Path.Combine(_dir, "cursor"));
        // One report holds "one\ntwo\n", and the cursor file records where reading stopped.
        Assert.Equal(1, logs.Ship());
        File.AppendAllText(logPath, "-done\n");
        // A new DeviceLogs reading the same cursor resumes after "two\n", so the once partial line
        // ships whole as "half-done\n".
        Assert.Equal(1, new DeviceLogs(telemetry, logPath, Path.Combine(_dir, "cursor")).Ship());
        await telemetry.SendPendingAsync();

        // The two log chunks arrive as separate reports, each in a "text" field, in order.
        Assert.Equal(["one\ntwo\n", "half-done\n"], _received.Select(r => (string?)r["text"]));
    }
}
