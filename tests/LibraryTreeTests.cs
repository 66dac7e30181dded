/*
 * Drives the library tree of a headless main window through row menus, clicks, key presses and a
 * mouse drag, and checks each change in the fixture's settings and repository. The first test
 * works on collections: it adds one from a second database, switches, renames, colours, sets a
 * default item type and removes. The second test works on books and sections: it colours them,
 * reorders by drag and deletes behind a confirm answer. Window and input work goes through the
 * statically imported UiKit helpers. Choose is the shared step for submenus whose entries are
 * buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.Services;
using Scrapbook.Data;
using Scrapbook.Domain;
using Xunit;
using static Scrapbook.Tests.UiKit;

namespace Scrapbook.Tests;

public sealed class LibraryTreeTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own fixture and Dispose
    /// tears it down afterwards.
    /// </summary>
    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    /// <summary>Opens the row's submenu <paramref name="header"/> and presses the entry of <paramref name="choice"/>.</summary>
    private static void Choose(Window w, object node, string header, object choice)
    {
        var menu = OpenMenu(w, node);
        var sub = menu.Items.OfType<MenuItem>().First(m => m.Header as string == header);
        // Opening the submenu and running the dispatcher's jobs lets its entries get containers,
        // so ContainerFromItem can find the one for choice.
        sub.IsSubMenuOpen = true;
        Dispatcher.UIThread.RunJobs();
        var button = ((MenuItem)sub.ContainerFromItem(choice)!).GetVisualDescendants().OfType<Button>().First();
        // The entry's button command is run directly, with the button's own parameter, rather than
        // through a pointer click.
        button.Command!.Execute(button.CommandParameter);
        // The menu is closed and jobs flushed so the next step starts with no menu open.
        menu.Close();
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Collections_are_added_switched_renamed_coloured_typed_and_removed()
    {
        // A second database in a "travel" subfolder holds library Travel, book Alps and section
        // Passes. The Passes text later proves that this collection's tree is the one shown.
        var travel = Path.Combine(_c.Folder, "travel");
        Directory.CreateDirectory(travel);
        var other = new SqliteScrapbookRepository(Path.Combine(travel, AppSettingsService.DatabaseFileNameOnly));
        other.EnsureCreated();
        var nb = other.AddNotebook(new Notebook { LibraryId = other.AddLibrary(new Library { Name = "Travel", RootPath = travel }), Name = "Alps" });
        other.AddSection(new Section { NotebookId = nb, Name = "Passes" });
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        var mine = vm.Libraries.Single();

        // The folder is offered by the add dialog; once added it is the open collection.
        // Headless, the left column clips this button, so its command is run as a click would.
        Button(window, "Add existing…").Command!.Execute(null);
        var tree = window.FindControl<TreeView>("LibraryTree")!;
        // The added collection's tree loads asynchronously, so the test waits for its section name
        // before asserting.
        await Until(() => Texts(tree).Contains("Passes"));
        Assert.Contains("Passes", Texts(tree));
        var added = _c.Settings.Collections.Single(c => c.Name == "Travel");
        Assert.Equal(added.Id, _c.Settings.ActiveCollectionId);

        // Picking the first collection's row opens it again.
        Click(window, Row(window, vm.Libraries[0]));
        Assert.Equal(mine.CollectionId, _c.Settings.ActiveCollectionId);
        Assert.Contains("Theology", Texts(tree));
        Assert.DoesNotContain("Passes", Texts(tree));

        var travelRow = vm.Libraries[1];
        Menu(window, travelRow, "Rename");
        Rename(window, travelRow, "Trips");
        // A second rename is started and then cancelled with Escape; editing must end, and the
        // name stays "Trips", as the next assertions show.
        Menu(window, travelRow, "Rename");
        window.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(travelRow.IsEditing);
        // The third colour swatch is chosen, and both the new name and the colour must be stored
        // on the collection's settings entry.
        Choose(window, travelRow, "Colour", travelRow.ColourOptions[2]);
        Assert.Equal(("Trips", travelRow.ColourOptions[2].Color), (added.Name, added.Color));
        Assert.Contains("Trips", Texts(tree));

        // The open collection's default type is the type of a new item.
        var open = vm.Libraries[0];
        Choose(window, open, "Default item type", open.DefaultTypeOptions.Single(o => o.Type == ItemType.Note));
        Assert.Equal(ItemType.Note, _c.Settings.Collections.Single(c => c.Id == mine.CollectionId).DefaultItemType);
        // Adding an item under the open collection's first section must start the editor with the
        // Note type just chosen.
        Menu(window, open.Notebooks[0].Sections[0], "Add item");
        Assert.Equal(ItemType.Note, vm.Editor.Type);

        // Removing drops the collection only from the settings list; its database file must stay
        // on disk.
        Menu(window, travelRow, "Remove from list");
        Assert.Equal([mine.CollectionId], _c.Settings.Collections.Select(c => c.Id));
        Assert.DoesNotContain("Trips", Texts(tree));
        Assert.True(File.Exists(Path.Combine(travel, AppSettingsService.DatabaseFileNameOnly)));
    }

    [AvaloniaFact]
    public async Task Books_and_sections_are_coloured_dragged_into_place_and_deleted_on_confirm()
    {
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        var theology = vm.Libraries[0].Notebooks[0];
        // Book and section colours are stored in the repository, not in settings, so they are read
        // back from there.
        Choose(window, theology, "Colour", theology.ColourOptions[3]);
        Assert.Equal(theology.ColourOptions[3].Color, _c.Repo.GetNotebooks(vm.Libraries[0].LibraryId)[0].Color);
        var articles = theology.Sections[0];
        Choose(window, articles, "Colour", articles.ColourOptions[1]);
        Assert.Equal(articles.ColourOptions[1].Color, _c.Repo.GetSections(theology.Id).Single(s => s.Id == articles.SectionId).Color);

        // Articles is dragged onto References, the section below it.
        var references = theology.Sections[1];
        // Points near the top-left of each row are turned into window coordinates for the drag.
        var from = Row(window, articles).TranslatePoint(new Point(5, 5), window)!.Value;
        var to = Row(window, references).TranslatePoint(new Point(5, 5), window)!.Value;
        // Press, a short move with the button held, a move onto References and release make up the
        // drag gesture.
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(from + new Point(0, 10), RawInputModifiers.LeftMouseButton);
        window.MouseMove(to, RawInputModifiers.LeftMouseButton);
        window.MouseUp(to, MouseButton.Left);
        // The drop lands asynchronously. Afterwards References must come first, and the top-level
        // sections ordered by Position must be References, then Articles.
        await Until(() => theology.Sections[0] == references);
        Assert.Equal([references.SectionId, articles.SectionId],
            _c.Repo.GetSections(theology.Id).Where(s => s.ParentSectionId is null).OrderBy(s => s.Position).Select(s => s.Id));

        // An empty section goes without asking; one with items stays when the answer is no.
        Menu(window, theology, "Add section");
        var empty = theology.Sections.Last();
        Rename(window, empty, "Empty");
        // With confirms answered no, the empty section is deleted anyway, while References, which
        // holds items, is kept. The assertion that follows shows both results.
        _c.Dialogs.Confirms = false;
        Menu(window, empty, "Delete");
        Menu(window, references, "Delete");
        Assert.Equal([references.SectionId, articles.SectionId],
            _c.Repo.GetSections(theology.Id).Where(s => s.ParentSectionId is null).Select(s => s.Id));
        _c.Dialogs.Confirms = true;
        // With confirms answered yes, the same delete removes References from the repository and
        // from the tree.
        Menu(window, references, "Delete");
        Assert.DoesNotContain(_c.Repo.GetSections(theology.Id), s => s.Id == references.SectionId);
        Assert.DoesNotContain("References", Texts(window.FindControl<TreeView>("LibraryTree")!));
    }
}
