/*
 * Decides at startup whether the app may run without asking for a license key. If the stored
 * record passes the service's startup checks, it starts a background revalidation and returns.
 * Otherwise it waits for the main window to open and shows a modal key dialog owned by that
 * window, repeating until the service reports a license, and shuts the desktop app down if the
 * dialog returns false. The service is created once here and shared through the static property.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Scrapbook.App.Views;

namespace Scrapbook.App.Licensing;

public static class LicenseGate
{
    public static readonly bool Enabled;

    public static LicenseService Service { get; private set; } = default!;

    // Call once at startup, after the main window is constructed.
    public static void AttachStartupGate(Window mainWindow)
    {
        Service = new LicenseService();
        var action = Service.DecideStartupAction();
        if (action == StartupAction.AllowAndRevalidateInBackground)
        {
            _ = Task.Run(() => Service.RevalidateAsync());
            return;
        }
        mainWindow.Opened += OnMainWindowOpened;
    }

    // Prompt against the opened owner until a usable key is saved,
    // then revalidate in the background.
    private static async void OnMainWindowOpened(object? sender, EventArgs e)
    {
        if (sender is not Window owner || Service is null) return;
        // Unsubscribes before the first await so a later Opened event cannot start a second prompt
        // loop.
        owner.Opened -= OnMainWindowOpened;
        while (!Service.IsLicensed)
        {
            var saved = await new LicenseDialog(Service).ShowDialog<bool>(owner);
            if (!saved) { Shutdown(); return; }
        }
        _ = Task.Run(() => Service.RevalidateAsync());
    }

    private static void Shutdown()
    {
        if (Avalonia.Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lt)
            lt.Shutdown();
    }
}
