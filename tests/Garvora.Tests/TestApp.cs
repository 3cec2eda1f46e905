using Avalonia;
using Avalonia.Headless;
using Avalonia.Themes.Fluent;

[assembly: AvaloniaTestApplication(typeof(Garvora.Tests.TestApp))]

namespace Garvora.Tests;

/// <summary>The headless application UI tests run in: Fluent theme, Skia drawing so frames have pixels.</summary>
public sealed class TestApp : Application
{
  public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<TestApp>()
    .UseSkia()
    .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });

  public override void Initialize() => Styles.Add(new FluentTheme());
}
