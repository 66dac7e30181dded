using System;
using System.IO;
using System.Text.Json;
using Scrapbook.App.Services;

namespace Scrapbook.App.Licensing;

// Save writes to a .tmp file and then replaces the original, so a crash
// can't leave a half-written credential file.
public static class LicenseStore
{
    public static string Path => System.IO.Path.Combine(AppSettingsService.DefaultDataFolder, "license.json");

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static LicenseRecord? Load()
    {
        try
        {
            if (!File.Exists(Path)) return null;
            // Deserialize returns null for a literal JSON null, which is treated as no license.
            return JsonSerializer.Deserialize<LicenseRecord>(File.ReadAllText(Path), Options);
        }
        catch
        {
            return null; // corrupt/locked file → prompt for a key
        }
    }

    public static void Save(LicenseRecord record)
    {
        // Path is always a file name inside a folder, so the directory name is never null.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var tmp = Path + ".tmp";
        var json = JsonSerializer.Serialize(record, Options);
        File.WriteAllText(tmp, json);
        // File.Replace needs an existing destination, so the first save moves the temp file
        // instead.
        if (File.Exists(Path)) File.Replace(tmp, Path, destinationBackupFileName: null);
        else File.Move(tmp, Path);
    }

    public static void Clear()
    {
        // Delete failures are swallowed. The in-memory record is already cleared by then.
        try { if (File.Exists(Path)) File.Delete(Path); } catch { }
    }
}
