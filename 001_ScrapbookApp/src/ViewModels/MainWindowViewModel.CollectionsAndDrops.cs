/*
 * Builds and maintains the navigation tree of collections, notebooks and sections, manages the
 * collection list kept in app settings, and imports files dropped onto the window. LoadLibraries
 * turns each settings entry into a tree node and fills only the active one from `_repo`.
 * SwitchCollection opens another collection's database, replaces `_repo` and `_libraryRoot`, and
 * then reloads the tree. The reorder methods move nodes inside the tree's ObservableCollections
 * and then write the whole sibling order back through the repository. Dropped files are sorted by
 * extension and copied under `_libraryRoot`. Each copy is then added as an item, and the item list
 * and section nodes are refreshed.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.App.Services;
using Scrapbook.Data;
using Scrapbook.Domain;
using Scrapbook.Pdf;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Moves a notebook or section `delta` places among its siblings, then saves the whole sibling
    /// order. Example: siblings [A,B,C] with B and delta -1 become [B,A,C], and the saved ids are
    /// [A's? no: B,A,C]. When the move would go past either end, Shift returns false and nothing is
    /// saved. Node types other than notebook and section are ignored.
    /// </summary>
    private void MoveNode(TreeNodeViewModel? node, int delta)
    {
        if (_repo is null)
            return;
        switch (node)
        {
            case NotebookNodeViewModel nb:
                // A notebook that isn't in any loaded library gives null, and the null pattern
                // skips the reorder.
                if (FindNotebookSiblings(nb) is { } notebooks && Shift(notebooks, nb, delta))
                    _repo.ReorderNotebooks(notebooks.Select(n => n.Id).ToList());
                break;
            case SectionNodeViewModel s:
                if (FindSectionSiblings(s) is { } sections && Shift(sections, s, delta))
                    _repo.ReorderSections(sections.Select(x => x.SectionId).ToList());
                break;
            default:
                break;
        }
    }

    /// <summary>Drop handler: <paramref name="dragged"/> moves into <paramref name="target"/>'s slot,
    /// provided both have the same parent.</summary>
    public void ReorderByDrop(TreeNodeViewModel dragged, TreeNodeViewModel target)
    {
        // Dropping a node onto itself changes nothing.
        if (_repo is null || ReferenceEquals(dragged, target))
            return;
        switch (dragged)
        {
            case NotebookNodeViewModel nb when target is NotebookNodeViewModel over:
                // Comparing the two sibling collections by reference checks that both nodes share
                // a parent. A drop across parents, or of a notebook onto a section, does nothing.
                if (FindNotebookSiblings(nb) is { } notebooks && notebooks == FindNotebookSiblings(over)
                    && ReorderWithin(notebooks, nb, over))
                    _repo.ReorderNotebooks(notebooks.Select(n => n.Id).ToList());
                break;
            case SectionNodeViewModel sec when target is SectionNodeViewModel over:
                if (FindSectionSiblings(sec) is { } sections && sections == FindSectionSiblings(over)
                    && ReorderWithin(sections, sec, over))
                    _repo.ReorderSections(sections.Select(s => s.SectionId).ToList());
                break;
            default:
                break;
        }
    }

    /// <summary>
    /// Move puts the dragged node at the target's index and shifts the rest. For [A,B,C,D],
    /// dragging A onto C gives index 0 to 2, so [B,C,A,D], and A lands after C. Dragging D onto B
    /// gives index 3 to 1, so [A,D,B,C], and D lands before B. Returns false, so the caller saves
    /// nothing, when either node is missing or both share an index.
    /// </summary>
    private static bool ReorderWithin<T>(ObservableCollection<T> list, T moved, T target)
    {
        var from = list.IndexOf(moved);
        var to = list.IndexOf(target);
        if (from < 0 || to < 0 || from == to)
            return false;
        list.Move(from, to);
        return true;
    }

    /// <summary>
    /// A missing item gives `from` = -1 and is rejected. Example: in a list of 3, the item at index
    /// 2 with delta +1 gives `to` = 3, which is not below Count, so nothing moves.
    /// </summary>
    private static bool Shift<T>(ObservableCollection<T> list, T item, int delta)
    {
        var from = list.IndexOf(item);
        var to = from + delta;
        if (from < 0 || to < 0 || to >= list.Count)
            return false;
        list.Move(from, to);
        return true;
    }

    /// <summary>
    /// Returns the library's own Notebooks collection rather than a copy, so moving items in it
    /// updates the tree directly.
    /// </summary>
    private ObservableCollection<NotebookNodeViewModel>? FindNotebookSiblings(NotebookNodeViewModel nb)
    {
        foreach (var lib in Libraries)
            if (lib.Notebooks.Contains(nb))
                return lib.Notebooks;
        return null;
    }

    /// <summary>
    /// A top-level section, one with no parent id, has its notebook's Sections as siblings. A
    /// nested section has its parent section's Children. The result is null when that notebook or
    /// parent isn't in the loaded tree.
    /// </summary>
    private ObservableCollection<SectionNodeViewModel>? FindSectionSiblings(SectionNodeViewModel sec) =>
        sec.ParentSectionId is null
            ? FindNotebookById(sec.NotebookId)?.Sections
            : FindSectionById(sec.ParentSectionId.Value)?.Children;

    /// <summary>
    /// Searches only the notebook nodes currently held in Libraries.
    /// </summary>
    private NotebookNodeViewModel? FindNotebookById(int id)
    {
        foreach (var lib in Libraries)
            foreach (var nb in lib.Notebooks)
                if (nb.Id == id)
                    return nb;
        return null;
    }

    /// <summary>
    /// Searches depth-first through every section tree and returns the first node whose id matches.
    /// </summary>
    private SectionNodeViewModel? FindSectionById(int id)
    {
        foreach (var lib in Libraries)
            foreach (var nb in lib.Notebooks)
                foreach (var sec in nb.Sections)
                    if (FindInSection(sec, id) is { } found)
                        return found;
        return null;
    }

    /// <summary>
    /// Checks the node itself before its children, recursing through each level.
    /// </summary>
    private static SectionNodeViewModel? FindInSection(SectionNodeViewModel node, int id)
    {
        if (node.SectionId == id)
            return node;
        foreach (var child in node.Children)
            if (FindInSection(child, id) is { } found)
                return found;
        return null;
    }

    /// <summary>
    /// Rebuilds the tree from scratch. Clearing first leaves an empty tree when settings or the
    /// repository are missing. Only the entry whose Id equals ActiveCollectionId gets notebooks
    /// from `_repo`; the other entries become empty, collapsed nodes.
    /// </summary>
    private void LoadLibraries()
    {
        Libraries.Clear();
        if (_appSettings is null || _repo is null)
            return;

        foreach (var entry in _appSettings.Collections)
        {
            var isActive = entry.Id == _appSettings.ActiveCollectionId;
            var collection = new LibraryNodeViewModel(entry.Id, entry.Name, entry.Color, isActive)
            {
                Owner = this
            };
            PopulateCollectionColourOptions(collection);
            PopulateCollectionDefaultTypeOptions(collection);
            if (isActive)
            {
                // Uses only the first library in the database; any further libraries are not
                // loaded.
                var lib = _repo.GetLibraries().FirstOrDefault();
                if (lib is not null)
                {
                    collection.LibraryId = lib.Id;
                    foreach (var notebook in _repo.GetNotebooks(lib.Id))
                    {
                        var nbNode = new NotebookNodeViewModel(notebook.Id, notebook.LibraryId, notebook.Name, notebook.Color);
                        PopulateColourOptions(nbNode);
                        var sections = _repo.GetSections(notebook.Id);
                        // Top-level sections start at depth 3, and BuildSectionNode adds the
                        // deeper levels.
                        foreach (var section in sections.Where(s => s.ParentSectionId is null))
                            nbNode.Sections.Add(BuildSectionNode(section, sections, 3));
                        collection.Notebooks.Add(nbNode);
                    }
                }
            }
            else
            {
                collection.IsExpanded = false;
            }
            Libraries.Add(collection);
        }

        // Raises a change notification for ActiveCollection after the rebuild so bindings read it
        // again.
        OnPropertyChanged(nameof(ActiveCollection));
        RefreshSaved();
        Status = "Ready. Select a section, browse tags, or search.";
    }

    /// <summary>
    /// Children are added only while depth is below 4. A top-level section at depth 3 gets children
    /// at depth 4, but those get none of their own, so at most two section levels are built. Each
    /// node built also loads its items with one GetItems call.
    /// </summary>
    private SectionNodeViewModel BuildSectionNode(Section section, IReadOnlyList<Section> all, int depth)
    {
        var node = new SectionNodeViewModel(section.Id, section.NotebookId, section.ParentSectionId, section.Name, section.Color, depth);
        PopulateColourOptions(node);
        if (depth < 4)
            foreach (var child in all.Where(s => s.ParentSectionId == section.Id))
                node.Children.Add(BuildSectionNode(child, all, depth + 1));
        LoadItemsInto(node);
        return node;
    }

    /// <summary>
    /// Clearing first makes a reload replace the items instead of appending. Each new item node
    /// gets Owner = this.
    /// </summary>
    private void LoadItemsInto(SectionNodeViewModel section)
    {
        section.Items.Clear();
        if (_repo is null)
            return;
        foreach (var item in _repo.GetItems(section.SectionId))
            section.Items.Add(new ItemNodeViewModel(item) { Owner = this });
    }

    /// <summary>
    /// Reloads one section's item nodes by id, for example after an import. Nothing happens if that
    /// section isn't in the tree.
    /// </summary>
    private void RefreshSectionItemNodes(int sectionId)
    {
        var node = FindSectionById(sectionId);
        if (node is not null)
            LoadItemsInto(node);
    }

    /// <summary>
    /// A call made while a switch is running returns at once. The finally block resets the flag, so
    /// an exception can't leave it set.
    /// </summary>
    private void SwitchCollection(string collectionId)
    {
        if (_switching || _appSettings is null)
            return;
        var entry = _appSettings.Collections.FirstOrDefault(c => c.Id == collectionId);
        if (entry is null)
            return;
        _switching = true;
        try
        {
            // The folders are created, the database opened, its schema ensured and sample data
            // seeded before `_repo` is replaced. A failure in these steps leaves the current
            // collection in use.
            var dbPath = AppSettingsService.CollectionDbPath(entry);
            Directory.CreateDirectory(entry.DatabaseFolder);
            Directory.CreateDirectory(AppSettingsService.CollectionFilesRoot(entry));
            var repo = new SqliteScrapbookRepository(dbPath);
            repo.EnsureCreated();
            SampleData.SeedIfEmpty(repo, AppSettingsService.CollectionStorageRoot(entry));
            _repo = repo;
            _libraryRoot = AppSettingsService.CollectionStorageRoot(entry);
            _appSettings.ActiveCollectionId = entry.Id;
            AppSettingsService.Save(_appSettings);
            // Clears the editor, PDF viewer, selection and browse results so none of them still
            // point at items from the previous database.
            Editor = null;
            PdfViewer = null;
            SelectedItem = null;
            ClearBrowse();

            // The tree is rebuilt from the new repository before SelectedNode is cleared.
            LoadLibraries();
            SelectedNode = null;
            Status = "Opened “" + entry.Name + "”.";
        }
        catch (Exception ex)
        {
            CrashLogger.Write("SwitchCollection", ex);
            Status = "Couldn't open that collection: " + ex.Message;
        }
        finally
        {
            _switching = false;
        }
    }

    /// <summary>
    /// The dialog returns null on cancel. Otherwise it returns a name and colour for a new
    /// collection folder derived from that name.
    /// </summary>
    [RelayCommand]
    private async Task CreateCollection()
    {
        if (_fileDialog is null || _appSettings is null)
            return;
        var result = await _fileDialog.CreateCollectionAsync();
        if (result is null)
            return;
        try
        {
            var folder = AppSettingsService.CollectionFolderFor(_appSettings, result.Name);
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(folder, "files"));
            var repo = new SqliteScrapbookRepository(Path.Combine(folder, AppSettingsService.DatabaseFileNameOnly));
            repo.EnsureCreated();
            // Seeds one library, a notebook named "Book" and a section named "Section" only when
            // the database has no libraries. A database already in that folder keeps its contents.
            if (repo.GetLibraries().Count == 0)
            {
                var libId = repo.AddLibrary(new Library { Name = result.Name, RootPath = folder });
                var notebookId = repo.AddNotebook(new Notebook { LibraryId = libId, Name = "Book", Position = 0 });
                repo.AddSection(new Section { NotebookId = notebookId, Name = "Section", Position = 0 });
            }
            // The "N" format gives 32 hex digits without hyphens. The database and the stored
            // files share one folder.
            var entry = new CollectionEntry
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = result.Name,
                DatabaseFolder = folder,
                StorageFolder = folder,
                Color = result.Color
            };
            _appSettings.Collections.Add(entry);
            AppSettingsService.Save(_appSettings);
            SwitchCollection(entry.Id);
        }
        catch (Exception ex)
        {
            CrashLogger.Write("CreateCollection", ex);
            Status = "Couldn't create that collection: " + ex.Message;
        }
    }

    /// <summary>
    /// Offers only collection folders not yet in the list. The new entry gets a fresh id, is saved,
    /// and is then opened; SwitchCollection reports its own failures.
    /// </summary>
    [RelayCommand]
    private async Task AddExistingCollection()
    {
        if (_fileDialog is null || _appSettings is null)
            return;
        var available = DiscoverAddableCollections();
        if (available.Count == 0)
        {
            Status = "No other collections found in " + AppSettingsService.CommonplaceFolder(_appSettings) + ".";
            return;
        }
        var result = await _fileDialog.AddCollectionAsync(available);
        if (result is null)
            return;
        var entry = new CollectionEntry
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = result.Name,
            DatabaseFolder = result.Folder,
            StorageFolder = result.Folder,
            Color = result.Color
        };
        _appSettings.Collections.Add(entry);
        AppSettingsService.Save(_appSettings);
        SwitchCollection(entry.Id);
    }

    /// <summary>
    /// Looks at each direct subfolder of the common folder, keeping those that hold the database
    /// file and aren't already registered. The display name is the folder name, replaced by the
    /// first library's name when that name is not blank. A database that can't be read keeps the
    /// folder name. Callers have already checked that `_appSettings` is not null.
    /// </summary>
    private IReadOnlyList<AvailableCollection> DiscoverAddableCollections()
    {
        var root = AppSettingsService.CommonplaceFolder(_appSettings!);
        var found = new List<AvailableCollection>();
        if (!Directory.Exists(root))
            return found;
        foreach (var dir in Directory.EnumerateDirectories(root))
        {
            var dbPath = Path.Combine(dir, AppSettingsService.DatabaseFileNameOnly);
            if (!File.Exists(dbPath))
                continue;
            // PathsEqual normalises both paths, so a registered folder written with a trailing
            // separator or, on Windows, a different case still matches.
            if (_appSettings!.Collections.Any(c => PathsEqual(c.DatabaseFolder, dir)))
                continue;
            var name = Path.GetFileName(dir);
            try
            {
                var repo = new SqliteScrapbookRepository(dbPath);
                if (repo.GetLibraries().FirstOrDefault() is { Name: { } libName } && libName.Trim().Length > 0)
                    name = libName;
            }
            catch
            {
                // Leave the folder name.
            }
            found.Add(new AvailableCollection { Folder = dir, Name = name });
        }
        return found;
    }

    /// <summary>Adds <paramref name="entry"/> to the collection list, saves the settings and opens it.</summary>
    public void RegisterAndSwitch(CollectionEntry entry)
    {
        if (_appSettings is null)
            return;
        // Does not check whether this entry or its folder is already in the list.
        _appSettings.Collections.Add(entry);
        AppSettingsService.Save(_appSettings);
        SwitchCollection(entry.Id);
    }

    [RelayCommand]
    private void BeginRenameCollection(LibraryNodeViewModel node)
    {
        // Only turns on editing mode; the name is changed by CommitRenameCollection.
        if (node is not null)
            node.IsEditing = true;
    }

    /// <summary>
    /// Editing ends before the checks, so a blank or unchanged name closes the editor without
    /// saving. Example: "  Notes  " trims to "Notes", and if the node is already named "Notes",
    /// nothing is saved. The node is renamed even when no settings entry has its id.
    /// </summary>
    [RelayCommand]
    private void CommitRenameCollection(LibraryNodeViewModel node)
    {
        if (_appSettings is null || node is null || !node.IsEditing)
            return;
        var name = (node.EditName ?? string.Empty).Trim();
        node.IsEditing = false;
        if (name.Length == 0 || string.Equals(name, node.Name, StringComparison.Ordinal))
            return;
        var entry = _appSettings.Collections.FirstOrDefault(c => c.Id == node.CollectionId);
        if (entry is not null)
        {
            entry.Name = name;
            AppSettingsService.Save(_appSettings);
        }
        node.Name = name;
        Status = "Collection renamed.";
    }

    [RelayCommand]
    private void CancelRenameCollection(LibraryNodeViewModel node)
    {
        if (node is not null)
            node.IsEditing = false;
    }

    /// <summary>
    /// A null colour is the "no colour" choice offered first in PopulateCollectionColourOptions.
    /// The settings entry is saved before the node's colour changes.
    /// </summary>
    private void SetCollectionColour(LibraryNodeViewModel node, string? color)
    {
        if (_appSettings is null)
            return;
        var entry = _appSettings.Collections.FirstOrDefault(c => c.Id == node.CollectionId);
        if (entry is not null)
        {
            entry.Color = color;
            AppSettingsService.Save(_appSettings);
        }
        node.Color = color;
    }

    /// <summary>
    /// Removes only the list entry; the collection's folder and database stay on disk.
    /// </summary>
    [RelayCommand]
    private async Task RemoveCollection(LibraryNodeViewModel node)
    {
        if (_fileDialog is null || _appSettings is null || node is null)
            return;
        // The active check runs first, so a lone collection that is active shows the "switch
        // first" message.
        if (node.IsActive)
        {
            Status = "Switch to another collection before removing this one.";
            return;
        }
        if (_appSettings.Collections.Count <= 1)
        {
            Status = "You can't remove your only collection.";
            return;
        }
        if (!await _fileDialog.ConfirmAsync(
                "Remove collection",
                "Remove “" + node.Name + "” from the list? Its files on disk are left in place and can be added again later.",
                "Remove"))
            return;
        // RemoveAll drops every entry with this id, and the tree is then rebuilt without it.
        _appSettings.Collections.RemoveAll(c => c.Id == node.CollectionId);
        AppSettingsService.Save(_appSettings);
        LoadLibraries();
        Status = "Collection removed from the list.";
    }

    /// <summary>
    /// GetFullPath resolves relative parts and the trailing separator is trimmed before comparing.
    /// Case is ignored on Windows only.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(a)),
            Path.TrimEndingDirectorySeparator(Path.GetFullPath(b)),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>
    /// Falls back to Article when there are no settings or no entry matches the active id.
    /// </summary>
    private ItemType ActiveCollectionDefaultType() =>
        _appSettings?.Collections.FirstOrDefault(c => c.Id == _appSettings.ActiveCollectionId)?.DefaultItemType
        ?? ItemType.Article;

    /// <summary>
    /// Rebuilds the choices, marking the current default as selected. Each lambda captures its own
    /// loop `type`, so every choice sets its own value.
    /// </summary>
    private void PopulateCollectionDefaultTypeOptions(LibraryNodeViewModel node)
    {
        node.DefaultTypeOptions.Clear();
        var current = _appSettings?.Collections.FirstOrDefault(c => c.Id == node.CollectionId)?.DefaultItemType
            ?? ItemType.Article;
        // Form is never offered as a default item type.
        foreach (var type in Enum.GetValues<ItemType>().Where(t => t != ItemType.Form))
            node.DefaultTypeOptions.Add(new DefaultTypeChoiceViewModel(
                type, type == current,
                () => SetCollectionDefaultType(node, type)));
    }

    /// <summary>
    /// Rebuilding the options after saving moves the selected mark to the new type. The status
    /// shows the enum member's name.
    /// </summary>
    private void SetCollectionDefaultType(LibraryNodeViewModel node, ItemType type)
    {
        if (_appSettings is null)
            return;
        var entry = _appSettings.Collections.FirstOrDefault(c => c.Id == node.CollectionId);
        if (entry is not null)
        {
            entry.DefaultItemType = type;
            AppSettingsService.Save(_appSettings);
        }
        PopulateCollectionDefaultTypeOptions(node);
        Status = $"Default item type for “{node.Name}” set to {type}.";
    }

    /// <summary>
    /// The null "no colour" choice comes first, followed by one choice for each NodePalette preset,
    /// each bound to this node.
    /// </summary>
    private void PopulateCollectionColourOptions(LibraryNodeViewModel node)
    {
        node.ColourOptions.Clear();
        node.ColourOptions.Add(new ColourChoiceViewModel(null, () => SetCollectionColour(node, null)));
        foreach (var preset in NodePalette)
            node.ColourOptions.Add(new ColourChoiceViewModel(preset, () => SetCollectionColour(node, preset)));
    }

    /// <summary>
    /// Keeps `source` so RepopulateItems can run the same query again later, as the drop import
    /// does. Search terms, selections and the editor are reset. `statusFormat` receives the item
    /// count as {0}; for example "Found {0} item(s)." with 3 items shows "Found 3 item(s).".
    /// </summary>
    private void ShowItems(Func<IReadOnlyList<Item>> source, string statusFormat)
    {
        _itemsSource = source;
        _searchTerms = new List<string>();
        SelectedItem = null;
        SelectedListItem = null;
        Editor = null;
        RepopulateItems();
        Status = string.Format(statusFormat, Items.Count);
    }

    /// <summary>
    /// Runs the stored query again; with no query the list stays empty.
    /// </summary>
    private void RepopulateItems()
    {
        Items.Clear();
        if (_itemsSource is null)
            return;
        foreach (var item in _itemsSource())
            Items.Add(item);
    }

    /// <summary>
    /// Imports dropped files into the selected section, or else the first section there is.
    /// PDFs become PDF items with their text extracted; other documents are imported one by
    /// one; images are imported together as one item, and anything else as one attachment item.
    /// Only paths that exist are imported.
    /// </summary>
    public async Task ImportDroppedFilesAsync(IReadOnlyList<string> paths)
    {
        // Without a repository or library root, a drop is ignored.
        if (_repo is null || _libraryRoot is null)
            return;
        // Blank and nonexistent paths are dropped without notice. If none remain, nothing happens
        // and the status is not changed.
        var files = paths.Where(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p)).ToList();
        if (files.Count == 0)
            return;

        // The target section is chosen before the editor or viewer is closed, so a drop with
        // nowhere to go leaves them open.
        if (ResolveDropTargetSectionId() is not { } sectionId)
        {
            Status = "Add a book and section first, then drop files to file them there.";
            return;
        }
        Editor = null;
        PdfViewer = null;

        // PDFs form their own group only when a PDF reader is available. Otherwise a .pdf joins
        // another group, or the attachments when no extension set matches. Path.GetExtension keeps
        // the leading dot.
        var pdfs = _pdf is null
            ? new List<string>()
            : files.Where(f => string.Equals(Path.GetExtension(f), ".pdf", StringComparison.OrdinalIgnoreCase)).ToList();
        var documents = files.Where(f => DropArticleExtensions.Contains(Path.GetExtension(f))).ToList();
        var images = files.Where(f => DropImageExtensions.Contains(Path.GetExtension(f))).ToList();
        // Except also removes repeated paths, so a file in this group dropped twice is attached
        // once.
        var others = files.Except(pdfs).Except(documents).Except(images).ToList();
        // `created` counts items rather than files, so five dropped images add one item and raise
        // it by 1.
        var created = 0;
        var failed = 0;
        Item? last = null;
        Status = $"Importing {files.Count} file(s)…";
        try
        {
            foreach (var pdf in pdfs)
                last = await TryImport(() => ImportPdfFileAsync(pdf, sectionId), "DropPdf") ?? last;
            foreach (var doc in documents)
                last = await TryImport(() => ImportDocumentFileAsync(doc, sectionId), "DropDocument") ?? last;
            if (images.Count > 0)
                last = await TryImport(() => AddImageCopyAsync(images, sectionId), "DropImages") ?? last;
            if (others.Count > 0)
                last = await TryImport(() => AddAttachmentCopyAsync(others, sectionId, attachmentImageView: false), "DropAttachments") ?? last;
        }
        finally
        {
            // Runs whatever happened in the imports: the item list and the section's nodes are
            // refreshed, the section is expanded, and the final status replaces "Importing…".
            RepopulateItems();
            RefreshSectionItemNodes(sectionId);
            if (FindSectionById(sectionId) is { } node)
                node.IsExpanded = true;
            if (last is not null)
                SelectedItem = last;
            Status = DescribeImportOutcome(created, failed);
        }

        // Logs a failure under the group's tag, counts it and returns null, so the remaining
        // groups still import.
        async Task<Item?> TryImport(Func<Task<Item>> import, string kind)
        {
            try
            {
                var item = await import();
                created++;
                return item;
            }
            catch (Exception ex)
            {
                CrashLogger.Write(kind, ex);
                failed++;
                return null;
            }
        }
    }

    /// <summary>
    /// Prefers the selected section while it is still in the tree. Otherwise it takes the first
    /// top-level section of the first notebook, in tree order, that has any sections. Returns null
    /// when no section is loaded.
    /// </summary>
    private int? ResolveDropTargetSectionId()
    {
        if (IsSectionSelected && SelectedSectionId is { } selected && FindSectionById(selected) is not null)
            return selected;
        foreach (var lib in Libraries)
            foreach (var nb in lib.Notebooks)
                if (nb.Sections.FirstOrDefault() is { } first)
                    return first.SectionId;
        return null;
    }

    /// <summary>
    /// Example: created 2 and failed 1 give "Imported 2 items. (1 couldn't be read.)", while
    /// created 0 and failed 1 give the "Couldn't import" message.
    /// </summary>
    private static string DescribeImportOutcome(int created, int failed)
    {
        if (created == 0)
            return failed > 0 ? "Couldn't import the dropped file(s)." : "Nothing to import.";
        var summary = created == 1 ? "Imported 1 item." : $"Imported {created} items.";
        return failed > 0 ? $"{summary} ({failed} couldn't be read.)" : summary;
    }

    /// <summary>
    /// The repository returns the new id, which is written back onto the item before it is
    /// returned.
    /// </summary>
    private Item AddImportedItem(Item item)
    {
        item.Id = _repo!.AddItem(item);
        return item;
    }

    /// <summary>
    /// PDFs are copied under files/pdf, and their full extracted text becomes the item's
    /// ContentText.
    /// </summary>
    private Task<Item> ImportPdfFileAsync(string source, int sectionId) =>
        // Only PDF paths routed here when _pdf was non-null reach this call.
        ImportFileCopyAsync(source, sectionId, "pdf", ItemType.Pdf, absPath => _pdf.Extract(absPath).FullText);

    /// <summary>A dropped document is stored and converted as AttachDocument does, then saved at once.</summary>
    private Task<Item> ImportDocumentFileAsync(string source, int sectionId) =>
        ImportFileCopyAsync(source, sectionId, "article", ItemType.Article,
            absPath => HtmlRenderer.ToPlainText(DocumentConverter.ToHtml(absPath)));

    /// <summary>
    /// Example: source "a.pdf" with store "pdf" gives relPath files, pdf, a 32-hex folder, then
    /// a.pdf. `readText` reads the copy, not the original. The item's title is the file name
    /// without its extension, and the source path is kept as OriginalPath.
    /// </summary>
    private async Task<Item> ImportFileCopyAsync(string source, int sectionId, string store, ItemType type, Func<string, string?> readText)
    {
        // Each copy gets its own GUID folder, so two files with the same file name never overwrite
        // each other.
        var relDir = Path.Combine("files", store, Guid.NewGuid().ToString("N"));
        // On Windows, Path.Combine joins with '\\'; the Replace in FilePath turns these into '/'
        // so the stored path has one form.
        var relPath = Path.Combine(relDir, Path.GetFileName(source));
        var absPath = Path.Combine(_libraryRoot!, relPath);
        // The copy and the text extraction run off the UI thread.
        var text = await Task.Run(() =>
        {
            Directory.CreateDirectory(Path.Combine(_libraryRoot!, relDir));
            File.Copy(source, absPath, overwrite: true);
            return readText(absPath);
        });
        return AddImportedItem(new Item
        {
            SectionId = sectionId,
            Type = type,
            Title = Path.GetFileNameWithoutExtension(source),
            FilePath = relPath.Replace('\\', '/'),
            OriginalPath = source,
            ContentText = text
        });
    }

    /// <summary>Dropped images become one Images item, numbered in drop order as AddImages does.</summary>
    private Task<Item> AddImageCopyAsync(IReadOnlyList<string> sources, int sectionId) =>
        AddFileCopiesAsync(sources, sectionId, ImageStoreRoot, ItemType.Images);

    /// <summary>
    /// Dropped files become one Attachments item; with attachmentImageView they are shown as an
    /// image gallery instead.
    /// </summary>
    private Task<Item> AddAttachmentCopyAsync(IReadOnlyList<string> sources, int sectionId, bool attachmentImageView) =>
        attachmentImageView
            ? AddImageCopyAsync(sources, sectionId)
            : AddFileCopiesAsync(sources, sectionId, AttachmentStoreRoot, ItemType.Attachments);

    /// <summary>
    /// The stored path uses '/' and is converted to the platform separator only for the disk
    /// folder. The item's FilePath is that folder, not a file. Callers pass a non-empty list, since
    /// the title comes from `sources[0]`.
    /// </summary>
    private async Task<Item> AddFileCopiesAsync(IReadOnlyList<string> sources, int sectionId, string storeRoot, ItemType type)
    {
        string relDir = $"{storeRoot}/{Guid.NewGuid():N}";
        string absDir = Path.Combine(_libraryRoot!, relDir.Replace('/', Path.DirectorySeparatorChar));
        await Task.Run(() =>
        {
            Directory.CreateDirectory(absDir);
            // A four-digit position prefix keeps drop order and keeps files with the same name
            // apart. For example, the second file, b.png, is saved as 0001_b.png.
            for (int i = 0; i < sources.Count; i++)
                File.Copy(sources[i], Path.Combine(absDir, $"{i:D4}_{Path.GetFileName(sources[i])}"));
        });
        return AddImportedItem(new Item
        {
            SectionId = sectionId,
            Type = type,
            Title = Path.GetFileNameWithoutExtension(sources[0]),
            FilePath = relDir
        });
    }

    /// <summary>
    /// Gives zero when no repository is open; otherwise it runs one GetItems query per call.
    /// </summary>
    private int RepoItemCount(int sectionId) => _repo?.GetItems(sectionId).Count ?? 0;

    /// <summary>Adds each section and all its sub-sections to <paramref name="into"/>.</summary>
    private static void CollectSections(IEnumerable<SectionNodeViewModel> nodes, List<SectionNodeViewModel> into)
    {
        // Adds each parent before its children, so the list follows the tree's pre-order.
        foreach (var node in nodes)
        {
            into.Add(node);
            CollectSections(node.Children, into);
        }
    }
}
