/*
 * Rasterizes one page of a PDF file at the requested DPI and returns it encoded as PNG bytes.
 */
using SkiaSharp;

namespace Scrapbook.Pdf;

public static class PdfRenderer
{
    public static byte[] RenderPagePng(string path, int pageIndex, int dpi = 150)
    {
        var options = new PDFtoImage.RenderOptions(Dpi: dpi);
        // The whole file is read into memory before conversion.
        using var bitmap = PDFtoImage.Conversion.ToImage(File.ReadAllBytes(path), pageIndex, options: options);
        using var image = SKImage.FromBitmap(bitmap);
        using var encoded = image.Encode(SKEncodedImageFormat.Png, 90);
        return encoded.ToArray();
    }
}
