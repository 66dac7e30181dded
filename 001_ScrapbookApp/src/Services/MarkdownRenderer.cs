/*
 * Turns a markdown string into a tree of Avalonia controls for on-screen preview. Render parses
 * with a pipeline that adds pipe tables, then hands each top-level block to RenderBlock, which
 * picks a control per block type and recurses into list items, quotes and table cells. Inline
 * content flows through AddInlines and AddInline, which carry bold and italic state down through
 * nested emphasis. Links become clickable text that goes through OpenUrl's scheme filter. Images
 * come from a local file resolved against baseDir or from a background HTTP fetch that posts the
 * bitmap back to the UI thread.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Markdig;
using Markdig.Extensions.Tables;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace Scrapbook.App.Services
{
    /// <summary>
    /// Renders markdown into native Avalonia controls for the preview pane.
    /// Covers headings, bold/italic, lists, tables, code, quotes, rules, images and links.
    /// </summary>
    public static class MarkdownRenderer
    {
        /// <summary>
        /// The font is a fallback list, so the first installed family is used; it is internal so
        /// other preview code can share it.
        /// </summary>
        internal static readonly FontFamily Mono = new("Cascadia Code, Consolas, Courier New, monospace");
        internal static readonly IBrush CodeBg = new SolidColorBrush(Color.Parse("#16000000"));
        internal static readonly IBrush LinkBrush = new SolidColorBrush(Color.Parse("#2563EB"));
        private static readonly IBrush GridLine = new SolidColorBrush(Color.Parse("#33000000"));
        private static readonly IBrush HeaderBg = new SolidColorBrush(Color.Parse("#11000000"));

        /// <summary>
        /// One client serves every remote image load; after the 15-second timeout the fetch throws,
        /// LoadRemoteAsync catches it, and the image simply stays blank.
        /// </summary>
        private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Built once and reused by every Render call; without UsePipeTables, Markdig would never
        /// produce the Table blocks that BuildTable handles.
        /// </summary>
        private static readonly MarkdownPipeline Pipeline = new MarkdownPipelineBuilder().UsePipeTables().Build();

        /// <summary>
        /// baseDir is used only to resolve relative image paths; when it is null, relative images
        /// fall back to the "[alt]" text.
        /// </summary>
        public static Control Render(string? markdown, string? baseDir = null)
        {
            var panel = new StackPanel { Spacing = 8 };
            if (string.IsNullOrWhiteSpace(markdown))
            {
                // Empty or whitespace-only input still returns a panel, so the preview pane always
                // has a child to show.
                panel.Children.Add(new TextBlock { Text = "(nothing to preview)", Opacity = 0.6 });
                return panel;
            }

            var document = Markdown.Parse(markdown, Pipeline);
            // Only top-level blocks are walked here; nested blocks are reached through
            // RenderBlock's own recursion.
            foreach (var block in document)
                RenderBlock(block, panel, baseDir);
            return panel;
        }

        /// <summary>
        /// Case order matters: HeadingBlock, ParagraphBlock and CodeBlock are all LeafBlocks, so
        /// the general LeafBlock case must stay last. A block that matches no case, or a leaf block
        /// with no inline content, adds nothing to the panel.
        /// </summary>
        private static void RenderBlock(Block block, Panel target, string? baseDir)
        {
            switch (block)
            {
                case HeadingBlock heading:
                    {
                        // Level 1 gives 22, level 3 gives 16, and levels 5 and 6 both fall through
                        // to 13.
                        var size = heading.Level switch { 1 => 22, 2 => 19, 3 => 16, 4 => 14, _ => 13 };
                        var text = new TextBlock { FontWeight = FontWeight.Bold, FontSize = size, TextWrapping = TextWrapping.Wrap };
                        AddInlines(text.Inlines, heading.Inline, baseDir);
                        target.Children.Add(text);
                        break;
                    }
                case ParagraphBlock paragraph:
                    {
                        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                        AddInlines(text.Inlines, paragraph.Inline, baseDir);
                        target.Children.Add(text);
                        break;
                    }
                case Table table:
                    target.Children.Add(BuildTable(table, baseDir));
                    break;

                case ListBlock list:
                    {
                        // A list written as "3. a" / "4. b" starts at 3. When OrderedStart does
                        // not parse, as with bullet lists, the count starts at 1 and is only shown
                        // for ordered lists.
                        int number = int.TryParse(list.OrderedStart, out var start) ? start : 1;
                        foreach (var item in list)
                        {
                            // Only list items are rendered, and the counter advances only for
                            // them, because `continue` skips the increment.
                            if (item is not ListItemBlock itemBlock)
                                continue;

                            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
                            // MinWidth keeps markers from "1." to "9." the same width, so the item
                            // bodies line up.
                            row.Children.Add(new TextBlock
                            {
                                Text = list.IsOrdered ? $"{number}." : "•",
                                Opacity = 0.8,
                                MinWidth = 18,
                            });
                            var body = new StackPanel { Spacing = 4 };
                            // Item contents are rendered recursively into their own panel, so a
                            // nested list or a second paragraph indents under the marker column.
                            foreach (var child in itemBlock)
                                RenderBlock(child, body, baseDir);
                            row.Children.Add(body);
                            target.Children.Add(row);
                            number++;
                        }
                        break;
                    }
                case QuoteBlock quote:
                    {
                        var inner = new StackPanel { Spacing = 4 };
                        // Quote contents are rendered recursively, so lists or nested quotes
                        // inside a quote keep their own layout within the left rule.
                        foreach (var child in quote)
                            RenderBlock(child, inner, baseDir);
                        target.Children.Add(new Border
                        {
                            BorderBrush = new SolidColorBrush(Colors.Gray, 1),
                            BorderThickness = new Thickness(3, 0, 0, 0),
                            Padding = new Thickness(8, 2, 0, 2),
                            Child = inner,
                        });
                        break;
                    }

                case CodeBlock code:
                    // CodeBlock covers both fenced and indented code. The text is selectable so it
                    // can be copied, and it does not wrap, so the original line breaks stay
                    // intact.
                    target.Children.Add(new Border
                    {
                        Background = CodeBg,
                        Padding = new Thickness(8),
                        Child = new SelectableTextBlock
                        {
                            Text = GetCodeText(code),
                            FontFamily = Mono,
                            TextWrapping = TextWrapping.NoWrap,
                        },
                    });
                    break;

                case ThematicBreakBlock:
                    target.Children.Add(new Border
                    {
                        Height = 1,
                        Background = new SolidColorBrush(Colors.Gray, 1),
                        Margin = new Thickness(0, 4, 0, 4),
                    });
                    break;

                // A catch-all for any other leaf block that carries inline text, rendered like a
                // plain paragraph.
                case LeafBlock leaf when leaf.Inline != null:
                    {
                        var text = new TextBlock { TextWrapping = TextWrapping.Wrap };
                        AddInlines(text.Inlines, leaf.Inline, baseDir);
                        target.Children.Add(text);
                        break;
                    }
            }
        }

        /// <summary>
        /// Rows are added as they are met, but columns are only created after the loop, once the
        /// widest row is known. For example, a 3-cell header followed by a 2-cell row gives 3
        /// columns, with the last cell of the short row left empty.
        /// </summary>
        private static Control BuildTable(Table table, string? baseDir)
        {
            var grid = new Grid();
            int columns = 0, rowIndex = 0;

            foreach (var rowBlock in table)
            {
                if (rowBlock is not TableRow row)
                    continue;

                grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                int col = 0;
                foreach (var cellBlock in row)
                {
                    if (cellBlock is not TableCell cell)
                        continue;

                    var border = new Border
                    {
                        BorderBrush = GridLine,
                        BorderThickness = new Thickness(0.5),
                        Padding = new Thickness(6, 3),
                        Background = row.IsHeader ? HeaderBg : null,
                        Child = RenderCell(cell, row.IsHeader, baseDir),
                    };
                    // Row and column indexes come from counters rather than the table's own
                    // indexes, because skipped non-row or non-cell children must not leave gaps.
                    Grid.SetRow(border, rowIndex);
                    Grid.SetColumn(border, col);
                    grid.Children.Add(border);
                    col++;
                }
                columns = Math.Max(columns, col);
                rowIndex++;
            }

            for (int i = 0; i < columns; i++)
                grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

            return grid;
        }

        /// <summary>
        /// Header bold is applied only to paragraph blocks; any other block in a cell goes through
        /// RenderBlock and is not bolded.
        /// </summary>
        private static Control RenderCell(TableCell cell, bool header, string? baseDir)
        {
            // A cell is usually one paragraph, but may hold arbitrary blocks.
            var panel = new StackPanel { Spacing = 2 };
            foreach (var block in cell)
            {
                if (block is ParagraphBlock paragraph)
                {
                    var text = new TextBlock
                    {
                        TextWrapping = TextWrapping.Wrap,
                        FontWeight = header ? FontWeight.Bold : FontWeight.Normal,
                    };
                    AddInlines(text.Inlines, paragraph.Inline, baseDir);
                    panel.Children.Add(text);
                }
                else
                {
                    RenderBlock(block, panel, baseDir);
                }
            }
            return panel;
        }

        /// <summary>
        /// The loop is bounded by Lines.Count, not by the backing array's length, so only real
        /// lines are read. TrimEnd removes the newline that AppendLine leaves after the last line.
        /// </summary>
        private static string GetCodeText(CodeBlock block)
        {
            var sb = new StringBuilder();
            var lines = block.Lines.Lines;
            for (int i = 0; i < block.Lines.Count; i++)
                sb.AppendLine(lines[i].Slice.ToString());
            return sb.ToString().TrimEnd();
        }

        // ---- inlines ----------------------------------------------------------

        private static void AddInlines(Avalonia.Controls.Documents.InlineCollection? target, ContainerInline? container, string? baseDir)
        {
            // A block with no inline container produces no runs. Every top-level inline starts at
            // normal weight and style.
            if (container == null)
                return;
            foreach (var inline in container)
                AddInline(target!, inline, FontWeight.Normal, FontStyle.Normal, baseDir);
        }

        /// <summary>
        /// Weight and style are passed down the recursion, so nested emphasis adds up. In "**a
        /// *b***" the text b gets bold from the outer span and italic from the inner one.
        /// </summary>
        private static void AddInline(Avalonia.Controls.Documents.InlineCollection target, Inline inline, FontWeight weight, FontStyle style, string? baseDir)
        {
            switch (inline)
            {
                case LiteralInline literal:
                    target.Add(new Avalonia.Controls.Documents.Run(literal.Content.ToString())
                    {
                        FontWeight = weight,
                        FontStyle = style,
                    });
                    break;

                case EmphasisInline emphasis:
                    {
                        var w = weight;
                        var s = style;
                        // Two or more delimiters mean bold and one means italic. Each level sets
                        // only one attribute and keeps whatever its parent passed in.
                        if (emphasis.DelimiterCount >= 2)
                            w = FontWeight.Bold;
                        else
                            s = FontStyle.Italic;

                        foreach (var child in emphasis)
                            AddInline(target, child, w, s, baseDir);
                        break;
                    }

                case CodeInline code:
                    // Inline code keeps the surrounding weight but not the italic style, so it
                    // always shows upright in the mono font.
                    target.Add(new Avalonia.Controls.Documents.Run(code.Content)
                    {
                        FontFamily = Mono,
                        Background = CodeBg,
                        FontWeight = weight,
                    });
                    break;

                // The image case must stay before the plain link case, because both match
                // LinkInline.
                case LinkInline link when link.IsImage:
                    // InlineUIContainer places a full control inside the text flow, so images and
                    // links sit within the paragraph's runs.
                    target.Add(new Avalonia.Controls.Documents.InlineUIContainer(BuildImage(link, baseDir)));
                    break;

                case LinkInline link:
                    target.Add(new Avalonia.Controls.Documents.InlineUIContainer(BuildLink(link, weight, style)));
                    break;

                case LineBreakInline:
                    target.Add(new Avalonia.Controls.Documents.LineBreak());
                    break;

                // This general container case comes after the emphasis and link cases, because
                // those are containers too; it only flattens any other container's children.
                case ContainerInline container:
                    foreach (var child in container)
                        AddInline(target, child, weight, style, baseDir);
                    break;

                default:
                    // Any inline kind not handled above falls back to its ToString text in the
                    // current weight and style.
                    target.Add(new Avalonia.Controls.Documents.Run(inline.ToString() ?? string.Empty)
                    {
                        FontWeight = weight,
                        FontStyle = style,
                    });
                    break;
            }
        }

        // ---- links, images ------------------------------------------------------

        /// <summary>
        /// A link shown as an underlined text block that opens its URL with the desktop's own handler
        /// when pressed.
        /// </summary>
        private static Control BuildLink(LinkInline link, FontWeight weight, FontStyle style)
        {
            string label = GetInlineText(link);
            string? url = link.Url;

            var text = new TextBlock
            {
                Text = string.IsNullOrEmpty(label) ? url ?? string.Empty : label,
                Foreground = LinkBrush,
                FontWeight = weight,
                FontStyle = style,
                TextDecorations = TextDecorations.Underline,
                Cursor = new Cursor(StandardCursorType.Hand),
            };
            // The handler captures the raw URL; filtering happens in OpenUrl at click time, not
            // here.
            text.PointerPressed += (_, _) => OpenUrl(text, url);
            ToolTip.SetTip(text, url);
            return text;
        }

        /// <summary>
        /// A URL that fails the absolute parse, such as "docs/page.md", is ignored, and so is any
        /// scheme other than http, https or mailto. If the control is not attached to a window,
        /// GetTopLevel returns null and nothing opens.
        /// </summary>
        internal static void OpenUrl(Control source, string? url)
        {
            // Only absolute web and mail URLs: a relative link in a document does not resolve anywhere,
            // and other schemes hand the document's text to arbitrary local handlers.
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url, UriKind.Absolute, out Uri? uri))
                return;
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto)
                return;

            TopLevel.GetTopLevel(source)?.Launcher.LaunchUriAsync(uri);
        }

        /// <summary>
        /// Three attempts in order: an existing local file, then an http(s) fetch, then italic
        /// placeholder text.
        /// </summary>
        private static Control BuildImage(LinkInline image, string? baseDir)
        {
            string alt = GetInlineText(image);
            string url = image.Url ?? string.Empty;

            var imageControl = new Image
            {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                MaxWidth = 480,
            };

            // Relative paths resolve against the base directory.
            string path = url;
            // A path is joined to baseDir only when baseDir is set, the URL is non-empty and not
            // rooted, and it is not an http(s) URL. Forward slashes become the platform separator
            // before the join.
            if (!string.IsNullOrEmpty(baseDir) && url.Length > 0 && !Path.IsPathRooted(url)
                && !(Uri.TryCreate(url, UriKind.Absolute, out var abs) && (abs.Scheme == Uri.UriSchemeHttp || abs.Scheme == Uri.UriSchemeHttps)))
            {
                path = Path.Combine(baseDir, url.Replace('/', Path.DirectorySeparatorChar));
            }

            try
            {
                // For a web URL the check finds no file, so control falls through to the remote
                // branch. A file that exists but fails to decode is logged, and then falls through
                // as well.
                if (File.Exists(path))
                {
                    imageControl.Source = new Bitmap(path);
                    return imageControl;
                }
            }
            catch (Exception ex)
            {
                CrashLogger.Write("Markdown image (local)", ex);
            }

            // Remote images are fetched off the UI thread; a failure leaves an empty space, which is
            // quieter than an error per broken link.
            if (Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                // The task is discarded because LoadRemoteAsync catches its own exceptions. The
                // returned Image stays empty until the bitmap is posted.
                _ = LoadRemoteAsync(imageControl, uri);
                return imageControl;
            }

            // Neither a local file nor a fetchable URL: say so in place of the image.
            return new TextBlock
            {
                Text = string.IsNullOrEmpty(alt) ? $"[image: {url}]" : $"[{alt}]",
                Opacity = 0.7,
                FontStyle = FontStyle.Italic,
            };
        }

        /// <summary>
        /// ConfigureAwait(false) lets the download and decode run off the UI thread; only the
        /// Source assignment is posted back to the dispatcher.
        /// </summary>
        internal static async Task LoadRemoteAsync(Image target, Uri uri)
        {
            try
            {
                var bytes = await Http.GetByteArrayAsync(uri).ConfigureAwait(false);
                using var stream = new MemoryStream(bytes);
                var bitmap = new Bitmap(stream);
                Dispatcher.UIThread.Post(() => target.Source = bitmap);
            }
            catch (Exception ex)
            {
                CrashLogger.Write($"Markdown image (remote {uri})", ex);
            }
        }

        /// <summary>
        /// Joins literal text through nested containers, so "[**Docs** page](u)" yields "Docs
        /// page". Code spans and line breaks contribute nothing.
        /// </summary>
        private static string GetInlineText(ContainerInline container)
        {
            var sb = new StringBuilder();
            foreach (var inline in container)
            {
                switch (inline)
                {
                    case LiteralInline literal:
                        sb.Append(literal.Content.ToString());
                        break;
                    case ContainerInline nested:
                        sb.Append(GetInlineText(nested));
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
