namespace Scrapbook.Domain;

/// <summary>
/// One element of a form template: static content or a field, placed on the template's page.
/// Elements inside a <see cref="FieldKind.RepeatableList"/> point at it with ParentElementId.
/// </summary>
public sealed class FormTemplateElement
{
    public int Id { get; set; }
    public int TemplateId { get; set; }
    public int? ParentElementId { get; set; }
    public FieldKind Kind { get; set; }
    public string FieldKey { get; set; } = string.Empty;
    public double X { get; set; }
    public double Y { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int ZOrder { get; set; }
    public string? Color { get; set; }
    public string? Title { get; set; }
    public string? Text { get; set; }
    public string? Url { get; set; }

    /// <summary>Relative to the library root (a static image's file).</summary>
    public string? FilePath { get; set; }

    /// <summary>Extra settings of the element's kind, as the app writes them.</summary>
    public string? Config { get; set; }

    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}
