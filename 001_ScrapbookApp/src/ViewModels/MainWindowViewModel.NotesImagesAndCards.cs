/*
 * Builds print HTML for form fields and manages the main window editor's per-item content: pinned
 * notes on webpage captures, image galleries, attachment bundles, scrapbook page cards and forms
 * created from templates. Picked files are copied under the library root into a per-item folder
 * with a four-digit index prefix. The editor's FilePath then holds that folder in
 * library-relative, forward-slash form, and LoadImagesInto and LoadAttachmentsInto rebuild their
 * lists by sorting the folder's filenames. Notes and cards are written to the repository at once
 * through callbacks given to their view models, so a new scrapbook page or form is saved first to
 * obtain an ItemId.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Data;
using Scrapbook.Domain;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Returns the HTML for one field by testing its kind flags in a fixed order and taking the
    /// first match; a field with none of them set yields an empty string. Repeatable fields recurse
    /// into each row's child fields, so nested groups end up inside repeat-row divs.
    /// </summary>
    private string RenderFieldContent(FormFieldViewModel f)
    {
        // The label wrapper is prepended only for text, image-upload, file-upload and repeatable
        // fields; when the label is blank it is null and the concatenations below leave just the
        // content.
        string? labelHtml = string.IsNullOrWhiteSpace(f.Label)
            ? null : "<div class=\"field-label\">" + PrintHtml.Escape(f.Label) + "</div>";
        // Static text is rendered as Markdown and gets no label wrapper.
        if (f.IsStaticText) return PrintHtml.Markdown(f.StaticText);
        if (f.IsStaticImage)
        {
            // A static image is embedded as a data URI; when DataUri yields null the field renders
            // as nothing.
            string? src = PrintHtml.DataUri(f.StaticImage);
            return src == null ? string.Empty : $"<img src=\"{src}\" alt=\"\">";
        }
        if (f.IsStaticLink)
        {
            // A null URL becomes an empty href, and a blank label makes the URL itself the link
            // text.
            string url = f.Url ?? string.Empty;
            string text = string.IsNullOrWhiteSpace(f.Label) ? url : f.Label;
            return $"<a href=\"{PrintHtml.Escape(url)}\">{PrintHtml.Escape(text)}</a>";
        }
        if (f.IsTextField) return labelHtml + "<div class=\"field-box\">" + PrintHtml.Escape(f.Value) + "</div>";
        // A checkbox prints as the ballot-box character, with or without its check mark, followed
        // by the escaped label.
        if (f.IsCheckbox) return "<div>" + (f.Checked ? "&#9745;" : "&#9744;")
            + " " + PrintHtml.Escape(f.Label) + "</div>";
        if (f.IsImageUpload)
        {
            // Prefers a file URI for the stored upload path and falls back to the in-memory image
            // data; when neither exists, an empty value box is printed under the label instead.
            string? src = PrintHtml.FileUri(AbsolutePathOrNull(f.UploadPath)) ?? PrintHtml.DataUri(f.UploadImage);
            return labelHtml + (src == null ? "<div class=\"field-value\"></div>"
                : "<img src=\"" + src + "\" alt=\"\">");
        }
        if (f.IsFileUpload)
            return labelHtml + "<div class=\"field-value\">" + PrintHtml.Escape(f.UploadFileName) + "</div>";
        if (f.IsRepeatable)
        {
            var sb = new System.Text.StringBuilder(labelHtml);
            foreach (FormRowViewModel row in f.Rows)
            {
                sb.Append("<div class=\"repeat-row\">");
                foreach (FormFieldViewModel child in row.Fields) sb.Append(RenderFieldContent(child));
                sb.Append("</div>");
            }
            return sb.ToString();
        }
        return string.Empty;
    }

    /// <summary>
    /// Opens two nested divs: the outer one has the scaled size and clips overflow, while the inner
    /// canvas keeps its full size and is shrunk with a CSS scale transform. Scale is capped at 1,
    /// so narrow canvases are never enlarged. With a usable width of 800 and w=1600, scale is 0.5,
    /// giving an 800px outer box around a 1600px canvas. Math.Max(w, 1) avoids dividing by zero for
    /// a zero width. Every call must be matched by CloseCanvas.
    /// </summary>
    private static void OpenCanvas(System.Text.StringBuilder sb,
        double w, double h, string background)
    {
        double scale = Math.Min(1.0, UsablePageWidthPx / Math.Max(w, 1));
        sb.Append($"<div style=\"width:{Px(w * scale)};height:{Px(h * scale)};overflow:hidden;\">");
        sb.Append($"<div class=\"canvas\" style=\"width:{Px(w)};height:{Px(h)};" +
                  $"background:{background};transform:scale({Num(scale)});\">");
    }

    /// <summary>
    /// Closes both divs opened by OpenCanvas.
    /// </summary>
    private static void CloseCanvas(System.Text.StringBuilder sb) => sb.Append("</div></div>");

    /// <summary>
    /// Invariant culture keeps '.' as the decimal mark in CSS whatever the user's locale; two
    /// decimals at most, so 412.3456 becomes "412.35px".
    /// </summary>
    private static string Px(double v) =>
        v.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "px";

    /// <summary>
    /// Up to four decimals for the scale factor, e.g. 0.5 gives "0.5" and 0.333333 gives "0.3333".
    /// </summary>
    private static string Num(double v) =>
        v.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Writes the HTML as UTF-8 into the temp folder and returns the full path. In the title,
    /// invalid file-name characters become '_', and the result is trimmed and cut to 60 characters,
    /// falling back to "document" when nothing is left. Eight hex characters of a new GUID stop
    /// repeated titles from overwriting each other; "Q3: plan" becomes "Q3_ plan-xxxxxxxx.html"
    /// where ':' is invalid.
    /// </summary>
    private static string WriteTempHtml(string html, string title)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safeTitle = new string(title.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        if (safeTitle.Length > 60) safeTitle = safeTitle[..60];
        if (string.IsNullOrWhiteSpace(safeTitle)) safeTitle = "document";
        string guid = Guid.NewGuid().ToString("N")[..8];
        string filePath = Path.Combine(Path.GetTempPath(), $"{safeTitle}-{guid}.html");
        File.WriteAllText(filePath, html, System.Text.Encoding.UTF8);
        return filePath;
    }

    /// <summary>
    /// Clears and refills the editor's pinned notes from the item's annotations, keeping only
    /// Note-kind ones. Missing coordinates fall back to 0, the page's top-left, and missing text to
    /// empty. Unsaved items, or a missing repository, end with an empty list.
    /// </summary>
    private void LoadLinkNotes(ItemEditorViewModel editor)
    {
        editor.LinkNotes.Clear();
        if (_repo is null || editor.IsNew) return;
        foreach (PdfAnnotation a in _repo.GetAnnotations(editor.ItemId))
        {
            if (a.Kind != AnnotationKind.Note) continue;
            editor.LinkNotes.Add(NewLinkNoteVm(a.Id, a.NormX ?? 0, a.NormY ?? 0, a.Text ?? string.Empty));
        }
    }

    /// <summary>
    /// Each note view model gets PersistLinkNote and DeleteLinkNote as callbacks, so edits and
    /// deletions made on the note go straight to the repository.
    /// </summary>
    private LinkNoteViewModel NewLinkNoteVm(int id, double normX, double normY, string text)
        => new(id, normX, normY, text, PersistLinkNote, DeleteLinkNote);

    /// <summary>
    /// Adds a note to a webpage-capture item — instead of highlighting the live web
    /// page at a matching spot (a web page can change over time), the note sits at
    /// the clicked position relative to the captured snapshot itself.
    /// </summary>
    public void AddLinkNoteAtPixel(double px, double py, double pageWidth, double pageHeight)
    {
        // A zero or negative page size would make the normalization below divide by zero, so such
        // calls do nothing.
        if (_repo is null || Editor is null || !Editor.IsLink || pageWidth <= 0 || pageHeight <= 0)
            return;
        // Annotations are stored against ItemId, which an unsaved item does not yet have.
        if (Editor.IsNew)
        {
            Status = "Save this link first, then you can pin notes to the page.";
            return;
        }
        // The position is stored as a fraction of the page size, so the note keeps its spot when
        // the snapshot is shown at another size; a click at (300, 450) on a 600×900 page stores
        // (0.5, 0.5).
        double normX = px / pageWidth;
        double normY = py / pageHeight;
        var annotation = new PdfAnnotation
        {
            ItemId = Editor.ItemId,
            PageIndex = 0,
            Kind = AnnotationKind.Note,
            Color = LinkNoteColor,
            NormX = normX,
            NormY = normY,
            Text = string.Empty
        };
        // The repository-assigned id is copied back so later updates and deletes target this row.
        annotation.Id = _repo.AddAnnotation(annotation);
        LinkNoteViewModel vm = NewLinkNoteVm(annotation.Id, normX, normY, string.Empty);
        // The new note is laid out against the current page size before it is added to the visible
        // list.
        vm.ApplyLayout(pageWidth, pageHeight);
        Editor.LinkNotes.Add(vm);
        Status = "Note added — type into it, drag its bar to move it.";
    }

    /// <summary>
    /// Rebuilds the whole annotation from the note's state and the open editor's ItemId, writing
    /// page 0, Note kind and the link-note colour each time, so the update replaces every field of
    /// the row.
    /// </summary>
    private void PersistLinkNote(LinkNoteViewModel note)
    {
        if (_repo is null || Editor is null) return;
        _repo.UpdateAnnotation(new PdfAnnotation
        {
            Id = note.AnnotationId,
            ItemId = Editor.ItemId,
            PageIndex = 0,
            Kind = AnnotationKind.Note,
            Color = LinkNoteColor,
            NormX = note.NormX,
            NormY = note.NormY,
            Text = note.Text
        });
    }

    /// <summary>
    /// The repository row is deleted first; the note is then removed from the open editor's list,
    /// if an editor is open.
    /// </summary>
    private void DeleteLinkNote(LinkNoteViewModel note)
    {
        if (_repo is null) return;
        _repo.DeleteAnnotation(note.AnnotationId);
        Editor?.LinkNotes.Remove(note);
        Status = "Note deleted.";
    }

    [RelayCommand(CanExecute = nameof(CanAddImages))]
    private async Task AddImages()
    {
        // The command's CanExecute does not check _repo, so it is checked again here.
        if (_repo is null || _fileDialog is null || _libraryRoot is null || Editor is null) return;

        IReadOnlyList<string> sources = await _fileDialog.PickImagesAsync();
        // An empty result means the dialog was cancelled.
        if (sources.Count == 0) return;

        try
        {
            Status = "Importing image(s)…";
            // Group the library into one folder per item so its images stay together.
            // A new item starts unassigned; allocate its folder on first add.
            string relDir = Editor.FilePath;
            // The existing folder is reused only when FilePath already lies under ImageStoreRoot;
            // an empty path or one from another store gets a fresh GUID-named folder.
            if (string.IsNullOrWhiteSpace(relDir) ||
                !relDir.StartsWith(ImageStoreRoot, StringComparison.OrdinalIgnoreCase))
                relDir = $"{ImageStoreRoot}/{Guid.NewGuid():N}";

            // Stored paths use '/', converted to the platform separator only when building the
            // absolute path.
            string absDir = Path.Combine(_libraryRoot, relDir.Replace('/', Path.DirectorySeparatorChar));
            await Task.Run(() =>
            {
                Directory.CreateDirectory(absDir);
                // Numbering starts at the current file count, so new copies sort after existing
                // ones: with 3 files present, two picks become 0003_a.jpg and 0004_b.png.
                // File.Copy does not overwrite, so a clashing name throws and is reported below.
                int index = Directory.GetFiles(absDir).Length;   // keeps upload order stable
                foreach (string source in sources)
                {
                    string dest = Path.Combine(absDir, $"{index:D4}_{Path.GetFileName(source)}");
                    File.Copy(source, dest);
                    index++;
                }
            });

            // FilePath is set only after every copy succeeded, so a failure leaves the editor's
            // previous path in place.
            Editor.FilePath = relDir;
            LoadImagesInto(Editor);
            // The item row itself is not saved here; the status tells the user to Save.
            Status = $"{sources.Count} image(s) added — Save to keep this item.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("AddImages", ex);
            Status = $"Couldn't add those images: {ex.Message}";
        }
    }

    /// <summary>
    /// Enables the command only when an editor, the dialog service and a library root exist.
    /// </summary>
    private bool CanAddImages() =>
        Editor is not null && _fileDialog is not null && _libraryRoot is not null;

    /// <summary>
    /// Copies one user-chosen image into the note-images folder so a note can embed
    /// it. Returns its library-relative URI for the note editor to insert, or null
    /// when nothing was chosen.
    /// </summary>
    public async Task<string?> PickAndStoreNoteImageAsync()
    {
        // Returns null when the dialog service or library root is missing.
        if (_fileDialog is null || _libraryRoot is null) return null;
        IReadOnlyList<string> picks = await _fileDialog.PickImagesAsync();
        if (picks.Count == 0) return null;
        try
        {
            Status = "Importing image…";
            // Only the first picked image is used.
            string source = picks[0];
            // Each image gets its own GUID folder, so the original file name is kept without
            // clashing with other notes' images.
            string folder = $"{NoteImageStoreRoot}/{Guid.NewGuid():N}";
            string relPath = folder + "/" + Path.GetFileName(source);
            string absDir = Path.Combine(_libraryRoot, folder.Replace('/', Path.DirectorySeparatorChar));
            string absPath = Path.Combine(_libraryRoot, relPath.Replace('/', Path.DirectorySeparatorChar));
            await Task.Run(() =>
            {
                Directory.CreateDirectory(absDir);
                File.Copy(source, absPath);
            });
            Status = "Image added to note — Save to keep this item.";
            // The returned path is library-relative with forward slashes, not absolute.
            return relPath;
        }
        catch (Exception ex)
        {
            CrashLogger.Write("PickAndStoreNoteImage", ex);
            Status = $"Couldn't add that image: {ex.Message}";
            return null;
        }
    }

    /// <summary>Opens one image in the in-app viewer.</summary>
    [RelayCommand]
    private async Task OpenImage(string absolutePath)
    {
        if (_fileDialog is null || string.IsNullOrWhiteSpace(absolutePath)) return;
        await _fileDialog.ShowImageAsync(Path.GetFileName(absolutePath), absolutePath);
    }

    /// <summary>Fills an image-gallery item's thumbnails from its storage folder.</summary>
    private void LoadImagesInto(ItemEditorViewModel editor)
    {
        // Clearing first means non-gallery items, an empty FilePath or a missing folder all end
        // with an empty gallery. Sorting full paths case-insensitively orders files by their index
        // prefix.
        editor.Images.Clear();
        if (editor.Type != ItemType.Images || string.IsNullOrWhiteSpace(editor.FilePath)
            || _libraryRoot is null) return;

        string absDir = Path.Combine(_libraryRoot,
            editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(absDir)) return;

        foreach (string file in Directory.GetFiles(absDir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            editor.Images.Add(new ImageThumbViewModel(file));
        }
    }

    // ---- Attachment bundle ----------------------------------------

    /// <summary>Copies any number of user-chosen files into the item's attachment folder,
    /// prompting for a name for each one.</summary>
    [RelayCommand(CanExecute = nameof(CanAddAttachments))]
    private async Task AddAttachments()
    {
        // Returns early without a dialog service, library root or editor.
        if (_fileDialog is null || _libraryRoot is null || Editor is null) return;

        IReadOnlyList<string> sources = await _fileDialog.PickFilesAsync("Add attachments");
        if (sources.Count == 0) return;

        try
        {
            // Same folder-reuse rule as image galleries, keyed on AttachmentStoreRoot.
            string relDir = Editor.FilePath;
            if (string.IsNullOrWhiteSpace(relDir) ||
                !relDir.StartsWith(AttachmentStoreRoot, StringComparison.OrdinalIgnoreCase))
                relDir = $"{AttachmentStoreRoot}/{Guid.NewGuid():N}";

            string absDir = Path.Combine(_libraryRoot, relDir.Replace('/', Path.DirectorySeparatorChar));
            Directory.CreateDirectory(absDir);

            int added = 0;
            foreach (string src in sources)
            {
                string suggested = Path.GetFileNameWithoutExtension(src);
                // Files are named one at a time, each prompt awaited before the next file.
                string? entered = await _fileDialog.PromptForTextAsync(
                    "Name this attachment",
                    $"Enter a name for “{Path.GetFileName(src)}”:",
                    suggested);
                // A blank or cancelled entry keeps the source file's own name.
                if (string.IsNullOrWhiteSpace(entered)) entered = suggested;

                // Stored as index prefix + entered name + original extension.
                string safeName = SanitizeFileName(entered);
                string ext = Path.GetExtension(src);
                // The prefix is recounted on each pass, so every copy bumps the next one: in an
                // empty folder, two files become 0000_Invoice.pdf and 0001_Receipt.pdf.
                int index = Directory.GetFiles(absDir).Length;
                string dest = Path.Combine(absDir, $"{index:D4}_{safeName}{ext}");
                await Task.Run(() => File.Copy(src, dest));
                added++;
            }

            // Any file copied before an exception stays on disk, but FilePath is set only when the
            // loop finishes.
            Editor.FilePath = relDir;
            LoadAttachmentsInto(Editor);
            Status = added == 1
                ? "Attachment added — Save to keep this item."
                : $"{added} attachments added — Save to keep this item.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("AddAttachments", ex);
            Status = $"Couldn't add those attachments: {ex.Message}";
        }
    }

    private bool CanAddAttachments() =>
        Editor is not null && _fileDialog is not null && _libraryRoot is not null;

    [RelayCommand]
    private void OpenAttachment(string absolutePath)
    {
        if (_fileDialog is null || string.IsNullOrWhiteSpace(absolutePath)) return;
        // Blank paths are ignored; otherwise the file is handed to the dialog service to open
        // outside the app.
        _fileDialog.OpenExternally(absolutePath);
    }

    [RelayCommand]
    private void RemoveAttachment(AttachmentFileViewModel? attachment)
    {
        // A null attachment is ignored.
        if (Editor is null || attachment is null) return;
        try
        {
            if (_libraryRoot is not null && File.Exists(attachment.AbsolutePath))
            {
                // Deletes only when the resolved full path lies under the library's
                // files/attachment folder; GetFullPath collapses any ".." segments before the
                // prefix test.
                string attachmentsRoot = Path.GetFullPath(Path.Combine(_libraryRoot, "files", "attachment"));
                string target = Path.GetFullPath(attachment.AbsolutePath);
                if (target.StartsWith(attachmentsRoot, StringComparison.OrdinalIgnoreCase))
                    File.Delete(target);
            }
        }
        catch (Exception ex)
        {
            CrashLogger.Write("RemoveAttachment", ex);
        }
        // The list is reloaded whether or not the delete ran, and the status is chosen by checking
        // whether the file still exists.
        LoadAttachmentsInto(Editor);
        Status = File.Exists(attachment.AbsolutePath)
            ? "Couldn't remove that attachment."
            : "Attachment removed — Save to keep this item.";
    }

    /// <summary>Fills an attachment item's chip list from its storage folder.</summary>
    private void LoadAttachmentsInto(ItemEditorViewModel editor)
    {
        // Clearing first means any non-attachment item, empty path or missing folder shows no
        // chips.
        editor.Attachments.Clear();
        if (editor.Type != ItemType.Attachments || string.IsNullOrWhiteSpace(editor.FilePath)
            || _libraryRoot is null) return;

        string absDir = Path.Combine(_libraryRoot,
            editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!Directory.Exists(absDir)) return;

        // Sorted by filename — the 0000_/0001_ index prefix gives a stable
        // 'first added' order, same scheme as image galleries.
        var files = Directory.GetFiles(absDir).OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        foreach (string file in files)
        {
            // The size is null when the file has vanished or can't be read; the chip is still
            // listed.
            string? size = TryGetFileSize(file);
            editor.Attachments.Add(new AttachmentFileViewModel(file, AttachmentDisplayName(file), size));
        }
    }

    /// <summary>
    /// Strips the "NNNN_" index prefix AddAttachments gives every stored file, leaving
    /// the user-entered name without its extension.
    /// </summary>
    private static string AttachmentDisplayName(string absolutePath)
    {
        // Files without that exact 4-digit-underscore prefix show as-is.
        string stem = Path.GetFileNameWithoutExtension(absolutePath);
        // "0003_Tax return.pdf" gives stem "0003_Tax return" and shows "Tax return"; a bare
        // "0003_" has length 5 and stays as it is.
        if (stem.Length > 5 && stem[4] == '_' && stem[..4].All(char.IsDigit))
            stem = stem[5..];
        return stem;
    }

    /// <summary>
    /// Replaces each invalid file-name character with '_' and trims; "a/b" becomes "a_b" and an
    /// all-space name becomes "attachment". Length is not capped.
    /// </summary>
    private static string SanitizeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string safe = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim();
        return string.IsNullOrEmpty(safe) ? "attachment" : safe;
    }

    /// <summary>
    /// Any exception while reading the size yields null rather than failing the list load.
    /// </summary>
    private static string? TryGetFileSize(string absolutePath)
    {
        try { return File.Exists(absolutePath) ? FormatSize(new FileInfo(absolutePath).Length) : null; }
        catch { return null; }
    }

    // ---- Scrapbook -------------------------------------------------

    private void PopulatePageColourOptions()
    {
        // The first option, with a null colour, clears the background; then there is one option
        // per palette entry, each closure capturing its own colour.
        PageColourOptions.Clear();
        PageColourOptions.Add(new ColourChoiceViewModel(null, () => SetPageColour(null)));
        foreach (string color in NodePalette)
        {
            PageColourOptions.Add(new ColourChoiceViewModel(color, () => SetPageColour(color)));
        }
    }

    private void SetPageColour(string? color)
    {
        // Only scrapbook pages take a page colour.
        if (Editor is null || !Editor.IsScrapbookPage) return;
        Editor.PageColor = color;
        // A new page keeps the colour only in the editor until it is saved.
        if (!Editor.IsNew && _repo is not null)
        {
            Item updated = Editor.ToItem();
            updated.Id = Editor.ItemId;
            _repo.UpdateItem(updated);  // persist right away
        }
        Status = color == null ? "Page background cleared." : "Page background set.";
    }

    /// <summary>Reloads a saved scrapbook page's cards (a new page has none yet).</summary>
    private void LoadScrapbookCards(ItemEditorViewModel editor)
    {
        // Cleared first, so a new page or a missing repository shows no cards.
        editor.Cards.Clear();
        if (_repo is null || editor.IsNew) return;
        foreach (ScrapbookCard card in _repo.GetCards(editor.ItemId))
        {
            ScrapbookCardViewModel vm = NewCardVm(card);
            editor.Cards.Add(vm);
        }
    }

    private ScrapbookCardViewModel NewCardVm(ScrapbookCard card)
    {
        // Only image cards with a stored path get an absolute file path, and only when a library
        // root is known.
        string? imageAbsPath = card.Kind == CardKind.Image && !string.IsNullOrWhiteSpace(card.FilePath)
                               && _libraryRoot is not null
            ? Path.Combine(_libraryRoot, card.FilePath.Replace('/', Path.DirectorySeparatorChar))
            : null;   // a text or link card has no file backing
        // PersistCard, DeleteScrapbookCard and OpenCardUrl are passed as callbacks, so the card
        // view model saves, deletes and opens links through this class.
        var vm = new ScrapbookCardViewModel(card, imageAbsPath, PersistCard, DeleteScrapbookCard, OpenCardUrl);
        // Text cards get their Markdown rendered up front, with the library root passed to the
        // renderer.
        if (vm.IsText)
            vm.RenderedMarkdown = MarkdownRenderer.Render(vm.Text, _libraryRoot);
        PopulateCardColourOptions(vm);
        return vm;
    }

    private void PopulateCardColourOptions(ScrapbookCardViewModel vm)
    {
        vm.ColourOptions.Clear();
        vm.ColourOptions.Add(new ColourChoiceViewModel(null, () => vm.ApplyColour(null)));
        foreach (string color in NodePalette)
        {
            vm.ColourOptions.Add(new ColourChoiceViewModel(color, () => vm.ApplyColour(color)));
        }
    }

    /// <summary>
    /// Does nothing when there is no dialog service.
    /// </summary>
    private void OpenCardUrl(string url) => _fileDialog?.OpenUrlExternally(url);

    /// <summary>
    /// A new scrapbook page is saved on the spot the first time a card is added to it
    /// — cards need an ItemId to save against.
    /// </summary>
    private int EnsurePagePersisted()
    {
        // Saves a new page, refreshes the item list and section tree, then replaces Editor with
        // one built from the saved item and reloads its cards. For a saved page it just returns
        // the existing id.
        if (Editor.IsNew)
        {
            if (string.IsNullOrWhiteSpace(Editor.Title)) Editor.Title = "Scrapbook Page";
            int id = PersistEditor();
            RepopulateItems();
            RefreshSectionItemNodes(Editor.SectionId);
            Item refreshed = Editor.ToItem();
            refreshed.Id = id;
            Editor = BuildEditor(refreshed);      // keeps IsNew=false from here on
            LoadScrapbookCards(Editor);
        }
        return Editor.ItemId;
    }

    private ScrapbookCardViewModel AddCard(CardKind kind, string? text, string? url, string? relImagePath)
    {
        int pageId = EnsurePagePersisted();
        // Each new card is offset by 24px per existing card, wrapping every 10 cards: 0 cards
        // gives (20, 20), 3 gives (92, 92), and 10 wraps back to (20, 20).
        int offset = (Editor.Cards.Count * 24) % 240;   // cascade slightly so new cards don't stack exactly
        var card = new ScrapbookCard
        {
            ItemId = pageId,
            Kind = kind,
            X = 20 + offset,
            Y = 20 + offset,
            Width = DefaultCardWidth,
            Height = DefaultCardHeight,
            ZOrder = NextZOrder(),
            Title = kind.ToString(),
            Text = text,
            Url = url,
            FilePath = relImagePath
        };
        // The commands that reach here are enabled only when CanEditPage finds a repository.
        card.Id = _repo!.AddCard(card);
        ScrapbookCardViewModel vm = NewCardVm(card);
        Editor.Cards.Add(vm);
        // The page's search text is rebuilt so the new card's text or URL is included.
        SyncPageContent();
        return vm;
    }

    /// <summary>
    /// One above the highest existing ZIndex, e.g. 0, 4 and 2 give 5; an empty page starts at 0.
    /// </summary>
    private int NextZOrder() => Editor.Cards.Count == 0 ? 0 : Editor.Cards.Max(c => c.ZIndex) + 1;

    [RelayCommand(CanExecute = nameof(CanEditPage))]
    private void AddTextCard()
    {
        ScrapbookCardViewModel vm = AddCard(CardKind.Text, text: "New note", url: null, relImagePath: null);
        // Opens the card in edit mode straight away.
        vm.IsEditing = true;   // open for editing straight away
        Status = "Text card added — type Markdown, then click ✓ to render.";
    }

    [RelayCommand(CanExecute = nameof(CanEditPage))]
    private async Task AddImageCard()
    {
        if (_fileDialog is null || _libraryRoot is null || Editor is null) return;

        IReadOnlyList<string> picks = await _fileDialog.PickImagesAsync();
        if (picks.Count == 0) return;

        try
        {
            // The page is saved first, because the folder assignment below is written with
            // UpdateItem against its ItemId.
            EnsurePagePersisted();

            // A scrapbook page gets its own folder on its first image card.
            string relDir = Editor.FilePath;
            // Same folder-reuse rule, keyed on PageStoreRoot.
            if (string.IsNullOrWhiteSpace(relDir) || !relDir.StartsWith(PageStoreRoot, StringComparison.OrdinalIgnoreCase))
            {
                relDir = $"{PageStoreRoot}/{Guid.NewGuid():N}";
                Editor.FilePath = relDir;
                Item withPath = Editor.ToItem();
                withPath.Id = Editor.ItemId;
                _repo!.UpdateItem(withPath);   // persist the folder assignment
            }

            string source = picks[0];
            string absDir = Path.Combine(_libraryRoot, relDir.Replace('/', Path.DirectorySeparatorChar));
            string relPath = string.Empty;
            await Task.Run(() =>
            {
                Directory.CreateDirectory(absDir);
                // The index prefix follows the same numbering as galleries: a folder holding 2
                // files names the copy 0002_<name>.
                int index = Directory.GetFiles(absDir).Length;
                string dest = $"{index:D4}_{Path.GetFileName(source)}";
                File.Copy(source, Path.Combine(absDir, dest));
                // relPath is assigned inside the background task and read after the await
                // completes.
                relPath = relDir + "/" + dest;       // library-relative, forward-slash form
            });
            // AddCard calls EnsurePagePersisted again, which now only returns the existing id.
            AddCard(CardKind.Image, text: null, url: null, relImagePath: relPath);
            Status = "Image card added — drag to move, drag the corner to resize.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("AddImageCard", ex);
            Status = $"Couldn't add that image: {ex.Message}";
        }
    }

    [RelayCommand(CanExecute = nameof(CanEditPage))]
    private void AddLinkCard()
    {
        ScrapbookCardViewModel vm = AddCard(CardKind.Link, text: "New link", url: "https://", relImagePath: null);
        vm.IsEditing = true;
        Status = "Link card added — set its title and URL, then click ✓.";
    }

    /// <summary>
    /// Page-editing commands need an open scrapbook page and a repository.
    /// </summary>
    private bool CanEditPage() => Editor is not null && Editor.IsScrapbookPage && _repo is not null;

    /// <summary>
    /// Called by a card's view model and by BringCardToFront: saves the card, re-renders text cards
    /// and rebuilds the page's search text.
    /// </summary>
    private void PersistCard(ScrapbookCardViewModel vm)
    {
        if (_repo is null || Editor is null) return;
        _repo.UpdateCard(vm.ToCard(Editor.ItemId));
        if (vm.IsText)
            vm.RenderedMarkdown = MarkdownRenderer.Render(vm.Text, _libraryRoot);
        SyncPageContent();
    }

    private void DeleteScrapbookCard(ScrapbookCardViewModel vm)
    {
        if (_repo is null || Editor is null) return;
        _repo.DeleteCard(vm.CardId);
        // An image card's stored file is removed along with its row.
        if (vm.IsImage) DeleteCardImageFile(vm.FilePath);
        Editor.Cards.Remove(vm);
        SyncPageContent();
        Status = "Card deleted.";
    }

    /// <summary>Removes a card's stored image file. Empty folders are left behind — harmless.</summary>
    private void DeleteCardImageFile(string? relativeFilePath)
    {
        // No path or no library root means there is nothing to delete.
        if (string.IsNullOrWhiteSpace(relativeFilePath) || _libraryRoot is null) return;
        string absPath = Path.GetFullPath(Path.Combine(_libraryRoot,
            relativeFilePath.Replace('/', Path.DirectorySeparatorChar)));
        string filesRoot = Path.GetFullPath(Path.Combine(_libraryRoot, "files"));
        // Only files resolving under the library's files folder are deleted; a path outside it, or
        // a missing file, is left alone.
        if (!absPath.StartsWith(filesRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(absPath)) return;
        try { File.Delete(absPath); } catch { /* best-effort cleanup */ }
    }

    /// <summary>Raises a card above its neighbours.</summary>
    public void BringCardToFront(ScrapbookCardViewModel vm)
    {
        if (Editor is null) return;
        // If the highest is 5 and the card is at 3, it moves to 6 and is saved; a card already at
        // the top is left untouched.
        int highest = Editor.Cards.Count == 0 ? 0 : Editor.Cards.Max(c => c.ZIndex);
        if (vm.ZIndex >= highest) return;
        vm.ZIndex = highest + 1;
        PersistCard(vm);
    }

    /// <summary>
    /// Keeps the page's searchable content in sync with its cards' text and URLs.
    /// Invoked from AddCard/PersistCard/DeleteScrapbookCard.
    /// </summary>
    private void SyncPageContent()
    {
        // New pages are skipped, as there is no saved row to update.
        if (_repo is null || Editor is null || Editor.IsNew) return;
        var fts = new List<string>();
        foreach (ScrapbookCardViewModel card in Editor.Cards)
        {
            if (!string.IsNullOrWhiteSpace(card.Text)) fts.Add(card.Text);
            if (!string.IsNullOrWhiteSpace(card.Url)) fts.Add(card.Url);
        }
        Editor.ContentText = fts.Count == 0 ? null : string.Join("\n\n", fts);
        Item updated = Editor.ToItem();
        updated.Id = Editor.ItemId;
        _repo.UpdateItem(updated);
    }

    /// <summary>
    /// Quietly persists the notes editor's height for a saved item, without a status message.
    /// </summary>
    public void PersistNotesHeight()
    {
        // Only saved items have a row to update, so new items are skipped.
        if (_repo is null || Editor is null || Editor.IsNew) return;
        _repo.UpdateItemNotesHeight(Editor.ItemId, Editor.NotesHeight);
    }

    [RelayCommand(CanExecute = nameof(CanAddNew))]
    private async Task NewFormFromTemplate()
    {
        if (_fileDialog is null || _repo is null || _libraryRoot is null) return;

        // A form can only be created inside the currently selected section.
        if (SelectedSectionId is not int sectionId) return;
        int? templateId = await _fileDialog.PickFormTemplateAsync(_repo, _libraryRoot);
        if (templateId is null) return;
        FormTemplate? template = _repo.GetTemplate(templateId.Value);
        // Returns when the template picker is cancelled or the chosen template can't be loaded.
        if (template is null) return;

        // Clears the list selection and PDF viewer so the editor shows the new form.
        SelectedItem = null;
        SelectedListItem = null;
        PdfViewer = null;
        SectionNodeViewModel? section = FindSectionById(sectionId);
        if (section is not null) section.IsExpanded = true;

        ItemEditorViewModel editor = ItemEditorViewModel.ForNew(sectionId, ItemType.Note);
        // The new editor becomes a Form that takes its template id, title and page colour from the
        // template.
        editor.Type = ItemType.Form;
        editor.FormTemplateId = templateId;
        editor.Title = template.Name;
        editor.PageColor = template.PageColor;
        Editor = editor;
        // Saved at once so the form's fields have an ItemId.
        EnsureFormPersisted();
        Status = "Form created from template — fill it in and Save.";
    }

    /// <summary>
    /// A new form is saved on the spot so its fields have an ItemId to attach to.
    /// </summary>
    private int EnsureFormPersisted()
    {
        // Mirrors EnsurePagePersisted but defaults the title to "Form" and reloads form fields
        // instead of cards.
        if (Editor.IsNew)
        {
            if (string.IsNullOrWhiteSpace(Editor.Title)) Editor.Title = "Form";
            int id = PersistEditor();
            RepopulateItems();
            RefreshSectionItemNodes(Editor.SectionId);
            Item refreshed = Editor.ToItem();
            refreshed.Id = id;
            Editor = BuildEditor(refreshed);
            LoadFormFields(Editor);
        }
        return Editor.ItemId;
    }
}
