using System;
using System.Collections.Generic;
using Scrapbook.Domain;

namespace Scrapbook.App.Services
{
    /// <summary>
    /// Per-item-type print styling: which types get a style section in their output, the settings
    /// key each type's CSS is stored under, and the type's display label.
    /// </summary>
    public static class PrintCss
    {
        /// <summary>The item types whose output is customized with an inserted style section.</summary>
        public static readonly IReadOnlyList<ItemType> StyledTypes = new[]
        {
            ItemType.Note,
            ItemType.Article,
            ItemType.Link,
            ItemType.Images,
            ItemType.Attachments,
            ItemType.ScrapbookPage,
            ItemType.Form,
            ItemType.Clipping,
        };

        /// <summary>The settings key holding one item type's CSS.</summary>
        public static string Key(ItemType type) => $"print_css.{type.ToString().ToLowerInvariant()}";

        /// <summary>The type's name as it reads in the app.</summary>
        public static string Label(ItemType type) => type switch
        {
            ItemType.Note => "Note",
            ItemType.Link => "Web Page (Link)",
            ItemType.Article => "Article",
            ItemType.Images => "Images",
            ItemType.Attachments => "Attachments",
            ItemType.ScrapbookPage => "Scrapbook Page",
            ItemType.Form => "Form",
            ItemType.Clipping => "Clipping",
            _ => type.ToString(),
        };
    }
}
