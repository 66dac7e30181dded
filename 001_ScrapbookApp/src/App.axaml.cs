using System;
using System.Diagnostics;
using System.IO;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Scrapbook.App.Licensing;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Data;

namespace Scrapbook.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// Opens the active collection (creating the first one on a new install), builds the main
    /// window over it and puts the licence gate in front of it.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var appSettings = AppSettingsService.Load();
            var entry = AppSettingsService.ActiveCollection(appSettings);
            Directory.CreateDirectory(entry.DatabaseFolder);
            Directory.CreateDirectory(AppSettingsService.CollectionFilesRoot(entry));
            var libraryRoot = AppSettingsService.CollectionStorageRoot(entry);

            var repo = new SqliteScrapbookRepository(AppSettingsService.CollectionDbPath(entry));
            repo.EnsureCreated();
            SampleData.SeedIfEmpty(repo, libraryRoot);

            var window = new MainWindow();
            window.DataContext = new MainWindowViewModel(repo, new PdfService(),
                new StorageProviderFileDialogService(window), libraryRoot, appSettings, () => Restart(desktop));
            LicenseGate.AttachStartupGate(window);
            desktop.MainWindow = window;
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Starts a new copy of this program, which reads the settings just saved, then shuts this one
    /// down.
    /// </summary>
    private static void Restart(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var exe = Environment.ProcessPath;
        if (exe is not null)
        {
            var args = Environment.GetCommandLineArgs();
            // Under the dotnet host the first argument is the program's .dll, which the new copy
            // needs as well; a native launcher's first argument is itself.
            var hosted = Path.GetFileNameWithoutExtension(exe) == "dotnet";
            Process.Start(exe, hosted ? args : args[1..]);
        }

        desktop.Shutdown();
    }
}
