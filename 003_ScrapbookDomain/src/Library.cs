namespace Scrapbook.Domain;

/// <summary>
/// The top of the tree: a library owns notebooks, and its files live under RootPath.
/// </summary>
public sealed class Library
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string RootPath { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
