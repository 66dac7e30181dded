/*
 * Checks PDF text extraction and page rendering against a two-page A4 document that the
 * constructor writes with PdfPig's builder and Dispose deletes. WritePdf is also shared by the UI
 * tests to make one-page files.
 */
using Scrapbook.Pdf;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using Xunit;

namespace Scrapbook.Tests;

public sealed class PdfTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pdf");

    public PdfTests() => WritePdf(_path, "hello world", pages: 2);

    /// <summary>Writes a PDF whose first page holds <paramref name="text"/>.</summary>
    internal static void WritePdf(string path, string text, int pages = 1)
    {
        // The text goes on the first page only, at 12 points, with its baseline at (50, 700) in
        // PDF coordinates measured from the bottom-left, in built-in Helvetica.
        var builder = new PdfDocumentBuilder();
        var page = builder.AddPage(PageSize.A4);
        page.AddText(text, 12, new PdfPoint(50, 700), builder.AddStandard14Font(Standard14Font.Helvetica));
        // The loop starts at 1 because the first page already exists, so any pages value below 2
        // adds none.
        for (int i = 1; i < pages; i++) builder.AddPage(PageSize.A4);
        File.WriteAllBytes(path, builder.Build());
    }

    public void Dispose() => File.Delete(_path);

    [Fact]
    public void Extract_gives_words_with_top_down_page_fractions()
    {
        var doc = PdfTextExtractor.Extract(_path);
        Assert.Equal("hello world", doc.FullText);
        Assert.Equal(2, doc.Pages.Count);
        Assert.Empty(doc.Pages[1].Words);
        var hello = doc.Pages[0].Words[0];
        Assert.Equal(new[] { "hello", "world" }, doc.Pages[0].Words.Select(w => w.Text));
        // NormX is the left edge as a fraction of page width: 50 over 595 points is about 0.084.
        Assert.Equal(50 / doc.Pages[0].WidthPoints, hello.NormX, 3);
        // NormY counts from the top, so height times (1 − NormY) gives the word's top from the
        // bottom, between the baseline at 700 and 12 points above it.
        Assert.InRange(doc.Pages[0].HeightPoints * (1 - hello.NormY), 700, 712);
        Assert.True(doc.Pages[0].Words[1].NormX > hello.NormX + hello.NormWidth);
    }

    [Fact]
    public void RenderPagePng_returns_a_png_at_the_requested_resolution()
    {
        // At 72 dpi one pixel is one point, so the image should be as wide as the page is in
        // points.
        var png = PdfRenderer.RenderPagePng(_path, 0, 72);
        // The first eight bytes must be the PNG signature.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
        // The IHDR width is big-endian at offset 16: an A4 page is 595 points wide.
        Assert.InRange((png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19], 594, 596);
    }
}
