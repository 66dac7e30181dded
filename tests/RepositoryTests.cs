/*
 * Exercises SqliteScrapbookRepository against a real SQLite file for each test. TempRepo makes a
 * uniquely named database in the temp folder and deletes it, along with files sharing its name as
 * a prefix, afterwards. RepositoryTests seeds one library, a notebook named Travel and one
 * section, and its Add helper files items there with optional tags. The tests pin down ordering,
 * cascading deletes, tag normalisation, the search query syntax and schema migration.
 * SampleDataTests checks seeding on an empty store and on one that already has a library.
 */
using Microsoft.Data.Sqlite;
using Scrapbook.Data;
using Scrapbook.Domain;
using Xunit;

namespace Scrapbook.Tests;

/// <summary>A repository on a fresh temporary database file, deleted afterwards.</summary>
public abstract class TempRepo : IDisposable
{
    /// <summary>
    /// A GUID name keeps test classes running in parallel from sharing a file.
    /// </summary>
    protected readonly string DbPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");
    protected readonly SqliteScrapbookRepository Repo;

    /// <summary>
    /// Only constructs the repository; subclasses call EnsureCreated themselves.
    /// </summary>
    protected TempRepo() => Repo = new SqliteScrapbookRepository(DbPath);

    public void Dispose()
    {
        // Pooled connections can keep the file open and block deletion, so the pools are cleared
        // first.
        SqliteConnection.ClearAllPools();
        // The wildcard also catches files named after the database plus a suffix, such as SQLite's
        // -wal and -shm files or the "old" copy made by the migration test.
        foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(DbPath) + "*")) File.Delete(f);
    }
}

public class RepositoryTests : TempRepo
{
    /// <summary>
    /// Ids of the notebook and section built in the constructor; Add files every item in _sec.
    /// </summary>
    private readonly int _nb, _sec;

    public RepositoryTests()
    {
        Repo.EnsureCreated();
        var lib = Repo.AddLibrary(new Library { Name = "L", RootPath = "/r" });
        _nb = Repo.AddNotebook(new Notebook { LibraryId = lib, Name = "Travel" });
        _sec = Repo.AddSection(new Section { NotebookId = _nb, Name = "S" });
    }

    private int Add(string title, string? text = null, ItemType type = ItemType.Note, string? url = null,
                    string? site = null, DateTime? at = null, params string[] tags)
    {
        // CapturedUtc falls back to the current time when no date is given.
        var id = Repo.AddItem(new Item { SectionId = _sec, Title = title, ContentText = text, Type = type, SourceUrl = url,
                                         Site = site, CapturedUtc = at ?? DateTime.UtcNow });
        Repo.SetItemTags(id, tags);
        return id;
    }

    private static int[] Ids(IEnumerable<Item> items) => items.Select(i => i.Id).ToArray();
    /// <summary>
    /// Finds a tag's id by name in the counts; Single throws if the name is missing.
    /// </summary>
    private int TagId(string name) => Repo.GetTagCounts().Single(t => t.Name == name).TagId;

    [Fact]
    public void EnsureCreated_migrates_an_old_database_and_indexes_its_items()
    {
        // DbPath plus "old" matches TempRepo's cleanup pattern, so this file is deleted with the
        // rest.
        var path = DbPath + "old";
        using (var c = new SqliteConnection("Data Source=" + path))
        {
            c.Open();
            using var cmd = c.CreateCommand();
            // The old schema lacks columns the later asserts read, such as the item's page colour,
            // the tag's parent and the section's parent, and holds one section, one item and one
            // tag.
            cmd.CommandText = @"CREATE TABLE section (id INTEGER PRIMARY KEY AUTOINCREMENT, notebook_id INTEGER NOT NULL, name TEXT NOT NULL, position INTEGER NOT NULL DEFAULT 0);
CREATE TABLE item (id INTEGER PRIMARY KEY AUTOINCREMENT, section_id INTEGER NOT NULL, type INTEGER NOT NULL DEFAULT 0, title TEXT NOT NULL,
 source_url TEXT, author TEXT, site TEXT, captured_utc TEXT NOT NULL, status INTEGER NOT NULL DEFAULT 0, notes TEXT, content_text TEXT, file_path TEXT);
CREATE TABLE tag (id INTEGER PRIMARY KEY AUTOINCREMENT, name TEXT NOT NULL UNIQUE);
CREATE VIRTUAL TABLE item_fts USING fts5 (title, notes, content_text, content = 'item', content_rowid = 'id');
INSERT INTO section(notebook_id, name) VALUES (1, 'Old');
INSERT INTO item(section_id, title, captured_utc) VALUES (1, 'Old rainier', '2020-01-01T00:00:00.0000000Z');
INSERT INTO tag(name) VALUES ('old');";
            cmd.ExecuteNonQuery();
        }
        var repo = new SqliteScrapbookRepository(path);
        repo.EnsureCreated();
        using var db = new SqliteConnection("Data Source=" + path);
        db.Open();
        using var q = db.CreateCommand();
        q.CommandText = "SELECT COUNT(*) FROM sqlite_master WHERE name IN ('ix_section_parent', 'ix_form_value_item');";
        // COUNT(*) comes back as a long; two indexes missing from the old schema now exist, so the
        // migration ran.
        Assert.Equal(2L, q.ExecuteScalar());
        // A second call on the migrated file must succeed, so migration can be repeated.
        repo.EnsureCreated();

        // The pre-existing item is found by search, so the full-text index was filled for rows
        // already present.
        var item = Assert.Single(repo.Search("rainier"));
        item.PageColor = "#FFFFFF";
        repo.UpdateItem(item);
        Assert.Equal("#FFFFFF", repo.GetAllItems()[0].PageColor);
        // The old tag keeps id 1 and has no items, giving a count of 0.
        Assert.Equal(new TagCount(1, "old", 0), Assert.Single(repo.GetTagCounts()));
        // Migrated sections get a null parent, which makes the old section a root.
        Assert.Null(Assert.Single(repo.GetSections(1)).ParentSectionId);
    }

    [Fact]
    public void Items_round_trip_and_update_keeps_section_and_capture_time()
    {
        var at = new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc);
        var id = Repo.AddItem(new Item { SectionId = _sec, Title = "T", Type = ItemType.Form, Author = "A", CapturedUtc = at,
                                         Status = ItemStatus.Useful, NotesHeight = 120, FormTemplateId = 3, OriginalPath = "/o" });
        var item = Assert.Single(Repo.GetItems(_sec));
        Assert.Equal((id, ItemType.Form, "A", at, ItemStatus.Useful, 120.0, 3, "/o"),
            (item.Id, item.Type, item.Author, item.CapturedUtc, item.Status, item.NotesHeight, item.FormTemplateId, item.OriginalPath));

        item.Title = "T2";
        // SectionId and CapturedUtc change here but are expected unchanged after UpdateItem, while
        // UpdateItemNotesHeight sets the height on its own: 120 becomes 50.
        item.SectionId = 999;
        item.CapturedUtc = DateTime.UtcNow;
        Repo.UpdateItem(item);
        Repo.UpdateItemNotesHeight(id, 50);
        item = Repo.GetItems(_sec).Single();
        Assert.Equal(("T2", at, 50.0), (item.Title, item.CapturedUtc, item.NotesHeight));

        Repo.DeleteItem(id);
        Assert.Empty(Repo.GetAllItems());
    }

    [Fact]
    public void Notebooks_update_and_reorder()
    {
        var lib = Repo.GetLibraries().Single().Id;
        var b = Repo.AddNotebook(new Notebook { LibraryId = lib, Name = "B", Position = 5 });
        // The update passes no LibraryId and position 9, but the reorder then rewrites positions
        // from list order as 0 and 1.
        Repo.UpdateNotebook(new Notebook { Id = b, Name = "Bee", Color = "#123456", Position = 9 });
        Repo.ReorderNotebooks([b, _nb]);
        Assert.Equal(new[] { ("Bee", "#123456", 0), ("Travel", (string?)null, 1) },
            Repo.GetNotebooks(lib).Select(n => (n.Name, n.Color, n.Position)));
        // Deleting the notebook also removes its sections' items.
        Repo.DeleteNotebook(_nb);
        Assert.Empty(Repo.GetAllItems());
        Assert.Single(Repo.GetNotebooks(lib));
    }

    [Fact]
    public void DeleteSection_removes_the_subtree_and_its_items()
    {
        var child = Repo.AddSection(new Section { NotebookId = _nb, ParentSectionId = _sec, Name = "C" });
        var grandchild = Repo.AddSection(new Section { NotebookId = _nb, ParentSectionId = child, Name = "G" });
        var other = Repo.AddSection(new Section { NotebookId = _nb, Name = "O" });
        Repo.AddItem(new Item { SectionId = grandchild, Title = "deep" });
        var kept = Repo.AddItem(new Item { SectionId = other, Title = "kept" });

        // Deleting _sec takes its child, its grandchild and the item inside them, but not the
        // sibling root section or its item.
        Repo.DeleteSection(_sec);

        Assert.Equal(new[] { other }, Repo.GetSections(_nb).Select(s => s.Id));
        Assert.Equal(new[] { kept }, Ids(Repo.GetAllItems()));
    }

    [Fact]
    public void SetItemTags_replaces_the_set_with_trimmed_lowercase_unique_names()
    {
        var id = Add("a", tags: ["x"]);
        // " Research " and "research" collapse into one name, the empty string is dropped and
        // "Art" is lower-cased; the old tag "x" is unlinked but kept with count 0.
        Repo.SetItemTags(id, [" Research ", "research", "", "Art"]);
        Assert.Equal(new[] { "art", "research" }, Repo.GetTagsForItem(id));
        Assert.Contains(Repo.GetTagCounts(), t => t.Name == "x" && t.Count == 0);
        Assert.Equal(new[] { id }, Ids(Repo.GetItemsByTag(TagId("art"))));
    }

    [Fact]
    public void RenameTag_onto_an_existing_name_merges_and_blank_is_ignored()
    {
        var a = Add("a", tags: ["one"]);
        var b = Add("b", tags: ["two"]);
        // A blank rename changes nothing; the next rename stores the name lower-cased.
        Repo.RenameTag(TagId("one"), "  ");
        Repo.RenameTag(TagId("one"), "Uno");
        Assert.Equal(new[] { "uno" }, Repo.GetTagsForItem(a));

        // "UNO" lower-cases to the existing "uno", so the two tags merge into one tag with both
        // items.
        Repo.RenameTag(TagId("two"), "UNO");
        Assert.Equal(new[] { ("uno", 2) }, Repo.GetTagCounts().Select(t => (t.Name, t.Count)));
        Assert.Equal(new[] { "uno" }, Repo.GetTagsForItem(b));
    }

    [Fact]
    public void MergeTags_moves_items_and_detaches_children_of_the_source()
    {
        Add("a", tags: ["src", "dst"]);
        Add("b", tags: ["src", "kid"]);
        Repo.UpdateTagParent(TagId("kid"), TagId("src"));
        // Afterwards src is gone and dst holds both items, with item a, which had both tags,
        // counted once; kid becomes a root instead of moving under dst.
        Repo.MergeTags(TagId("src"), TagId("dst"));
        var counts = Repo.GetTagCounts().ToDictionary(t => t.Name);
        Assert.Equal(new[] { "dst", "kid" }, counts.Keys.Order());
        Assert.Equal(2, counts["dst"].Count);
        Assert.Null(counts["kid"].ParentTagId);
    }

    [Fact]
    public void DeleteTag_unlinks_items_and_makes_children_roots()
    {
        var a = Add("a", tags: ["gone", "stay"]);
        // The item keeps "stay", and "stay" loses its parent when "gone" is deleted.
        Repo.UpdateTagParent(TagId("stay"), TagId("gone"));
        Repo.DeleteTag(TagId("gone"));
        Assert.Equal(new[] { "stay" }, Repo.GetTagsForItem(a));
        Assert.Null(Repo.GetTagCounts().Single().ParentTagId);
    }

    [Fact]
    public void Tag_colour_parent_and_order_show_in_the_counts()
    {
        Add("a", tags: ["p", "c", "g"]);
        int p = TagId("p"), c = TagId("c"), g = TagId("g");
        Repo.SetTagColor(p, "#FF0000");
        Repo.UpdateTagParent(c, p);
        Repo.UpdateTagParent(g, c);
        // The counts follow the given order p, g, c, even though g is c's child.
        Repo.ReorderTags([p, g, c]);
        Assert.Equal(new[] { ("p", "#FF0000", (int?)null), ("g", null, c), ("c", null, p) },
            Repo.GetTagCounts().Select(t => (t.Name, t.Color, t.ParentTagId)));
    }

    [Fact]
    public void UpdateTagParent_ignores_a_move_that_would_make_a_cycle()
    {
        Add("a", tags: ["p", "c", "g"]);
        int p = TagId("p"), c = TagId("c"), g = TagId("g");
        Repo.UpdateTagParent(c, p);
        Repo.UpdateTagParent(g, c);
        // p under g would close the loop p → c → g → p, and p under itself is a loop too; both
        // moves are ignored, so p stays a root.
        Repo.UpdateTagParent(p, g);
        Repo.UpdateTagParent(p, p);
        Assert.Null(Repo.GetTagCounts().Single(t => t.TagId == p).ParentTagId);
    }

    [Fact]
    public void Search_matches_word_prefixes_and_drops_negated_words()
    {
        var a = Add("Mount Rainier", "glacier hike");
        Add("Rainier beer", "a lager");
        Add("Other", "nothing");
        // "rain" and "glac" match as word prefixes and both must hit, so only the first item
        // qualifies.
        Assert.Equal(new[] { a }, Ids(Repo.Search("rain glac")));
        // A leading minus drops items containing the word; "Rainier beer" has "lager" in its text.
        Assert.Equal(new[] { a }, Ids(Repo.Search("rainier -lager")));
        // OR accepts either word, giving two items.
        Assert.Equal(2, Repo.Search("glacier OR lager").Count);
        Assert.Empty(Repo.Search(""));
    }

    [Fact]
    public void Search_phrases_and_columns_match_exactly_where_asked()
    {
        var a = Add("New York trip", "notes");
        Add("York", "new things in york");
        // Quoted words must appear side by side and in order; the second item has both words, but
        // not adjacent.
        Assert.Equal(new[] { a }, Ids(Repo.Search("\"new york\"")));
        // "title:" restricts the match to the title; the second item has "new" only in its text.
        Assert.Equal(new[] { a }, Ids(Repo.Search("title:new")));
    }

    [Fact]
    public void Search_filters_by_tag_type_and_negation_without_words()
    {
        var a = Add("alpha", type: ItemType.Pdf, tags: ["red"]);
        var b = Add("beta", type: ItemType.Link, tags: ["red", "blue"]);
        var c = Add("gamma", type: ItemType.Pdf);
        // "tag:" ignores case ("Red" matches the stored "red"), and "-tag:" excludes items
        // carrying that tag.
        Assert.Equal(new[] { a }, Ids(Repo.Search("tag:Red -tag:blue")));
        // Filters combine with negated words: among the PDFs, the one titled alpha is dropped.
        Assert.Equal(new[] { c }, Ids(Repo.Search("type:pdf -alpha")));
        // A negated filter with no positive words still returns the remaining items.
        Assert.Equal(new[] { b }, Ids(Repo.Search("-type:pdf")));
    }

    [Fact]
    public void Search_filters_by_site_notebook_and_dates()
    {
        var old = Add("x", site: "news.org", at: new DateTime(2023, 6, 1, 12, 0, 0, DateTimeKind.Utc));
        var now = Add("y", site: "blog.net", at: new DateTime(2024, 3, 5, 12, 0, 0, DateTimeKind.Utc));
        // "site:" matches part of the site name: "news" finds news.org.
        Assert.Equal(new[] { old }, Ids(Repo.Search("site:news")));
        // "in:" matches the notebook by a leading part of its name, ignoring case; results list
        // the newest capture first.
        Assert.Equal(new[] { now, old }, Ids(Repo.Search("in:trav")));
        Assert.Empty(Repo.Search("in:work"));
        // "after:2024" keeps items from 2024 on, and "before:2024-03-05" excludes an item captured
        // at noon that day, so the bound is the start of the date.
        Assert.Equal(new[] { now }, Ids(Repo.Search("after:2024")));
        Assert.Equal(new[] { old }, Ids(Repo.Search("before:2024-03-05")));
    }

    [Fact]
    public void FindRelatedItems_ranks_by_shared_tags_then_same_site()
    {
        var me = Add("me", site: "a.org", tags: ["x", "y"]);
        var two = Add("two", tags: ["x", "y"]);
        var one = Add("one", tags: ["y"]);
        var site = Add("site", site: "A.org");
        Add("none", site: "b.org", tags: ["z"]);
        // "two" shares two tags and "one" shares one, while "site" shares none but has the same
        // site ignoring case; "none" matches nothing and is left out. The limit caps the list, and
        // 0 gives an empty one.
        Assert.Equal(new[] { two, one, site }, Ids(Repo.FindRelatedItems(me)));
        Assert.Single(Repo.FindRelatedItems(me, 1));
        Assert.Empty(Repo.FindRelatedItems(me, 0));
    }

    [Fact]
    public void FindItemsBySourceUrl_ignores_case_and_a_trailing_slash()
    {
        var a = Add("a", url: "https://Example.org/Page", at: DateTime.UtcNow.AddDays(-1));
        var b = Add("b", url: "https://example.org/page/");
        Add("c", url: "https://example.org/page2");
        // The argument is trimmed, and case and a trailing slash are ignored on either side, while
        // page2 differs; b comes first because a was captured a day earlier.
        Assert.Equal(new[] { b, a }, Ids(Repo.FindItemsBySourceUrl(" https://EXAMPLE.org/page ")));
        Assert.Equal(new[] { b, a }, Ids(Repo.FindItemsBySourceUrl("https://example.org/page/")));
        Assert.Empty(Repo.FindItemsBySourceUrl(" "));
    }

    [Fact]
    public void Saved_searches_append_rename_requery_reorder_and_delete()
    {
        var a = Repo.AddSavedSearch("A", "tag:x");
        var b = Repo.AddSavedSearch("B", "y");
        // New saved searches are appended at positions 0 and then 1.
        Assert.Equal(new[] { 0, 1 }, Repo.GetSavedSearches().Select(s => s.Position));
        Repo.RenameSavedSearch(a, "Z");
        Repo.UpdateSavedSearchQuery(a, "q");
        Repo.ReorderSavedSearches([b, a]);
        Assert.Equal(new[] { ("B", "y"), ("Z", "q") }, Repo.GetSavedSearches().Select(s => (s.Name, s.Query)));
        Repo.DeleteSavedSearch(b);
        Assert.Equal(a, Repo.GetSavedSearches().Single().Id);
    }

    [Fact]
    public void Saved_sets_keep_members_and_count_in_step()
    {
        int i1 = Add("1"), i2 = Add("2"), i3 = Add("3");
        var s = Repo.AddSavedSet("S", null, [i2, i1]);
        var t = Repo.AddSavedSet("T", "q", []);
        Repo.AddItemsToSet(s, [i1, i3]);
        // Initial members keep the given order, i2 before i1; adding i1 again is ignored and i3 is
        // appended.
        Assert.Equal(new[] { i2, i1, i3 }, Ids(Repo.GetSetItems(s)));
        Repo.RemoveItemFromSet(s, i2);
        // Deleting an item also drops it from sets, so S's count falls to 1, with only i1 left.
        Repo.DeleteItem(i3);
        Repo.RenameSavedSet(t, "U");
        Repo.ReorderSavedSets([t, s]);
        Assert.Equal(new[] { ("U", "q", 0), ("S", null, 1) },
            Repo.GetSavedSets().Select(x => (x.Name, x.SourceQuery, x.ItemCount)));
        Repo.DeleteSavedSet(s);
        Assert.Single(Repo.GetSavedSets());
    }

    [Fact]
    public void Cards_keep_z_order_and_their_text_is_searchable()
    {
        var page = Add("page", type: ItemType.ScrapbookPage);
        var back = Repo.AddCard(new ScrapbookCard { ItemId = page, Kind = CardKind.Text, ZOrder = 2, Text = "zebra" });
        var front = Repo.AddCard(new ScrapbookCard { ItemId = page, Kind = CardKind.Link, ZOrder = 1, Url = "u" });
        // Cards come back in ascending ZOrder, so front (1) precedes back (2) even though it was
        // added later.
        Assert.Equal(new[] { front, back }, Repo.GetCards(page).Select(c => c.Id));
        Assert.Equal(new[] { page }, Ids(Repo.Search("zebra")));

        // The update replaces the text and title but not the owning item: ItemId 999 is ignored,
        // and search follows the new content.
        Repo.UpdateCard(new ScrapbookCard { Id = back, ItemId = 999, Kind = CardKind.Text, Title = "okapi", ZOrder = 0 });
        Assert.Equal(("okapi", page), (Repo.GetCards(page)[0].Title, Repo.GetCards(page)[0].ItemId));
        Assert.Empty(Repo.Search("zebra"));
        Repo.DeleteCard(back);
        Assert.Empty(Repo.Search("okapi"));
    }

    [Fact]
    public void Form_values_upsert_per_slot_and_rows_delete_per_list()
    {
        var tpl = Repo.AddTemplate(new FormTemplate { Name = "Trip" });
        var form = Repo.AddItem(new Item { SectionId = _sec, Title = "f", Type = ItemType.Form, FormTemplateId = tpl });
        int El(FieldKind k, int? parent = null) => Repo.AddTemplateElement(new FormTemplateElement { TemplateId = tpl, Kind = k, ParentElementId = parent, FieldKey = "k" });
        // Two repeatable lists, each with one child cell; every element uses the key "k".
        int list = El(FieldKind.RepeatableList), other = El(FieldKind.RepeatableList);
        int cell = El(FieldKind.TextField, list), otherCell = El(FieldKind.Checkbox, other);
        void Put(int el, int row, string? text, bool? b = null) => Repo.UpsertFormValue(new FormValue { ItemId = form, ElementId = el, RowIndex = row, Text = text, Bool = b });

        Put(cell, 0, "first");
        // A second write to the same element and row replaces the first, so "first" is gone.
        Put(cell, 0, "walrus");
        Put(cell, 1, "second");
        Put(otherCell, 0, null, true);
        Assert.Equal(new[] { ("walrus", (bool?)null), ("second", null), (null, true) }, Repo.GetFormValues(form).Select(v => (v.Text, v.Bool)));
        Assert.Equal(new[] { form }, Ids(Repo.Search("walrus")));

        // Only row 0 of the list's cells is removed; row 1 keeps its index and is not renumbered,
        // and the other list's row 0 is untouched.
        Repo.DeleteFormRow(form, list, 0);
        Assert.Equal(new[] { (cell, 1), (otherCell, 0) }, Repo.GetFormValues(form).Select(v => (v.ElementId, v.RowIndex)));
        Repo.DeleteFormValue(form, otherCell, 0);
        Assert.Single(Repo.GetFormValues(form));
        // With "walrus" deleted, search no longer finds the form.
        Assert.Empty(Repo.Search("walrus"));
        Assert.Equal(1, Repo.CountFormsUsingTemplate(tpl));
    }

    [Fact]
    public void Templates_list_newest_update_first_and_delete_with_elements()
    {
        var a = Repo.AddTemplate(new FormTemplate { Name = "A", UpdatedUtc = DateTime.UtcNow.AddDays(-2) });
        var b = Repo.AddTemplate(new FormTemplate { Name = "B", UpdatedUtc = DateTime.UtcNow.AddDays(-1) });
        var el = Repo.AddTemplateElement(new FormTemplateElement { TemplateId = a, Kind = FieldKind.StaticText, FieldKey = "t" });
        // The update does not move the element: TemplateId b is ignored, and the element stays
        // under a with the new key and URL.
        Repo.UpdateTemplateElement(new FormTemplateElement { Id = el, TemplateId = b, Kind = FieldKind.StaticLink, FieldKey = "l", Url = "u" });
        Assert.Equal(("l", "u"), (Repo.GetTemplateElements(a)[0].FieldKey, Repo.GetTemplateElements(a)[0].Url));

        Repo.UpdateTemplate(new FormTemplate { Id = a, Name = "A2", PageColor = "#EEEEEE", UpdatedUtc = DateTime.UtcNow });
        // With UpdatedUtc set to now, A2 is the newest and lists before B.
        Assert.Equal(new[] { "A2", "B" }, Repo.GetTemplates().Select(t => t.Name));
        // Deleting a template also removes its elements.
        Repo.DeleteTemplate(a);
        Assert.Null(Repo.GetTemplate(a));
        Assert.Empty(Repo.GetTemplateElements(a));
    }

    [Fact]
    public void Settings_overwrite_and_null_deletes()
    {
        Repo.SetSetting("k", "1");
        Repo.SetSetting("k", "2");
        Repo.SetSetting("j", "3");
        Assert.Equal("2", Repo.GetSetting("k"));
        Repo.SetSetting("j", null);
        Assert.Null(Repo.GetSetting("j"));
        // Only "k" remains; a null value removed "j" instead of storing null.
        Assert.Equal(new Dictionary<string, string> { ["k"] = "2" }, Repo.GetSettings());
    }

    [Fact]
    public void Backup_writes_a_copy_that_opens_with_the_data()
    {
        Add("kept item", tags: ["t"]);
        var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        try
        {
            // The target folder does not exist yet; the backup is expected to create it.
            Repo.Backup(Path.Combine(dir, "copy.db"));
            var copy = new SqliteScrapbookRepository(Path.Combine(dir, "copy.db"));
            Assert.Equal("kept item", Assert.Single(copy.Search("tag:t")).Title);
            Assert.Equal("L", copy.GetLibraries().Single().Name);
        }
        finally
        {
            // Clears the pools so the copy's file is not held open when the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(dir, true);
        }
    }
}

public class SampleDataTests : TempRepo
{
    /// <summary>
    /// Only the schema is created; the store starts empty.
    /// </summary>
    public SampleDataTests() => Repo.EnsureCreated();

    [Fact]
    public void SeedIfEmpty_fills_an_empty_store_with_coloured_tags()
    {
        // Seeding is expected to create one library at the given root, two notebooks and seven
        // items, with colours set on some tags and not on others.
        SampleData.SeedIfEmpty(Repo, "/root");
        var lib = Assert.Single(Repo.GetLibraries());
        Assert.Equal("/root", lib.RootPath);
        Assert.Equal(2, Repo.GetNotebooks(lib.Id).Count);
        Assert.Equal(7, Repo.GetAllItems().Count);
        var tags = Repo.GetTagCounts().ToDictionary(t => t.Name);
        Assert.Equal(("#42A5F5", 2), (tags["bible"].Color, tags["bible"].Count));
        Assert.Equal("#66BB6A", tags["ideas"].Color);
        Assert.Null(tags["creeds"].Color);
    }

    [Fact]
    public void SeedIfEmpty_leaves_a_store_with_a_library_alone()
    {
        Repo.AddLibrary(new Library { Name = "Mine", RootPath = "/m" });
        // An existing library stops seeding entirely, so no items are added.
        SampleData.SeedIfEmpty(Repo, "/root");
        Assert.Equal("Mine", Repo.GetLibraries().Single().Name);
        Assert.Empty(Repo.GetAllItems());
    }
}
