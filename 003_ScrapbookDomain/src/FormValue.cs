namespace Scrapbook.Domain;

/// <summary>
/// The user-entered answer to one <see cref="FormTemplateElement"/> on a specific <see cref="Item"/>. This is
/// the whole point of a form — the template is stable, and this row holds what went in it. A checkbox
/// is the one value type that isn't text: it answers with <see cref="Bool"/>, never with a string.
/// </summary>
public sealed class FormValue
{
    public int Id { get; set; }
    /// <summary>
    /// The item whose form this answers; together with ElementId and RowIndex it picks one slot.
    /// </summary>
    public int ItemId { get; set; }

    /// <summary>The field this answers, by its id.</summary>
    public int ElementId { get; set; }

    /// <summary>Which copy of a <see cref="FieldKind.RepeatableList"/>'s subtree this answers; zero outside a list.</summary>
    public int RowIndex { get; set; }

    /// <summary>
    /// Holds the answer for text-style fields; a checkbox leaves this null and answers through Bool
    /// instead.
    /// </summary>
    public string? Text { get; set; }
    /// <summary>
    /// Null for every non-checkbox field, so a checkbox answer reads as true, false or null for
    /// unanswered.
    /// </summary>
    public bool? Bool { get; set; }

    /// <summary>Relative to the library root (a stored file for a file/image upload).</summary>
    public string? FilePath { get; set; }
}
