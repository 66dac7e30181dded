using System;
using Avalonia;

namespace Scrapbook.App;

internal static class Program
{
    /// <summary>
    /// Nothing may touch Avalonia before AppMain runs: the platform is not set up until then.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // RtfPipe reads RTF's Windows code pages, which .NET knows only once this provider is in.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Also used by the visual designer.</summary>
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
