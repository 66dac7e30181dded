using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Scrapbook.App.Services;
using Xunit;

namespace Scrapbook.Tests;

public class DocumentConverterTests
{
    [Fact]
    public void ToHtml_converts_docx_heading_and_bold()
    {
        // A fresh GUID-named temp file keeps this test from sharing a path with other runs.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".docx");
        // Disposing the package before ToHtml runs saves the document and releases the file, so
        // the converter reads a complete .docx.
        using (var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document))
        {
            doc.AddMainDocumentPart().Document = new Document(new Body(
                new Paragraph(new ParagraphProperties(new ParagraphStyleId { Val = "Heading1" }), new Run(new Text("Title"))),
                new Paragraph(new Run(new RunProperties(new Bold()), new Text("Bold")))));
        }
        string html = DocumentConverter.ToHtml(path);
        Assert.Contains("<h1>Title</h1>", html);
        Assert.Contains("<strong>Bold</strong>", html);
    }

    [Fact]
    public void ToHtml_converts_rtf()
    {
        // RtfPipe needs the Windows code pages registered (Program.Main does the same).
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".rtf");
        File.WriteAllText(path, @"{\rtf1\ansi Hello rtf}");
        Assert.Contains("Hello rtf", DocumentConverter.ToHtml(path));
    }

    [Fact]
    public void Other_extensions_are_rejected()
    {
        // a.txt need not exist: ToHtml rejects the extension with NotSupportedException before any
        // file is read.
        Assert.False(DocumentConverter.IsSupported("a.txt"));
        Assert.Throws<NotSupportedException>(() => DocumentConverter.ToHtml("a.txt"));
    }
}
