using System;

namespace Scrapbook.App.Services;

/// <summary>
/// Extracts the usable part of a <c>text/html</c> clipboard read, dropping the wrapper a
/// pasteboard puts around the copied fragment.
/// </summary>
public static class ClipboardHtml
{
    private const string StartMarker = "<!--StartFragment-->";
    private const string EndMarker = "<!--EndFragment-->";

    /// <summary>
    /// Returns the slice between the fragment markers when present (case-insensitively). Without
    /// the markers, anything before the first tag is dropped. Text with no tag, or one at the very
    /// start, passes through untouched.
    /// </summary>
    public static string ExtractFragment(string clipboardHtml)
    {
        if (string.IsNullOrEmpty(clipboardHtml))
        {
            // Null or empty input is returned as is, null included.
            return clipboardHtml;
        }

        int start = clipboardHtml.IndexOf(StartMarker, StringComparison.OrdinalIgnoreCase);
        int end = clipboardHtml.IndexOf(EndMarker, StringComparison.OrdinalIgnoreCase);
        // Requires the end marker after the start; otherwise the marker path is skipped entirely.
        if (start >= 0 && end > start)
        {
            start += StartMarker.Length;
            return clipboardHtml[start..end];
        }

        int firstTag = clipboardHtml.IndexOf('<');
        // Index 0 means the text already starts with a tag, and -1 means no tag, so both keep the
        // whole string.
        return firstTag > 0 ? clipboardHtml[firstTag..] : clipboardHtml;
    }
}
