/*
 * Stores window size, maximized state and column weights as indented JSON under the user's
 * application data folder. Load falls back to default settings when the file is missing or
 * unreadable, or when it deserializes to null. Save swallows every failure.
 */
using System;
using System.IO;
using System.Text.Json;

namespace Scrapbook.App.Services;

public sealed class UiSettings
{
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }

    /// <summary>
    /// Stays null when the file holds no weights.
    /// </summary>
    public double[]? ColumnWeights { get; set; }
}

// UI chrome (window bounds, panel split), stored locally per machine.
public static class UiSettingsService
{
    /// <summary>
    /// Resolved once per process; SpecialFolderOption.Create creates the application data folder if
    /// it does not exist yet.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Scrapbook", "ui-settings.json");

    public static UiSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<UiSettings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { /* corrupt file → defaults */ }
        return new();
    }

    public static void Save(UiSettings settings)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings,
                new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { /* persistence is best-effort; never crash the UI */ }
    }
}
