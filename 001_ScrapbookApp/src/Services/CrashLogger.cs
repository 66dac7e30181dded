using System;
using System.IO;

namespace Scrapbook.App.Services;

/// <summary>
/// Appends unexpected errors to a log file in the user's app-data folder, so a failure the UI only
/// reports as a status line can still be traced afterwards.
/// </summary>
public static class CrashLogger
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create),
        "Scrapbook", "crash.log");

    // Background imports and the UI thread may log at the same moment; one writer at a time keeps
    // their entries from interleaving.
    private static readonly object Gate = new();

    /// <summary>
    /// Writes one timestamped entry: where it happened (<paramref name="context"/>, e.g. "AttachPdf")
    /// followed by the full exception with its stack trace.
    /// </summary>
    public static void Write(string context, Exception ex)
    {
        try
        {
            var entry = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {context}{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}";
            lock (Gate)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.AppendAllText(FilePath, entry);
            }
        }
        catch { /* logging is best-effort; a failed write must never become a second error */ }
    }
}
