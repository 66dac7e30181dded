using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Data;
using Scrapbook.Domain;
using Scrapbook.App.Services;
using Scrapbook.Pdf;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// When the editor was opened from a search-results list, scroll to the first read-only child whose
    /// text matches a positive search term. Cards/fields are virtualized, so we search the data and
    /// bring the match into view rather than scanning visuals.
    /// </summary>
    private void TryDeepLinkSearchHit(ItemEditorViewModel editor)
    {
        // Deep linking applies only to editors opened from a result list and only when the query
        // had at least one positive term.
        if (!_openFromResult || _searchTerms.Count == 0) return;

        if (editor.IsScrapbookPage)
        {
            // The first card in collection order whose title, text or URL contains a term wins;
            // later matches are not shown.
            var card = editor.Cards.FirstOrDefault(c => TermMatches(c.Title) || TermMatches(c.Text) || TermMatches(c.Url));
            if (card is not null)
            {
                card.FlashHit();
                ScrollChildIntoView?.Invoke(false, card.X, card.Y);
            }
        }
        else if (editor.IsForm)
        {
            var field = FindMatchingField(editor.FormFields);
            if (field is not null)
            {
                field.FlashHit();
                ScrollChildIntoView?.Invoke(true, field.X, field.Y);
            }
        }
    }

    private FormFieldViewModel? FindMatchingField(IEnumerable<FormFieldViewModel> fields)
    {
        foreach (var f in fields)
        {
            if (TermMatches(f.Value) || TermMatches(f.Label) || TermMatches(f.StaticText)) return f;
            if (f.IsRepeatable)
                foreach (var row in f.Rows)
                    if (FindMatchingField(row.Fields) is not null) return f;
        }
        return null;
    }

    private bool TermMatches(string? text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Terms are already lowercased by ParsePositiveTerms, so lowercasing the text here makes
        // the match case-insensitive; null or empty text never matches.
        var hay = text.ToLowerInvariant();
        foreach (var term in _searchTerms)
            if (hay.Contains(term)) return true;
        return false;
    }

    private static List<string> ParsePositiveTerms(string query)
        => SearchQuery.Parse(query).PositiveTerms
            .Select(t => t.Text.ToLowerInvariant())
            .Where(t => t.Length > 0)
            .ToList();

    [RelayCommand]
    private void Search()
    {
        if (_repo is null) return;
        if (string.IsNullOrWhiteSpace(SearchText))
        {
            Status = "Type something to search for.";
            return;
        }
        // Clearing the section and open-set state makes this a plain search view, so set-only
        // commands such as RemoveFromOpenSet stop acting on a set that is no longer shown.
        SelectedSectionId = null;            // a real search, not a section or a tag
        _openSetId = null;
        IsViewingSet = false;
        BrowseTitle = $"Search: “{SearchText.Trim()}”";
        ShowItems(() => _repo.Search(SearchText), $"Search \"{SearchText.Trim()}\" — {{0}} result(s)");
        // Terms are taken from the same text that was just searched and lowercased, so deep links
        // on opening a result highlight what this search matched.
        _searchTerms = ParsePositiveTerms(SearchText);   // for result-set deep links
    }

    [RelayCommand]
    private void ClearSearch()
    {
        SearchText = string.Empty;           // binding updates the box
        Editor = null;
        ClearBrowse();
        Status = "Cleared.";
    }

    // ----- Saved searches -----

    public bool HasResults => Items.Count > 0;

    private void RefreshSaved()
    {
        SavedSearches.Clear();
        SavedSets.Clear();
        if (_repo is null) return;
        foreach (var s in _repo.GetSavedSearches()) SavedSearches.Add(s);
        foreach (var s in _repo.GetSavedSets()) SavedSets.Add(s);
    }

    [RelayCommand]
    private async Task SaveCurrentSearch()
    {
        if (_repo is null || _fileDialog is null) return;
        var query = SearchText?.Trim() ?? string.Empty;
        if (query.Length == 0)
        {
            Status = "Type a search first, then save it.";
            return;
        }
        var name = await _fileDialog.PromptForTextAsync("Save search", "Name this search:", query);
        // Null means the prompt was cancelled; any other string, including an empty one, is saved
        // as given.
        if (name is null) return;   // cancelled

        _repo.AddSavedSearch(name, query);
        RefreshSaved();
        Status = $"Saved search “{name}”.";
    }

    [RelayCommand]
    private void RunSavedSearch(SavedSearch? search)
    {
        if (search is null || _repo is null) return;
        // Setting SearchText only fills the box; the query actually run is the saved one, not
        // whatever the box held before.
        SearchText = search.Query;                       // shows it in the box; binding re-fires harmlessly
        SelectedSectionId = null;                        // a real search target, not a section or a tag
        _openSetId = null;
        IsViewingSet = false;
        BrowseTitle = $"Search: {search.Name}";
        ShowItems(() => _repo.Search(search.Query), $"{search.Name} — {{0}} result(s)");
        _searchTerms = ParsePositiveTerms(search.Query);
    }

    [RelayCommand]
    private async Task RenameSavedSearch(SavedSearch? search)
    {
        if (search is null || _repo is null || _fileDialog is null) return;
        var name = await _fileDialog.PromptForTextAsync("Rename search", "New name:", search.Name);
        if (name is null) return;
        _repo.RenameSavedSearch(search.Id, name);
        RefreshSaved();
    }

    [RelayCommand]
    private async Task DeleteSavedSearch(SavedSearch? search)
    {
        if (search is null || _repo is null || _fileDialog is null) return;
        if (!await _fileDialog.ConfirmAsync("Delete search", $"Delete the saved search “{search.Name}”? The items it finds are not affected.", "Delete"))
            return;
        _repo.DeleteSavedSearch(search.Id);
        RefreshSaved();
        Status = "Saved search deleted.";
    }

    [RelayCommand]
    private void MoveSavedSearchUp(SavedSearch? s) => MoveSaved(SavedSearches, s, -1, x => x.Id, ids => _repo!.ReorderSavedSearches(ids));

    [RelayCommand]
    private void MoveSavedSearchDown(SavedSearch? s) => MoveSaved(SavedSearches, s, +1, x => x.Id, ids => _repo!.ReorderSavedSearches(ids));

    // ----- Saved sets (named lists of linked items — like an iPhoto album) -----

    /// <summary>Save the items currently in the results list as a named, reusable set.</summary>
    [RelayCommand]
    private async Task SaveResultsAsSet()
    {
        if (_repo is null || _fileDialog is null) return;
        if (Items.Count == 0)
        {
            Status = "Run a search or open a tag first, then save the results.";
            return;
        }
        // The set captures the ids of the items listed right now, in list order, not the query, so
        // later library changes don't alter it.
        var ids = Items.Select(i => i.Id).ToList();
        var name = await _fileDialog.PromptForTextAsync("Save search results", $"Name these results ({ids.Count} item(s)):", null);
        if (name is null) return;   // cancelled
        var note = SearchText?.Trim();
        // The current search text, if any, is stored with the set as a note; whitespace-only text
        // becomes null rather than an empty note.
        _repo.AddSavedSet(name, string.IsNullOrEmpty(note) ? null : note, ids);
        RefreshSaved();
        Status = $"Saved “{name}” ({ids.Count} items).";
    }

    [RelayCommand]
    private void OpenSavedSet(SavedSet? set)
    {
        if (set is null || _repo is null) return;
        SelectedSectionId = null;        // a real set target, not a section or a tag
        _openSetId = set.Id;
        IsViewingSet = true;
        BrowseTitle = $"Results: {set.Name}";
        ShowItems(() => _repo.GetSetItems(set.Id), $"{set.Name} — {{0}} item(s)");
    }

    [RelayCommand]
    private async Task RenameSavedSet(SavedSet? set)
    {
        if (set is null || _repo is null || _fileDialog is null) return;
        var name = await _fileDialog.PromptForTextAsync("Rename saved results", "New name:", set.Name);
        if (name is null) return;
        _repo.RenameSavedSet(set.Id, name);
        // The browse title is updated only when the renamed set is the one on screen.
        if (_openSetId == set.Id) BrowseTitle = $"Results: {name}";
        RefreshSaved();
    }

    [RelayCommand]
    private async Task DeleteSavedSet(SavedSet? set)
    {
        if (set is null || _repo is null || _fileDialog is null) return;
        if (!await _fileDialog.ConfirmAsync("Delete saved results", $"Delete the saved results “{set.Name}”? The items themselves are not affected — only this saved list is removed.", "Delete"))
            return;
        // Whether the set is open is read before deleting it, so the view can be cleared once its
        // set no longer exists.
        var wasOpen = _openSetId == set.Id;
        _repo.DeleteSavedSet(set.Id);
        if (wasOpen) ClearBrowse();
        RefreshSaved();
        Status = "Saved results deleted.";
    }

    [RelayCommand]
    private void MoveSavedSetUp(SavedSet? s) => MoveSaved(SavedSets, s, -1, x => x.Id, ids => _repo!.ReorderSavedSets(ids));

    [RelayCommand]
    private void MoveSavedSetDown(SavedSet? s) => MoveSaved(SavedSets, s, +1, x => x.Id, ids => _repo!.ReorderSavedSets(ids));

    /// <summary>Add the highlighted result-list item to a saved set (the set list's ＋ buttons and context menu).</summary>
    [RelayCommand]
    private void AddItemToSet(SavedSet? set)
    {
        if (set is null || _repo is null) return;
        var item = SelectedListItem;
        if (item is null) { Status = "Select a result first, then add it to saved results."; return; }
        _repo.AddItemsToSet(set.Id, new[] { item.Id });
        RefreshSaved();
        // An open view of the same set is reloaded so the added item appears; other views are left
        // alone.
        if (_openSetId == set.Id) RepopulateItems();   // keep an open set view current
        Status = $"Added “{item.Title}” to “{set.Name}”.";
    }

    /// <summary>Take the highlighted item out of the set currently being viewed (and refresh that view).</summary>
    [RelayCommand]
    private void RemoveFromOpenSet(Item? item)
    {
        if (item is null || _repo is null || _openSetId is null) return;
        _repo.RemoveItemFromSet(_openSetId.Value, item.Id);
        RepopulateItems();
        RefreshSaved();
        Status = "Removed from saved results.";
    }

    /// <summary>Move an item earlier (-1) or later (+1) in its list and persist the new order.</summary>
    private void MoveSaved<T>(ObservableCollection<T> list, T? item, int delta,
        Func<T, int> idOf, Action<IReadOnlyList<int>> persist) where T : class
    {
        // MoveSaved moves one entry by delta and then persists the complete id order, not only the
        // two swapped positions.
        if (item is null || _repo is null) return;
        var i = list.IndexOf(item);
        var j = i + delta;
        // An item not in the list gives i = -1, and moving the first item up or the last item down
        // puts j out of range; each of these is a silent no-op.
        if (i < 0 || j < 0 || j >= list.Count) return;
        list.Move(i, j);
        // The ids are sent in the list's new order, e.g. moving 4 up from [7, 4, 2] sends [4, 7, 2].
        persist(list.Select(idOf).ToList());
    }

    [RelayCommand(CanExecute = nameof(CanAddNew))]
    private void NewItem()
    {
        // The pattern also binds secId, which is non-null here because CanAddNew requires
        // SelectedSectionId.HasValue.
        if (SelectedSectionId is not int secId) return;   // CanAddNew guards this
        SelectedItem = null;
        SelectedListItem = null;
        PdfViewer = null;
        var node = FindSectionById(secId);                // expand the target so the new item it's filed under is visible in the tree
        if (node is not null) node.IsExpanded = true;
        Editor = ItemEditorViewModel.ForNew(sectionId: secId, type: ActiveCollectionDefaultType());
        Status = "New item — fill in the details and Save.";
    }

    /// <summary>
    /// <c>New item</c> only makes sense with a real section selected (filed into it). Otherwise no
    /// single section is implied — disable it.
    /// </summary>
    private bool CanAddNew() => IsSectionSelected && SelectedSectionId.HasValue;

    [RelayCommand]
    private async Task OpenTemplateGallery()
    {
        if (_fileDialog is null || _repo is null || _libraryRoot is null) return;
        await _fileDialog.ManageFormTemplatesAsync(_repo, _libraryRoot);
    }

    /// <summary>
    /// Commit the editor to the database, then drop back to no-selection (the "open editor" becomes
    /// "empty pane"). The item's changes are persisted before we return to the corpus list so the
    /// reopen shows what was just saved.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanSave))]
    private void SaveItem()
    {
        if (_repo is null || Editor is null) return;
        if (string.IsNullOrWhiteSpace(Editor.Title))
        {
            Status = "A title is required.";
            return;
        }
        var wasNew = Editor.IsNew;
        // The section is read before Editor is set to null below, since the refresh and expand
        // steps need it afterwards.
        var inSectionId = Editor.SectionId;     // persisted section; remembered for the post-save refresh
        PersistEditor();
        Editor = null;
        SelectedItem = null;
        SelectedListItem = null;
        PdfViewer = null;
        // Refresh the list so it shows the saved data rather than the stale in-memory objects.
        RepopulateItems();
        RefreshSectionItemNodes(inSectionId);    // refresh the item nodes under its parent section
        var node = FindSectionById(inSectionId); // expand the parent so the saved/created item is visible
        if (node is not null) node.IsExpanded = true;
        Status = wasNew ? "Item added." : "Item saved.";
    }

    private bool CanSave() => Editor is not null && Editor.HasTitle;

    /// <summary>
    /// Writes the editor back to the database (without clearing the UI). Where the editor asks for it,
    /// notes are merged into the searchable text as part of the same write. Returns the saved item id.
    /// </summary>
    private int PersistEditor()
    {
        static int Update(IScrapbookRepository r, Item i)
        {
            r.UpdateItem(i);
            return i.Id;
        }
        // Notes are merged into ContentText before ToItem, so the merged text is what gets
        // written.
        if (Editor!.MergesNotesIntoContent)
            Editor.ContentText = SearchableContent.Compose(Editor.ContentText, Editor.Notes);
        var item = Editor.ToItem();
        // New items get their id from AddItem; existing ones keep the editor's id through
        // UpdateItem.
        var id = Editor.IsNew ? _repo!.AddItem(item) : Update(_repo!, item);
        // Tags are written after the item exists, so a new item's tags use the id AddItem just
        // returned.
        _repo!.SetItemTags(id, Editor.ParseTags());
        return id;
    }

    /// <summary>
    /// Import a PDF into the library once, up front: copy it under <c>files/pdf/&lt;new id&gt;/</c>,
    /// store the relative path, and extract its searchable text into the item's content. After this the
    /// item behaves exactly like one linked to an existing file (in-place open, etc.). Stores a path
    /// that is <em>relative</em> to the library root.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAttachPdf))]
    private async Task AttachPdf()
    {
        if (_repo is null || _pdf is null || _fileDialog is null || _libraryRoot is null || Editor is null) return;
        var source = await _fileDialog.PickPdfAsync();
        if (source is null) return;                                   // user cancelled
        try
        {
            Status = "Importing PDF…";
            // A fresh GUID folder per import lets two PDFs with the same file name coexist, and
            // overwrite: true can only hit a file inside this new folder.
            var relDir = Path.Combine("files", "pdf", Guid.NewGuid().ToString("N"));       // unique, relative
            var relPath = Path.Combine(relDir, Path.GetFileName(source));
            var absPath = Path.Combine(_libraryRoot, relPath);
            // The root is copied to a local so the background lambda reads a fixed value rather
            // than the field.
            var libraryRoot = _libraryRoot;
            // File copy + text extraction are synchronous and can take a few seconds on a large book.
            // Run them off the UI thread so the window stays responsive, and if they still fail, say so
            // instead of silently leaving the pre-import state.
            var doc = await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.Combine(libraryRoot, relDir));
                File.Copy(source, absPath, overwrite: true);
                return _pdf.Extract(absPath);
            });

            Editor.Type = ItemType.Pdf;
            // The stored path uses forward slashes; every reader converts them back with
            // Path.DirectorySeparatorChar before combining with the root.
            Editor.FilePath = relPath.Replace('\\', '/');      // stored portably (forward slashes)
            // The original location is kept so RefreshPdf can re-import from it later.
            Editor.OriginalPath = source;
            Editor.ContentText = doc.FullText;
            if (string.IsNullOrWhiteSpace(Editor.Title))
                Editor.Title = Path.GetFileNameWithoutExtension(source);

            // An attached PDF is saved at once, unlike documents and clippings, which wait for an
            // explicit Save.
            var savedId = PersistEditor();
            RepopulateItems();              // refresh the list so the new corpus item shows up
            RefreshSectionItemNodes(Editor.SectionId);   // refresh its parent section's items
            // Stay on this item: rebind the editor to the now-persisted PDF item so the viewer is open
            // in the same place (reloaded like a normal open) instead of dropping back to no-selection.
            var savedItem = Editor.ToItem();
            // ToItem on a new editor carries no database id, so the id returned by PersistEditor
            // is set before the editor is rebuilt.
            savedItem.Id = savedId;
            Editor = BuildEditor(savedItem);
            OpenPdfViewer(savedId, savedItem.Title, absPath, doc);
            Status = $"PDF attached — {doc.Pages.Count} page(s).";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("AttachPdf", ex);
            // On failure the viewer is closed so it can't show a half-imported file.
            PdfViewer = null;
            Status = $"Couldn't attach that PDF: {ex.Message}";
        }
    }

    private bool CanAttachPdf() => Editor is not null && _pdf is not null && _fileDialog is not null && _libraryRoot is not null;

    /// <summary>
    /// Re-import the PDF this item is attached to, from the <em>original</em> file it was first imported
    /// from: overwrite the stored copy and refresh the searchable text + page layout, leaving every
    /// annotation untouched.
    ///
    /// Use it when the source has been updated — e.g. a book that's OCR'd-up once it's finished being
    /// scanned. The catch: if the new file has different page contents, the annotations' stored PDF
    /// coordinates may no longer line up with what they mark, so this asks first and mentions any count.
    /// Only the PDF is touched — notes, tags and the item itself are kept.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanRefreshPdf))]
    private async Task RefreshPdf()
    {
        if (_repo is null || _pdf is null || _fileDialog is null || _libraryRoot is null
            || Editor is null || Editor.IsNew || string.IsNullOrWhiteSpace(Editor.FilePath))
            return;

        var original = Editor.OriginalPath;
        if (string.IsNullOrWhiteSpace(original))
        {
            Status = "Can't refresh: this PDF has no recorded original location.";
            return;
        }
        if (!File.Exists(original))
        {
            Status = $"Can't refresh: the original file is no longer available at {original}";
            return;
        }

        // Annotations are counted only to word the warning; with none, the refresh goes ahead
        // without asking.
        var annotationCount = _repo.GetAnnotations(Editor.ItemId).Count;
        if (annotationCount > 0)
        {
            var proceed = await _fileDialog.ConfirmAsync("Refresh PDF",
                $"Re-importing “{Path.GetFileName(original)}” will replace the stored copy and its " +
                $"extracted text.\n\nThis item has {annotationCount} annotation(s) — highlights, notes and " +
                "drawings. If the file's pages or text have changed, they may no longer line up with the " +
                "content.\n\nRefresh anyway?",
                "Refresh");
            if (!proceed) { Status = "Refresh cancelled."; return; }
        }

        try
        {
            Status = "Refreshing PDF…";
            var absPath = Path.Combine(_libraryRoot, Editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
            // Overwrite in place, at the same relative path, so the file comes back to the location the
            // item refers to. Off the UI thread for the same reason as the import — copying plus text
            // extraction is synchronous and can take seconds.
            var doc = await Task.Run(() =>
            {
                // The copy replaces the stored file at its existing relative path, so the item's
                // FilePath and its annotations stay attached to the same item.
                File.Copy(original, absPath, overwrite: true);
                return _pdf.Extract(absPath);
            });

            // Only the content text is replaced; notes, tags and title come from the current
            // editor as they are.
            Editor.ContentText = doc.FullText;
            PersistEditor();
            RepopulateItems();              // the search index changes with the extracted text
            RefreshSectionItemNodes(Editor.SectionId);

            // Stay on it: rebind to the persisted item and reopen the viewer over the same path.
            var savedItem = Editor.ToItem();
            // The id is taken from the editor because this item is already persisted.
            savedItem.Id = Editor.ItemId;
            Editor = BuildEditor(savedItem);
            OpenPdfViewer(savedItem.Id, savedItem.Title, absPath, doc);
            Status = $"PDF refreshed — {doc.Pages.Count} page(s).";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("RefreshPdf", ex);
            Status = $"Couldn't refresh: {ex.Message}";
        }
    }

    private bool CanRefreshPdf() =>
        Editor is not null && !Editor.IsNew && _pdf is not null && _fileDialog is not null && _libraryRoot is not null;

    /// <summary>
    /// Chooses a non-PDF document, renders its readable body into the app as a separate rich-text
    /// version, and keeps the original file for open-in-place. The body is stored as plain text for
    /// search; the rendered controls live only in the editor.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanAttachDocument))]
    private async Task AttachDocument()
    {
        if (_repo is null || _fileDialog is null || _libraryRoot is null || Editor is null) return;
        var source = await _fileDialog.PickDocumentAsync();
        if (source is null) return;
        try
        {
            Status = "Importing document…";
            var relDir = Path.Combine("files", "article", Guid.NewGuid().ToString("N"));
            var relPath = Path.Combine(relDir, Path.GetFileName(source));
            var absPath = Path.Combine(_libraryRoot, relPath);
            var libraryRoot = _libraryRoot;
            // Copying and converting are synchronous, so they run off the UI thread as the PDF
            // import does.
            var html = await Task.Run(() =>
            {
                Directory.CreateDirectory(Path.Combine(libraryRoot, relDir));
                File.Copy(source, absPath, overwrite: true);
                return DocumentConverter.ToHtml(absPath);
            });
            Editor.Type = ItemType.Article;
            Editor.FilePath = relPath.Replace('\\', '/');
            Editor.OriginalPath = source;
            // Plain text of the converted HTML is what gets searched; the rendered view is kept
            // only in the editor.
            Editor.ContentText = HtmlRenderer.ToPlainText(html);
            Editor.FileSizeText = DescribeFileSize(Editor.FilePath);
            if (string.IsNullOrWhiteSpace(Editor.Title))
                Editor.Title = Path.GetFileNameWithoutExtension(source);
            Editor.ArticleView = HtmlRenderer.Render(html);
            // Nothing is persisted here; the copied file stays in its folder even if the item is
            // never saved.
            Status = "Document imported — Save to keep this item.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("AttachDocument", ex);
            Status = $"Couldn't import that document: {ex.Message}";
        }
    }

    private bool CanAttachDocument() => Editor is not null && _fileDialog is not null && _libraryRoot is not null;

    [RelayCommand]
    private void OpenArticleExternally()
    {
        if (_fileDialog is null || _libraryRoot is null || Editor is null ||
            string.IsNullOrWhiteSpace(Editor.FilePath)) return;
        var abs = Path.Combine(_libraryRoot, Editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        _fileDialog.OpenExternally(abs);
    }

    private async Task LoadArticleViewAsync(ItemEditorViewModel editor)
    {
        try
        {
            var view = await BuildArticleControlAsync(editor);
            // The view is applied only if the same editor is still open, so a slow load doesn't
            // replace a newer item's view.
            if (view is not null && Editor == editor) editor.ArticleView = view;
        }
        catch (Exception ex)
        {
            CrashLogger.Write("LoadArticleView", ex);
            editor.ArticleView = ArticleMessage($"Couldn't display this document: {ex.Message}");
        }
    }

    private async Task<Control?> BuildArticleControlAsync(ItemEditorViewModel editor)
    {
        if (string.IsNullOrWhiteSpace(editor.FilePath) || _libraryRoot is null)
            return string.IsNullOrWhiteSpace(editor.ContentText) ? null : MarkdownRenderer.Render(editor.ContentText, _libraryRoot);
        var abs = Path.Combine(_libraryRoot, editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        // A missing stored file shows a message in the pane instead of throwing.
        if (!File.Exists(abs)) return ArticleMessage($"The document is no longer available at {editor.FilePath}.");
        var html = await Task.Run(() => DocumentConverter.ToHtml(abs));
        return HtmlRenderer.Render(html);
    }

    private static TextBlock ArticleMessage(string text) =>
        new TextBlock { Text = text, Opacity = 0.7, TextWrapping = TextWrapping.Wrap };

    /// <summary>
    /// Reads the system clipboard and stores what's on it as an attached file: text is saved as a
    /// UTF-8 <c>.txt</c>, HTML and RTF as themselves, an image as a <c>.png</c> — the faithful kinds
    /// get reloaded through the existing document path, text simply by reading the file. Nothing is
    /// converted up front beyond what that path already does, so the original survives byte-for-byte;
    /// the file sits alongside the title/notes and gets saved like every other attachment type.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanPasteClipping))]
    private async Task PasteClipping()
    {
        if (_repo is null || _fileDialog is null || _libraryRoot is null || Editor is null) return;
        try
        {
            Status = "Reading clipboard…";
            var content = await _fileDialog.ReadClipboardAsync();
            if (content is null)
            {
                Status = "The clipboard is empty, or holds nothing that can be shown here.";
                return;
            }

            var relDir = Path.Combine("files", "clipping", Guid.NewGuid().ToString("N"));
            var libraryRoot = _libraryRoot;
            // The target folder is created before the background write, so WriteClippingFile can
            // assume it exists.
            Directory.CreateDirectory(Path.Combine(libraryRoot, relDir));
            var (relPath, html) = await Task.Run(() => WriteClippingFile(content, relDir, libraryRoot));

            Editor.Type = ItemType.Clipping;
            Editor.FilePath = relPath.Replace('\\', '/');
            // Pasted content has no source file, so there is nothing to refresh or open in place.
            Editor.OriginalPath = null;                  // nothing to open-in-place back to
            // Text clippings keep the clipboard text directly; the other kinds take their
            // searchable text from the HTML produced while writing the file.
            Editor.ContentText = content.Kind == ClipboardContentKind.Text
                ? content.Text
                : HtmlRenderer.ToPlainText(html);        // raw html/rtf/image controls isn't searchable, so keep their text
            Editor.FileSizeText = DescribeFileSize(Editor.FilePath);
            if (string.IsNullOrWhiteSpace(Editor.Title))
                Editor.Title = DefaultClippingTitle(content.Kind);
            Editor.ClippingView = BuildClippingView(content.Kind, Path.Combine(libraryRoot, relPath), html, content.Text);
            Status = "Pasted from clipboard — Save to keep this item.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("PasteClipping", ex);
            Status = $"Couldn't paste from the clipboard: {ex.Message}";
        }
    }

    private bool CanPasteClipping() => Editor is not null && _fileDialog is not null && _libraryRoot is not null;

    /// <returns>The relative path of the saved file, plus — for markup kinds — the HTML the view renders from it.</returns>
    private static (string RelativePath, string? Html) WriteClippingFile(ClipboardContent content, string relDir, string libraryRoot)
    {
        switch (content.Kind)
        {
            case ClipboardContentKind.Rtf:
            {
                var rel = Path.Combine(relDir, "content.rtf");
                File.WriteAllText(Path.Combine(libraryRoot, rel), content.Text);
                // RTF is written as received and then converted from the written file, so the view
                // comes from the same bytes that are stored.
                return (rel, DocumentConverter.ToHtml(Path.Combine(libraryRoot, rel)));
            }
            case ClipboardContentKind.Html:
            {
                var rel = Path.Combine(relDir, "content.html");
                File.WriteAllText(Path.Combine(libraryRoot, rel), content.Text);
                // HTML needs no conversion, so the clipboard markup itself is returned for
                // rendering.
                return (rel, content.Text);
            }
            case ClipboardContentKind.Image:
            {
                var rel = Path.Combine(relDir, "content.png");
                // The Image kind is expected to carry ImageBytes; the null-forgiving operator
                // skips any check.
                File.WriteAllBytes(Path.Combine(libraryRoot, rel), content.ImageBytes!);
                return (rel, null);
            }
            default:
            {
                var rel = Path.Combine(relDir, "content.txt");
                File.WriteAllText(Path.Combine(libraryRoot, rel), content.Text);
                return (rel, null);
            }
        }
    }

    private static string DefaultClippingTitle(ClipboardContentKind kind) => kind switch
    {
        ClipboardContentKind.Rtf or ClipboardContentKind.Html => "Clipped text",
        ClipboardContentKind.Image => "Clipped image",
        _ => "Clipping",
    };

    private static Control BuildClippingView(ClipboardContentKind kind, string absPath, string? html, string? text) => kind switch
    {
        ClipboardContentKind.Rtf or ClipboardContentKind.Html => HtmlRenderer.Render(html!),
        ClipboardContentKind.Image => BuildClippingImage(absPath),
        _ => BuildClippingText(text ?? string.Empty),
    };

    private async Task<Control?> BuildClippingControlAsync(ItemEditorViewModel editor)
    {
        // Clippings with no stored file show no view at all.
        if (string.IsNullOrWhiteSpace(editor.FilePath) || _libraryRoot is null) return null;
        var abs = Path.Combine(_libraryRoot, editor.FilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(abs)) return ArticleMessage($"The clipping is no longer available at {editor.FilePath}.");
        // The file's extension chooses the renderer, covering the names WriteClippingFile uses
        // plus other common image types; any other extension is read as plain text.
        switch (Path.GetExtension(abs).ToLowerInvariant())
        {
            case ".rtf":
            {
                var html = await Task.Run(() => DocumentConverter.ToHtml(abs));
                return HtmlRenderer.Render(html);
            }
            case ".htm" or ".html":
            {
                var html = await Task.Run(() => File.ReadAllText(abs));
                return HtmlRenderer.Render(html);
            }
            case ".png" or ".jpg" or ".gif" or ".bmp" or ".jpeg" or ".webp":
                return BuildClippingImage(abs);
            default:
                return BuildClippingText(await Task.Run(() => File.ReadAllText(abs)));
        }
    }
}
