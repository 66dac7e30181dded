namespace Scrapbook.Domain;

/// <summary>
/// A highlight, sticky note, or pen drawing on a PDF. Stored as metadata (page + word range or normal
/// coordinates) rather than written back into the PDF, so the original file is never touched.
/// </summary>
public sealed class PdfAnnotation
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public int PageIndex { get; set; }
    public AnnotationKind Kind { get; set; }
    /// <summary>
    /// Default fill when no color is picked, in the same "#RRGGBB" form as the other colors.
    /// </summary>
    public string Color { get; set; } = "#FFF59D"; // Material Yellow 200

    /// <summary>Word indexes into the page's word array.</summary>
    public int? StartWord { get; set; }
    /// <summary>
    /// Paired with StartWord for a highlight; both stay null for notes and drawings, which use
    /// NormX/NormY.
    /// </summary>
    public int? EndWord { get; set; }

    /// <summary>0–1 normalized position: top-left for a note, the top-left of a drawing's bounds.</summary>
    public double? NormX { get; set; }

    /// <summary>
    /// Same 0–1 scale as NormX, measured down from the top of the page.
    /// </summary>
    public double? NormY { get; set; }

    /// <summary>A note's message.</summary>
    public string? Text { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
