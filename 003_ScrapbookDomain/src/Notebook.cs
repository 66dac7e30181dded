namespace Scrapbook.Domain;

/// <summary>
/// A notebook in a library; its sections hold the items.
/// </summary>
public sealed class Notebook
{
    public int Id { get; set; }
    public int LibraryId { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>"#RRGGBB", or null for the default.</summary>
    public string? Color { get; set; }

    public int Position { get; set; }
}
