/*
 * Reads every page of a PDF and records each word's text with a bounding box scaled to the 0–1
 * range of the page size. It also builds one flat string of all words, separated by spaces, with
 * one line per page.
 */
using System.Text;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Scrapbook.Pdf;

public sealed record PdfWord(string Text, double NormX, double NormY, double NormWidth, double NormHeight);

public sealed record PdfPageText(double WidthPoints, double HeightPoints, IReadOnlyList<PdfWord> Words);

public sealed record PdfDocumentText(string FullText, IReadOnlyList<PdfPageText> Pages);

public static class PdfTextExtractor
{
    public static PdfDocumentText Extract(string path)
    {
        using var document = PdfDocument.Open(path);

        var pages = new List<PdfPageText>();
        var plainText = new StringBuilder();

        foreach (var page in document.GetPages())
        {
            var width = page.Width;
            var height = page.Height;
            var words = new List<PdfWord>();

            foreach (var word in page.GetWords())
            {
                // Pages without a positive size keep an empty word list and add only a blank line,
                // which avoids dividing by zero.
                if (width <= 0 || height <= 0)
                {
                    continue;
                }

                var box = word.BoundingBox;
                // PDF y grows upward, so NormY measures down from the top edge; for example,
                // height 800 and top 700 give 0.125.
                var top = Math.Max(box.Top, box.Bottom);
                words.Add(new PdfWord(
                    Text: word.Text,
                    NormX: box.Left / width,
                    NormY: (height - top) / height,
                    NormWidth: Math.Abs(box.Width) / width,
                    NormHeight: Math.Abs(box.Height) / height));
                plainText.Append(word.Text).Append(' ');
            }

            plainText.AppendLine();
            pages.Add(new PdfPageText(width, height, words));
        }

        return new PdfDocumentText(plainText.ToString().Trim(), pages);
    }
}
