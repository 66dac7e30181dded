using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Data;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// The settings window: the version and the update check, the folder that holds every collection,
/// backup and restore, HTML export, and the open collection's per-type print CSS.
/// </summary>
public sealed partial class SettingsViewModel : ViewModelBase
{
    /// <summary>The page listing the published builds. A placeholder until the real address is known.</summary>
    public const string DownloadsPageUrl = "https://example.invalid/downloads";

    private readonly IFileDialogService _fileDialog;
    private readonly BackupService _backup;
    private readonly AppSettings _settings;
    private readonly Action _requestRestart;
    private readonly Action<CollectionEntry> _registerAndSwitch;
    private readonly IScrapbookRepository _repo;
    private readonly Func<Task> _exportCollection;
    /// <summary>The collection <see cref="_repo"/> and <see cref="_backup"/> work on: the one open when the window opened.</summary>
    private readonly string? _repoCollectionId;

    /// <param name="backup">Works on <paramref name="repo"/>, the open collection's store.</param>
    /// <param name="registerAndSwitch">Adds a collection to the list and opens it.</param>
    public SettingsViewModel(IFileDialogService fileDialog, BackupService backup, AppSettings settings,
        Action requestRestart, Action<CollectionEntry> registerAndSwitch, IScrapbookRepository repo,
        Func<Task> exportCollection)
    {
        _fileDialog = fileDialog;
        _backup = backup;
        _settings = settings;
        _requestRestart = requestRestart;
        _registerAndSwitch = registerAndSwitch;
        _repo = repo;
        _exportCollection = exportCollection;
        _repoCollectionId = settings.ActiveCollectionId;
        // A type with no saved CSS starts with an empty box.
        PrintCss = Services.PrintCss.StyledTypes
            .Select(t => new PrintCssEntryViewModel(t, repo.GetSetting(Services.PrintCss.Key(t)) ?? string.Empty))
            .ToList();
    }

    /// <summary>The running build's informational version.</summary>
    public string Version { get; } = "Version " + typeof(SettingsViewModel).Assembly
        .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;

    /// <summary>What the last update check found; null until one has run.</summary>
    [ObservableProperty]
    private string? _updateAvailable;

    /// <summary>The parent folder every collection lives under.</summary>
    public string RootFolderDisplay => AppSettingsService.CommonplaceFolder(_settings);

    /// <summary>Where the open collection keeps its filed copies.</summary>
    public string StorageFolder => AppSettingsService.ActiveCollection(_settings).StorageFolder;

    public IReadOnlyList<PrintCssEntryViewModel> PrintCss { get; }

    /// <summary>Opens the downloads page, where the latest build can be compared with this one.</summary>
    [RelayCommand]
    private void CheckForUpdates()
    {
        _fileDialog.OpenUrlExternally(DownloadsPageUrl);
        UpdateAvailable = "The downloads page is open in your browser. If it lists a newer version than "
                          + Version + ", download it there.";
    }

    [RelayCommand]
    private void OpenRootFolder() => _fileDialog.RevealFolder(RootFolderDisplay);

    /// <summary>
    /// Moves every collection into its own subfolder of a folder the user picks, makes that the
    /// commonplace folder, then restarts so the moved databases are opened from their new place.
    /// </summary>
    [RelayCommand]
    private async Task ChangeFolder()
    {
        var target = await _fileDialog.PickFolderAsync("Choose the new Commonplace folder");
        if (target is null || Path.GetFullPath(target) == Path.GetFullPath(RootFolderDisplay))
            return;
        if (!await _fileDialog.ConfirmAsync("Move collections",
                "Move all your collections to “" + target + "”? The app restarts afterwards.", "Move"))
            return;
        // Set first, so each collection's new subfolder is chosen (and de-duplicated) under the target.
        _settings.CommonplaceFolder = target;
        try
        {
            foreach (var c in _settings.Collections)
            {
                var folder = AppSettingsService.CollectionFolderFor(_settings, c.Name);
                BackupFor(c).MoveDatabase(c.DatabaseFolder, folder);
                BackupService.MoveFiles(c.StorageFolder, folder);
                c.DatabaseFolder = folder;
                c.StorageFolder = folder;
                // Saved after each move, so the list never points at a database that has gone.
                AppSettingsService.Save(_settings);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("ChangeFolder", ex);
            await Inform("Couldn't move every collection", ex.Message);
        }
        // The open collection may have moved even after a failure, so the app reopens either way.
        AppSettingsService.Save(_settings);
        _requestRestart();
    }

    /// <summary>Zips the collection the user picks (database and files) to a file the user names.</summary>
    [RelayCommand]
    private async Task BackUpCollection()
    {
        var entry = await _fileDialog.PickCollectionAsync(_settings.Collections, _settings.ActiveCollectionId,
            "Back up a collection", "Choose the collection to back up.", "Back up");
        if (entry is null) return;
        var zip = await _fileDialog.SaveZipAsync("Save the backup",
            AppSettingsService.SlugifyName(entry.Name) + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".zip");
        if (zip is null) return;
        try
        {
            BackupFor(entry).CreateBackup(zip, AppSettingsService.CollectionFilesRoot(entry));
        }
        catch (Exception ex)
        {
            CrashLogger.Write("BackUpCollection", ex);
            await Inform("Backup failed", ex.Message);
            return;
        }
        await Inform("Backup saved", "“" + entry.Name + "” was saved to " + zip + ".");
    }

    /// <summary>Unpacks a backup into a new collection folder, adds it to the list and opens it.</summary>
    [RelayCommand]
    private async Task RestoreBackup()
    {
        var zip = await _fileDialog.PickZipAsync("Restore a backup as a new collection");
        if (zip is null) return;
        if (!BackupService.LooksLikeBackup(zip))
        {
            await Inform("Not a backup", "That file doesn't hold a collection backup.");
            return;
        }
        // The new collection is named after the backup file; existing collections are not touched.
        var name = Path.GetFileNameWithoutExtension(zip);
        var folder = AppSettingsService.CollectionFolderFor(_settings, name);
        try
        {
            _backup.RestoreBackup(zip, folder, folder);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("RestoreBackup", ex);
            await Inform("Restore failed", ex.Message);
            return;
        }
        _registerAndSwitch(new CollectionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            DatabaseFolder = folder,
            StorageFolder = folder,
        });
    }

    [RelayCommand]
    private Task ExportHtml() => _exportCollection();

    /// <summary>Stores each type's CSS with the open collection; printing and export read it from there.</summary>
    [RelayCommand]
    private void SavePrintCss()
    {
        var repo = RepoFor(AppSettingsService.ActiveCollection(_settings));
        foreach (var entry in PrintCss)
            repo.SetSetting(Services.PrintCss.Key(entry.Type), entry.Css);
    }

    /// <summary>The store this window was given, or one over another collection's database.</summary>
    private IScrapbookRepository RepoFor(CollectionEntry entry) =>
        entry.Id == _repoCollectionId ? _repo : new SqliteScrapbookRepository(AppSettingsService.CollectionDbPath(entry));

    /// <summary>The service this window was given, or one over another collection's database.</summary>
    private BackupService BackupFor(CollectionEntry entry) =>
        entry.Id == _repoCollectionId ? _backup : new BackupService(RepoFor(entry));

    /// <summary>Tells the user an outcome; the dialog only informs, so its answer is ignored.</summary>
    private Task Inform(string title, string message) => _fileDialog.ConfirmAsync(title, message, "OK");
}
