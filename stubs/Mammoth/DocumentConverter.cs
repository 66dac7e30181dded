// Stand-in for the Mammoth .docx-to-HTML library, written for this project: only the members the
// program calls, reading the document with DocumentFormat.OpenXml.
using System.Net;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace Mammoth;

/// <summary>
/// Turns a Word document into simple HTML: headings become &lt;h1&gt;..&lt;h6&gt;, other paragraphs
/// &lt;p&gt;, bold and italic runs &lt;strong&gt; and &lt;em&gt;. Empty paragraphs are left out.
/// </summary>
public sealed class DocumentConverter
{
    /// <param name="path">Path of the .docx file to read.</param>
    public Result ConvertToHtml(string path)
    {
        using var doc = WordprocessingDocument.Open(path, false);
        var styles = doc.MainDocumentPart?.StyleDefinitionsPart?.Styles;
        var html = new StringBuilder();
        var body = doc.MainDocumentPart?.Document?.Body;
        if (body is null)
            return new Result(string.Empty);

        foreach (var paragraph in body.Descendants<Paragraph>())
        {
            var inner = new StringBuilder();
            foreach (var run in paragraph.Descendants<Run>())
            {
                string text = string.Concat(run.Elements<Text>().Select(t => t.Text));
                if (text.Length == 0)
                    continue;
                text = WebUtility.HtmlEncode(text);
                var props = run.RunProperties;
                if (props?.Italic is { } i && (i.Val is null || i.Val.Value))
                    text = "<em>" + text + "</em>";
                if (props?.Bold is { } b && (b.Val is null || b.Val.Value))
                    text = "<strong>" + text + "</strong>";
                inner.Append(text);
            }
            if (inner.Length == 0)
                continue;

            string tag = TagFor(paragraph.ParagraphProperties?.ParagraphStyleId?.Val?.Value, styles);
            html.Append('<').Append(tag).Append('>').Append(inner).Append("</").Append(tag).Append('>');
        }
        return new Result(html.ToString());
    }

    /// <summary>
    /// "Title" and "Heading 1".."Heading 6" (by style name, else by style id) map to h1..h6;
    /// anything else is a plain paragraph.
    /// </summary>
    private static string TagFor(string? styleId, Styles? styles)
    {
        if (styleId is null)
            return "p";
        string name = styles?.Elements<Style>().FirstOrDefault(s => s.StyleId?.Value == styleId)
            ?.StyleName?.Val?.Value ?? styleId;
        name = name.Replace(" ", "").ToLowerInvariant();
        if (name == "title")
            return "h1";
        if (name.Length == 8 && name.StartsWith("heading") && name[7] is >= '1' and <= '6')
            return "h" + name[7];
        return "p";
    }
}

/// <summary>The outcome of a conversion.</summary>
public sealed class Result(string value)
{
    /// <summary>The HTML produced.</summary>
    public string Value { get; } = value;
}
