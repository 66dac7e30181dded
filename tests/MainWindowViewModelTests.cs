/*
 * Runs main window view model commands directly, with no window shown, and checks the repository
 * afterwards. The tests cover removing an item from an open saved set, moving and nesting
 * sections, and importing dropped files by type. NewSection adds a book to the active library and
 * a section to that book, and returns the section's view model.
 */
using Avalonia.Headless.XUnit;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.Domain;
using Xunit;

namespace Scrapbook.Tests;

public sealed class MainWindowViewModelTests : IDisposable
{
    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    /// <summary>
    /// The new book and section are taken as the last entries of their lists, which is where the
    /// add commands put them.
    /// </summary>
    private SectionNodeViewModel NewSection(MainWindowViewModel vm)
    {
        var library = vm.Libraries.Single(l => l.IsActive);
        vm.AddNotebookCommand.Execute(library);
        var notebook = library.Notebooks.Last();
        vm.AddSectionCommand.Execute(notebook);
        return notebook.Sections.Last();
    }

    [AvaloniaFact]
    public void Item_removed_from_the_open_set_leaves_the_set()
    {
        var item = _c.Repo.GetAllItems()[0];
        var setId = _c.Repo.AddSavedSet("Reading", null, [item.Id]);
        var vm = _c.NewViewModel();
        vm.OpenSavedSetCommand.Execute(vm.SavedSets.Single(s => s.Id == setId));
        // Removing the item must clear the set in the repository, empty the shown items and drop
        // the set's count to 0.
        vm.RemoveFromOpenSetCommand.Execute(vm.Items.Single());
        Assert.Empty(_c.Repo.GetSetItems(setId));
        Assert.Empty(vm.Items);
        Assert.Equal(0, vm.SavedSets.Single(s => s.Id == setId).ItemCount);
    }

    [AvaloniaFact]
    public void Section_moves_and_nesting_are_stored()
    {
        var vm = _c.NewViewModel();
        var first = NewSection(vm);
        var notebook = vm.Libraries.Single(l => l.IsActive).Notebooks.Last();
        vm.AddSectionCommand.Execute(notebook);
        var second = notebook.Sections.Last();

        // Moving the second section up puts it before the first in the repository's order.
        vm.MoveUpCommand.Execute(second);
        Assert.Equal(new[] { second.SectionId, first.SectionId },
            _c.Repo.GetSections(notebook.Id).Select(s => s.Id));

        // Demoting the first section makes it a child of the section now above it, which is the
        // second. Promoting it makes it top-level again, with a null parent.
        vm.DemoteSectionCommand.Execute(first);
        Assert.Equal(second.SectionId, _c.Repo.GetSections(notebook.Id).Single(s => s.Id == first.SectionId).ParentSectionId);
        vm.PromoteSectionCommand.Execute(first);
        Assert.Null(_c.Repo.GetSections(notebook.Id).Single(s => s.Id == first.SectionId).ParentSectionId);
    }

    [AvaloniaFact]
    public async Task Dropped_files_become_items_of_their_types()
    {
        var vm = _c.NewViewModel();
        var section = NewSection(vm);
        vm.SelectedNode = section;
        var drop = Path.Combine(_c.Folder, "drop");
        Directory.CreateDirectory(drop);
        var pdf = Path.Combine(drop, "paper.pdf");
        PdfTests.WritePdf(pdf, "basalt columns");
        var rtf = Path.Combine(drop, "letter.rtf");
        File.WriteAllText(rtf, @"{\rtf1\ansi Dear reader}");
        var png = Path.Combine(drop, "pic.png");
        File.WriteAllBytes(png, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
        var txt = Path.Combine(drop, "list.txt");
        File.WriteAllText(txt, "x");

        // Makes the code-page encodings of System.Text.CodePagesEncodingProvider available before
        // the import runs.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        // Each file's type decides its item: the PDF becomes Pdf with its text and the RTF becomes
        // Article. The PNG becomes an Images item with one stored file. The .txt file becomes
        // Attachments, titled by its file name without extension.
        await vm.ImportDroppedFilesAsync([pdf, rtf, png, txt]);

        var items = _c.Repo.GetItems(section.SectionId);
        Assert.Equal("basalt columns", items.Single(i => i.Type == ItemType.Pdf).ContentText);
        Assert.Contains("Dear reader", items.Single(i => i.Type == ItemType.Article).ContentText);
        var images = items.Single(i => i.Type == ItemType.Images);
        Assert.Single(Directory.GetFiles(Path.Combine(_c.Entry.StorageFolder, images.FilePath!)));
        Assert.Equal("list", items.Single(i => i.Type == ItemType.Attachments).Title);
    }
}
