namespace Scrapbook.App.ViewModels;

/// <summary>
/// Within-page text range of a saved highlight, with its colour.
/// </summary>
public sealed record PdfHighlightRange(int AnnotationId, int Start, int End, string Color);
