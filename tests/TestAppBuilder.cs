using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Scrapbook.Tests.TestAppBuilder))]

namespace Scrapbook.Tests;

/// <summary>
/// Headless Avalonia on the program's own App (its Fluent theme); headless has no desktop
/// lifetime, so App opens no collection and no window of its own.
/// </summary>
public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Scrapbook.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
