namespace Scrapbook.Domain;

/// <summary>A tag and how many items carry it — the shape sidebars and the tag picker both show.</summary>
public sealed record TagCount(int TagId, string Name, int Count, string? Color = null, int? ParentTagId = null, int Position = 0);
