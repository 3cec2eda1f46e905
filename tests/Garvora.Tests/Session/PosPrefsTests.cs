using Garvora.Platform.Linux.Secrets;
using Garvora.Core.Models;
using Garvora.Pos;
using Garvora.Pos.Data;
using Xunit;

namespace Garvora.Tests.Session;

public sealed class PosPrefsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("garvora-prefs-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private PosPrefs Prefs(string? account) => new(Path.Combine(_dir, "pos-prefs.json"), new FileSecretStore(Path.Combine(_dir, "bridge.json"), NullLog.Instance))
    {
        Account = () => account,
    };

    [Fact]
    public void ChosenLocationIsKeptInPrefsFilePerAccountUntilForgotten()
    {
        Prefs("own-1").ShiftLocationId = "loc-1";
        Prefs("own-2").ShiftLocationId = "loc-9";

        Assert.Contains("loc-1", File.ReadAllText(Path.Combine(_dir, "pos-prefs.json")));
        Assert.Equal("loc-1", Prefs("own-1").ShiftLocationId);
        Assert.Equal("loc-9", Prefs("own-2").ShiftLocationId);

        Prefs("own-1").ForgetAccount();
        Assert.Null(Prefs("own-1").ShiftLocationId);
        Assert.Equal("loc-9", Prefs("own-2").ShiftLocationId);

        // Chosen before sign-in (--location): serves an account that has no choice of its own.
        Prefs(null).ShiftLocationId = "loc-2";
        Assert.Equal("loc-2", Prefs("own-1").ShiftLocationId);
        Assert.Equal("loc-9", Prefs("own-2").ShiftLocationId);
    }
}

public sealed class ShiftLocationResolutionTests
{
    private static readonly LocationInfo A = new() { Id = "a" }, B = new() { Id = "b" };

    [Fact]
    public void OrderLocationWinsThenChosenOneAndAnUnknownChoiceIsIgnored()
    {
        Assert.Equal(B, Assert.IsType<ShiftLocationResolution.Resolved>(ShiftLocationResolution.Resolve("b", "a", null, [A, B])).Location);
        Assert.Equal(A, Assert.IsType<ShiftLocationResolution.Resolved>(ShiftLocationResolution.Resolve(null, "a", "b", [A, B])).Location);
        Assert.IsType<ShiftLocationResolution.NeedsChoice>(ShiftLocationResolution.Resolve(null, "gone", null, [A, B]));
        Assert.Equal(A, Assert.IsType<ShiftLocationResolution.Resolved>(ShiftLocationResolution.Resolve(null, "gone", null, [A])).Location);
    }
}
