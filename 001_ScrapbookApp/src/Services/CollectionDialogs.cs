namespace Scrapbook.App.Services;

/// <summary>The outcome of the New-collection dialog.</summary>
public sealed class CollectionDialogResult
{
    /// <summary>
    /// The name the user entered for the new collection.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The new collection's chosen folder.</summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>
    /// The chosen colour string, or null when none was picked.
    /// </summary>
    public string? Color { get; init; }
}

/// <summary>A collection folder that can be added to this installation's collections.</summary>
public sealed class AvailableCollection
{
    /// <summary>
    /// The folder holding the collection that can be added.
    /// </summary>
    public string Folder { get; init; } = string.Empty;

    /// <summary>The collection's name.</summary>
    public string Name { get; init; } = string.Empty;
}
