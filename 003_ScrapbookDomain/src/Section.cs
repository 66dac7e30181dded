namespace Scrapbook.Domain;

/// <summary>
/// A section of a notebook; a section with a parent is a sub-section.
/// </summary>
public sealed class Section
{
    public int Id { get; set; }
    public int NotebookId { get; set; }

    /// <summary>Null for a top-level section.</summary>
    public int? ParentSectionId { get; set; }

    public string Name { get; set; } = string.Empty;

    /// <summary>"#RRGGBB", or null for the default.</summary>
    public string? Color { get; set; }

    public int Position { get; set; }
}
