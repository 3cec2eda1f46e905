using Garvora.Auth;
using Garvora.Core.Staff;
using Garvora.Device;
using Garvora.Platform.Linux.Secrets;
using Garvora.Pos;
using Garvora.Pos.App.Session;
using Garvora.Pos.Money;
using Xunit;

namespace Garvora.Tests.Session;

/// <summary>The operator PIN pad against the cloud stand-in: PINs and role permissions come from its seed data.</summary>
public sealed class OperatorTests : IAsyncLifetime
{
    private SignedIn _till = null!;
    private PosPrefs _prefs = null!;
    private StateCell<OperatorUiState> _current = null!;
    private PosPermissionsConfig _permissions = null!;
    private StaffApi _staff = null!;

    public async Task InitializeAsync()
    {
        _till = await SignedIn.StartAsync("operator");
        var auth = await _till.SignInAsync("cashier@example.test");
        _staff = _till.Staff(auth);
        _permissions = PosPermissions.Parse(await auth.Storage.DownloadTextAsync(auth.Sessions.Brand.DataBucket, PosPermissions.PathOf("own-1")));
        _prefs = new PosPrefs(Path.Combine(_till.Dir, "pos-prefs.json"), new FileSecretStore(Path.Combine(_till.Dir, "bridge.json"), NullLog.Instance));
        _current = new StateCell<OperatorUiState>(new OperatorUiState(null, null));
    }

    public async Task DisposeAsync() => await _till.DisposeAsync();

    private PosOperatorModel Model() => new(_staff, _current, () => _permissions,
        op => _current.Value = new OperatorUiState(op, PosPermissions.Of(op.Role, _permissions)), _prefs, () => "ru", () => { });

    private static async Task TypeAsync(PosOperatorModel model, string pin)
    {
        foreach (var c in pin) model.Digit(c);
        await model.SubmitAsync();
    }

    [Fact]
    public async Task ManagerPinApprovesDiscountThatCashierPinCannot()
    {
        var model = Model();
        var asked = model.RequestApprovalAsync(ApprovalKind.Discount, "15%");
        Assert.IsType<PinPadRequest.Approve>(model.Pad.Value.Request);

        await TypeAsync(model, "2222");
        Assert.False(asked.IsCompleted);
        Assert.NotNull(model.Pad.Value.Error);

        await TypeAsync(model, "9999");
        Assert.False(asked.IsCompleted);

        await TypeAsync(model, "1111");
        var approval = await asked;
        Assert.Equal("st-1", approval?.BySub);
        Assert.Equal(ApprovalKind.Discount, approval?.Kind);
        Assert.Null(model.Pad.Value.Request);

        // A closed pad answers the asking operation with no approval.
        var cancelled = model.RequestApprovalAsync(ApprovalKind.Discount, "50%");
        model.Close();
        Assert.Null(await cancelled);
    }

    [Fact]
    public async Task IdleLockLocksSurvivesRestartAndPinUnlocks()
    {
        var now = DateTimeOffset.UtcNow;
        var busy = false;
        var model = Model();
        var watch = new PosIdleLockWatch(_prefs, model, () => busy, () => now);

        now += TimeSpan.FromMinutes(PosIdleLock.SiteDefault - 1);
        Assert.False(watch.Tick());
        busy = true;
        now += TimeSpan.FromMinutes(PosIdleLock.SiteDefault);
        Assert.False(watch.Tick());
        busy = false;
        now += TimeSpan.FromMinutes(PosIdleLock.SiteDefault);
        Assert.True(watch.Tick());
        Assert.True(model.IsLocked);
        model.Close();
        Assert.True(model.IsLocked);

        var restarted = Model();
        restarted.RestoreLock();
        Assert.True(restarted.IsLocked);
        await TypeAsync(restarted, "0000");
        Assert.True(restarted.IsLocked);
        await TypeAsync(restarted, "2222");
        Assert.False(restarted.IsLocked);
        Assert.Equal("st-2", _current.Value.Operator?.Sub);
        Assert.Null(_prefs.OperatorLock);
    }

    [Fact]
    public async Task ScannedBadgeSwitchesOperator()
    {
        var model = Model();
        model.OpenSwitch();
        await TypeAsync(model, "%B700100002?");
        Assert.Equal("st-2", _current.Value.Operator?.Sub);
        Assert.Null(model.Pad.Value.Request);
    }
}
