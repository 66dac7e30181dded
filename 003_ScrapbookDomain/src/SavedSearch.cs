namespace Scrapbook.Domain;

/// <summary>
/// A named search string, run again from its list.
/// </summary>
public sealed class SavedSearch
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public int Position { get; set; }
}
