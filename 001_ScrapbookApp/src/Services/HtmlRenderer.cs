using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;

namespace Scrapbook.App.Services;

/// <summary>
/// Renders HTML (converted documents, clippings, captured pages) into native Avalonia controls,
/// the HTML sibling of <c>MarkdownRenderer</c>. The page is read as a list of numbered
/// blocks — paragraphs, headings, list items, quotes, code — and each block becomes one text control.
/// Covers bold/italic, code, links, line breaks and images; scripts and styles are dropped.
/// </summary>
public static class HtmlRenderer
{
    /// <summary>
    /// A highlight on the link view: <see cref="Length"/> characters from <see cref="CharStart"/>
    /// within block number <see cref="Block"/>, painted in <see cref="Color"/>.
    /// </summary>
    public sealed record LinkHighlight(int Block, int CharStart, int Length, string Color);

    private static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);

    /// <summary>
    /// The readable text of the HTML, one block per line with whitespace collapsed; null or blank
    /// input gives null.
    /// </summary>
    public static string? ToPlainText(string? html)
    {
        if (string.IsNullOrWhiteSpace(html))
            return null;
        return string.Join("\n", ReadBlocks(html).Where(b => b.ImageSrc is null).Select(b => b.Text));
    }

    /// <summary>Renders the HTML as a read-only view; links open in the browser when pressed.</summary>
    public static Control Render(string html) => Build(html, null);

    /// <summary>
    /// Renders the HTML with each block as a <see cref="SelectableTextBlock"/> whose Tag is the
    /// block's index, so a selection can be stored as (block, offset within it); the given
    /// highlights are painted in their colours.
    /// </summary>
    public static Control RenderSelectable(string readerHtml, IReadOnlyList<LinkHighlight> highlights)
        => Build(readerHtml, highlights);

    private static Control Build(string? html, IReadOnlyList<LinkHighlight>? highlights)
    {
        var panel = new StackPanel { Spacing = 8 };
        var blocks = string.IsNullOrWhiteSpace(html) ? new List<Block>() : ReadBlocks(html);
        if (blocks.Count == 0)
        {
            panel.Children.Add(new TextBlock { Text = "(nothing to show)", Opacity = 0.6 });
            return panel;
        }

        for (int i = 0; i < blocks.Count; i++)
        {
            var block = blocks[i];
            if (block.ImageSrc is not null)
            {
                panel.Children.Add(BuildImage(block.ImageSrc, block.Alt));
                continue;
            }

            TextBlock text = highlights is null && !block.Pre
                ? new TextBlock()
                : new SelectableTextBlock();
            text.TextWrapping = block.Pre ? TextWrapping.NoWrap : TextWrapping.Wrap;
            if (block.Level > 0)
            {
                text.FontWeight = FontWeight.Bold;
                text.FontSize = block.Level switch { 1 => 22, 2 => 19, 3 => 16, 4 => 14, _ => 13 };
            }
            if (highlights is null)
            {
                foreach (var segment in block.Segments)
                    text.Inlines!.Add(BuildInline(segment));
            }
            else
            {
                text.Tag = i;
                AddPainted(text.Inlines!, block, highlights.Where(h => h.Block == i).ToList());
            }
            panel.Children.Add(Decorate(block, text));
        }
        return panel;
    }

    /// <summary>Puts the block's frame around its text: list marker, quote bar, code background.</summary>
    private static Control Decorate(Block block, TextBlock text)
    {
        Control result = text;
        if (block.Pre)
        {
            text.FontFamily = MarkdownRenderer.Mono;
            result = new Border { Background = MarkdownRenderer.CodeBg, Padding = new Thickness(8), Child = text };
        }
        if (block.Marker is not null || block.Indent > 0)
        {
            var row = new Grid { ColumnDefinitions = ColumnDefinitions.Parse("Auto,*"), Margin = new Thickness(18 * Math.Max(0, block.Indent - 1), 0, 0, 0) };
            var marker = new TextBlock { Text = block.Marker ?? string.Empty, Opacity = 0.8, MinWidth = 18, Margin = new Thickness(0, 0, 6, 0) };
            Grid.SetColumn(result, 1);
            row.Children.Add(marker);
            row.Children.Add(result);
            result = row;
        }
        if (block.Quote)
        {
            result = new Border
            {
                BorderBrush = new SolidColorBrush(Colors.Gray, 1),
                BorderThickness = new Thickness(3, 0, 0, 0),
                Padding = new Thickness(8, 2, 0, 2),
                Child = result,
            };
        }
        return result;
    }

    // ---- inlines ----------------------------------------------------------

    private static Inline BuildInline(Segment segment)
    {
        if (segment.Href is not null)
            return new InlineUIContainer(BuildLink(segment));
        return Styled(new Run(segment.Text), segment);
    }

    private static Run Styled(Run run, Segment segment)
    {
        if (segment.Bold) run.FontWeight = FontWeight.Bold;
        if (segment.Italic) run.FontStyle = FontStyle.Italic;
        if (segment.Code)
        {
            run.FontFamily = MarkdownRenderer.Mono;
            run.Background = MarkdownRenderer.CodeBg;
        }
        if (segment.Href is not null)
        {
            run.Foreground = MarkdownRenderer.LinkBrush;
            run.TextDecorations = TextDecorations.Underline;
        }
        return run;
    }

    /// <summary>
    /// Adds the block's text as plain runs only — character offsets then match the
    /// <see cref="SelectableTextBlock"/> selection — splitting runs where a highlight starts or ends.
    /// </summary>
    private static void AddPainted(InlineCollection target, Block block, List<LinkHighlight> highlights)
    {
        var length = block.Text.Length;
        var paint = new IBrush?[length];
        foreach (var h in highlights)
        {
            var brush = new SolidColorBrush(Color.TryParse(h.Color, out var c) ? c : Colors.Yellow);
            for (int k = Math.Max(0, h.CharStart); k < Math.Min(length, h.CharStart + h.Length); k++)
                paint[k] = brush;
        }

        int pos = 0;
        foreach (var segment in block.Segments)
        {
            int start = 0;
            while (start < segment.Text.Length)
            {
                var brush = paint[pos + start];
                int end = start + 1;
                while (end < segment.Text.Length && paint[pos + end] == brush) end++;
                var run = Styled(new Run(segment.Text[start..end]), segment);
                if (brush is not null) run.Background = brush;
                target.Add(run);
                start = end;
            }
            pos += segment.Text.Length;
        }
    }

    // ---- links, images ------------------------------------------------------

    /// <summary>
    /// A link shown as an underlined text block that opens its URL with the desktop's own handler
    /// when pressed.
    /// </summary>
    private static Control BuildLink(Segment segment)
    {
        var text = Styled(new Run(segment.Text), segment);
        var block = new TextBlock { Cursor = new Cursor(StandardCursorType.Hand) };
        block.Inlines!.Add(text);
        block.PointerPressed += (_, _) => MarkdownRenderer.OpenUrl(block, segment.Href);
        ToolTip.SetTip(block, segment.Href);
        return block;
    }

    private static Control BuildImage(string src, string? alt)
    {
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 480,
        };

        // Images embedded in the markup (converted documents) decode in place.
        if (src.StartsWith("data:", StringComparison.OrdinalIgnoreCase) && src.IndexOf(";base64,", StringComparison.OrdinalIgnoreCase) is var comma and > 0)
        {
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(src[(comma + 8)..]));
                image.Source = new Bitmap(stream);
                return image;
            }
            catch (Exception ex)
            {
                CrashLogger.Write("Html image (inline)", ex);
            }
        }

        // Remote images are fetched off the UI thread; a failure leaves an empty space, which is
        // quieter than an error per broken link.
        if (Uri.TryCreate(src, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            _ = MarkdownRenderer.LoadRemoteAsync(image, uri);
            return image;
        }

        // Neither embedded nor fetchable: say so in place of the image.
        return new TextBlock
        {
            Text = string.IsNullOrEmpty(alt) ? "[image]" : $"[{alt}]",
            Opacity = 0.7,
            FontStyle = FontStyle.Italic,
        };
    }

    // ---- reading the HTML into blocks ----------------------------------------

    /// <summary>A run of text with one style inside a block.</summary>
    private sealed record Segment(string Text, bool Bold, bool Italic, bool Code, string? Href);

    /// <summary>One paragraph, heading (Level 1-6), list item (Marker), code block (Pre) or image.</summary>
    private sealed class Block
    {
        public int Level;
        public string? Marker;
        public int Indent;
        public bool Quote;
        public bool Pre;
        public string? ImageSrc;
        public string? Alt;
        public readonly List<Segment> Segments = new();
        public string Text => string.Concat(Segments.Select(s => s.Text));
    }

    private static readonly HashSet<string> BlockTags = new()
    {
        "p", "div", "section", "article", "main", "header", "footer", "nav", "aside", "figure", "figcaption",
        "table", "thead", "tbody", "tfoot", "tr", "td", "th", "caption", "dl", "dt", "dd", "address",
        "details", "summary", "fieldset", "form", "center", "hr", "body",
    };

    private static List<Block> ReadBlocks(string html)
    {
        var doc = new HtmlParser().ParseDocument(html);
        var reader = new BlockReader();
        if (doc.Body is not null)
            reader.Walk(doc.Body, new Segment(string.Empty, false, false, false, null));
        reader.Close();
        return reader.Blocks;
    }

    /// <summary>
    /// Walks the DOM in document order, opening a block when text first arrives and closing it at
    /// every block-level boundary; empty blocks are never kept, so the numbering is stable.
    /// </summary>
    private sealed class BlockReader
    {
        public readonly List<Block> Blocks = new();
        private Block? _open;
        private int _level;
        private string? _marker;
        private int _quote;
        private bool _pre;
        private readonly Stack<int> _lists = new(); // next number per open list; -1 for bullets

        public void Walk(INode node, Segment style)
        {
            if (node is IText text)
            {
                AddText(text.Data, style);
                return;
            }
            if (node is not IElement el)
                return;

            var tag = el.LocalName;
            switch (tag)
            {
                case "script" or "style" or "noscript" or "template" or "head" or "title":
                    return;
                case "br":
                    AddText("\n", style, raw: true);
                    return;
                case "img":
                    var src = el.GetAttribute("src");
                    if (string.IsNullOrWhiteSpace(src))
                        return;
                    Close();
                    Blocks.Add(new Block { ImageSrc = src.Trim(), Alt = el.GetAttribute("alt"), Quote = _quote > 0, Indent = _lists.Count });
                    return;
                case "b" or "strong":
                    Children(el, style with { Bold = true });
                    return;
                case "i" or "em":
                    Children(el, style with { Italic = true });
                    return;
                case "code" or "kbd" or "samp" or "tt":
                    Children(el, style with { Code = true });
                    return;
                case "a":
                    Children(el, style with { Href = el.GetAttribute("href") ?? style.Href });
                    return;
                case "h1" or "h2" or "h3" or "h4" or "h5" or "h6":
                    Close();
                    _level = tag[1] - '0';
                    Children(el, style);
                    Close();
                    _level = 0;
                    return;
                case "ul" or "ol":
                    Close();
                    _lists.Push(tag == "ol" ? 1 : -1);
                    Children(el, style);
                    Close();
                    _lists.Pop();
                    return;
                case "li":
                    Close();
                    if (_lists.Count == 0)
                        _marker = "•";
                    else if (_lists.Peek() < 0)
                        _marker = "•";
                    else
                    {
                        var n = _lists.Pop();
                        _marker = $"{n}.";
                        _lists.Push(n + 1);
                    }
                    Children(el, style);
                    Close();
                    _marker = null;
                    return;
                case "blockquote":
                    Close();
                    _quote++;
                    Children(el, style);
                    Close();
                    _quote--;
                    return;
                case "pre":
                    Close();
                    _pre = true;
                    Children(el, style);
                    Close();
                    _pre = false;
                    return;
                default:
                    if (BlockTags.Contains(tag))
                    {
                        Close();
                        Children(el, style);
                        Close();
                    }
                    else
                    {
                        Children(el, style);
                    }
                    return;
            }
        }

        private void Children(IElement el, Segment style)
        {
            foreach (var child in el.ChildNodes)
                Walk(child, style);
        }

        private void AddText(string text, Segment style, bool raw = false)
        {
            if (!_pre && !raw)
            {
                text = Spaces.Replace(text, " ");
                // Whitespace at the start of a block, or after a space or line break, is layout only.
                var last = _open?.Segments.LastOrDefault()?.Text;
                if (last is null || last.Length == 0 || last[^1] is ' ' or '\n')
                    text = text.TrimStart();
            }
            if (text.Length == 0 || (_open is null && raw))
                return;

            if (_open is null)
            {
                _open = new Block { Level = _level, Marker = _marker, Indent = _lists.Count, Quote = _quote > 0, Pre = _pre };
                // The marker belongs to the item's first block only.
                _marker = null;
            }
            _open.Segments.Add(style with { Text = text });
        }

        /// <summary>Ends the open block, trimming trailing space; a block with no text is dropped.</summary>
        public void Close()
        {
            var block = _open;
            _open = null;
            if (block is null)
                return;
            while (block.Segments.Count > 0)
            {
                var last = block.Segments[^1];
                var trimmed = last.Text.TrimEnd();
                if (trimmed.Length > 0)
                {
                    block.Segments[^1] = last with { Text = trimmed };
                    break;
                }
                block.Segments.RemoveAt(block.Segments.Count - 1);
            }
            if (block.Segments.Count > 0)
                Blocks.Add(block);
        }
    }
}
