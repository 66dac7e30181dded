namespace Scrapbook.Domain;

/// <summary>
/// One captured thing in the library — an article, an image, a PDF, a note, a clipping, a canvas page,
/// a form. Content lives in the filesystem; all metadata lives here. Everything in the app is
/// searchable, so <see cref="ContentText"/> is lossless extracted prose, never a summary.
/// </summary>
public sealed class Item
{
    public int Id { get; set; }
    public int SectionId { get; set; }
    public ItemType Type { get; set; }
    /// <summary>
    /// Starts as an empty string, never null, so callers can read it without a null check.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>Null for drawings and text notes.</summary>
    public string? SourceUrl { get; set; }

    /// <summary>
    /// Null when the source gave no author; the author: search qualifier matches against this.
    /// </summary>
    public string? Author { get; set; }

    /// <summary>
    /// Null when unknown; the site:/source: search qualifier matches against this.
    /// </summary>
    public string? Site { get; set; }

    /// <summary>
    /// Defaults to the moment the object is built, so an item never saved with an explicit time
    /// takes its creation time.
    /// </summary>
    public DateTime CapturedUtc { get; set; } = DateTime.UtcNow;
    public ItemStatus Status { get; set; }

    public string? Notes { get; set; }

    /// <summary>Lossless extracted prose; used to build the FTS index.</summary>
    public string? ContentText { get; set; }

    /// <summary>Path under the library root, e.g. 2026/04/20260418-Mount-Rainier.pdf</summary>
    public string? FilePath { get; set; }

    /// <summary>Absolute library root when this item was imported from another Scrapbook library ("open elsewhere"); null once moved here.</summary>
    public string? OriginalPath { get; set; }

    /// <summary>
    /// Nullable so an item that never set a height keeps whatever default the view applies.
    /// </summary>
    public double? NotesHeight { get; set; }

    /// <summary>The background fill of a type that has one (form, note), as "#RRGGBB". Null leaves the type's default.</summary>
    public string? PageColor { get; set; }

    /// <summary>Set only on a <see cref="ItemType.Form"/> item; null otherwise.</summary>
    public int? FormTemplateId { get; set; }
}
