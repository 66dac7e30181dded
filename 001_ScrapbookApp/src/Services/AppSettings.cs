using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Scrapbook.Domain;

namespace Scrapbook.App.Services;

/// <summary>
/// User preferences persisted between launches: where Commonplace keeps each collection's
/// database and where its filed files live, plus the list of collections and which is active.
/// </summary>
public sealed class AppSettings
{
    /// <summary>The legacy single database folder — only read to migrate an existing install into the collections model.</summary>
    public string? DatabaseFolder { get; set; }

    /// <summary>The legacy single storage (files) folder — only read to migrate an existing install into the collections model.</summary>
    public string? StorageFolder { get; set; }

    /// <summary>The parent folder new collections are created under — each gets its own subfolder, named after the collection.</summary>
    public string? CommonplaceFolder { get; set; }

    /// <summary>The collections this installation knows about (always at least one once <see cref="AppSettingsService.EnsureCollections"/> has run).</summary>
    public List<CollectionEntry> Collections { get; set; } = [];

    /// <summary>The <see cref="CollectionEntry.Id"/> of the collection currently selected.</summary>
    public string? ActiveCollectionId { get; set; }
}

/// <summary>One collection: a named database plus the folder holding its filed files.</summary>
public sealed class CollectionEntry
{
    /// <summary>An opaque, stable identifier.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>The collection's display name.</summary>
    public string Name { get; set; } = string.Empty;

    /// <summary>Where this collection's SQLite database lives.</summary>
    public string DatabaseFolder { get; set; } = string.Empty;

    /// <summary>Where this collection's filed files live (the <c>files/</c> subfolder is created beneath it).</summary>
    public string StorageFolder { get; set; } = string.Empty;

    /// <summary>The colour the tree shows this collection's root node in — null when it has none.</summary>
    public string? Color { get; set; }

    /// <summary>The item type new items in this collection default to; null when none is set.</summary>
    public ItemType? DefaultItemType { get; set; }
}

/// <summary>
/// Loads and saves <see cref="AppSettings"/>, and keeps the list of collections valid.
/// </summary>
public static class AppSettingsService
{
    /// <summary>The per-user default data root, used for any pre-collections install that is being migrated forward.</summary>
    public static string DefaultDataFolder { get; } = Path.Combine(
        // Create: a missing per-user folder (a fresh home) would otherwise come back as "", and the
        // settings would land in the working folder.
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Scrapbook");

    /// <summary>The parent folder new collections are created under when this installation has never set one.</summary>
    public static string DefaultCommonplaceFolder { get; } = Path.Combine(DefaultDataFolder, "Commonplace");

    /// <summary>The subfolder, within a collection's storage folder, holding its filed copies.</summary>
    public const string FilesSubFolder = "files";

    /// <summary>
    /// Settings always live in the per-user default folder, whichever collection folders are
    /// configured.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(DefaultDataFolder, "app-settings.json");
    private const string DatabaseFileName = "scrapbook.db";

    public static AppSettings Load()
    {
        try
        {
            // A missing file, a JSON literal null, or unreadable/corrupt JSON all yield fresh
            // defaults; an unreadable file is first kept beside them as app-settings.json.bad, so
            // the next Save never takes its collection list with it.
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings()
                : new AppSettings();
        }
        catch
        {
            try { File.Copy(SettingsPath, SettingsPath + ".bad", overwrite: true); } catch { }
            return new AppSettings();
        }
    }

    public static void Save(AppSettings settings)
    {
        Directory.CreateDirectory(DefaultDataFolder);
        // Overwrites the whole file in one write; no temp file is used.
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }

    // ── Legacy single-collection paths ──────────────────────────────

    /// <summary>The folder holding the (legacy) single-collection database, falling back to the default if unset or missing.</summary>
    public static string DatabaseFolder(AppSettings settings) => Resolve(settings.DatabaseFolder);

    /// <summary>The folder holding the (legacy) single-collection filed copies, falling back to the default if unset or missing.</summary>
    public static string StorageFolder(AppSettings settings) => Resolve(settings.StorageFolder);

    public static string DatabasePath(AppSettings settings) => Path.Combine(DatabaseFolder(settings), DatabaseFileName);

    /// <summary>The bare database file name.</summary>
    public static string DatabaseFileNameOnly => DatabaseFileName;

    /// <summary>The folder where filed copies live.</summary>
    public static string FilesPath(AppSettings settings) => Path.Combine(StorageFolder(settings), FilesSubFolder);

    /// <summary>
    /// A configured folder that no longer exists silently resolves to the default data folder
    /// rather than failing.
    /// </summary>
    private static string Resolve(string? folder) =>
        string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder) ? DefaultDataFolder : folder;

    // ── Collections ─────────────────────────────────────────────────

    /// <summary>The parent folder new collections are created under — falls back to the default Commonplace folder.</summary>
    public static string CommonplaceFolder(AppSettings settings) =>
        string.IsNullOrWhiteSpace(settings.CommonplaceFolder) ? DefaultCommonplaceFolder : settings.CommonplaceFolder;

    /// <summary>
    /// Guarantees there is at least one <see cref="CollectionEntry"/> and a valid active id. A
    /// collection whose database still sits in the default data folder has its database and files
    /// <i>moved</i> into its own folder under the commonplace folder. Saves the settings if anything changed.
    /// </summary>
    public static void EnsureCollections(AppSettings settings)
    {
        bool changed = false;

        if (settings.Collections.Count == 0)
        {
            string legacyDb = DatabaseFolder(settings);
            string legacyStorage = StorageFolder(settings);
            // Decides between adopting the legacy database in place and seeding a brand-new
            // collection folder.
            bool legacyDbExists = File.Exists(Path.Combine(legacyDb, DatabaseFileName));

            // A pre-collections install with an existing database keeps using it — no fresh empty
            // database. Anything else seeds a new collection in its own commonplace folder.
            string folder = legacyDbExists ? legacyDb : Path.Combine(CommonplaceFolder(settings), "My Collection");
            // A new collection's database and files share one folder; a legacy one keeps its
            // separate storage folder.
            settings.Collections.Add(new CollectionEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = "My Collection",
                DatabaseFolder = legacyDbExists ? legacyDb : folder,
                StorageFolder = legacyDbExists ? legacyStorage : folder,
                Color = null
            });

            changed = true;
        }

        // Move any collection still keeping its database in the shared default data folder
        // into its own commonplace folder.
        foreach (CollectionEntry c in settings.Collections)
        {
            // Only the shared default folder is migrated, and only if a database file is actually
            // there; collections elsewhere are left alone.
            if (PathsEqual(c.DatabaseFolder, DefaultDataFolder)
                && File.Exists(Path.Combine(c.DatabaseFolder, DatabaseFileName)))
            {
                // Chosen before moving, so an existing folder of the same name yields a "-2", "-3"
                // suffix instead of merging.
                string target = CollectionFolderFor(settings, c.Name);
                // Folders are only repointed after a successful move; on failure the entry keeps
                // its old paths and migration is retried next launch.
                if (TryMigrateLegacy(c.DatabaseFolder, c.StorageFolder, target))
                {
                    c.DatabaseFolder = target;
                    c.StorageFolder = target;
                    changed = true;
                }
            }
        }

        // Also repairs an active id that points to a removed collection; Collections is non-empty
        // here, so index 0 is valid.
        if (settings.ActiveCollectionId is null || settings.Collections.All(c => c.Id != settings.ActiveCollectionId))
        {
            settings.ActiveCollectionId = settings.Collections[0].Id;
            changed = true;
        }

        if (changed)
        {
            // Saves only on change, so a normal launch does not rewrite the settings file.
            Save(settings);
        }
    }

    /// <summary>
    /// Compares full paths with trailing separators removed; case-insensitive only on Windows.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Moves a pre-collections install's database (and its WAL/SHM sidecars) and <c>files/</c>
    /// folder into <paramref name="target"/>. Best-effort: a failure returns false.
    /// </summary>
    private static bool TryMigrateLegacy(string legacyDbFolder, string legacyStorageFolder, string target)
    {
        try
        {
            Directory.CreateDirectory(target);

            string srcDb = Path.Combine(legacyDbFolder, DatabaseFileName);
            // Moved before the sidecars so a database never ends up in the target without its own
            // main file.
            File.Move(srcDb, Path.Combine(target, DatabaseFileName));

            // WAL/SHM sidecars must travel with the database, or committed pages still in the WAL
            // would be lost.
            foreach (string suffix in new[] { "-wal", "-shm" })
            {
                if (File.Exists(srcDb + suffix))
                {
                    File.Move(srcDb + suffix, Path.Combine(target, DatabaseFileName + suffix));
                }
            }

            string srcFiles = Path.Combine(legacyStorageFolder, FilesSubFolder);
            string dstFiles = Path.Combine(target, FilesSubFolder);
            // An existing files folder at the target is never overwritten; the legacy one is then
            // left where it was.
            if (Directory.Exists(srcFiles) && !Directory.Exists(dstFiles))
            {
                Directory.Move(srcFiles, dstFiles);
            }

            return true;
        }
        catch
        {
            // A failure part-way can leave some files already moved; the caller keeps the old
            // paths either way.
            return false;
        }
    }

    /// <summary>
    /// A folder path under <paramref name="settings"/>' parent commonplace folder, named after
    /// <paramref name="name"/>, de-duplicated if a folder of that name already exists there.
    /// </summary>
    public static string CollectionFolderFor(AppSettings settings, string name)
    {
        string parent = CommonplaceFolder(settings);
        string slug = SlugifyName(name);
        string candidate = Path.Combine(parent, slug);
        // Suffixes start at 2, so "Notes" is followed by "Notes-2", "Notes-3".
        int suffix = 2;
        while (Directory.Exists(candidate))
        {
            candidate = Path.Combine(parent, $"{slug}-{suffix++}");
        }
        return candidate;
    }

    /// <summary>Replaces path-hostile characters, trimming surrounding spaces and dots.</summary>
    public static string SlugifyName(string name)
    {
        // Each invalid file-name character becomes '-', then spaces and dots are trimmed; e.g. "
        // a/b. " becomes "a-b" on platforms where '/' is invalid.
        string sanitised = new string((name ?? string.Empty).Select(ch => Array.IndexOf(Path.GetInvalidFileNameChars(), ch) >= 0 ? '-' : ch).ToArray()).Trim().Trim('.');
        // A name that sanitises to nothing (null, blank, or only dots) falls back to "Collection".
        return string.IsNullOrWhiteSpace(sanitised) ? "Collection" : sanitised;
    }

    /// <summary>The collection the app should open next: the one remembered as active, or the first.</summary>
    public static CollectionEntry ActiveCollection(AppSettings settings)
    {
        // May save settings and move files as a side effect of merely asking for the active
        // collection.
        EnsureCollections(settings);
        return settings.Collections.FirstOrDefault(c => c.Id == settings.ActiveCollectionId) ?? settings.Collections[0];
    }

    /// <summary>The database file for <paramref name="entry"/>.</summary>
    public static string CollectionDbPath(CollectionEntry entry) => Path.Combine(entry.DatabaseFolder, DatabaseFileName);

    /// <summary>The folder where <paramref name="entry"/>'s filed copies' <c>files</c> subfolder sits.</summary>
    public static string CollectionStorageRoot(CollectionEntry entry) => entry.StorageFolder;

    /// <summary>The <c>files</c> subfolder, under <paramref name="entry"/>'s storage root, holding the filed copies.</summary>
    public static string CollectionFilesRoot(CollectionEntry entry) => Path.Combine(entry.StorageFolder, FilesSubFolder);
}
