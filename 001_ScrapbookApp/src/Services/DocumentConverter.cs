using Mammoth;

namespace Scrapbook.App.Services;

/// <summary>
/// Converts Word documents (.docx) and RTF files (.rtf) to HTML.
/// </summary>
public static class DocumentConverter
{
    /// <summary>
    /// Decides by extension alone, ignoring case; file contents are never inspected. Only ".docx"
    /// and ".rtf" pass, so ToHtml's throwing branch is reached only for paths this rejects.
    /// </summary>
    public static bool IsSupported(string path)
    {
        string ext = Path.GetExtension(path);
        return ext.Equals(".docx", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".rtf", StringComparison.OrdinalIgnoreCase);
    }

    /// <param name="absolutePath">Full path of the document to convert.</param>
    public static string ToHtml(string absolutePath)
    {
        // Lowercasing keeps the switch in step with IsSupported's case-insensitive check, so
        // "A.DOCX" converts too.
        string ext = Path.GetExtension(absolutePath).ToLowerInvariant();
        return ext switch
        {
            ".docx" => new Mammoth.DocumentConverter().ConvertToHtml(absolutePath).Value,
            ".rtf" => RtfPipe.Rtf.ToHtml(File.ReadAllText(absolutePath), new RtfPipe.RtfHtmlSettings()),
            _ => throw new NotSupportedException("Unsupported document type: " + ext),
        };
    }
}
