using Avalonia.Headless.XUnit;
using Xunit;

namespace Garvora.Tests.Start;

/// <summary>The till's start: signed in through its own flow, the window restores the sign-in and opens the shell.</summary>
public sealed class StartTests
{
    [AvaloniaFact]
    public async Task SignedInTillOpensTheShellOverItsSession()
    {
        await using var till = await SignedIn.StartAsync("start");
        await till.SignInAsync();
        var shell = await till.ShellAsync();
        Assert.Same(shell, till.Window!.Shell);
    }
}
