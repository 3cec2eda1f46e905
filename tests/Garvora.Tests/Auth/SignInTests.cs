using System.Net;
using Garvora.Auth;
using Garvora.Auth.Screens;
using Garvora.CloudStub;
using Garvora.Platform.Linux.Secrets;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Garvora.Tests.Auth;

/// <summary>Sign-in against the cloud stand-in started in-process on a free loopback port.</summary>
public sealed class SignInTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder for the cloud
    /// data, the secret file and the cache; DisposeAsync deletes it.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-auth-").FullName;
    private WebApplication _cloud = null!;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        await _cloud.DisposeAsync();
        TestDirs.Remove(_dir);
    }

    private async Task StartCloudAsync(int tokenTtl = 3600)
    {
        _cloud = CloudServer.Build(["--port", "0", "--data", Path.Combine(_dir, "cloud"), "--token-ttl", tokenTtl.ToString()]);
        await _cloud.StartAsync();
    }

    /// <summary>A till's auth services over the secret file in the temp dir, pointed at the stand-in by setting.</summary>
    private AuthServices Till() => new(
        new FileSecretStore(Path.Combine(_dir, "secrets.json"), NullLog.Instance),
        new AuthContour(_dir, n => n == AuthContour.EnvVar ? _cloud.Urls.Single() : null),
        Path.Combine(_dir, "cache"),
        NullLog.Instance);

    /// <summary>The last one-time code the stand-in printed.</summary>
    private string PrintedCode() =>
        File.ReadLines(Path.Combine(_dir, "cloud", "cloud.log")).Last().Split(": ").Last();

    /// <summary>
    /// Makes no code request of its own: the caller must request one first, for the same address,
    /// so that PrintedCode has a code to read.
    /// </summary>
    private static async Task SignInAsync(AuthServices auth, string code)
    {
        await auth.Gateway.VerifyCodeAsync("manager@example.test", code);
    }

    [Fact]
    public async Task SignInThroughFlowIsRestoredInNewServicesAndSignOutRevokesIt()
    {
        await StartCloudAsync();
        var till = Till();
        // Setting Language to ru is what makes the wrong-code error below come out as the Russian
        // message.
        var flow = new SignInFlow(new AuthServicesSignInBackend(till, "windows", null), SignInOptions.Staff) { Language = "ru" };
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;

        await flow.SendCodeAsync("manager@example.test");
        var code = PrintedCode();
        // Adds one to the printed code and wraps within six digits, so the guess always differs
        // from it: 123456 gives 123457, and 999999 gives 000000.
        await flow.VerifyCodeAsync(((int.Parse(code) + 1) % 1_000_000).ToString("D6"));
        Assert.Equal("Неверный или просроченный код", flow.Error);
        Assert.Null(signedIn);

        await flow.VerifyCodeAsync(code);
        Assert.Equal(SignInVia.EmailCode, signedIn?.Via);
        Assert.Null(flow.Error);

        // A new start: the session comes back from the secret store and the cloud accepts it.
        var restarted = Till();
        // The session comes back from the secrets.json the first till wrote, not from the first
        // instance's memory.
        await restarted.Sessions.RestoreAsync();
        Assert.True(await restarted.Sessions.IsSignedInAsync());
        Assert.Equal("own-1", await restarted.Sessions.CurrentOwnerIdAsync());
        Assert.Contains("loc-1", await restarted.Storage.DownloadTextAsync(restarted.Sessions.Brand.DataBucket, "users/own-1/locations.json"));

        await restarted.Gateway.SignOutAsync();
        Assert.False(await restarted.Sessions.IsSignedInAsync());
        // Sign-out also clears the stored session, so a third instance over the same folder finds
        // nothing to restore.
        var afterSignOut = Till();
        await afterSignOut.Sessions.RestoreAsync();
        Assert.False(await afterSignOut.Sessions.IsSignedInAsync());
        // Revoked at the cloud too: the first till's token no longer opens the buckets.
        var e = await Assert.ThrowsAsync<HttpRequestException>(() => till.Storage.DownloadTextAsync(till.Sessions.Brand.DataBucket, "users/own-1/locations.json"));
        Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
    }

    [Fact]
    public async Task ExpiringTokenIsRefreshedAndRefusedRefreshMakesSessionDormant()
    {
        // Tokens live 30 s, under the refresh margin: every use refreshes.
        await StartCloudAsync(tokenTtl: 30);
        var till = Till();
        await till.Gateway.RequestCodeAsync("manager@example.test", "windows");
        var first = (await till.Gateway.VerifyCodeAsync("manager@example.test", PrintedCode())).IdToken;
        // The token from VerifyCodeAsync is already inside the refresh margin, so asking for the
        // current one refreshes it and yields a different token.
        Assert.NotEqual(first, await till.Sessions.CurrentIdTokenAsync());

        var dormant = 0;
        till.Sessions.SessionDormant += () => dormant++;
        // Makes the session keep the identity after revocation, so RetainedIdentity can be checked
        // below.
        till.Sessions.RetainIdentityOnRevoke = () => true;
        var other = Till();
        await other.Sessions.RestoreAsync();
        // Signing out from a second instance revokes the session at the cloud; the first till only
        // learns of it on its next refresh.
        await other.Gateway.SignOutAsync();

        // This read triggers another refresh. The cloud refuses it, so the session goes dormant
        // exactly once and leaves no token.
        Assert.Null(await till.Sessions.CurrentIdTokenAsync());
        Assert.Equal(1, dormant);
        Assert.Equal("own-1", till.Sessions.RetainedIdentity?.OwnerId);
        Assert.False(await till.Sessions.IsSignedInAsync());
    }

    [Fact]
    public async Task SignInWithdrawnAtTheCloudGoesDormantAtTheFirst401NotAtTheTokensExpiry()
    {
        // With hour-long tokens no refresh happens, so the revocation can only show up when a
        // request comes back 401.
        await StartCloudAsync();
        var till = Till();
        await till.Gateway.RequestCodeAsync("manager@example.test", "linux");
        await SignInAsync(till, PrintedCode());
        var dormant = 0;
        till.Sessions.SessionDormant += () => dormant++;
        var other = Till();
        await other.Sessions.RestoreAsync();
        await other.Gateway.SignOutAsync();

        var e = await Assert.ThrowsAsync<HttpRequestException>(() => till.Storage.DownloadTextAsync(till.Sessions.Brand.DataBucket, "users/own-1/locations.json"));
        Assert.Equal(HttpStatusCode.Unauthorized, e.StatusCode);
        Assert.Equal(1, dormant);
        Assert.Null(till.Sessions.Tokens.Current);
    }

    [Fact]
    public async Task DeviceCodeApprovedAtTheCloudSignsInWithTheDeclaredPlace()
    {
        await StartCloudAsync();
        var till = Till();
        var flow = new SignInFlow(new AuthServicesSignInBackend(till, "windows", null), SignInOptions.Staff with { DeviceCodeAs = ["device", "self"] });
        SignedInEvent? signedIn = null;
        flow.SignedIn += e => signedIn = e;

        var shown = new TaskCompletionSource();
        // Changed fires on each change; only the Device step, once the user code and verification
        // address are set, releases the approval below.
        flow.Changed += () => { if (flow.Step == SignInStep.Device) shown.TrySetResult(); };
        // Left running rather than awaited: it keeps polling the cloud until the approval below
        // lands.
        var polling = flow.StartDeviceAsync("self");
        await shown.Task;
        using var http = new HttpClient();
        // Approves the code as the verification page would, naming the user and the location the
        // device is placed at.
        var approve = await http.PostAsync(flow.Device!.VerificationUri, new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["user_code"] = flow.Device.UserCode, ["email"] = "cashier@example.test", ["location"] = "loc-1",
        }));
        approve.EnsureSuccessStatusCode();
        await polling;

        Assert.Equal(SignInVia.DeviceGrant, signedIn?.Via);
        // The self here is the choice passed to StartDeviceAsync; loc-1 comes from the approval
        // form.
        Assert.Equal(new DeviceSignIn("self", "loc-1", null), signedIn?.Device);
        Assert.Equal("cashier@example.test", till.Sessions.Tokens.Current?.Email);
    }
}
