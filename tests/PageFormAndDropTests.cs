/*
 * Covers scrapbook page cards, form items built from templates, files dropped on the window, and
 * restoring the window's size and column widths. The card and form tests drive real controls with
 * headless clicks and drags, then read the stored cards and form values back from the repository.
 * Png writes the same pic.png each time it is called. Drag is one press, one move and one release,
 * followed by a dispatcher flush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;
using Xunit;
using static Scrapbook.Tests.UiKit;

namespace Scrapbook.Tests;

public sealed class PageFormAndDropTests : IDisposable
{
    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Every call writes the same path, so later calls overwrite the earlier file and return the
    /// same path.
    /// </summary>
    private string Png()
    {
        var png = Path.Combine(_c.Folder, "pic.png");
        File.WriteAllBytes(png, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
        return png;
    }

    /// <summary>Presses at <paramref name="at"/> in <paramref name="c"/>, drags by (dx, dy) and lets go.</summary>
    private static void Drag(Window w, Control c, Point at, double dx, double dy)
    {
        var p = c.TranslatePoint(at, w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseMove(p + new Point(dx, dy), RawInputModifiers.LeftMouseButton);
        w.MouseUp(p + new Point(dx, dy), MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Page_cards_are_added_moved_resized_coloured_edited_and_deleted()
    {
        var vm = _c.NewViewModel();
        // The page item is stored straight in the repository in the first section and then
        // selected, which opens the card editor.
        var item = new Item { SectionId = vm.Libraries[0].Notebooks[0].Sections[0].SectionId, Type = ItemType.ScrapbookPage, Title = "Board" };
        item.Id = _c.Repo.AddItem(item);
        var window = ShowWindow(vm);
        vm.SelectedItem = item;
        Dispatcher.UIThread.RunJobs();
        _c.Dialogs.PickedFile = Png();
        Click(window, Button(window, "+ Text card"));
        Click(window, Button(window, "+ Image card"));
        // The image card loads its picture asynchronously, so the test waits for two cards before
        // adding the link card.
        await Until(() => vm.Editor.Cards.Count == 2);
        Click(window, Button(window, "+ Link card"));
        Assert.Equal(3, _c.Repo.GetCards(item.Id).Count);
        Assert.NotNull(vm.Editor.Cards[1].Image);

        var page = window.FindControl<ScrollViewer>("PageScroll")!;
        Border View(ScrapbookCardViewModel card) => page.GetVisualDescendants().OfType<Border>().First(b => b.DataContext == card && b.Child is Grid);
        var text = vm.Editor.Cards[0];
        // The first child of the card's inner grid is its header, the handle used for moving.
        var header = (Grid)((Grid)View(text).Child!).Children[0];
        // Moving by (300, 200) lands at (320, 220), so the card started at (20, 20). The expected
        // ZOrder of 3 for this card is checked against the stored value.
        Drag(window, header, new Point(1, 5), 300, 200);
        // The third child of the link card's grid is the resize grip. Growing it by (60, 40) gives
        // 280 by 180, so the card started at 220 by 140.
        var grip = ((Grid)View(vm.Editor.Cards[2]).Child!).Children[2];
        // Headless drawing hit-tests the grip's one-rounded-corner path some pixels low: press near its foot.
        Drag(window, grip, new Point(8, 14), 60, 40);
        ScrapbookCard Stored(int i) => _c.Repo.GetCards(item.Id).Single(c => c.Id == vm.Editor.Cards[i].CardId);
        Assert.Equal((320d, 220d, 3), (Stored(0).X, Stored(0).Y, Stored(0).ZOrder));
        Assert.Equal((280d, 180d), (Stored(2).Width, Stored(2).Height));

        // The moved text card is coloured, edited and rendered; the link card is deleted.
        Button CardButton(int i, string content) => View(vm.Editor.Cards[i]).GetVisualDescendants().OfType<Button>().First(b => b.Content as string == content);
        var colour = CardButton(0, "🎨");
        Click(window, colour);
        ((ItemsControl)((Flyout)colour.Flyout!).Content!).GetVisualDescendants().OfType<Button>().ElementAt(1).Command!.Execute(null);
        colour.Flyout.Hide();
        View(text).GetVisualDescendants().OfType<TextBox>().First(t => t.AcceptsReturn).Text = "**Basalt** columns";
        // The ✎ button stores the edited text and colour and shows the rendered markdown with
        // "Basalt".
        Click(window, CardButton(0, "✎"));
        Assert.Equal(("**Basalt** columns", text.ColourOptions[1].Color), (Stored(0).Text, Stored(0).Color));
        Assert.Contains(Texts(View(text)), t => t.Contains("Basalt"));
        Click(window, CardButton(2, "✕"));
        Assert.Equal(2, _c.Repo.GetCards(item.Id).Count);

        // The last page swatch is in reach at the default size and colours the page.
        Click(window, window.FindControl<ItemsControl>("PageSwatches")!.GetVisualDescendants().OfType<Button>().Last());
        // The page's background brush, which is the ScrollViewer content's background, must take
        // the last swatch's colour.
        Assert.Equal(Color.Parse("#BCAAA4"), ((ISolidColorBrush)((Panel)page.Content!).Background!).Color);
    }

    [AvaloniaFact]
    public async Task Form_from_a_template_stores_fields_rows_a_tick_and_an_upload()
    {
        var tpl = _c.Repo.AddTemplate(new FormTemplate { Name = "Survey" });
        // Each element is placed at x 20 with the given y and a size of 300 by 40; its FieldKey
        // equals its title and its ZOrder is the y value. In the "Step" call the inner El runs
        // first, so "Steps" exists as its parent.
        int El(FieldKind kind, string title, double y, int? parent = null) => _c.Repo.AddTemplateElement(new FormTemplateElement
            { TemplateId = tpl, Kind = kind, Title = title, FieldKey = title, ParentElementId = parent, X = 20, Y = y, Width = 300, Height = 40, ZOrder = (int)y });
        var name = El(FieldKind.TextField, "Name", 10);
        var done = El(FieldKind.Checkbox, "Done", 80);
        var step = El(FieldKind.TextField, "Step", 0, El(FieldKind.RepeatableList, "Steps", 130));
        var scan = El(FieldKind.FileUpload, "Scan", 400);
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        var section = vm.Libraries[0].Notebooks[0].Sections[0];
        vm.SelectedNode = section;
        Dispatcher.UIThread.RunJobs();
        _c.Dialogs.PickedTemplate = tpl;
        Click(window, Button(window, "+ Form to " + section.Name));
        // The editor lists four top-level fields: Name, Done, Steps and Scan. Step, the nested
        // field, sits in Steps' rows.
        await Until(() => vm.Editor?.FormFields.Count == 4);

        var form = window.FindControl<ScrollViewer>("FormScroll")!;
        TextBox Box(object field) => form.GetVisualDescendants().OfType<TextBox>().First(t => t.DataContext == field && t.IsEffectivelyVisible);
        Box(vm.Editor.FormFields[0]).Text = "Ada";
        // After one added row there are two rows, so a repeatable list starts with one row.
        Click(window, Button(window, "+ Add row"));
        var rows = vm.Editor.FormFields[2].Rows;
        Box(rows[0].Fields[0]).Text = "Survey the ridge";
        Box(rows[1].Fields[0]).Text = "Map the cave";
        Click(window, form.GetVisualDescendants().OfType<CheckBox>().First(c => c.DataContext == vm.Editor.FormFields[1]));
        _c.Dialogs.PickedFile = Png();
        Click(window, Button(window, "Choose…"));

        var item = vm.Editor.ItemId;
        // Five values are expected: Name, the Done tick, two Step rows and the upload.
        await Until(() => _c.Repo.GetFormValues(item).Count == 5);
        var values = _c.Repo.GetFormValues(item);
        Assert.Equal("Ada", values.Single(v => v.ElementId == name).Text);
        Assert.True(values.Single(v => v.ElementId == done).Bool);
        Assert.Equal(["Survey the ridge", "Map the cave"], values.Where(v => v.ElementId == step).OrderBy(v => v.RowIndex).Select(v => v.Text));
        Assert.EndsWith("pic.png", values.Single(v => v.ElementId == scan).FilePath);
        Assert.Contains(Texts(form), t => t.EndsWith("pic.png"));
        // Opening the item again must rebuild both rows from the stored values.
        vm.SelectedItem = _c.Repo.GetItems(section.SectionId).Single(i => i.Id == item);
        Assert.Equal(2, vm.Editor.FormFields[2].Rows.Count);
    }

    [AvaloniaFact]
    public async Task Files_dropped_on_the_window_are_filed_in_the_selected_section()
    {
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        var section = vm.Libraries[0].Notebooks[0].Sections[1];
        vm.SelectedNode = section;
        var pdf = Path.Combine(_c.Folder, "paper.pdf");
        PdfTests.WritePdf(pdf, "basalt columns");
        var data = new DataTransfer();
        foreach (var path in new[] { pdf, Png() })
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(path))!));
        // DragEnter then Drop at a point inside the window hands both files to the window's drop
        // handling.
        foreach (var step in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            window.DragDrop(new Point(640, 400), step, data, DragDropEffects.Copy, RawInputModifiers.None);

        // Imports finish asynchronously; the wait ends once the Images item exists.
        await Until(() => _c.Repo.GetItems(section.SectionId).Any(i => i.Type == ItemType.Images));
        var items = _c.Repo.GetItems(section.SectionId);
        Assert.Equal("basalt columns", items.Single(i => i.Type == ItemType.Pdf).ContentText);
        Assert.Single(items, i => i.Type == ItemType.Images);
        Assert.Contains("paper", Texts(window.FindControl<TreeView>("LibraryTree")!));
    }

    [AvaloniaFact]
    public void A_new_window_restores_the_closed_ones_size_and_column_widths()
    {
        // Reads the actual widths of the content grid's columns 0, 2 and 4.
        double[] Columns(Window w) => [.. new[] { 0, 2, 4 }.Select(i => w.FindControl<Grid>("ContentGrid")!.ColumnDefinitions[i].ActualWidth)];
        // The settings file is shared by every test's windows, so it starts and ends absent.
        var settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scrapbook", "ui-settings.json");
        File.Delete(settings);
        var window = ShowWindow(_c.NewViewModel());
        window.Width = 1000;
        window.Height = 700;
        Dispatcher.UIThread.RunJobs();
        // Dragging the first splitter 120 pixels sideways changes the column widths that are saved
        // when the window closes.
        Drag(window, window.GetVisualDescendants().OfType<GridSplitter>().First(), new Point(2, 100), 120, 0);
        var columns = Columns(window);
        window.Close();

        var again = ShowWindow(_c.NewViewModel());
        Assert.Equal((1000d, 700d), (again.Width, again.Height));
        // Widths are compared to within one pixel.
        Assert.Equal(columns, Columns(again), (a, b) => Math.Abs(a - b) < 1);
        File.Delete(settings);
    }
}
