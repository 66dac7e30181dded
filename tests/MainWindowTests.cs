/*
 * Walks one headless main window from start to saved search. The licence dialog opens first and is
 * cancelled. The tree is then used to add a book and a section, and a markdown note is created,
 * saved and searched for. The search is saved as a search and as a set, and the section is
 * targeted again after Clear. The dialog captured by the class handler and the fixture's queued
 * dialog texts connect the steps.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.Licensing;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;
using Xunit;
using static Scrapbook.Tests.UiKit;

namespace Scrapbook.Tests;

public sealed class MainWindowTests : IDisposable
{
    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    [AvaloniaFact]
    public void Window_opens_behind_the_licence_gate_and_files_searches_and_saves_an_item()
    {
        LicenseDialog? gate = null;
        // The class handler keeps the LicenseDialog once it opens; disposing the subscription at
        // the end of the test detaches it.
        using var watch = Window.WindowOpenedEvent.AddClassHandler<LicenseDialog>((d, _) => gate = d);
        var window = new MainWindow();
        var vm = _c.NewViewModel();
        window.DataContext = vm;
        LicenseGate.AttachStartupGate(window);
        window.Show();
        // Running the dispatcher's jobs lets the startup gate open its dialog before the
        // assertions.
        Dispatcher.UIThread.RunJobs();

        // The licence dialog comes first and wants a key.
        Assert.NotNull(gate);
        // Activate with no key entered leaves the dialog open and shows a prompt in its status
        // text.
        Click(gate, Button(gate, "Activate"));
        Assert.Equal("Enter a key to continue.", gate.FindControl<TextBlock>("StatusText")!.Text);
        // After Cancel, the main window below must still be usable, with the seeded collection and
        // its "Theology" book shown.
        Click(gate, Button(gate, "Cancel"));

        // The tree shows the seeded collection; a book and a section are added from its rows' menus.
        Assert.Contains(_c.Entry.Name, Texts(window));
        Assert.Contains("Theology", Texts(window));
        var library = vm.Libraries.Single(l => l.IsActive);
        Menu(window, library, "Add book");
        var book = library.Notebooks.Last();
        Rename(window, book, "Mountains");
        Menu(window, book, "Add section");
        var section = book.Sections.Last();
        Rename(window, section, "Cascades");
        Assert.Equal("Cascades", _c.Repo.GetSections(book.Id).Single().Name);

        // + Item in the picked section, as a note with markdown notes.
        Click(window, Row(window, section));
        Click(window, Button(window, "+ Item to Cascades"));
        window.FindControl<TextBox>("TitleBox")!.Text = "Mount Rainier";
        window.GetVisualDescendants().OfType<ComboBox>().First(c => c.ItemsSource == vm.Editor.Types).SelectedItem = ItemType.Note;
        Dispatcher.UIThread.RunJobs();
        var notes = window.FindControl<TextBox>("NotesSource")!;
        // Selecting characters 0 to 8, "Glaciers", and pressing B wraps that selection in double
        // asterisks in the stored content.
        notes.Text = "Glaciers of Rainier";
        notes.Focus();
        notes.SelectionStart = 0;
        notes.SelectionEnd = 8;
        Click(window, Button(window, "B"));
        Assert.Equal("**Glaciers** of Rainier", vm.Editor.ContentText);
        // Tab index 1 is the notes preview; it must show the rendered text.
        window.FindControl<TabControl>("NotesTabs")!.SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.Contains(Texts(window.FindControl<Panel>("NotesPreviewHost")!), t => t.Contains("Glaciers"));
        Click(window, Button(window, "Save"));
        Assert.Contains("Mount Rainier", Texts(window.FindControl<TreeView>("LibraryTree")!));

        // Found by search; the search is saved and run again, the results kept as a set.
        window.FindControl<TextBox>("SearchBox")!.Text = "rainier";
        Click(window, Button(window, "Search"));
        var results = window.FindControl<ListBox>("ResultsList")!;
        Assert.Contains("Mount Rainier", Texts(results));
        // Queued texts answer the name prompts in order: "Peaks" names the saved search and
        // "Climbs" names the set.
        _c.Dialogs.Texts.Enqueue("Peaks");
        Click(window, Button(window, "Save search"));
        _c.Dialogs.Texts.Enqueue("Climbs");
        Click(window, Button(window, "Save as set"));
        Click(window, Button(window, "Clear"));
        Assert.Empty(vm.Items);
        // The search left the section; one click on its row makes it the target of + Item again.
        Assert.False(Button(window, "+ Item").IsEffectivelyEnabled);
        Click(window, Row(window, section));
        Click(window, Button(window, "+ Item to Cascades"));
        Assert.True(vm.Editor.IsNew);
        var saved = window.FindControl<ItemsControl>("SavedSearchList")!;
        // Clicking the last button whose text contains "Peaks" runs the saved search again and
        // fills the results.
        Click(window, saved.GetVisualDescendants().OfType<Button>().Last(b => Texts(b).Contains("Peaks")));
        Assert.Contains("Mount Rainier", Texts(results));
        // "(1)" is the set's item count, which matches the single stored set item.
        Assert.Contains("(1)", Texts(window.FindControl<ItemsControl>("SavedSetList")!));
        var set = vm.SavedSets.Single(s => s.Name == "Climbs");
        Assert.Equal("Mount Rainier", Assert.Single(_c.Repo.GetSetItems(set.Id)).Title);
    }
}
