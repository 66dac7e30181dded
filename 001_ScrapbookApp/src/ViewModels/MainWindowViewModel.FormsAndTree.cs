using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Domain;
using Scrapbook.Pdf;

namespace Scrapbook.App.ViewModels;

/// <summary>
/// Main application shell — the notebook/section tree, the item list, and the
/// item editor. Talks to the data layer through the <see cref="IScrapbookRepository"/>
/// interface.
/// </summary>
public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Fill <paramref name="editor"/>'s Evidence Form fields from the active template
    /// and the form's stored values. Safe to call when there's no repository, no
    /// template, or nothing to build.
    /// </summary>
    private void LoadFormFields(ItemEditorViewModel editor)
    {
        editor.FormFields.Clear();
        // New items have no ItemId to load values for, so only the clear runs; the form stays
        // empty until the item is saved.
        if (_repo is null || editor.IsNew || editor.FormTemplateId is not { } templateId)
            return;

        editor.FormTemplateName = _repo.GetTemplate(templateId)?.Name;

        var elements = _repo.GetTemplateElements(templateId);
        // Values are keyed by element and row so a repeatable child can hold a separate value in
        // each row. Top-level fields always use row 0. A later duplicate key overwrites the
        // earlier one.
        var values = new Dictionary<(int ElementId, int RowIndex), FormValue>();
        foreach (var v in _repo.GetFormValues(editor.ItemId))
            values[(v.ElementId, v.RowIndex)] = v;

        var childrenByParent = elements
            .Where(e => e.ParentElementId is not null)
            .GroupBy(e => e.ParentElementId!.Value)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<FormTemplateElement>)g.ToList());

        // Only top-level elements are placed directly; children are reached through their
        // repeatable parent. ThenBy(Id) gives a fixed order when two elements share a ZOrder.
        foreach (var element in elements.Where(e => e.ParentElementId is null).OrderBy(e => e.ZOrder).ThenBy(e => e.Id))
        {
            if (element.Kind == FieldKind.RepeatableList)
            {
                var children = childrenByParent.TryGetValue(element.Id, out var c) ? c : Array.Empty<FormTemplateElement>();
                var repeatable = BuildFormField(element, 0, null, children);

                // Rows that actually have values; always show at least an empty first row.
                var rowIndices = DistinctRowIndices(values, children);
                // A repeatable with no stored values still shows one empty row at index 0.
                if (rowIndices.Count == 0) rowIndices.Add(0);

                foreach (var rowIndex in rowIndices)
                    repeatable.Rows.Add(BuildRow(repeatable, children, rowIndex, values));

                editor.FormFields.Add(repeatable);
            }
            else
            {
                values.TryGetValue((element.Id, 0), out var value);
                editor.FormFields.Add(BuildFormField(element, 0, value, null));
            }
        }
    }

    private static List<int> DistinctRowIndices(
        Dictionary<(int ElementId, int RowIndex), FormValue> values,
        IReadOnlyList<FormTemplateElement> children)
    {
        var childIds = new HashSet<int>(children.Select(c => c.Id));
        // Row indices can have gaps after a row is deleted, for example 0, 2, 5. Rows keep those
        // indices so each value stays with its own row.
        return values.Keys
            .Where(k => childIds.Contains(k.ElementId))
            .Select(k => k.RowIndex)
            .Distinct()
            .OrderBy(i => i)
            .ToList();
    }

    private FormRowViewModel BuildRow(
        FormFieldViewModel repeatable,
        IReadOnlyList<FormTemplateElement> children,
        int rowIndex,
        Dictionary<(int ElementId, int RowIndex), FormValue> values)
    {
        var row = new FormRowViewModel(rowIndex, r => RemoveFormRow(repeatable, r));
        foreach (var child in children)
        {
            values.TryGetValue((child.Id, rowIndex), out var value);
            row.Fields.Add(BuildFormField(child, rowIndex, value, null));
        }
        return row;
    }

    private FormFieldViewModel BuildFormField(
        FormTemplateElement element, int rowIndex, FormValue? value, IReadOnlyList<FormTemplateElement>? children)
    {
        var field = new FormFieldViewModel(
            element, rowIndex, value, children,
            PersistFormValue,
            f => PickFormUpload(f),
            OpenCardUrl,
            AddFormRow);

        if (field.IsStaticText)
        {
            field.RenderedMarkdown = MarkdownRenderer.Render(element.Text ?? string.Empty, _libraryRoot);
        }

        if (field.IsStaticImage)
        {
            field.StaticImage = DecodeImage(element.FilePath);
        }

        if (field.IsImageUpload && field.HasUpload)
        {
            field.UploadImage = DecodeImage(field.UploadPath);
        }

        return field;
    }

    /// <summary>Decodes a form image (a static image, or an image upload) at its library path, or null.</summary>
    private Bitmap? DecodeImage(string? relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath) || _libraryRoot is null)
            return null;
        var path = Path.Combine(_libraryRoot, relativePath.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            using var stream = File.OpenRead(path);
            // Decoding to width 1000 caps memory for large photos. A missing or undecodable file
            // yields null instead of an exception.
            return Bitmap.DecodeToWidth(stream, 1000, BitmapInterpolationMode.HighQuality);
        }
        catch
        {
            return null;
        }
    }

    private void PersistFormValue(FormFieldViewModel field)
    {
        // New items have no ItemId yet, so edits are not persisted until the item has been saved.
        if (_repo is null || Editor is null || Editor.IsNew) return;
        _repo.UpsertFormValue(field.ToValue(Editor.ItemId));
        SyncFormContent();
    }

    private void AddFormRow(FormFieldViewModel repeatable)
    {
        if (Editor is null) return;
        // The next index is the highest existing one plus one, not the row count. With rows 0 and
        // 2 this gives 3, so it never reuses index 2 and picks up its stored values.
        var nextIndex = repeatable.Rows.Count == 0 ? 0 : repeatable.Rows.Max(r => r.RowIndex) + 1;
        // The new row is built from an empty lookup, so its fields start blank. Nothing is stored
        // until a field is persisted.
        var noValues = new Dictionary<(int ElementId, int RowIndex), FormValue>();
        repeatable.Rows.Add(BuildRow(repeatable, repeatable.ChildElements, nextIndex, noValues));
        Status = "Row added.";
    }

    private void RemoveFormRow(FormFieldViewModel repeatable, FormRowViewModel row)
    {
        if (_repo is null || Editor is null) return;
        // The stored row is deleted before the view row is removed and before the content rebuild,
        // so the rebuilt text no longer includes it.
        _repo.DeleteFormRow(Editor.ItemId, repeatable.ElementId, row.RowIndex);
        repeatable.Rows.Remove(row);
        SyncFormContent();
        Status = "Row removed.";
    }

    private async Task PickFormUpload(FormFieldViewModel? field)
    {
        if (_fileDialog is null || _libraryRoot is null || Editor is null) return;

        // Image uploads use the image picker and take its first choice. Other uploads use the
        // generic file picker.
        string? source = field!.Kind == FieldKind.ImageUpload
            ? (await _fileDialog.PickImagesAsync()).FirstOrDefault()
            : await _fileDialog.PickFileAsync("Choose a file");
        if (string.IsNullOrWhiteSpace(source)) return;

        try
        {
            // Create the form's folder first, then copy the file into it.
            var relDir = EnsureFormFolder();
            var absDir = Path.Combine(_libraryRoot, relDir.Replace('/', Path.DirectorySeparatorChar));
            var relPath = string.Empty;
            await Task.Run(() =>
            {
                Directory.CreateDirectory(absDir);
                // Numbering by the count of files already in the folder makes each later copy sort
                // after the earlier ones by name. It is not tied to what was picked before; a name
                // already in use makes File.Copy throw, which the catch turns into a status
                // message.
                var index = Directory.GetFiles(absDir).Length;   // keeps a picked order by name
                var copyName = $"{index:D4}_{Path.GetFileName(source)}";
                File.Copy(source, Path.Combine(absDir, copyName), overwrite: false);
                relPath = relDir + "/" + copyName;
            });

            Bitmap? image = field.Kind == FieldKind.ImageUpload ? DecodeImage(relPath) : null;
            field.SetUpload(relPath, image);
            Status = "File attached.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("PickFormUpload", ex);
            Status = "Couldn't attach that file: " + ex.Message;
        }
    }

    /// <summary>The form item's folder (<c>files/form/{guid}</c>), giving the item a new
    /// one and saving it when a first attachment needs somewhere to live. Reuses the
    /// item's existing folder if it already lies under <c>files/form</c>.</summary>
    private string EnsureFormFolder()
    {
        var current = Editor!.FilePath;
        // A path outside files/form (empty, or an imported file's own path) gets a fresh folder
        // rather than writing attachments next to unrelated files. The item is saved at once so
        // the new FilePath survives even if the copy then fails.
        if (string.IsNullOrWhiteSpace(current) || !current.StartsWith(FormStoreRoot, StringComparison.OrdinalIgnoreCase))
        {
            current = $"{FormStoreRoot}/{Guid.NewGuid():N}";
            Editor.FilePath = current;
            var item = Editor.ToItem();
            item.Id = Editor.ItemId;
            _repo!.UpdateItem(item);
        }
        return current;
    }

   

    /// <summary>
    /// Rebuilds the item's content text from what's filled in on the form and saves
    /// the item silently.
    /// </summary>
    private void SyncFormContent()
    {
        if (_repo is null || Editor is null || Editor.IsNew) return;

        var parts = new List<string>();
        foreach (var field in Editor.FormFields)
            AppendFieldContent(parts, field);
        // An empty form stores null content rather than an empty string.
        Editor.ContentText = parts.Count == 0 ? null : string.Join("\n", parts);

        var item = Editor.ToItem();
        item.Id = Editor.ItemId;
        _repo.UpdateItem(item);
    }

    private static void AppendFieldContent(List<string> parts, FormFieldViewModel f)
    {
        if (!string.IsNullOrWhiteSpace(f.Label)) parts.Add(f.Label);
        switch (f.Kind)
        {
            // A text field with template text adds that text; otherwise it adds its Value.
            case FieldKind.TextField when !string.IsNullOrWhiteSpace(f.StaticText):
            case FieldKind.StaticText when !string.IsNullOrWhiteSpace(f.StaticText):
                parts.Add(f.StaticText!);
                break;
            case FieldKind.TextField when !string.IsNullOrWhiteSpace(f.Value):
                parts.Add(f.Value!);
                break;
            // A checked box with a label adds that label twice: once above as the field label, and
            // once here after the tick.
            case FieldKind.Checkbox when f.Checked:
                parts.Add("✓ " + (f.Label ?? "checked"));
                break;
            case FieldKind.ImageUpload when !string.IsNullOrWhiteSpace(f.UploadFileName):
            case FieldKind.FileUpload when !string.IsNullOrWhiteSpace(f.UploadFileName):
                parts.Add(f.UploadFileName!);
                break;
            case FieldKind.RepeatableList:
                foreach (var row in f.Rows)
                    foreach (var child in row.Fields)
                        AppendFieldContent(parts, child);
                break;
        }
    }

    private ItemEditorViewModel BuildEditor(Item item)
    {
        var tags = _repo!.GetTagsForItem(item.Id);
        var editor = ItemEditorViewModel.ForExisting(item, tags);
        editor.FileSizeText = DescribeFileSize(item.FilePath);
        LoadImagesInto(editor);
        LoadAttachmentsInto(editor);
        return editor;
    }

    /// <summary>
    /// A human-readable size for the file this item points at, or null when the item
    /// has no path or the file isn't on disk.
    /// </summary>
    private string? DescribeFileSize(string? relativeFilePath)
    {
        if (string.IsNullOrWhiteSpace(relativeFilePath) || _libraryRoot is null)
            return null;

        var path = Path.Combine(_libraryRoot, relativeFilePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(path))
            return null;

        return FormatSize(new FileInfo(path).Length);
    }

   

    private static string FormatSize(long bytes)
    {
        string[] units = ["bytes", "KB", "MB", "GB"];
        double size = bytes;
        int i = 0;
        // Each step divides by 1024, up to GB. For example, 1536 bytes gives "1.5 KB", and 1023
        // bytes stays "1023 bytes".
        while (size >= 1024 && i < units.Length - 1) { size /= 1024; i++; }
        // Whole bytes print without decimals; larger units show at most one decimal place.
        return i == 0 ? $"{bytes} bytes" : $"{size:0.#} {units[i]}";
    }

    [RelayCommand(CanExecute = nameof(CanDelete))]
    private void DeleteItem()
    {
        if (_repo is null || Editor is null || Editor.IsNew) return;
        // Editor is nulled below and the repository row is deleted first, so every value the
        // cleanup needs is copied into locals before either happens.
        var backingPath = Editor.FilePath;   // read before the row goes away
        var contentText = Editor.ContentText;   // ditto — the note-image check below needs it too
        var sectionId = Editor.SectionId;
        _repo.DeleteItem(Editor.ItemId);
        DeleteBackingFolder(backingPath);
        DeleteNoteImageFolders(contentText);
        Editor = null;
        SelectedItem = null;
        SelectedListItem = null;
        PdfViewer = null;
        RepopulateItems();
        RefreshSectionItemNodes(sectionId);
        Status = "Item deleted.";
    }

    private bool CanDelete() => Editor is { IsNew: false };

    /// <summary>
    /// Deletes an item from the tree — same cascade as the item list's
    /// <see cref="DeleteItem"/>, but targets the tree row's item instead of the
    /// open editor's, asks first, and closes the editor/viewer only if it happens
    /// to be the item being shown.
    /// </summary>
    [RelayCommand]
    private async Task DeleteItemNode(ItemNodeViewModel? node)
    {
        if (_repo is null || _fileDialog is null || node is null) return;
        if (!await _fileDialog.ConfirmAsync(
                "Delete item",
                "Delete “" + node.Item.Title + "”? This can't be undone.",
                "Delete"))
            return;
        var backingPath = node.Item.FilePath;
        var sectionId = node.Item.SectionId;

        _repo.DeleteItem(node.Item.Id);
        DeleteBackingFolder(backingPath);
        // The content text comes from the tree node's Item, not the editor, so an item that was
        // never opened still has its note-image folders removed.
        DeleteNoteImageFolders(node.Item.ContentText);

        // The editor and viewer close only when they show the deleted item; any other open item
        // stays put.
        if (Editor is not null && Editor.ItemId == node.Item.Id)
        {
            Editor = null;
            SelectedItem = null;
            SelectedListItem = null;
            PdfViewer = null;
        }

        RepopulateItems();
        RefreshSectionItemNodes(sectionId);
        Status = "Item deleted.";
    }

    [RelayCommand]
    private void CancelEdit()
    {
        Editor = null;
        SelectedItem = null;
        SelectedListItem = null;
        PdfViewer = null;
        Status = "Edit cancelled.";
    }

    private void OpenPdfViewer(int itemId, string title, string absolutePath, PdfDocumentText? pre = null)
    {
        if (_repo is null || _pdf is null) return;

        var viewer = new PdfViewerViewModel(_repo, _pdf, itemId, title, absolutePath);
        viewer.CloseRequested += () =>
        {
            PdfViewer = null;
            SelectedItem = null;
            Editor = null;
            Status = "Back to the item list.";
        };
        PdfViewer = viewer;
        viewer.LoadAsync(pre);
    }

    private string? ResolveExistingPdf(Item item)
    {
        if (item.Type != ItemType.Pdf || string.IsNullOrWhiteSpace(item.FilePath) || _libraryRoot is null)
            return null;
        var path = Path.Combine(_libraryRoot, item.FilePath.Replace('/', Path.DirectorySeparatorChar));
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// Deletes only the folder an Editor item's own records and images live in — never
    /// the parent <c>files/</c> folder it shares with every other item, and never
    /// anything that isn't a real existing folder under it. Works whether
    /// <paramref name="relativeFilePath"/> already names the folder itself, or a file
    /// inside it.
    /// </summary>
    private void DeleteBackingFolder(string? relativeFilePath)
    {
        if (string.IsNullOrWhiteSpace(relativeFilePath) || _libraryRoot is null)
            return;

        var path = Path.Combine(_libraryRoot, relativeFilePath.Replace('/', Path.DirectorySeparatorChar));
        // A path that names a file resolves to its containing folder, so deleting a form or note
        // item removes its whole per-item folder.
        var folder = Directory.Exists(path) ? path : Path.GetDirectoryName(path);
        var filesRoot = Path.Combine(_libraryRoot, "files");
        if (folder is null || !Directory.Exists(folder))
            return;

        // Safety: only a folder strictly inside the library's files/ folder — never the
        // parent folder itself, and nothing a "../" leads out of it to.
        var rootPrefix = Path.GetFullPath(filesRoot).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!Path.GetFullPath(folder).StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            return;

        try
        {
            Directory.Delete(folder, recursive: true);
        }
        catch
        {
            // Best-effort: a folder still held open just stays.
        }
    }

    /// <summary>
    /// Deletes every note-image folder (<c>files/note-image/{guid}</c>) a note's
    /// content references — called on item delete. Each goes through
    /// <see cref="DeleteBackingFolder"/>'s own safety check, so a reference that no
    /// longer resolves to a folder on disk is simply skipped rather than erroring.
    /// </summary>
    private void DeleteNoteImageFolders(string? contentText)
    {
        if (string.IsNullOrEmpty(contentText) || _libraryRoot is null)
            return;

        // Escape is needed because NoteImageStoreRoot is matched literally. The match stops at
        // ")", whitespace or a quote, so a markdown image link like "(files/note-image/abc/x.png)"
        // yields the path, and DeleteBackingFolder then removes its folder.
        var pattern = System.Text.RegularExpressions.Regex.Escape(NoteImageStoreRoot)
                      + @"/[^)\r\n\s""']+";
        foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(contentText, pattern))
            DeleteBackingFolder(match.Value);
    }

    private void PopulateColourOptions(TreeNodeViewModel node)
    {
        node.Owner = this;
        node.ColourOptions.Clear();
        node.ColourOptions.Add(new ColourChoiceViewModel(null, () => SetNodeColour(node, null)));
        foreach (var color in NodePalette)
            // Captured per-iteration so each choice sets its own colour.
            node.ColourOptions.Add(new ColourChoiceViewModel(color, () => SetNodeColour(node, color)));
    }

    private void SetNodeColour(TreeNodeViewModel node, string? color)
    {
        if (_repo is null) return;
        if (node is NotebookNodeViewModel nb)
            _repo.UpdateNotebook(new Notebook { Id = nb.Id, LibraryId = nb.LibraryId, Name = nb.Name, Color = color });
        else if (node is SectionNodeViewModel sec)
            _repo.UpdateSection(new Section { Id = sec.SectionId, NotebookId = sec.NotebookId, ParentSectionId = sec.ParentSectionId, Name = sec.Name, Color = color });
        else
            return;
        // The view colour changes only after a notebook or section update. Other node kinds return
        // earlier and leave it as it is.
        node.Color = color;
    }

    /// <summary>
    /// The library currently marked active — the one <see cref="AddNotebook"/> falls
    /// back to when no library is given.
    /// </summary>
    public LibraryNodeViewModel? ActiveCollection => Libraries.FirstOrDefault(l => l.IsActive);

    [RelayCommand]
    private void AddNotebook(LibraryNodeViewModel? library)
    {
        library ??= ActiveCollection;
        // A library that isn't active gets no new book, even when it is passed in directly.
        if (_repo is null || library is null || !library.IsActive) return;
        // Position is appended after the existing books, using the current count.
        var nb = new Notebook { LibraryId = library.LibraryId, Name = "New book", Position = library.Notebooks.Count };
        nb.Id = _repo.AddNotebook(nb);
        var node = new NotebookNodeViewModel(nb.Id, nb.LibraryId, nb.Name, color: null);
        PopulateColourOptions(node);
        library.Notebooks.Add(node);
        library.IsExpanded = true;
        BeginRename(node);
        Status = "Book added — type a name and press Enter.";
    }

    [RelayCommand]
    private void AddSection(NotebookNodeViewModel? notebook)
    {
        if (_repo is null || notebook is null) return;
        var sec = new Section { NotebookId = notebook.Id, Name = "New section", Position = notebook.Sections.Count };
        sec.Id = _repo.AddSection(sec);
        // Top-level sections are depth 3. Sub-sections are one deeper than their parent.
        var node = new SectionNodeViewModel(sec.Id, notebook.Id, null, sec.Name, color: null, depth: 3);
        PopulateColourOptions(node);
        notebook.Sections.Add(node);
        notebook.IsExpanded = true;
        BeginRename(node);
        Status = "Section added — type a name and press Enter.";
    }

    [RelayCommand]
    private void AddSubSection(SectionNodeViewModel? section)
    {
        // CanHaveSubSection decides how deep nesting may go; this command only follows it.
        if (_repo is null || section is null || !section.CanHaveSubSection) return;
        var sec = new Section { NotebookId = section.NotebookId, ParentSectionId = section.SectionId, Name = "New sub-section", Position = section.Children.Count };
        sec.Id = _repo.AddSection(sec);
        var node = new SectionNodeViewModel(sec.Id, section.NotebookId, section.SectionId, sec.Name, color: null, depth: section.Depth + 1);
        PopulateColourOptions(node);
        section.Children.Add(node);
        section.IsExpanded = true;
        BeginRename(node);
        Status = "Sub-section added — type a name and press Enter.";
    }

    /// <summary>
    /// Starts a brand-new item directly inside <paramref name="section"/> — opens a
    /// blank item editor pre-seeded with that section.
    /// </summary>
    [RelayCommand]
    private void AddItemToSection(SectionNodeViewModel? section)
    {
        if (section is null) return;
        SelectedSectionId = section.SectionId;
        section.IsExpanded = true;
        SelectedItem = null;
        SelectedListItem = null;
        PdfViewer = null;
        Editor = ItemEditorViewModel.ForNew(section.SectionId, ActiveCollectionDefaultType());
        Status = "New item — fill in the details and Save.";
    }

    [RelayCommand]
    private void BeginRename(TreeNodeViewModel? node)
    {
        if (node is null or LibraryNodeViewModel) return;   // the Libraries pseudo-node isn't renamable
        node.IsEditing = true;
    }

    [RelayCommand]
    private void CommitRename(TreeNodeViewModel? node)
    {
        if (node is null || !node.IsEditing) return;
        var newName = (node.EditName ?? string.Empty).Trim();
        // Editing ends before the checks, so a blank or unchanged name just cancels the rename.
        node.IsEditing = false;
        if (newName.Length == 0 || newName == node.Name) return;

        // Notebook or Section — whichever kind of node this is. Items (reached from the
        // item list) are edited in the editor form, not renamed inline.
        if (_repo is not null)
        {
            if (node is NotebookNodeViewModel nb)
                _repo.UpdateNotebook(new Notebook { Id = nb.Id, LibraryId = nb.LibraryId, Name = newName, Color = nb.Color });
            else if (node is SectionNodeViewModel sec)
                _repo.UpdateSection(new Section { Id = sec.SectionId, NotebookId = sec.NotebookId, ParentSectionId = sec.ParentSectionId, Name = newName, Color = sec.Color });
            else
                return;
        }
        node.Name = newName;
        Status = "Renamed.";
    }

    [RelayCommand]
    private void CancelRename(TreeNodeViewModel? node)
    {
        if (node is not null) node.IsEditing = false;
    }

    [RelayCommand]
    private async Task DeleteNode(TreeNodeViewModel? node)
    {
        if (node is null) return;

        // Ask before deleting anything that holds content; the dialog's wording
        // depends on what's actually under the cursor — an empty notebook/section
        // goes without a prompt.
        var hasContent = node switch
        {
            NotebookNodeViewModel nb => nb.Sections.Count > 0,
            SectionNodeViewModel sec => sec.Children.Count > 0 || RepoItemCount(sec.SectionId) > 0,
            _ => false
        };
        // An empty notebook or section is deleted without a prompt. With no dialog service the
        // delete goes ahead without asking.
        if (hasContent && _fileDialog is not null && !await _fileDialog.ConfirmAsync(
                "Delete",
                $"Delete “{node.Name}” and everything inside it? This can’t be undone.",
                "Delete"))
            return;

        var sectionsToDelete = new List<SectionNodeViewModel>();
        switch (node)
        {
            case NotebookNodeViewModel nb:
                // Sections are collected from the view tree before the node is removed, so the
                // editor check below can see every nested section id that went with it.
                CollectSections(nb.Sections, sectionsToDelete);
                _repo?.DeleteNotebook(nb.Id);
                var lib = Libraries.FirstOrDefault(l => l.LibraryId == nb.LibraryId);
                lib?.Notebooks.Remove(nb);
                break;
            case SectionNodeViewModel sec:
                CollectSections(new[] { sec }, sectionsToDelete);
                _repo?.DeleteSection(sec.SectionId);
                FindNotebookById(sec.NotebookId)?.Sections.Remove(sec);
                break;
            default:
                // Library and item nodes stop here, before the editor check and the selection
                // reset.
                return;   // item rows aren't removed this way — "Delete Item" handles an open one
        }

        // Close the editor if the item it holds was just swept away with its section.
        var removedSectionIds = new HashSet<int>(sectionsToDelete.Select(s => s.SectionId));
        // SectionId 0 means the editor isn't tied to a saved section, so a zero can't match a
        // removed id.
        if (Editor is not null && Editor.SectionId != 0 && removedSectionIds.Contains(Editor.SectionId))
        {
            Editor = null;
            SelectedItem = null;
            SelectedListItem = null;
            PdfViewer = null;
        }

        if (SelectedNode == node) SelectedNode = null;
        Status = "Deleted.";
    }

    [RelayCommand]
    private void MoveUp(TreeNodeViewModel? node) => MoveNode(node, -1);

    [RelayCommand]
    private void MoveDown(TreeNodeViewModel? node) => MoveNode(node, +1);

    [RelayCommand]
    private void PromoteSection(SectionNodeViewModel? section)
    {
        if (_repo is null || section is null || !section.CanPromote) return;
        if (section.ParentSectionId is not { } parentId || FindSectionById(parentId) is not { } parent
            || FindNotebookById(section.NotebookId) is not { } nb)
            return;

        parent.Children.Remove(section);
        section.ParentSectionId = null;
        section.Depth = 3;
        // A promoted section goes straight after its old parent, and depth resets to top level.
        nb.Sections.Insert(nb.Sections.IndexOf(parent) + 1, section);
        section.IsExpanded = true;

        _repo.UpdateSection(ToSection(section));
        // Both sibling lists are renumbered: the list it left and the list it joined.
        _repo.ReorderSections(parent.Children.Select(s => s.SectionId).ToList());
        _repo.ReorderSections(nb.Sections.Select(s => s.SectionId).ToList());
        SelectedNode = section;
        Status = $"“{section.Name}” promoted to a section.";
    }

    [RelayCommand]
    private void DemoteSection(SectionNodeViewModel? section)
    {
        if (_repo is null || section is null || !section.CanDemote) return;
        if (FindNotebookById(section.NotebookId) is not { } nb) return;

        int index = nb.Sections.IndexOf(section);
        // Demote nests under the section directly above. The first section has nothing above it.
        if (index <= 0)
        {
            Status = "Nothing above to nest under.";
            return;
        }

        var newParent = nb.Sections[index - 1];
        nb.Sections.Remove(section);
        section.ParentSectionId = newParent.SectionId;
        section.Depth = newParent.Depth + 1;
        // The section becomes the last child of the section above.
        newParent.Children.Add(section);
        newParent.IsExpanded = true;

        _repo.UpdateSection(ToSection(section));
        _repo.ReorderSections(nb.Sections.Select(s => s.SectionId).ToList());
        _repo.ReorderSections(newParent.Children.Select(s => s.SectionId).ToList());
        SelectedNode = section;
        Status = $"“{section.Name}” is now a sub-section of “{newParent.Name}”.";
    }

    /// <summary>
    /// Position is not set here; the ReorderSections calls handle order.
    /// </summary>
    private static Section ToSection(SectionNodeViewModel s) => new()
    {
        Id = s.SectionId, NotebookId = s.NotebookId, ParentSectionId = s.ParentSectionId, Name = s.Name, Color = s.Color
    };
}
