using System.IO;
using Avalonia.Media.Imaging;
using Scrapbook.Pdf;

namespace Scrapbook.App.Services;

/// <summary>
/// PDF handling for the library's document items: text extraction, page rendering and
/// decoding rendered pages into bitmaps.
/// </summary>
public sealed class PdfService
{
    /// <summary>Resolution for rendered pages.</summary>
    private const int RenderDpi = 150;

    /// <summary>The text the document holds, for the preview pane and for search.</summary>
    public PdfDocumentText Extract(string absolutePath) => PdfTextExtractor.Extract(absolutePath);

    /// <summary>A single page as PNG bytes.</summary>
    public byte[] RenderPagePng(string absolutePath, int pageIndex) =>
        PdfRenderer.RenderPagePng(absolutePath, pageIndex, RenderDpi);

    /// <summary>PNG bytes decoded into a bitmap.</summary>
    public Bitmap BitmapFromPng(byte[] png)
    {
        // Bitmap decodes the stream in its constructor, so disposing the stream on return is fine.
        // The caller owns the returned bitmap.
        using var stream = new MemoryStream(png);
        return new Bitmap(stream);
    }
}
