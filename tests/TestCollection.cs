/*
 * Builds a fresh seeded collection in a unique temporary folder the way the app opens one, and
 * exposes its settings, entry, repository and scripted dialogs to the tests. The constructor order
 * matters: settings are created, the active entry is derived from them, the database folder is
 * created, then the repository is created and seeded. TestDialogs stands in for every dialog: each
 * answer comes from a property or queue that the test sets beforehand, and external opens are
 * recorded in Opened instead of being performed. Dispose releases pooled SQLite connections before
 * deleting the folder.
 */
using System.Runtime.CompilerServices;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.Data;

namespace Scrapbook.Tests;

/// <summary>A seeded collection in a temporary folder, opened as the App opens one.</summary>
public sealed class TestCollection : IDisposable
{
    /// <summary>
    /// Runs once when the test assembly loads, before any test. It points XDG_CONFIG_HOME at a
    /// temporary folder so that, on Unix, the settings file that the tests save and read does not
    /// use the user's own config folder.
    /// </summary>
    [ModuleInitializer]
    internal static void KeepSettingsInTemp() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "scrapbook-tests-config"));

    /// <summary>
    /// A new GUID per instance, so parallel or repeated tests never share a collection.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "scrapbook-test-" + Guid.NewGuid().ToString("N"));
    public AppSettings Settings { get; }
    public CollectionEntry Entry { get; }
    public SqliteScrapbookRepository Repo { get; }
    public TestDialogs Dialogs { get; } = new();

    public TestCollection()
    {
        Settings = new AppSettings { CommonplaceFolder = Folder };
        // ActiveCollection derives the collection entry whose database and storage folders the
        // rest of the constructor uses.
        Entry = AppSettingsService.ActiveCollection(Settings);
        // The folder must exist before the SQLite file inside it can be created.
        Directory.CreateDirectory(Entry.DatabaseFolder);
        Repo = new SqliteScrapbookRepository(AppSettingsService.CollectionDbPath(Entry));
        Repo.EnsureCreated();
        // Seeding runs after the schema exists, and SeedIfEmpty adds sample items only when the
        // repository is empty.
        SampleData.SeedIfEmpty(Repo, Entry.StorageFolder);
    }

    public MainWindowViewModel NewViewModel() =>
        new(Repo, new PdfService(), Dialogs, Entry.StorageFolder, Settings, () => { });

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make the delete fail. An
        // IOException during the delete is ignored so that cleanup never fails a test.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>Answers the dialogs a user would answer; each answer is set by the test.</summary>
public sealed class TestDialogs : IFileDialogService
{
    /// <summary>
    /// Each text prompt dequeues one answer; once the queue is empty, a prompt returns its initial
    /// value, as if the user accepted the suggestion.
    /// </summary>
    public Queue<string?> Texts { get; } = new();
    /// <summary>
    /// Answers every file pick, folder pick and HTML save.
    /// </summary>
    public string? PickedFile { get; set; }
    /// <summary>
    /// Answers both the zip save and the zip pick, so a restore reads the backup just written.
    /// </summary>
    public string? SavedZip { get; set; }
    public CollectionEntry? PickedCollection { get; set; }
    /// <summary>The files and URLs the program asked to open, in order.</summary>
    public List<string> Opened { get; } = [];
    public ClipboardContent? Clipboard { get; set; }
    public int? PickedTemplate { get; set; }
    /// <summary>
    /// True by default, so every confirmation passes unless a test sets it to false.
    /// </summary>
    public bool Confirms { get; set; } = true;

    public Task<string?> PickPdfAsync() => Task.FromResult(PickedFile);
    public Task<string?> PickDocumentAsync() => Task.FromResult(PickedFile);
    public Task<string?> PickFileAsync(string title) => Task.FromResult(PickedFile);
    /// <summary>
    /// An unset PickedFile yields an empty list rather than a null entry.
    /// </summary>
    public Task<IReadOnlyList<string>> PickFilesAsync(string title) => Task.FromResult<IReadOnlyList<string>>(PickedFile is null ? [] : [PickedFile]);
    public Task<string?> PromptForTextAsync(string title, string prompt, string? initialValue = null) =>
        Task.FromResult(Texts.Count > 0 ? Texts.Dequeue() : initialValue);
    public Task<ClipboardContent?> ReadClipboardAsync() => Task.FromResult(Clipboard);
    public void OpenExternally(string absolutePath) => Opened.Add(absolutePath);
    public void OpenUrlExternally(string url) => Opened.Add(url);
    public Task<IReadOnlyList<string>> PickImagesAsync() => PickFilesAsync("");
    public Task ShowImageAsync(string title, string absolutePath) { Opened.Add(absolutePath); return Task.CompletedTask; }
    public Task<bool> ConfirmAsync(string title, string message, string confirmText = "Continue") => Task.FromResult(Confirms);
    public Task<string?> PickFolderAsync(string title) => Task.FromResult(PickedFile);
    public Task<string?> SaveZipAsync(string title, string suggestedFileName) => Task.FromResult(SavedZip);
    public Task<string?> SaveHtmlAsync(string title, string suggestedFileName) => Task.FromResult(PickedFile);
    public Task<string?> PickZipAsync(string title) => Task.FromResult(SavedZip);
    public void RevealFolder(string folderPath) { }
    public Task ManageFormTemplatesAsync(Scrapbook.Domain.IScrapbookRepository repo, string libraryRoot) => Task.CompletedTask;
    public Task<int?> PickFormTemplateAsync(Scrapbook.Domain.IScrapbookRepository repo, string libraryRoot) => Task.FromResult(PickedTemplate);
    public Task ManageTagsAsync(Scrapbook.Domain.IScrapbookRepository repo, Action<int, string> browse) => Task.CompletedTask;
    /// <summary>
    /// Does nothing, so a test that needs the settings view model must intercept this call.
    /// </summary>
    public Task ShowSettingsAsync(object settingsViewModel) => Task.CompletedTask;
    public Task<CollectionDialogResult?> CreateCollectionAsync() => Task.FromResult<CollectionDialogResult?>(null);
    /// <summary>Adds the first collection offered, under its own name.</summary>
    public Task<CollectionDialogResult?> AddCollectionAsync(IReadOnlyList<AvailableCollection> available) =>
        Task.FromResult(available.Select(a => new CollectionDialogResult { Name = a.Name, Folder = a.Folder }).FirstOrDefault());
    /// <summary>
    /// Ignores the list and preselection and returns whatever the test set, including null.
    /// </summary>
    public Task<CollectionEntry?> PickCollectionAsync(IReadOnlyList<CollectionEntry> collections, string? preselectId, string title, string prompt, string confirmText) =>
        Task.FromResult(PickedCollection);
}
