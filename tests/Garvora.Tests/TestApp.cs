using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

[assembly: AvaloniaTestApplication(typeof(Garvora.Tests.TestApp))]

namespace Garvora.Tests;

/// <summary>The headless Avalonia app the UI tests run in. Skia draws, so captured frames have pixels.</summary>
public sealed class TestApp : Application
{
    public override void Initialize()
    {
        // Each test gets a new dispatcher, but a context of an earlier test's (shut down) dispatcher can be left on the
        // test thread, and Avalonia keeps it: every await of the test would then post to a dispatcher that never runs.
        System.Threading.SynchronizationContext.SetSynchronizationContext(null);
        AvaloniaSynchronizationContext.InstallIfNeeded();
        // Each test its own font manager: one bound outside the tests' scopes (by work an earlier test left running) would
        // be shared, disposed at the end of the first test that used it, and every later window would find no system fonts.
        dynamic scope = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        scope.Bind<Avalonia.Media.FontManager>().ToConstant(new Avalonia.Media.FontManager(
            (Avalonia.Platform.IFontManagerImpl)scope.GetService(typeof(Avalonia.Platform.IFontManagerImpl))));
        // The program marks a UI thread's exception handled (PosApp). Here one thrown by a job left for the end of a test, while
        // its dispatcher is drained (it runs no loops then), would stop the drain midway: the test's locator scope would never
        // be left, and every later test would find its layout and render context, bound to the dead dispatcher, and lay
        // nothing out (sheets never come, waits time out, one hangs). It is written out and passed over; in a test it fails it.
        var dispatcher = Dispatcher.UIThread;
        dispatcher.UnhandledException += (_, e) =>
        {
            if (dispatcher.SupportsRunLoops) return;
            Console.Error.WriteLine("после теста: " + e.Exception);
            e.Handled = true;
        };
        Styles.Add(new FluentTheme());
    }

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<TestApp>().UseSkia().UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
}
