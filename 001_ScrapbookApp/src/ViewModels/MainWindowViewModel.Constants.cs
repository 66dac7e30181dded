using System;
using System.Collections.Generic;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Colours offered in every colour menu, in display order, after a leading "no colour" choice.
    /// </summary>
    private static readonly string[] NodePalette =
    {
        "#EF9A9A", "#F48FB1", "#CE93D8", "#9FA8DA", "#90CAF9",
        "#80CBC4", "#A5D6A7", "#FFE082", "#FFCC80", "#BCAAA4",
    };

    private static readonly HashSet<string> DropImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp",
    };

    /// <summary>
    /// Dropped files with these extensions are imported as article items.
    /// </summary>
    private static readonly HashSet<string> DropArticleExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".docx", ".rtf",
    };
}
