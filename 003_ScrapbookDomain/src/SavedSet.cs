namespace Scrapbook.Domain;

/// <summary>
/// A named, persistent work set — a saved search — shown in its own tree like a kind of section or
/// notebook.
/// </summary>
public sealed class SavedSet
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;

    /// <summary>The search text it was clipped from.</summary>
    public string? SourceQuery { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Sort order of the set within its tree.
    /// </summary>
    public int Position { get; set; }

    /// <summary>
    /// A stored count, not computed here, so it must be kept in step when the set's items change.
    /// </summary>
    public int ItemCount { get; set; }
}
