using System;
using System.Text;

namespace Scrapbook.App.Services
{
    /// <summary>
    /// How a document item's stored and searchable content is composed from its own text and
    /// the user's notes.
    /// </summary>
    public static class SearchableContent
    {
        /// <summary>
        /// Divider written between a document's own text and its personal notes.
        /// </summary>
        public const string NotesHeading = "─── My notes ───";

        /// <summary>
        /// The part of stored content before the notes divider, trimmed at the end.
        /// Returns "" when there is no content.
        /// </summary>
        public static string StripNotes(string? content)
        {
            if (string.IsNullOrEmpty(content))
                return string.Empty;

            // The cut is made at the first ordinal match, so own text that happens to contain the
            // divider loses everything after it.
            int cut = content.IndexOf(NotesHeading, StringComparison.Ordinal);
            return cut < 0 ? content : content.Substring(0, cut).TrimEnd();
        }

        /// <summary>
        /// The content string a text document is stored with: its own text, the notes divider, and the
        /// notes themselves when there are any.
        /// </summary>
        public static string Compose(string? extractedText, string? notes)
        {
            // Stripping first means re-composing stored content replaces the old notes instead of
            // stacking a second divider.
            string text = StripNotes(extractedText);
            string trimmedNotes = (notes ?? string.Empty).Trim();
            // Without notes no divider is written, and the result is the own text alone, or ""
            // when that is empty.
            if (trimmedNotes.Length == 0)
                return text;

            var sb = new StringBuilder();
            if (text.Length > 0)
                sb.Append(text).Append("\n\n");
            sb.Append(NotesHeading).Append("\n\n").Append(trimmedNotes);
            return sb.ToString();
        }
    }
}
