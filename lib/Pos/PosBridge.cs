/*
 * Sends hardware requests to a bridge by one of two routes: a loopback HTTP bridge whose port
 * comes from an environment variable, or a paired LAN bridge reached by a pinned TLS client with a
 * bearer token. The results live in the state cells: LocalPort, LocalChecked, Pair, Flow,
 * TestResult and Testing. Pairing has two steps. StartPairAsync puts the fingerprint the bridge
 * presents into Flow's Confirm. ConfirmAsync then posts the PIN to that certificate and stores the
 * returned token in the prefs and in Pair. Fiscal and drawer calls try the local bridge first and
 * fall back to LAN. All traffic goes through Request and the two-client SendAsync, which turn
 * transport errors and timeouts into NoAnswer.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json.Nodes;
using Garvora.Device;
using Garvora.Device.Bridge;
using Garvora.Pos.Card;
using Garvora.Print.Bridge;
using Garvora.UI.Localization;

namespace Garvora.Pos;

/// <summary>Итог «Проверить связь» с мостом по LAN.</summary>
public enum BridgeTestOutcome { HasDevice, NoDevice, Unreachable, Error, CertChanged }

/// <summary>Команды кассы: итог открытия денежного ящика.</summary>
public static partial class PosPcCommands
{
    public enum DrawerKick { Opened, NoBridge, Failed }
}

/// <summary>
/// Мост оборудования (ККТ, терминал, принтеры, весы, денежный ящик). Два пути: локальный мост на этом
/// компьютере (HTTP на 127.0.0.1, порт из настройки GARVORA_BRIDGE_LOCAL_PORT, без привязки) и мост
/// по LAN (TLS, по умолчанию порт 9101): привязка по адресу, порту и PIN с экрана моста, отпечаток
/// сертификата закрепляется, другой сертификат не принимается, пока не привяжут заново.
/// </summary>
public sealed class PosBridge
{
    public const int DefaultPort = 9101;
    /// <summary>
    /// Bounds the pairing handshake, the PIN post, the connection test and the unpair call.
    /// </summary>
    private static readonly TimeSpan PairTimeout = TimeSpan.FromSeconds(5);
    private readonly PosPrefs _prefs;
    /// <summary>
    /// Sent as "client" next to the PIN in the pairing body.
    /// </summary>
    private readonly string _installationId;

    public PosBridge(PosPrefs prefs, string installationId)
    {
        _prefs = prefs;
        _installationId = installationId;
        // Starts from the stored pair, so a restart keeps the LAN route without pairing again.
        Pair = new StateCell<LanTerminalPair?>(prefs.BridgePair);
    }

    /// <summary>Порт локального моста, когда он ответил; null — нет.</summary>
    public StateCell<int?> LocalPort { get; } = new(null);

    /// <summary>Первая проверка локального моста закончилась.</summary>
    public StateCell<bool> LocalChecked { get; } = new(false);

    public StateCell<LanTerminalPair?> Pair { get; }
    /// <summary>
    /// Holds the pairing progress (Busy, Error, Confirm, CertChanged). A recorded CertChanged
    /// blocks the LAN route in DeviceLinkAsync.
    /// </summary>
    public LanPairFlow Flow { get; } = new();
    public StateCell<BridgeTestOutcome?> TestResult { get; } = new(null);
    public StateCell<bool> Testing { get; } = new(false);

    /// <summary>Привязанный по LAN мост (терминал), если есть.</summary>
    public LanTerminalPair? Terminal => Pair.Value;

    /// <summary>Ищет локальный мост на порту из настройки; без настройки его нет.</summary>
    public async Task ProbeLocalAsync(CancellationToken ct = default)
    {
        int? found = null;
        // Any HTTP status counts as found; a 500 still sets the port. A missing or non-numeric
        // variable leaves found null. That null clears a port found earlier.
        if (int.TryParse(Environment.GetEnvironmentVariable("GARVORA_BRIDGE_LOCAL_PORT"), out var port)
            && await SendAsync(Local(port), null, "GET", "/devices", null, TimeSpan.FromSeconds(2), ct) is BridgeHttpReply.Answered)
            found = port;
        LocalPort.Value = found;
        // Set after every probe, including one that found nothing.
        LocalChecked.Value = true;
    }

    /// <summary>Устройства локального моста.</summary>
    public async Task<BridgeRoster> LocalRosterAsync(CancellationToken ct)
        => await LocalOpAsync(null, "GET", "/devices", null, TimeSpan.FromSeconds(3), ct) switch
        {
            BridgeHttpReply.Answered a => BridgeRoster.Parse(a.Status, a.Body),
            BridgeHttpReply.NoAnswer n => new BridgeRoster.Unavailable(n.Reason),
            _ => new BridgeRoster.Unavailable("no bridge"),
        };

    /// <summary>Вызов локального моста. Нет локального моста — <see cref="BridgeHttpReply.NoAnswer"/>.</summary>
    public Task<BridgeHttpReply> LocalOpAsync(string? locationId, string method, string path, string? body, TimeSpan timeout, CancellationToken ct)
        => LocalPort.Value is int port
            ? SendAsync(Local(port), locationId, method, path, body, timeout, ct)
            : Task.FromResult<BridgeHttpReply>(new BridgeHttpReply.NoAnswer("no local bridge"));

    /// <summary>Вызов привязанного моста по LAN: только по закреплённому сертификату и с ключом моста.</summary>
    public async Task<BridgeHttpReply> LanOpAsync(string? locationId, string method, string path, string? body, TimeSpan timeout, CancellationToken ct)
    {
        // A pair without a fingerprint is treated the same as no pair.
        if (Pair.Value is not { Fingerprint: { } pinned } pair)
            return new BridgeHttpReply.NoAnswer("not paired");
        string? presented = null;
        // A fresh client for each call, disposed at the end. Any fingerprint handed to the
        // callback is taken below as a certificate change.
        using var http = LanTls.PinnedClient(pinned, fp => presented = fp, timeout);
        var request = Request(new Uri($"https://{pair.Host}:{pair.Port}"), locationId, method, path, body);
        // Authenticates with the token the bridge issued in ConfirmAsync.
        request.Headers.Authorization = new("Bearer", pair.Token);
        var reply = await SendAsync(http, request, ct);
        // Checked after the send, so on a certificate change even an answered reply is discarded.
        if (presented is not null)
        {
            // Чужой сертификат: запрос не ушёл; ждём повторной привязки с новым PIN.
            Flow.State.Value = Flow.State.Value with { CertChanged = new LanCertChange(pinned, presented) };
            return new BridgeHttpReply.NoAnswer("certificate changed");
        }
        return reply;
    }

    /// <summary>Сначала локальный мост (не найденный прежде ищется снова: он мог вернуться), затем LAN.</summary>
    private async Task<BridgeHttpReply> OpAsync(string? locationId, string method, string path, string? body, CancellationToken ct)
    {
        // Only probes when no port is known. A known port is reused without a check; if it stops
        // answering, the local call yields NoAnswer and the LAN route takes over.
        if (LocalPort.Value is null) await ProbeLocalAsync(ct);
        var reply = await LocalOpAsync(locationId, method, path, body, TimeSpan.FromSeconds(10), ct);
        // Only NoAnswer falls back to LAN; a local 500 is returned as is. The worst case is a 2 s
        // probe plus two 10 s calls.
        return reply is BridgeHttpReply.Answered ? reply : await LanOpAsync(locationId, method, path, body, TimeSpan.FromSeconds(10), ct);
    }

    /// <summary>Путь к мосту для устройств: локальный, если он есть (с <paramref name="probe"/> — после новой
    /// проверки), иначе привязанный по LAN, иначе <see cref="BridgeLink.None"/>.</summary>
    public async Task<BridgeLink> DeviceLinkAsync(CancellationToken ct, bool probe)
    {
        // With probe set, a vanished local bridge is dropped and a returned one is picked up
        // before the route is chosen.
        if (probe)
            await ProbeLocalAsync(ct);
        // The lambdas pass no location, so device calls carry no X-Garvora-Location header.
        if (LocalPort.Value is not null)
            return new BridgeLink(BridgeLink.LocalRoute, (method, path, body, timeout, c) => LocalOpAsync(null, method, path, body, timeout, c));
        // A paired bridge whose certificate changed counts as no route at all.
        if (Pair.Value is not null && Flow.State.Value.CertChanged is null)
            return new BridgeLink(BridgeLink.LanRoute, (method, path, body, timeout, c) => LanOpAsync(null, method, path, body, timeout, c));
        return BridgeLink.None;
    }

    /// <summary>Продажа на ККТ: тело чека (JSON) уходит мосту, ответ — номер и признак чека.</summary>
    public Task<BridgeHttpReply> FiscalSaleAsync(string? locationId, string receiptJson, CancellationToken ct)
        => OpAsync(locationId, "POST", "/fiscal/sale", receiptJson, ct);

    /// <summary>
    /// Same route as the sale: local first, then LAN.
    /// </summary>
    public Task<BridgeHttpReply> FiscalStatusAsync(string? locationId, CancellationToken ct)
        => OpAsync(locationId, "GET", "/fiscal/status", null, ct);

    /// <summary>
    /// A 2xx answer maps to Opened, any other answered status (for example 409) to Failed, and
    /// NoAnswer from both routes to NoBridge.
    /// </summary>
    public async Task<PosPcCommands.DrawerKick?> OpenDrawerAsync(string? locationId, CancellationToken ct)
        => await OpAsync(locationId, "POST", "/drawer/open", "{}", ct) switch
        {
            BridgeHttpReply.Answered { Status: >= 200 and < 300 } => PosPcCommands.DrawerKick.Opened,
            BridgeHttpReply.Answered => PosPcCommands.DrawerKick.Failed,
            _ => PosPcCommands.DrawerKick.NoBridge,
        };

    /// <summary>Шаг 1 привязки: рукопожатие с мостом и показ отпечатка для сверки. PIN — 4–6 цифр.</summary>
    public async Task StartPairAsync(string host, int port, string pin)
    {
        // "123" and "1234567" fail on length; "12a4" fails on the digits. The PIN error is set
        // without reaching the bridge.
        if (pin.Length is < 4 or > 6 || !pin.All(char.IsAsciiDigit))
        {
            Flow.State.Value = Flow.State.Value with { Error = LanPairError.Pin };
            return;
        }
        // Clears an earlier error before the handshake.
        Flow.State.Value = Flow.State.Value with { Busy = true, Error = null };
        try
        {
            // No PIN is sent here, only the presented certificate's fingerprint is read. No
            // cancellation token is passed, so PairTimeout is the only bound.
            var fingerprint = await LanTls.PresentedAsync(host, port, PairTimeout, default);
            // The PIN waits in the pending record until the user confirms the fingerprint.
            Flow.State.Value = Flow.State.Value with { Busy = false, Confirm = new LanPairPending(host, port, fingerprint, pin) };
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or IOException or OperationCanceledException
            or System.Security.Authentication.AuthenticationException)
        {
            // These failure kinds all count as an unreachable bridge.
            Flow.State.Value = Flow.State.Value with { Busy = false, Error = LanPairError.Unreachable };
        }
    }

    /// <summary>Шаг 2: отпечаток совпал — PIN уходит мосту по этому сертификату, мост выдаёт ключ, связка
    /// сохраняется; не совпал — привязка отменена.</summary>
    public async Task ConfirmAsync(bool match)
    {
        // Without a pending step 1 this does nothing, for example on a second confirm after a
        // success.
        if (Flow.State.Value.Confirm is not { } pending)
            return;
        if (!match)
        {
            // Dropping Confirm means step 1 must run again.
            Flow.State.Value = Flow.State.Value with { Confirm = null, Error = LanPairError.Mismatch };
            return;
        }
        Flow.State.Value = Flow.State.Value with { Busy = true, Error = null };
        string? presented = null;
        // Pinned to the fingerprint the user just confirmed, so the PIN only goes to that
        // certificate.
        using var http = LanTls.PinnedClient(pending.Fingerprint, fp => presented = fp, PairTimeout);
        var body = new JsonObject { ["pin"] = pending.Pin, ["client"] = _installationId }.ToJsonString();
        var reply = await SendAsync(http, Request(new Uri($"https://{pending.Host}:{pending.Port}"), null, "POST", "/pair", body), default);
        LanPairError? error = null;
        // Precedence: a certificate change beats any reply. Then 403 means a wrong PIN, and 200
        // with a string token succeeds. Other answers, or a 200 without a readable token, are
        // Failed, and NoAnswer is Unreachable.
        if (presented is not null)
            error = LanPairError.CertChanged;
        else if (reply is BridgeHttpReply.Answered { Status: 403 })
            error = LanPairError.Pin;
        else if (reply is BridgeHttpReply.Answered { Status: 200 } ok && Token(ok.Body) is { } token)
        {
            var pair = new LanTerminalPair(pending.Host, pending.Port, pending.Fingerprint, token);
            // Persisted through the prefs (secret store) before the in-memory Pair changes.
            _prefs.BridgePair = pair;
            Pair.Value = pair;
            TestResult.Value = null;
            // A fresh state clears Busy, Confirm, Error and any recorded CertChanged, so the LAN
            // route is offered again.
            Flow.State.Value = new LanPairState();
            return;
        }
        else
            error = reply is BridgeHttpReply.Answered ? LanPairError.Failed : LanPairError.Unreachable;
        Flow.State.Value = Flow.State.Value with { Busy = false, Confirm = null, Error = error };
    }

    /// <summary>«Проверить связь»: список устройств привязанного моста.</summary>
    public async Task TestAsync()
    {
        // Reset in finally even if the call throws.
        Testing.Value = true;
        try
        {
            // Tests the LAN bridge only; a local bridge is not consulted.
            var reply = await LanOpAsync(null, "GET", "/devices", null, PairTimeout, default);
            TestResult.Value = reply switch
            {
                BridgeHttpReply.NoAnswer when Flow.State.Value.CertChanged is not null => BridgeTestOutcome.CertChanged,
                BridgeHttpReply.Answered a => BridgeRoster.Parse(a.Status, a.Body) switch
                {
                    BridgeRoster.Ok { Devices.Count: > 0 } => BridgeTestOutcome.HasDevice,
                    BridgeRoster.Ok => BridgeTestOutcome.NoDevice,
                    _ => BridgeTestOutcome.Error,
                },
                _ => BridgeTestOutcome.Unreachable,
            };
        }
        finally
        {
            Testing.Value = false;
        }
    }

    /// <summary>Отвязка: мост забывает ключ кассы (не ответил — забудет касса одна), касса — связку и ключ; для новой нужен новый PIN моста.</summary>
    public async Task UnpairAsync()
    {
        // The reply is ignored, so the local forgetting below happens even when the bridge does
        // not answer or its certificate changed.
        await LanOpAsync(null, "DELETE", "/pair", null, PairTimeout, default);
        _prefs.BridgePair = null;
        Pair.Value = null;
        TestResult.Value = null;
        // Also clears a recorded certificate change.
        Flow.State.Value = new LanPairState();
    }

    /// <summary>
    /// "ru-RU" or "RU" selects Russian; any other language selects English.
    /// </summary>
    private static bool Ru => GarvoraLanguage.Current.StartsWith("ru", StringComparison.OrdinalIgnoreCase);

    /// <summary>Текст ошибки привязки; null — ошибки нет.</summary>
    public static string? ErrorText(LanPairError? error) => error switch
    {
        null => null,
        LanPairError.Pin => Ru ? "PIN не подошёл. Возьмите текущий PIN с экрана моста (4–6 цифр)." : "The PIN was not accepted. Use the current PIN from the bridge screen (4–6 digits).",
        LanPairError.Unreachable => Ru ? "Мост не отвечает по этому адресу и порту." : "The bridge does not answer at this address and port.",
        LanPairError.Mismatch => Ru ? "Отпечаток не совпал — привязка отменена." : "The fingerprint did not match; pairing was cancelled.",
        LanPairError.CertChanged => Ru ? "Сертификат моста сменился во время привязки." : "The bridge certificate changed during pairing.",
        _ => Ru ? "Мост отказал в привязке." : "The bridge refused pairing.",
    };

    public static string TestText(BridgeTestOutcome outcome) => outcome switch
    {
        BridgeTestOutcome.HasDevice => Ru ? "Связь есть, устройства на месте." : "Connected; devices are present.",
        BridgeTestOutcome.NoDevice => Ru ? "Связь есть, но устройств у моста нет." : "Connected, but the bridge has no devices.",
        BridgeTestOutcome.Unreachable => Ru ? "Мост не отвечает." : "The bridge does not answer.",
        BridgeTestOutcome.CertChanged => Ru ? "Сертификат моста сменился — привяжите заново." : "The bridge certificate changed; pair again.",
        _ => Ru ? "Мост ответил ошибкой." : "The bridge answered with an error.",
    };

    /// <summary>
    /// Returns null when the body is not JSON, has no "token", or its token is not a string;
    /// GetValue throws InvalidOperationException for a non-string value.
    /// </summary>
    private static string? Token(string body)
    {
        try
        {
            return JsonNode.Parse(body)?["token"]?.GetValue<string>();
        }
        catch (Exception e) when (e is System.Text.Json.JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The local bridge is always plain HTTP on loopback.
    /// </summary>
    private static Uri Local(int port) => new($"http://127.0.0.1:{port}");

    /// <summary>
    /// A short-lived client per call with its own timeout.
    /// </summary>
    private static async Task<BridgeHttpReply> SendAsync(Uri root, string? locationId, string method, string path, string? body, TimeSpan timeout, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = timeout };
        return await SendAsync(http, Request(root, locationId, method, path, body), ct);
    }

    private static HttpRequestMessage Request(Uri root, string? locationId, string method, string path, string? body)
    {
        var request = new HttpRequestMessage(new HttpMethod(method), new Uri(root, path));
        if (body is not null)
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        // The location header is added only when a location is given.
        if (locationId is not null)
            request.Headers.Add("X-Garvora-Location", locationId);
        return request;
    }

    private static async Task<BridgeHttpReply> SendAsync(HttpClient http, HttpRequestMessage request, CancellationToken ct)
    {
        try
        {
            // Every status, 4xx and 5xx included, counts as Answered with the full body read.
            using var response = await http.SendAsync(request, ct);
            return new BridgeHttpReply.Answered((int)response.StatusCode, await response.Content.ReadAsStringAsync(ct));
        }
        catch (HttpRequestException e)
        {
            return new BridgeHttpReply.NoAnswer(e.Message);
        }
        catch (TaskCanceledException e) when (!ct.IsCancellationRequested)
        {
            return new BridgeHttpReply.NoAnswer("timeout: " + e.Message);
        }
    }
}
