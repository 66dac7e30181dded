/*
 * Seeds an empty repository with a starter library: two notebooks, their sections (one nested
 * under another), seven tagged items and two coloured tags. Each step feeds the id returned by one
 * repository call into the next: library into notebooks, notebook into sections, section into
 * items. Items are added with their tags first, and the tags are coloured last, because colouring
 * looks tags up by name among those that already exist.
 */
using System;
using Scrapbook.Domain;

namespace Scrapbook.Data;

/// <summary>
/// First-run content so the app never opens on an empty wall. It only ever seeds a
/// database that has no libraries at all, so it never overwrites a real collection.
/// </summary>
public static class SampleData
{
    public static void SeedIfEmpty(IScrapbookRepository repo, string rootPath)
    {
        // Any library at all, seeded or user-made, makes the whole method a no-op.
        if (repo.GetLibraries().Count > 0) return;

        // AddLibrary returns the new library's id, which both notebooks below use as their
        // LibraryId.
        var library = repo.AddLibrary(new Library { Name = "My Collection", RootPath = rootPath });

        int theology = repo.AddNotebook(new Notebook { LibraryId = library, Name = "Theology", Color = "#C5CAE9", Position = 0 });
        // Position orders siblings, so Articles (0) comes before References (1) within Theology.
        int articles = repo.AddSection(new Section { NotebookId = theology, Name = "Articles", Position = 0 });

        Add(repo, new Item
        {
            SectionId = articles,
            Type = ItemType.Article,
            Title = "The shape of early creeds",
            Site = "patristics.example",
            SourceUrl = "https://patristics.example/creeds",
            ContentText = "An overview of how the earliest confessions of faith took form."
        }, "history", "creeds");

        Add(repo, new Item
        {
            SectionId = articles,
            Type = ItemType.Article,
            Title = "Reading the Psalms as poetry",
            Site = "biblioblog.example",
            SourceUrl = "https://biblioblog.example/psalms",
            ContentText = "Why Hebrew parallelism matters when you read the Psalter."
        }, "bible", "poetry");

        // Setting ParentSectionId nests Drafts inside Articles, so the Theology tree has a second
        // level of sections.
        int drafts = repo.AddSection(new Section { NotebookId = theology, ParentSectionId = articles, Name = "Drafts", Color = "#FFF9C4", Position = 0 });
        Add(repo, new Item
        {
            SectionId = drafts,
            Type = ItemType.Note,
            Title = "Notes towards a creeds essay",
            Notes = "Outline the move from oral confession to written symbol."
        }, "creeds", "draft");

        int references = repo.AddSection(new Section { NotebookId = theology, Name = "References", Position = 1 });
        Add(repo, new Item
        {
            SectionId = references,
            Type = ItemType.Link,
            Title = "Greek New Testament (online)",
            SourceUrl = "https://example.org/gnt"
        }, "bible", "reference");

        // A second notebook, so the folder tree has depth from the first run.
        int ideas = repo.AddNotebook(new Notebook { LibraryId = library, Name = "Software Ideas", Position = 1 });
        int inbox = repo.AddSection(new Section { NotebookId = ideas, Name = "Ideas", Position = 0 });

        Add(repo, new Item
        {
            SectionId = inbox,
            Type = ItemType.Note,
            Status = ItemStatus.Unread,
            Title = "Commonplace search syntax",
            Notes = "Support tag:, site: and after: filters like the brief suggests."
        }, "ideas", "search");

        Add(repo, new Item
        {
            SectionId = inbox,
            Type = ItemType.Note,
            Status = ItemStatus.Unread,
            Title = "Browser clipper later",
            Notes = "Send URL, title, selected text and a screenshot into the inbox section."
        }, "ideas", "clipper");

        int pdfs = repo.AddSection(new Section { NotebookId = ideas, Name = "PDFs", Position = 1 });
        Add(repo, new Item
        {
            SectionId = pdfs,
            Type = ItemType.Pdf,
            Status = ItemStatus.Useful,
            Title = "SQLite FTS5 reference (saved)",
            FilePath = "files/pdf/fts5.pdf"
        }, "sqlite", "reference");

        // Give the seeded tags a colour so the user sees the tag-colour feature on first run.
        ColourTag(repo, "bible", "#42A5F5");
        // These calls must come after the Add calls, since ColourTag only finds tags that
        // SetItemTags has already created.
        ColourTag(repo, "ideas", "#66BB6A");
    }

    /// <summary>
    /// Colours the first tag whose name matches, ignoring case; if no tag matches, nothing is
    /// changed.
    /// </summary>
    private static void ColourTag(IScrapbookRepository repo, string name, string color)
    {
        // GetTagCounts is used here as the list of every tag with its id, scanned in order.
        foreach (var tag in repo.GetTagCounts())
        {
            if (string.Equals(tag.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                repo.SetTagColor(tag.TagId, color);
                // Returning after the first match leaves any later same-named tag uncoloured.
                return;
            }
        }
    }

    /// <summary>
    /// Inserts the item, then attaches the given tag names to the id AddItem returns.
    /// </summary>
    private static void Add(IScrapbookRepository repo, Item item, params string[] tags)
    {
        int id = repo.AddItem(item);
        // With no tag names, SetItemTags is skipped; every call in SeedIfEmpty passes two.
        if (tags.Length > 0) repo.SetItemTags(id, tags);
    }
}
