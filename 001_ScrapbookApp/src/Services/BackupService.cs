using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Scrapbook.Domain;

namespace Scrapbook.App.Services;

/// <summary>
/// Zips a collection's whole state — its SQLite database and its <c>files</c> folder of filed
/// copies — into one file, restores such a file back, and moves a collection's data to new folders.
/// </summary>
public sealed class BackupService(IScrapbookRepository repo)
{
    private const string DbEntryName = "scrapbook.db";
    private const string FilesPrefix = "files/";

    /// <summary>
    /// Writes a backup of a collection to <paramref name="destinationZipPath"/>. The database is
    /// snapshotted first (see <see cref="IScrapbookRepository.Backup"/>) so the copy is a single,
    /// self-contained file; <paramref name="filesRoot"/> (may be missing) is walked for the rest.
    /// </summary>
    public void CreateBackup(string destinationZipPath, string filesRoot)
    {
        string? dir = Path.GetDirectoryName(destinationZipPath);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        // A unique temp name per call so concurrent or leftover backups never collide.
        string tempDb = Path.Combine(Path.GetTempPath(), $"scrapbook-backup-{Guid.NewGuid():N}.db");
        try
        {
            // Snapshot first, so a failure here leaves any earlier zip at the destination
            // untouched.
            repo.Backup(tempDb);

            if (File.Exists(destinationZipPath))
            {
                // Create mode cannot open an existing file, so the old zip is removed first.
                File.Delete(destinationZipPath);
            }
            using ZipArchive zip = ZipFile.Open(destinationZipPath, ZipArchiveMode.Create);
            zip.CreateEntryFromFile(tempDb, DbEntryName, CompressionLevel.Optimal);

            if (Directory.Exists(filesRoot))
            {
                foreach (string file in Directory.EnumerateFiles(filesRoot, "*", SearchOption.AllDirectories))
                {
                    // Zip entry names use '/', so Windows separators are normalised.
                    string relative = Path.GetRelativePath(filesRoot, file).Replace('\\', '/');
                    zip.CreateEntryFromFile(file, FilesPrefix + relative, CompressionLevel.Optimal);
                }
            }
        }
        finally
        {
            // The temp snapshot is removed whether or not zipping succeeded.
            TryDelete(tempDb);
        }
    }

    /// <summary>True when <paramref name="zipPath"/> opens as a zip that contains a Commonplace database.</summary>
    public static bool LooksLikeBackup(string zipPath)
    {
        try
        {
            using ZipArchive zip = ZipFile.OpenRead(zipPath);
            // Only the root-level database entry counts; any unreadable or non-zip file returns
            // false.
            return zip.Entries.Any(e => string.Equals(e.FullName, DbEntryName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Restores a backup zip into <paramref name="databaseFolder"/> + <paramref name="storageFolder"/>.
    /// <paramref name="databaseFolder"/>'s existing database is overwritten and its WAL/SHM removed;
    /// <paramref name="storageFolder"/>'s <c>files</c> folder is cleared first, then repopulated from the zip.
    /// </summary>
    public void RestoreBackup(string zipPath, string databaseFolder, string storageFolder)
    {
        if (!LooksLikeBackup(zipPath))
        {
            throw new InvalidOperationException("That file does not look like a Commonplace backup (no database inside).");
        }

        using ZipArchive zip = ZipFile.OpenRead(zipPath);

        // Pooled connections can hold the database file open, which would block overwriting it.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        Directory.CreateDirectory(databaseFolder);
        ZipArchiveEntry? dbEntry = zip.GetEntry(DbEntryName);
        if (dbEntry is null)
        {
            throw new InvalidOperationException("Backup is missing its database.");
        }
        string destDb = Path.Combine(databaseFolder, DbEntryName);
        dbEntry.ExtractToFile(destDb, overwrite: true);
        // Stale WAL/SHM from the replaced database would be replayed against the restored one, so
        // they are removed.
        TryDelete(destDb + "-wal");
        TryDelete(destDb + "-shm");

        string filesRoot = Path.Combine(storageFolder, "files");
        if (Directory.Exists(filesRoot))
        {
            // The old files folder is wiped before extraction, so files absent from the backup do
            // not survive the restore.
            Directory.Delete(filesRoot, recursive: true);
        }
        Directory.CreateDirectory(filesRoot);
        string filesRootPrefix = Path.TrimEndingDirectorySeparator(Path.GetFullPath(filesRoot)) + Path.DirectorySeparatorChar;

        foreach (ZipArchiveEntry entry in zip.Entries)
        {
            // Directory entries end in '/' and have no content to extract.
            if (!entry.FullName.StartsWith(FilesPrefix, StringComparison.OrdinalIgnoreCase) || entry.FullName.EndsWith('/'))
            {
                continue;
            }

            string relative = entry.FullName[FilesPrefix.Length..];
            string destFile = Path.GetFullPath(Path.Combine(filesRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            // Zip-slip guard: refuse anything that would land outside the files folder.
            if (!destFile.StartsWith(filesRootPrefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            entry.ExtractToFile(destFile, overwrite: true);
        }
    }

    /// <summary>
    /// Re-homes a collection's database from <paramref name="oldDatabaseFolder"/> to
    /// <paramref name="newDatabaseFolder"/>: snapshots the live database straight to the new path,
    /// clears SQLite's connection pool, then removes the old database/WAL/SHM files (the old folder
    /// itself is left in place).
    /// </summary>
    public void MoveDatabase(string oldDatabaseFolder, string newDatabaseFolder)
    {
        if (PathsEqual(oldDatabaseFolder, newDatabaseFolder))
        {
            return;
        }

        string newPath = Path.Combine(newDatabaseFolder, DbEntryName);
        // The snapshot is written straight to the new path, so the old copy is only removed after
        // it exists.
        repo.Backup(newPath);

        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        string oldPath = Path.Combine(oldDatabaseFolder, DbEntryName);
        // Deletion is best-effort; files still locked remain in the old folder.
        TryDelete(oldPath);
        TryDelete(oldPath + "-wal");
        TryDelete(oldPath + "-shm");
    }

    /// <summary>
    /// Moves a collection's <c>files</c> subfolder from <paramref name="oldStorageFolder"/> to
    /// <paramref name="newStorageFolder"/>, removing only the old <c>files</c> folder rather than the whole old storage root.
    /// </summary>
    public static void MoveFiles(string oldStorageFolder, string newStorageFolder)
    {
        if (PathsEqual(oldStorageFolder, newStorageFolder))
        {
            return;
        }

        string oldFiles = Path.Combine(oldStorageFolder, "files");
        string newFiles = Path.Combine(newStorageFolder, "files");

        if (!Directory.Exists(oldFiles))
        {
            // With nothing to move, an empty files folder is still created so the new location is
            // usable.
            Directory.CreateDirectory(newFiles);
            return;
        }

        CopyDirectory(oldFiles, newFiles);
        // Copy then delete, so an interrupted copy leaves the originals intact.
        Directory.Delete(oldFiles, recursive: true);
    }

    /// <summary>
    /// Moves an entire folder from <paramref name="source"/> to <paramref name="destination"/>.
    /// Tries a rename first, falling back to copy-then-delete when the move fails (e.g. across volumes).
    /// </summary>
    public static void MoveDirectory(string source, string destination)
    {
        if (PathsEqual(source, destination) || !Directory.Exists(source))
        {
            return;
        }

        // Release any pooled SQLite connections before touching the folder.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();

        // Only the parent is created; Directory.Move needs the destination itself not to exist.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(destination))!);

        try
        {
            Directory.Move(source, destination);
        }
        catch (IOException)
        {
            CopyDirectory(source, destination);
            Directory.Delete(source, recursive: true);
        }
    }

    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(source, file);
            string destFile = Path.Combine(destination, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(destFile)!);
            // Overwrites files already at the destination of the same relative name.
            File.Copy(file, destFile, overwrite: true);
        }
    }

    private static bool PathsEqual(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch
        {
            // best-effort
        }
    }
}
