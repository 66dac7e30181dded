using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// Clipping and link views, link capture and highlights, and printing / exporting
/// items as HTML.
/// </summary>
public partial class MainWindowViewModel
{
    /// <summary>
    /// Renders a clipping into its detail view, keeping the result only if the
    /// same item is still open once it's built.
    /// </summary>
    private async Task LoadClippingViewAsync(ItemEditorViewModel editor)
    {
        try
        {
            var view = await BuildClippingControlAsync(editor);
            // The build is awaited, so the user may have opened another item in the meantime; only
            // the editor that asked for this view may receive it, or a stale clipping would show
            // under a different item.
            if (view != null && ReferenceEquals(Editor, editor))
            {
                editor.ClippingView = view;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("LoadClippingView", ex);
            // This assigns even if the editor is no longer open, because it is the requesting
            // editor's own property and not the window's current one.
            editor.ClippingView = ArticleMessage("Couldn't display this clipping: " + ex.Message);
        }
    }

    /// <summary>Shows a clipped picture, decoded at a capped width.</summary>
    private static Control BuildClippingImage(string absolutePath)
    {
        var image = new Image
        {
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            MaxWidth = 900,
        };
        try
        {
            using var stream = File.OpenRead(absolutePath);
            // Decoding at 1600 pixels wide bounds memory for very large pictures, while the 900
            // display cap with DownOnly still leaves headroom for high-DPI screens without ever
            // upscaling small images.
            image.Source = Bitmap.DecodeToWidth(stream, 1600);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("Clipping image", ex);
            // A file that fails to open or decode shows a message in place of the picture instead
            // of surfacing the error to the caller.
            return ArticleMessage("Couldn't display this image.");
        }
        return image;
    }

    /// <summary>Shows a clipped plain-text file as selectable, wrapped text.</summary>
    private static Control BuildClippingText(string text) =>
        new SelectableTextBlock { Text = text, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Fills in this link with its captured page — HTTP-fetched into a local
    /// HTML file — delegating the fetch/store/extract work to
    /// <see cref="LinkCapture"/>. Doesn't save the editor, so the result can be
    /// reviewed or undone before committing.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCaptureLink))]
    private async Task CaptureLink()
    {
        if (_repo == null || _libraryRoot == null || Editor == null) return;

        var url = Editor.SourceUrl?.Trim();
        if (!LinkCapture.LooksLikeUrl(url))
        {
            Status = "Enter a valid http(s) URL in Source URL first.";
            return;
        }

        // Check for an existing copy of this URL elsewhere in the collection and
        // confirm before capturing a duplicate.
        var existing = _repo.FindItemsBySourceUrl(url!).FirstOrDefault(i => i.Id != Editor.ItemId);
        // Without a dialog service the duplicate check can't ask, so capture goes ahead.
        if (existing != null && _fileDialog != null)
        {
            var proceed = await _fileDialog.ConfirmAsync(
                "Already captured",
                $"You've already captured this page as \"{existing.Title}\". Capture it again anyway?",
                "Capture again");
            if (!proceed)
            {
                Status = "Already in your collection — capture cancelled.";
                return;
            }
        }

        try
        {
            Status = "Fetching page…";
            // Each capture gets a fresh GUID folder, so capturing the same URL twice never
            // overwrites an earlier item's page.
            var relDir = Path.Combine("files", "link", Guid.NewGuid().ToString("N"));
            var relPath = Path.Combine(relDir, "page.html");
            var absPath = Path.Combine(_libraryRoot, relPath);

            // Fetching, writing and extracting run off the UI thread; the results are applied to
            // the editor only after the await returns, and only if it is still the one open.
            var editor = Editor;
            var captured = await Task.Run(async () =>
            {
                var html = await LinkCapture.FetchAsync(url!);
                Directory.CreateDirectory(Path.Combine(_libraryRoot, relDir));
                await File.WriteAllTextAsync(absPath, html);
                return LinkCapture.Extract(html, url!);
            });
            if (!ReferenceEquals(Editor, editor)) return;

            Editor.Type = ItemType.Link;
            // Stored paths always use forward slashes and are converted back to the platform
            // separator wherever they are resolved.
            Editor.FilePath = relPath.Replace('\\', '/');
            Editor.ContentText = HtmlRenderer.ToPlainText(captured.ReaderHtml);
            // This reads the file just written, so it has to follow the write inside Task.Run.
            Editor.FileSizeText = DescribeFileSize(Editor.FilePath);

            // Only fill blanks — never overwrite what the user already typed.
            if (string.IsNullOrWhiteSpace(Editor.Title) && !string.IsNullOrWhiteSpace(captured.Title))
                Editor.Title = captured.Title;
            if (string.IsNullOrWhiteSpace(Editor.Site) && !string.IsNullOrWhiteSpace(captured.SiteName))
                Editor.Site = captured.SiteName;
            if (string.IsNullOrWhiteSpace(Editor.Author) && !string.IsNullOrWhiteSpace(captured.Author))
                Editor.Author = captured.Author;

            // A newly captured item may already have an id, in which case its saved highlights are
            // re-applied to the new page text.
            Editor.LinkView = HtmlRenderer.RenderSelectable(captured.ReaderHtml, LoadLinkHighlights(Editor.ItemId));
            Status = "Page captured — Save to keep this item.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CaptureLink", ex);
            Status = "Couldn't capture that page: " + ex.Message;
        }
    }

    private bool CanCaptureLink() => Editor != null && _libraryRoot != null;

    /// <summary>
    /// Re-fetches this link's captured page on demand, replacing the stored file
    /// in place. Unlike <see cref="CaptureLink"/>, this only works on an existing
    /// item and persists immediately rather than waiting for a Save.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshLink))]
    private async Task RefreshLink()
    {
        if (_repo == null || _libraryRoot == null || Editor == null) return;
        // A refresh writes over the existing file path and persists it, so it needs a saved item
        // that already has a captured file.
        if (Editor.IsNew || string.IsNullOrWhiteSpace(Editor.FilePath)) return;

        var url = Editor.SourceUrl?.Trim();
        if (!LinkCapture.LooksLikeUrl(url))
        {
            Status = "Can't refresh: this link has no valid URL.";
            return;
        }

        try
        {
            Status = "Refreshing page…";
            var relPath = Editor.FilePath;
            var absPath = Path.Combine(_libraryRoot, relPath.Replace('/', Path.DirectorySeparatorChar));

            var editor = Editor;
            var captured = await Task.Run(async () =>
            {
                var html = await LinkCapture.FetchAsync(url!);
                // The folder is recreated in case it was removed outside the app since the first
                // capture.
                Directory.CreateDirectory(Path.GetDirectoryName(absPath)!);
                await File.WriteAllTextAsync(absPath, html);
                return LinkCapture.Extract(html, url!);
            });
            // Another item opened meanwhile keeps its own text; only the page file was refreshed.
            if (!ReferenceEquals(Editor, editor)) return;

            Editor.ContentText = HtmlRenderer.ToPlainText(captured.ReaderHtml);
            Editor.FileSizeText = DescribeFileSize(Editor.FilePath);
            Editor.LinkView = HtmlRenderer.RenderSelectable(captured.ReaderHtml, LoadLinkHighlights(Editor.ItemId));

            // Persist the refreshed item right away rather than making the
            // user Save again.
            PersistEditor();
            RepopulateItems();
            RefreshSectionItemNodes(Editor.SectionId);

            Status = "Page refreshed.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("RefreshLink", ex);
            Status = "Couldn't refresh: " + ex.Message;
        }
    }

    private bool CanRefreshLink() => Editor != null && !Editor.IsNew && _libraryRoot != null;

    /// <summary>
    /// Opens this link's remote URL in the system default browser, via
    /// <see cref="IFileDialogService.OpenUrlExternally"/>.
    /// </summary>
    [RelayCommand]
    private void OpenLinkExternally()
    {
        if (_fileDialog == null || Editor == null || string.IsNullOrWhiteSpace(Editor.SourceUrl)) return;
        _fileDialog.OpenUrlExternally(Editor.SourceUrl);
    }

    /// <summary>
    /// Builds this link's rendered view — the captured page's reader HTML with any
    /// saved highlights applied — keeping it only if the same item is still open.
    /// </summary>
    private async Task LoadLinkViewAsync(ItemEditorViewModel editor)
    {
        try
        {
            var view = await BuildLinkControlAsync(editor);
            // Same guard as for clippings: a slow extract must not overwrite the view of an item
            // opened afterwards.
            if (view != null && ReferenceEquals(Editor, editor))
            {
                editor.LinkView = view;
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("LoadLinkView", ex);
            editor.LinkView = ArticleMessage("Couldn't display this page: " + ex.Message);
        }
    }

    private async Task<Control?> BuildLinkControlAsync(ItemEditorViewModel editor)
    {
        if (string.IsNullOrWhiteSpace(editor.FilePath) || _libraryRoot == null) return null;

        var abs = Path.Combine(_libraryRoot, editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(abs))
            return ArticleMessage("The captured page is no longer available at " + editor.FilePath + ".");

        var url = editor.SourceUrl ?? string.Empty;
        // Extraction runs on every view load from the stored raw HTML, so any change to
        // LinkCapture.Extract also changes how existing captures appear.
        var readerHtml = await Task.Run(() => LinkCapture.Extract(File.ReadAllText(abs), url).ReaderHtml);
        return HtmlRenderer.RenderSelectable(readerHtml, LoadLinkHighlights(editor.ItemId));
    }

    /// <summary>
    /// Loads this link saved highlights as <see cref="HtmlRenderer.LinkHighlight"/>s
    /// — only rows anchored to the block-numbered link view (<c>PageIndex = 0</c>,
    /// <c>StartWord</c> = block index, <c>EndWord</c> = char offset within it).
    /// </summary>
    private IReadOnlyList<HtmlRenderer.LinkHighlight> LoadLinkHighlights(int itemId)
    {
        // Item id 0 means the item isn't saved yet, so there can be no annotations for it.
        if (_repo == null || itemId == 0) return Array.Empty<HtmlRenderer.LinkHighlight>();

        var highlights = new List<HtmlRenderer.LinkHighlight>();
        foreach (var ann in _repo.GetAnnotations(itemId))
        {
            if (ann.Kind != AnnotationKind.Highlight || ann.PageIndex != 0) continue;
            // StartWord holds the block index and EndWord the character offset within that block,
            // not word positions; rows missing either are skipped rather than guessed.
            if (ann.StartWord is not int blockIndex || ann.EndWord is not int charStart) continue;
            if (string.IsNullOrEmpty(ann.Text)) continue;
            // The highlight length comes from the stored snippet, so a row with empty text would
            // mark nothing and is dropped.
            highlights.Add(new HtmlRenderer.LinkHighlight(blockIndex, charStart, ann.Text.Length, ann.Color));
        }

        return highlights;
    }

    /// <summary>
    /// Toggles a highlight on selected text in this link's rendered view: any
    /// overlapping highlight in the same block is removed, otherwise a new one is
    /// added. The selection arrives as a block index, a character offset within
    /// that block and the selected text.
    /// </summary>
    public void ToggleLinkHighlight(int block, int start, string snippet)
    {
        // Highlights are stored against the item id, so a new, unsaved item can't take any.
        if (_repo == null || Editor == null || Editor.IsNew || string.IsNullOrEmpty(snippet)) return;

        var end = start + snippet.Length;
        // A stored highlight covers [EndWord, EndWord + Text.Length) within block StartWord; it
        // overlaps the selection [start, end) when each range begins before the other ends. Stored
        // 10 with text length 5 covers 10–14, so a selection at start 12 of length 4 (end 16)
        // overlaps and is removed, while one starting at 15 does not.
        var overlapping = _repo.GetAnnotations(Editor.ItemId)
            .Where(a => a.Kind == AnnotationKind.Highlight
                        && a.PageIndex == 0
                        && a.StartWord == block
                        && a.EndWord is int storedStart
                        && !string.IsNullOrEmpty(a.Text)
                        && storedStart < end
                        && storedStart + a.Text!.Length > start)
            .ToList();

        if (overlapping.Count > 0)
        {
            foreach (var ann in overlapping) _repo.DeleteAnnotation(ann.Id);
            Status = "Highlight removed.";
        }
        else
        {
            _repo.AddAnnotation(new PdfAnnotation
            {
                ItemId = Editor.ItemId,
                PageIndex = 0,
                Kind = AnnotationKind.Highlight,
                Color = LinkHighlightColor,
                StartWord = block,
                EndWord = start,
                Text = snippet,
            });
            Status = "Highlight added.";
        }

        // The view is rebuilt from the repository so the added or removed highlight shows at once;
        // the task isn't awaited, and LoadLinkViewAsync drops the result if another item has been
        // opened meanwhile.
        _ = LoadLinkViewAsync(Editor);
    }

    /// <summary>
    /// Opens this item in a browser, styled per its item type, so it can be printed the same way
    /// it looks in the app. The copy is rebuilt from the stored content and written to a temp
    /// file, so no location or filename is ever asked for.
    /// </summary>
    [RelayCommand]
    private async Task Print()
    {
        if (Editor == null) return;

        try
        {
            // A PDF prints by handing its own file to the OS, which opens it in
            // the right app.
            if (Editor.Type == ItemType.Pdf)
            {
                // A PDF goes to the OS as its own file, so the stylesheet and HTML body path below
                // don't apply to it.
                var source = AbsolutePathOrNull(Editor.FilePath);
                if (source == null || !File.Exists(source))
                {
                    Status = "There's no attached file to print yet.";
                    return;
                }
                _fileDialog?.OpenExternally(source);
                Status = "Opened the file for printing.";
                return;
            }

            var title = string.IsNullOrWhiteSpace(Editor.Title) ? "Scrapbook item" : Editor.Title!;
            var body = await BuildItemBodyAsync(Editor);
            // A body that is empty or whitespace-only means nothing renderable, such as an image
            // item whose images all lacked URIs.
            if (string.IsNullOrWhiteSpace(body))
            {
                Status = "There's nothing to print yet.";
                return;
            }

            // The stylesheet is a per-type user setting; when it is null PrintHtml.Document gets
            // no custom stylesheet.
            var stylesheet = _repo?.GetSetting(PrintCss.Key(Editor.Type));
            var html = PrintHtml.Document(title, body, stylesheet);
            var path = WriteTempHtml(html, title);

            _fileDialog?.OpenExternally(path);
            Status = "Opened in your browser — use Print (Ctrl+P).";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("Print", ex);
            Status = "Couldn't print this item: " + ex.Message;
        }
    }

    /// <summary>
    /// Exports this item as one HTML file the user saves anywhere — styled per its item type —
    /// using the same body builder as print (<see cref="BuildItemBodyAsync"/>). The save
    /// dialog suggests a name built from the item title.
    /// </summary>
    [RelayCommand]
    private async Task ExportItem()
    {
        if (Editor == null || _fileDialog == null) return;

        try
        {
            var title = string.IsNullOrWhiteSpace(Editor.Title) ? "Commonplace item" : Editor.Title!;
            var body = await BuildItemBodyAsync(Editor);
            if (string.IsNullOrWhiteSpace(body))
            {
                Status = "There's nothing to export yet.";
                return;
            }

            var stylesheet = _repo?.GetSetting(PrintCss.Key(Editor.Type));
            var html = PrintHtml.Document(title, body, stylesheet);

            // The suggested name is capped at 60 characters plus the extension, and falls back to
            // "item" when the title has no usable characters.
            var destination = await _fileDialog.SaveHtmlAsync("Export item as HTML", SafeFileName(title) + ".html");
            if (destination == null)
            {
                Status = "Export cancelled.";
                return;
            }

            // Written as UTF-8 explicitly so the bytes on disk stay consistent no matter what the
            // platform's default encoding is.
            await File.WriteAllTextAsync(destination, html, System.Text.Encoding.UTF8);
            _fileDialog.RevealFolder(Path.GetDirectoryName(destination));
            Status = "Exported to " + Path.GetFileName(destination) + ".";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("ExportItem", ex);
            Status = "Couldn't export this item: " + ex.Message;
        }
    }

    /// <summary>
    /// Exports every item in the current collection as individual HTML files plus an
    /// <c>index.html</c> listing them, into a new folder inside one the user picks. Each
    /// item is hydrated through the same <see cref="BuildItemBodyAsync"/> pipeline
    /// print/export use, so a scrapbook page exports its cards the same way it prints.
    /// Files are named from each item's title (see <see cref="SafeFileName"/>),
    /// de-duplicated per export run.
    /// </summary>
    public async Task ExportCollectionAsync()
    {
        if (_repo == null || _fileDialog == null || _libraryRoot == null) return;

        // The folder is picked before the try, so cancelling the picker reports a cancel and not
        // an error.
        var parent = await _fileDialog.PickFolderAsync("Choose a folder to export this collection into");
        if (parent == null) { Status = "Export cancelled."; return; }

        try
        {
            var all = _repo.GetAllItems();
            if (all.Count == 0)
            {
                Status = "There are no items to export.";
                return;
            }

            var collectionName = Libraries.FirstOrDefault(l => l.IsActive)?.Name ?? "Commonplace export";
            // Directory.CreateDirectory reuses an existing folder, so running the export again
            // into the same parent can overwrite files of the same name.
            var outDir = Path.Combine(parent, SafeFileName(collectionName) + "-export");
            Directory.CreateDirectory(outDir);

            Status = $"Exporting {all.Count} item(s)…";

            var index = new System.Text.StringBuilder("<h1>").Append(PrintHtml.Escape(collectionName)).Append("</h1><ul class=\"export-index\">");
            // Matching ignores case, so names differing only in case get suffixes and can't
            // overwrite each other on case-insensitive file systems.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var exported = 0;

            foreach (var item in all)
            {
                // A separate editor is built per item so exporting never disturbs the editor
                // currently open.
                var itemEditor = BuildExportEditor(item);
                var body = await BuildItemBodyAsync(itemEditor);
                // Items with no content still get a file and an index entry, so the index lists
                // every item.
                if (string.IsNullOrWhiteSpace(body)) body = "<p>(This item has no exportable content.)</p>";

                var stylesheet = _repo.GetSetting(PrintCss.Key(item.Type));
                var itemTitle = string.IsNullOrWhiteSpace(item.Title) ? "Untitled item" : item.Title;
                // Names are made unique after sanitising, because distinct titles can collapse to
                // the same safe name.
                var fileName = UniqueName(used, SafeFileName(itemTitle)) + ".html";

                await File.WriteAllTextAsync(
                    Path.Combine(outDir, fileName),
                    PrintHtml.Document(itemTitle, body, stylesheet),
                    System.Text.Encoding.UTF8);
                index.Append("<li><a href=\"").Append(PrintHtml.Escape(Uri.EscapeDataString(fileName))).Append("\">")
                     .Append(PrintHtml.Escape(itemTitle)).Append("</a> <span class=\"meta\">")
                     .Append(PrintHtml.Escape(item.Type.ToString())).Append("</span></li>");
                // This counts files written; an exception partway stops the loop and leaves the
                // earlier files in place.
                exported++;
            }

            index.Append("</ul>");
            await File.WriteAllTextAsync(Path.Combine(outDir, "index.html"),
                PrintHtml.Document(collectionName, index.ToString(), null), System.Text.Encoding.UTF8);

            _fileDialog.RevealFolder(outDir);
            Status = $"Exported {exported} item(s) to {outDir}.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("ExportCollection", ex);
            Status = "Couldn't export the collection: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds (without loading into the open editor) the same fully hydrated
    /// <see cref="ItemEditorViewModel"/> a scrapbook page/form needs to render its
    /// cards/fields — used by the collection export to produce a printable body
    /// for each item.
    /// </summary>
    private ItemEditorViewModel BuildExportEditor(Item item)
    {
        var editor = BuildEditor(item);
        // BuildEditor alone doesn't load cards or form fields, which BuildPageHtml and
        // BuildFormHtml need.
        if (editor.IsScrapbookPage) LoadScrapbookCards(editor);
        else if (editor.IsForm) LoadFormFields(editor);
        return editor;
    }

    /// <summary>Builds the inner HTML for an item live from its editor content, rendering each type as content rather than a list of attached files.</summary>
    private async Task<string> BuildItemBodyAsync(ItemEditorViewModel editor) => editor.Type switch
    {
        ItemType.Note => $"<div class=\"doc\">{PrintHtml.Markdown(editor.ContentText)}</div>",
        ItemType.Article => $"<div class=\"doc\">{await BuildArticleHtmlAsync(editor)}</div>",
        ItemType.Link => $"<div class=\"doc\">{await BuildLinkHtmlAsync(editor)}</div>",
        ItemType.Images => BuildImagesHtml(editor),
        ItemType.Attachments => BuildAttachmentsHtml(editor),
        ItemType.ScrapbookPage => BuildPageHtml(editor),
        ItemType.Form => BuildFormHtml(editor),
        ItemType.Clipping => $"<div class=\"doc\">{await BuildClippingHtmlAsync(editor)}</div>",
        ItemType.Pdf => $"<div class=\"doc\">{BuildPdfTextHtml(editor)}</div>",
        _ => string.Empty,
    };

    /// <summary>Renders extracted PDF text as printable paragraphs.</summary>
    private static string BuildPdfTextHtml(ItemEditorViewModel editor)
    {
        // Line endings are normalised first so the "\n\n" split also catches Windows paragraph
        // breaks.
        var text = (editor.ContentText ?? string.Empty).Replace("\r\n", "\n").Trim();
        if (text.Length == 0) return "<p>No extracted text is available for this PDF.</p>";

        var html = new System.Text.StringBuilder("<p class=\"export-note\"><em>Extracted text from the attached PDF.</em></p>");
        // Blank lines split paragraphs and single newlines become line breaks; escaping comes
        // first so the inserted br tags aren't escaped.
        foreach (var paragraph in text.Split("\n\n"))
        {
            var trimmed = paragraph.Trim();
            if (trimmed.Length == 0) continue;
            html.Append("<p>").Append(PrintHtml.Escape(trimmed).Replace("\n", "<br>")).Append("</p>");
        }
        return html.ToString();
    }

    /// <summary>An item title made safe to use as a filename — invalid characters replaced, length capped.</summary>
    private static string SafeFileName(string title)
    {
        var invalid = Path.GetInvalidFileNameChars();
        var cleaned = new string((title ?? string.Empty).Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        // Trimming again after the cut drops any spaces the 60-character cut leaves at the end.
        if (cleaned.Length > 60) cleaned = cleaned[..60].Trim();
        return string.IsNullOrWhiteSpace(cleaned) ? "item" : cleaned;
    }

    /// <summary><paramref name="stem"/> if unused among <paramref name="used"/>, otherwise <paramref name="stem"/> with the lowest "-N" suffix that is — and records the chosen name.</summary>
    private static string UniqueName(HashSet<string> used, string stem)
    {
        var candidate = stem;
        var n = 2;
        while (!used.Add(candidate)) candidate = $"{stem}-{n++}";
        return candidate;
    }

    /// <summary>Resolves a library-relative file path against the library root, or null when either is missing.</summary>
    private string? AbsolutePathOrNull(string? relPath)
    {
        if (string.IsNullOrWhiteSpace(relPath) || _libraryRoot == null) return null;
        return Path.Combine(_libraryRoot, relPath.Replace('/', Path.DirectorySeparatorChar));
    }

    /// <summary>Builds a printable body for a document item: its file converted to HTML, or its text rendered as Markdown when it has no file.</summary>
    private async Task<string> BuildArticleHtmlAsync(ItemEditorViewModel editor)
    {
        if (string.IsNullOrWhiteSpace(editor.FilePath) || _libraryRoot == null)
            return PrintHtml.Markdown(editor.ContentText);

        var abs = Path.Combine(_libraryRoot, editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(abs))
            return $"<p>The document is no longer available at {PrintHtml.Escape(editor.FilePath)}.</p>";

        return await Task.Run(() => DocumentConverter.ToHtml(abs));
    }

    /// <summary>
    /// Builds a printable clipping body. HTML is used as stored, RTF is converted to HTML, an
    /// image is referenced by its file URI, and everything else is escaped into a
    /// <c>&lt;pre&gt;</c> block so its formatting survives.
    /// </summary>
    private async Task<string> BuildClippingHtmlAsync(ItemEditorViewModel editor)
    {
        if (string.IsNullOrWhiteSpace(editor.FilePath) || _libraryRoot == null)
            return "<p>Nothing has been pasted into this clipping yet.</p>";

        var abs = Path.Combine(_libraryRoot, editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(abs))
            return $"<p>The clipping is no longer available at {PrintHtml.Escape(editor.FilePath)}.</p>";

        switch (Path.GetExtension(abs).ToLowerInvariant())
        {
            case ".rtf":
                return await Task.Run(() => DocumentConverter.ToHtml(abs));
            case ".htm":
            case ".html":
                // Stored HTML is returned unescaped, so its markup renders as-is in the printed
                // page.
                return await Task.Run(() => File.ReadAllText(abs));
            case ".png":
            case ".jpg":
            case ".gif":
            case ".bmp":
            case ".jpeg":
            case ".webp":
                var uri = PrintHtml.FileUri(abs);
                // An image whose file URI can't be built yields an empty body, which the print and
                // export callers treat as having nothing to show.
                return uri == null ? string.Empty : $"<figure><img src=\"{uri}\" alt=\"\"></figure>";
            default:
                var raw = await Task.Run(() => File.ReadAllText(abs));
                // Any other extension is read as text and escaped, so markup shows literally and
                // whitespace is kept by the pre tag.
                return $"<pre>{PrintHtml.Escape(raw)}</pre>";
        }
    }

    /// <summary>Builds a print body for a captured link — reusing the same reader-mode
    /// HTML the in-app link view shows.</summary>
    private async Task<string> BuildLinkHtmlAsync(ItemEditorViewModel editor)
    {
        if (string.IsNullOrWhiteSpace(editor.FilePath) || _libraryRoot == null)
            return "<p>This link hasn't been captured yet.</p>";

        var abs = Path.Combine(_libraryRoot, editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(abs))
            return $"<p>The captured page is no longer available at {PrintHtml.Escape(editor.FilePath)}.</p>";

        var url = editor.SourceUrl ?? string.Empty;
        return await Task.Run(() => LinkCapture.Extract(File.ReadAllText(abs), url).ReaderHtml);
    }

    /// <summary>Renders an image item's pictures as a simple gallery.</summary>
    private string BuildImagesHtml(ItemEditorViewModel editor)
    {
        var html = new System.Text.StringBuilder("<div class=\"gallery\">");
        var added = 0;
        foreach (var img in editor.Images)
        {
            var uri = PrintHtml.FileUri(img.AbsolutePath);
            if (uri == null) continue;
            html.Append($"<figure><img src=\"{uri}\" alt=\"\"></figure>");
            added++;
        }
        html.Append("</div>");
        // With no image URIs the whole gallery is dropped, so callers see an empty body rather
        // than an empty div.
        return added == 0 ? string.Empty : html.ToString();
    }

    /// <summary>Prints an attachments item as a list of its attached files.</summary>
    private string BuildAttachmentsHtml(ItemEditorViewModel editor)
    {
        if (editor.Attachments.Count == 0) return "<p>No attachments yet.</p>";
        var html = new System.Text.StringBuilder("<ul class=\"attachments\">");
        foreach (var file in editor.Attachments)
        {
            html.Append("<li>").Append(PrintHtml.Escape(file.DisplayName));
            if (!string.IsNullOrWhiteSpace(file.SizeText)) html.Append(" <span class=\"size\">(").Append(PrintHtml.Escape(file.SizeText)).Append(")</span>");
            html.Append("</li>");
        }
        html.Append("</ul>");
        return html.ToString();
    }

    /// <summary>
    /// Renders a scrapbook page's ordered cards as a free-form layout: the page is sized to the
    /// cards and each is absolutely positioned, mirroring the canvas.
    /// </summary>
    private string BuildPageHtml(ItemEditorViewModel editor)
    {
        if (editor.Cards.Count == 0) return "<p>This page is empty.</p>";

        var width = 0.0;
        var height = 0.0;
        foreach (var card in editor.Cards)
        {
            // The canvas is sized to the furthest card edge plus a 16-pixel margin; cards at
            // negative positions aren't counted. Cards reaching to 400 and 300 give a 416×316
            // page.
            width = Math.Max(width, card.X + card.Width);
            height = Math.Max(height, card.Y + card.Height);
        }

        var pageWidth = width + 16;
        var pageHeight = height + 16;
        var pageColor = string.IsNullOrWhiteSpace(editor.PageColor) ? "#ffffff" : editor.PageColor;

        var html = new System.Text.StringBuilder();
        OpenCanvas(html, pageWidth, pageHeight, pageColor);

        // Ordering by ZIndex makes later cards paint over earlier ones, matching the canvas
        // stacking.
        foreach (var card in editor.Cards.OrderBy(c => c.ZIndex))
        {
            var color = string.IsNullOrWhiteSpace(card.Color) ? "#ffffff" : card.Color;
            html.Append($"<div class=\"card\" style=\"left:{Px(card.X)};top:{Px(card.Y)};width:{Px(card.Width)};height:{Px(card.Height)};background:{color};\">");
            if (!string.IsNullOrWhiteSpace(card.Title))
                html.Append($"<div class=\"hdr\">{PrintHtml.Escape(card.Title)}</div>");
            html.Append("<div class=\"body\">");
            if (card.IsText)
            {
                html.Append(PrintHtml.Markdown(card.Text));
            }
            else if (card.IsImage)
            {
                // The stored file is preferred; the in-memory image is used as a data URI only
                // when no file URI can be made.
                var src = PrintHtml.FileUri(AbsolutePathOrNull(card.FilePath)) ?? PrintHtml.DataUri(card.Image);
                if (src != null) html.Append($"<img src=\"{src}\" alt=\"\">");
            }
            else if (card.IsLink)
            {
                var url = card.Url ?? string.Empty;
                var label = string.IsNullOrWhiteSpace(card.Text) ? url : card.Text!;
                // The URL is escaped for the attribute but its scheme isn't checked.
                html.Append($"<a href=\"{PrintHtml.Escape(url)}\">{PrintHtml.Escape(label)}</a>");
            }
            html.Append("</div></div>");
        }

        CloseCanvas(html);
        return html.ToString();
    }

    /// <summary>
    /// Renders a form's fields as an absolutely positioned canvas matching the form editor,
    /// each field's content drawn in stacking order.
    /// </summary>
    private string BuildFormHtml(ItemEditorViewModel editor)
    {
        if (editor.FormFields.Count == 0) return "<p>This form is empty.</p>";

        var width = 0.0;
        var height = 0.0;
        foreach (var field in editor.FormFields)
        {
            width = Math.Max(width, field.X + field.Width);
            height = Math.Max(height, field.Y + field.Height);
        }

        var pageWidth = width + 16;
        var pageHeight = height + 16;
        var html = new System.Text.StringBuilder();
        OpenCanvas(html, pageWidth, pageHeight, "#ffffff");

        foreach (var field in editor.FormFields.OrderBy(f => f.ZIndex))
        {
            html.Append($"<div class=\"card\" style=\"left:{Px(field.X)};top:{Px(field.Y)};width:{Px(field.Width)};height:{Px(field.Height)};\">");
            html.Append("<div class=\"body\">");
            html.Append(RenderFieldContent(field));
            html.Append("</div></div>");
        }

        CloseCanvas(html);
        return html.ToString();
    }
}
