namespace Scrapbook.Domain;

/// <summary>
/// Storage contract for libraries, notebooks, sections, items and their tags, annotations, cards,
/// forms, saved searches, sets and settings. Methods returning int give the new row's id.
/// </summary>
public interface IScrapbookRepository
{
    void EnsureCreated();

    /// <summary>
    /// Copies the store to destinationDbPath so the app can keep a separate backup file.
    /// </summary>
    void Backup(string destinationDbPath);

    IReadOnlyList<Library> GetLibraries();
    IReadOnlyList<Notebook> GetNotebooks(int libraryId);
    IReadOnlyList<Section> GetSections(int notebookId);
    IReadOnlyList<Item> GetItems(int sectionId);
    IReadOnlyList<Item> GetAllItems();
    IReadOnlyList<Item> Search(string query);

    // Cross-link lookup: items whose SourceUrl matches `url` (case-insensitive),
    // newest first. Used to show "other saves of this URL" in the detail panel.
    IReadOnlyList<Item> FindItemsBySourceUrl(string url);

    // Semantic relatedness, content-based: items coloured with a similar set of
    // known tags. A candidate's weight is the sum of each shared tag's rarity
    // (1 / how many items use it), so rare facets ("hamburg", "apple") dominate and
    // generic ones ("ai") barely move the needle. Up to `limit` candidates, best first.
    IReadOnlyList<Item> FindRelatedItems(int itemId, int limit = 20);

    int AddLibrary(Library library);
    int AddNotebook(Notebook notebook);
    int AddSection(Section section);
    int AddItem(Item item);

    void UpdateNotebook(Notebook notebook);
    void DeleteNotebook(int notebookId);
    void UpdateSection(Section section);
    void DeleteSection(int sectionId);

    /// <summary>
    /// The order of orderedNotebookIds becomes the new display order, just as for sections, tags,
    /// saved searches and saved sets.
    /// </summary>
    void ReorderNotebooks(IReadOnlyList<int> orderedNotebookIds);
    void ReorderSections(IReadOnlyList<int> orderedSectionIds);

    void UpdateItem(Item item);
    /// <summary>
    /// Only the notes panel height changes, so the rest of the item does not have to be rewritten.
    /// </summary>
    void UpdateItemNotesHeight(int itemId, double height);
    void DeleteItem(int itemId);

    // ---- Tags ----

    IReadOnlyList<string> GetTagsForItem(int itemId);
    /// <summary>
    /// Replaces the item's whole tag set with tagNames rather than adding to it.
    /// </summary>
    void SetItemTags(int itemId, IEnumerable<string> tagNames);
    IReadOnlyList<TagCount> GetTagCounts();
    IReadOnlyList<Item> GetItemsByTag(int tagId);

    // Rename, merge into another existing tag, or delete a tag outright
    // (cascades to its item links). The tag column sidebar is the only UI
    // that calls these.
    void RenameTag(int tagId, string newName);
    /// <summary>
    /// The source tag's item links go to targetTagId, so every item keeps at least one of the two
    /// tags.
    /// </summary>
    void MergeTags(int sourceTagId, int targetTagId);
    void DeleteTag(int tagId);

    // Sets the tag's display colour (a #RRGGBB hex string shown as the row's swatch tint,
    // or null to clear it back to the default folder icon). The tag column is the only
    // UI calling this; the colour is purely cosmetic and never affects FTS or filtering.
    void SetTagColor(int tagId, string? color);

    // Point a tag at a new hierarchical parent (or null to make it a root). Used by the tag
    // column's "Move to…" / drag-drop overlay. Rejects the move if the new parent is the tag
    // itself or one of its descendants (which would create a cycle). Auto-position is left
    // unchanged — the sidebar's grouped sort will fold it into the new parent's children
    // next time the library reloads.
    void UpdateTagParent(int tagId, int? parentTagId);

    // Persists a new Position (0-based) for each tag in `orderedTagIds`, in one transaction.
    // Used by the tag-column drag-and-drop reorder; not exercised by filtering or FTS.
    void ReorderTags(IReadOnlyList<int> orderedTagIds);

    // ---- Pdf annotations (highlights / notes) ----

    IReadOnlyList<PdfAnnotation> GetAnnotations(int itemId);
    int AddAnnotation(PdfAnnotation annotation);
    void UpdateAnnotation(PdfAnnotation annotation);
    void DeleteAnnotation(int annotationId);

    // ---- Scrapbook cards (visual words) ----

    IReadOnlyList<ScrapbookCard> GetCards(int itemId);
    int AddCard(ScrapbookCard card);
    void UpdateCard(ScrapbookCard card);
    void DeleteCard(int cardId);

    // ---- Forms (Item.Type == Form) ----

    IReadOnlyList<FormTemplate> GetTemplates();
    FormTemplate? GetTemplate(int templateId);
    int AddTemplate(FormTemplate template);
    void UpdateTemplate(FormTemplate template);
    void DeleteTemplate(int templateId);

    /// <summary>
    /// Elements belong to one template; GetFormValues keys a form's values by element.
    /// </summary>
    IReadOnlyList<FormTemplateElement> GetTemplateElements(int templateId);
    int AddTemplateElement(FormTemplateElement element);
    void UpdateTemplateElement(FormTemplateElement element);
    void DeleteTemplateElement(int elementId);

    IReadOnlyList<FormValue> GetFormValues(int itemId);
    /// <summary>
    /// One value per item, element and row; writing the same key again overwrites it instead of
    /// adding a duplicate.
    /// </summary>
    void UpsertFormValue(FormValue value);
    void DeleteFormValue(int itemId, int elementId, int rowIndex);
    /// <summary>
    /// Clears a whole row of a repeatable element, whereas DeleteFormValue clears a single cell.
    /// </summary>
    void DeleteFormRow(int itemId, int repeatableElementId, int rowIndex);
    /// <summary>
    /// Shows how many forms depend on a template before it is deleted.
    /// </summary>
    int CountFormsUsingTemplate(int templateId);

    // ---- Saved searches ----

    IReadOnlyList<SavedSearch> GetSavedSearches();
    int AddSavedSearch(string name, string query);
    void RenameSavedSearch(int id, string name);
    void UpdateSavedSearchQuery(int id, string query);
    void DeleteSavedSearch(int id);
    void ReorderSavedSearches(IReadOnlyList<int> orderedIds);

    // ---- Saved sets (named, persistent selections of items) ----

    IReadOnlyList<SavedSet> GetSavedSets();
    /// <summary>
    /// sourceQuery records the search the set came from and may be null for a hand-picked set.
    /// </summary>
    int AddSavedSet(string name, string? sourceQuery, IEnumerable<int> itemIds);
    void RenameSavedSet(int id, string name);
    void DeleteSavedSet(int id);
    void ReorderSavedSets(IReadOnlyList<int> orderedIds);
    IReadOnlyList<Item> GetSetItems(int setId);
    void AddItemsToSet(int setId, IEnumerable<int> itemIds);
    void RemoveItemFromSet(int setId, int itemId);

    // ---- App-wide settings (Scrapbook folder, default library, etc.) ----

    string? GetSetting(string key);
    /// <summary>
    /// Returns every setting at once, so callers avoid one lookup per key.
    /// </summary>
    IReadOnlyDictionary<string, string> GetSettings();
    void SetSetting(string key, string value);
}
