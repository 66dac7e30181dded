namespace Scrapbook.App.ViewModels;

/// <summary>
/// A file inside an item's result folder — one row in the attachments panel.
/// </summary>
public sealed class AttachmentFileViewModel
{
    /// <summary>The path on disk.</summary>
    public string AbsolutePath { get; }

    /// <summary>
    /// DisplayName and SizeText arrive already formatted, so this row does no formatting or file
    /// access of its own.
    /// </summary>
    public string DisplayName { get; }
    public string SizeText { get; }

    public AttachmentFileViewModel(string absolutePath, string displayName, string sizeText)
    {
        AbsolutePath = absolutePath;
        DisplayName = displayName;
        SizeText = sizeText;
    }
}
