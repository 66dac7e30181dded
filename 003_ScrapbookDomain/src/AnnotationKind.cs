/*
 * Gives the three kinds of mark a PdfAnnotation records in its Kind property.
 */
namespace Scrapbook.Domain;

public enum AnnotationKind
{
    Highlight,
    Note,
    Drawing,
}
