namespace Scrapbook.Domain;

/// <summary>
/// A text, image or link card placed on a scrapbook page's canvas.
/// </summary>
public sealed class ScrapbookCard
{
    public int Id { get; set; }
    public int ItemId { get; set; }
    public CardKind Kind { get; set; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }

    /// <summary>Stacking order; higher is drawn in front.</summary>
    public int ZOrder { get; set; }

    public string? Color { get; set; }
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? Url { get; set; }

    /// <summary>Relative to the library root (an image card's file).</summary>
    public string? FilePath { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
