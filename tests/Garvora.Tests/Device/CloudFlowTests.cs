/*
 * Exercises the device menu's cloud jobs for a signed-in manager: pairing and unpairing a phone
 * through a station QR link, answering a cashier's approval remotely or by PIN, setting a
 * colleague's PIN, and support diagnostics. A separate HttpClient plays the phone. It calls the
 * same server the till uses and carries the manager's ID token. Each test starts its own till, and
 * the client is disposed before the till.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Core.SupportDiag;
using Garvora.Device;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Device;

/// <summary>The device menu's cloud jobs against the cloud stand-in: phones of the station, remote approval, staff PINs,
/// support diagnostics.</summary>
public sealed class CloudFlowTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private StaffApi _api = null!;
    /// <summary>
    /// Shares the till's base URL and bearer token, so the phone's calls are made as the manager.
    /// </summary>
    private HttpClient _phone = null!;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("device");
        var url = _till.Url;
        var auth = await _till.SignInAsync("manager@example.test");
        _api = _till.Staff(auth);
        _phone = new HttpClient { BaseAddress = new Uri(url) };
        _phone.DefaultRequestHeaders.Authorization = new("Bearer", await auth.Sessions.CurrentIdTokenAsync());
    }

    public async Task DisposeAsync()
    {
        _phone.Dispose();
        await _till.DisposeAsync();
    }

    [Fact]
    public async Task PhonePairsOnlyWithTheCodeItShowsAndCanBeUnpaired()
    {
        using var hub = new PosStationHub(new PosStationApi(_api, "till-1"), () => true, NullLog.Instance);
        await hub.NewQrAsync("waiter");
        var url = hub.View.Qr!.Url;
        // The QR link's path and query are posted as the scan. The reply carries the confirm code
        // the phone would show.
        var scan = await (await _phone.PostAsJsonAsync(new Uri(url).PathAndQuery, new { name = "Vera's phone" })).Content.ReadFromJsonAsync<JsonObject>();
        await hub.RefreshAsync();
        var pending = Assert.Single(hub.View.Pending);
        Assert.Equal("pending_confirmation", hub.View.QrState);

        // Picks whichever of 0000 and 0001 differs from the real code, so confirming must fail
        // with code_mismatch and trust no device.
        await hub.ConfirmAsync(pending.PairId, (string)scan!["confirmCode"]! == "0000" ? "0001" : "0000", pending.Name);
        Assert.Equal("code_mismatch", hub.View.Error);
        Assert.Empty(hub.View.Devices);
        await hub.ConfirmAsync(pending.PairId, pending.ConfirmCode, pending.Name);
        Assert.Equal("Vera's phone", Assert.Single(hub.View.Trusted).Name);

        // Revoking by the pair id empties the device list again.
        await hub.RevokeAsync(pending.PairId, "cashier");
        Assert.Empty(hub.View.Devices);
    }

    /// <summary>The till's operator model with cashier Борис signed in by PIN.</summary>
    private PosOperatorModel CashierAtTheTill()
    {
        var current = new StateCell<OperatorUiState>(new OperatorUiState(new PinOperator("st-2", "Борис", "cashier"), null));
        // Prefs and the bridge secret file sit in this till's own directory, so tests never share
        // them.
        var prefs = new PosPrefs(Path.Combine(_till.Dir, "prefs.json"), new FileSecretStore(Path.Combine(_till.Dir, "bridge.json"), NullLog.Instance));
        return new PosOperatorModel(_api, current, () => null, _ => { }, prefs, () => "ru", () => { });
    }

    [Fact]
    public async Task AdministratorsDecisionFromAfarAnswersTheApprovalLikeAPin()
    {
        var model = CashierAtTheTill();
        // The approval task is left pending while the remote flow sends it and the phone decides.
        var asked = model.RequestApprovalAsync(ApprovalKind.Discount, "15%", null);
        Assert.True(model.Remote.Ready);
        model.Remote.SetNote("постоянный гость");
        await model.Remote.SendAsync();
        var waiting = Assert.IsType<Garvora.Pos.Host.RemoteApprovalFlow.Phase.Waiting>(model.Remote.Current);

        // The phone approves the exact request the flow waits on. The approval then names st-1 as
        // approver and that request id as its ticket.
        var decided = await _phone.PostAsJsonAsync($"/api/approvals/{waiting.Request.Id}/decide", new { decision = "approved" });
        decided.EnsureSuccessStatusCode();
        var approval = await asked.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(("st-1", waiting.Request.Id), (approval!.BySub, approval.Ticket));
        // The flow marks its outcome after the approval's task is done.
        for (var i = 0; i < 500 && model.Remote.Current is not Garvora.Pos.Host.RemoteApprovalFlow.Phase.Final; i++) await Task.Delay(10);
        Assert.Equal(PinPadUiState.Closed, model.Pad.Value);
        Assert.Equal("approved", Assert.IsType<Garvora.Pos.Host.RemoteApprovalFlow.Phase.Final>(model.Remote.Current).Outcome);

        // The next request, of any kind, opens without the last outcome and note.
        _ = model.RequestApprovalAsync(ApprovalKind.Settings, "Exit");
        Assert.IsType<Garvora.Pos.Host.RemoteApprovalFlow.Phase.Idle>(model.Remote.Current);
        Assert.Equal("", model.Remote.Note);
    }

    /// <summary>A manager's PIN given while the administrator is asked answers the approval and takes the request back.</summary>
    [Fact]
    public async Task APinGivenWhileTheAdministratorIsAskedCancelsTheRequest()
    {
        var model = CashierAtTheTill();
        var asked = model.RequestApprovalAsync(ApprovalKind.DesignMode, "design-mode:enter");
        await model.Remote.SendAsync();
        var waiting = Assert.IsType<Garvora.Pos.Host.RemoteApprovalFlow.Phase.Waiting>(model.Remote.Current);

        // Entering 1111 on the pad answers the approval locally as st-1. That must return the
        // remote flow to idle and cancel the cloud request.
        foreach (var d in "1111") model.Digit(d);
        await model.SubmitAsync();
        Assert.Equal("st-1", (await asked)!.BySub);
        Assert.IsType<Garvora.Pos.Host.RemoteApprovalFlow.Phase.Idle>(model.Remote.Current);
        JsonObject? request = null;
        // The cancel reaches the cloud later, so the request is re-read every 10 ms, up to 500
        // times, until its state reads cancelled.
        for (var i = 0; i < 500 && (string?)request?["state"] != "cancelled"; i++)
        {
            await Task.Delay(10);
            request = await _phone.GetFromJsonAsync<JsonObject>($"/api/approvals/{waiting.Request.Id}");
        }
        Assert.Equal("cancelled", (string?)request!["state"]);
    }

    [Fact]
    public async Task ManagerSetsAColleaguesPinThatThenSignsIn()
    {
        // Only users whose role can approve, by PosPermissions, are let into the flow.
        var flow = new StaffCredentialsFlow(_api, () => null, role => PosPermissions.Of(role, null).CanApprove);
        flow.Open();
        foreach (var c in "2222") flow.AuthKey(c);
        await flow.AuthenticateAsync();
        // 2222 belongs to an existing staff member, as PinTaken shows below, but one without
        // approve rights.
        Assert.Equal(StaffCredentialsMsg.NoRights, flow.Ui.Value.Error);
        foreach (var c in "1111") flow.AuthKey(c);
        await flow.AuthenticateAsync();
        Assert.Equal("st-1", flow.Ui.Value.Actor?.Sub);

        flow.Pick("st-3");
        flow.SetPinInput("2222");
        await flow.SavePinAsync();
        Assert.Equal(StaffCredentialsMsg.PinTaken, flow.Ui.Value.Error);
        flow.SetPinInput("4321");
        await flow.SavePinAsync();
        Assert.Equal(StaffCredentialsMsg.PinSaved, flow.Ui.Value.Note);
        // The new PIN now signs in through the staff API as st-3.
        Assert.Equal("st-3", (string?)(await _api.PostAsync("staff/pin", new JsonObject { ["pin"] = "4321" }, default))?["sub"]);
    }

    [Fact]
    public async Task SupportRequestIsSentWithConsentAndASelfReportWaitsOnDiskWithoutTheCloud()
    {
        var diag = new DiagController(_api, "till-1", () => new JsonObject { ["log"] = "pos.log tail" }, () => false,
            _ => Task.FromResult<JsonObject?>(null), Path.Combine(_till.Dir, "support"), NullLog.Instance);
        var results = new List<DiagResult>();
        diag.Result += results.Add;
        // The phone files a support request for till-1, and the next poll turns it into a prompt.
        await _phone.PostAsJsonAsync("/api/diag/requests", new { device = "till-1", note = "receipts stuck" });

        await diag.PollAsync();
        Assert.Equal("receipts stuck", diag.Prompt!.Request.Note);
        await diag.SendAsync();
        Assert.Null(diag.Prompt);
        // Sending yields one Sent result whose reference starts with SUP-, and the answered
        // request prompts no more.
        Assert.StartsWith("SUP-", Assert.IsType<DiagResult.Sent>(Assert.Single(results)).Ref);
        await diag.PollAsync();
        Assert.Null(diag.Prompt);

        // With the cloud stopped, the self report is saved under the support folder, with its note
        // in the file.
        await _till.Cloud.StopAsync();
        var report = await diag.SendSelfReportAsync("printer silent", null);
        Assert.Equal(DiagSelfStatus.Saved, report.Status);
        Assert.Contains("printer silent", File.ReadAllText(report.SavedPath!));
    }
}
