/*
 * Drives the main window headlessly through PDF, Word/RTF and note items, then checks what reaches
 * the repository, the view models and the files passed to the dialog stub. Each test builds a view
 * model and window over a fresh TestCollection through NewItem. It scripts a file pick by setting
 * Dialogs.PickedFile before clicking the button that reads it. It then waits with Until on
 * asynchronous loads and saves before asserting, so no assertion races the work it checks.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;
using Xunit;
using static Scrapbook.Tests.UiKit;

namespace Scrapbook.Tests;

public sealed class PdfAndDocumentItemTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so each test gets its
    /// own collection.
    /// </summary>
    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    /// <summary>The window over a new item of <paramref name="type"/> in the first section.</summary>
    private (MainWindowViewModel, MainWindow) NewItem(ItemType type)
    {
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        // The call must be qualified: inside this class the unqualified name finds the private
        // NewItem first and never reaches the statically imported overload.
        UiKit.NewItem(window, vm, type);
        return (vm, window);
    }

    /// <summary>Presses at <paramref name="from"/>, moves through to <paramref name="to"/> and lets go (page pixels).</summary>
    private static void Drag(Window w, Visual page, Point from, Point to)
    {
        // The headless mouse events are raised on the window, so page pixel coordinates are
        // translated into window coordinates; the null-forgiving Value requires the page to be in
        // the window's visual tree.
        Point At(Point p) => page.TranslatePoint(p, w)!.Value;
        w.MouseDown(At(from), MouseButton.Left);
        // The midpoint move puts a move event between press and release; for a zero-length drag,
        // where from equals to, all points coincide and the gesture acts as a click.
        w.MouseMove(At((from + to) / 2));
        w.MouseMove(At(to));
        w.MouseUp(At(to), MouseButton.Left);
        // Runs the queued UI-thread work so the gesture's effects are applied before the caller
        // asserts.
        Dispatcher.UIThread.RunJobs();
    }

    [AvaloniaFact]
    public async Task Pdf_is_indexed_rendered_marked_refreshed_and_closed()
    {
        var pdf = Path.Combine(_c.Folder, "g.pdf");
        PdfTests.WritePdf(pdf, "Glaciers of Rainier");
        var (vm, window) = NewItem(ItemType.Pdf);
        _c.Dialogs.PickedFile = pdf;
        Click(window, Button(window, "Attach PDF…"));
        // Attaching loads and renders asynchronously; waiting for the first page's bitmap keeps
        // the asserts below from racing the load.
        await Until(() => vm.PdfViewer?.Pages.FirstOrDefault()?.Bitmap is not null);
        var viewer = vm.PdfViewer!;
        Assert.NotNull(viewer.Pages[0].Bitmap);
        // One search hit for a word from the PDF shows its text was indexed under the item the
        // viewer shows.
        var item = Assert.Single(_c.Repo.Search("rainier"));
        Assert.Equal(viewer.ItemId, item.Id);

        // A palette colour, then a highlight dragged across the three words.
        var page = window.GetVisualDescendants().OfType<Grid>().First(g => g.DataContext is PdfPageViewModel);
        var pv = viewer.Pages[0];
        // Centre of word i in page pixels: the normalised left plus half the normalised width,
        // times the pixel width, and the same vertically. NormX 0.1, NormWidth 0.1 and PixelWidth
        // 600 give x = 90.
        Point Mid(int i) => new((pv.Words[i].NormX + pv.Words[i].NormWidth / 2) * pv.PixelWidth, (pv.Words[i].NormY + pv.Words[i].NormHeight / 2) * pv.PixelHeight);
        // (Headless text is wide, so the swatches lie past the column's edge: their bound command is run.)
        var swatch = window.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is PaletteSwatchViewModel { Color: "#42A5F5" });
        swatch.Command!.Execute(null);
        // A drag from the centre of word 0 to the centre of word 2 should store one highlight
        // spanning word indexes 0 to 2 in the chosen colour.
        Drag(window, page, Mid(0), Mid(2));
        var hl = Assert.Single(_c.Repo.GetAnnotations(item.Id));
        Assert.Equal((AnnotationKind.Highlight, 0, 2, "#42A5F5"), (hl.Kind, hl.StartWord, hl.EndWord, hl.Color));
        // Drawn over the words: the mark's container sits at the highlight's place on the page.
        var mark = page.GetVisualDescendants().OfType<Avalonia.Controls.Shapes.Rectangle>().Single(r => r.DataContext == pv.Highlights.Single());
        // The rectangle's visual parent is the positioned container, so the container's
        // Canvas.Left, not the rectangle's, must equal PixelX.
        Assert.Equal(pv.Highlights.Single().PixelX, Canvas.GetLeft((Control)mark.GetVisualParent()!));

        // A sticky note with text, and a pen stroke.
        Click(window, Button(window, "Add note"));
        // A zero-length drag 60 pixels below the first word places the note at that point after
        // Add note.
        Drag(window, page, Mid(0) + new Point(0, 60), Mid(0) + new Point(0, 60));
        window.GetVisualDescendants().OfType<TextBox>().First(t => t.DataContext is PdfNoteViewModel).Text = "Emmons glacier";
        // The note text is saved asynchronously, so the test polls the repository until it
        // appears.
        await Until(() => _c.Repo.GetAnnotations(item.Id).Any(a => a.Text == "Emmons glacier"));
        Click(window, Button(window, "Draw"));
        // The stroke runs 150 pixels below the words, under the note placed at 60.
        Drag(window, page, Mid(0) + new Point(0, 150), Mid(2) + new Point(0, 150));
        var marks = _c.Repo.GetAnnotations(item.Id);
        Assert.Equal("Emmons glacier", marks.Single(a => a.Kind == AnnotationKind.Note).Text);
        Assert.Single(marks, a => a.Kind == AnnotationKind.Drawing);

        // Refresh re-reads the changed original; the marks stay. Print opens the file, Export writes its text.
        PdfTests.WritePdf(pdf, "Glaciers of Baker");
        Click(window, Button(window, "Refresh PDF"));
        // The new word becomes searchable under the same item id, and the three annotations
        // (highlight, note and drawing) remain.
        await Until(() => _c.Repo.Search("baker").Count == 1);
        Assert.Equal(item.Id, Assert.Single(_c.Repo.Search("baker")).Id);
        Assert.Equal(3, _c.Repo.GetAnnotations(item.Id).Count);
        // Waits for the pages to render again before the next click.
        await Until(() => vm.PdfViewer?.Pages.FirstOrDefault()?.Bitmap is not null);
        Click(window, Button(window, "Print"));
        // Backslashes are turned into '/' so the path comparison holds whichever separator the
        // opened path uses; the item's FilePath must be its tail.
        Assert.EndsWith(item.FilePath!, _c.Dialogs.Opened.Last().Replace('\\', '/'));
        // Export asks for a target through the same dialog stub, so PickedFile now names the HTML
        // file to write.
        _c.Dialogs.PickedFile = Path.Combine(_c.Folder, "g.html");
        Click(window, Button(window, "Export"));
        // Export finishes asynchronously; the status prefix marks completion.
        await Until(() => vm.Status.StartsWith("Exported"));
        Assert.Contains("Glaciers of Baker", File.ReadAllText(_c.Dialogs.PickedFile));
        Click(window, Button(window, "Close"));
        Assert.Null(vm.PdfViewer);
    }

    [AvaloniaFact]
    public async Task Docx_and_rtf_are_shown_indexed_and_opened_externally()
    {
        // Makes code-page encodings available to Encoding.GetEncoding, which .NET Core leaves out
        // by default; this is done before any document is read.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        var docx = Path.Combine(_c.Folder, "d.docx");
        // Builds a minimal .docx with OpenXml, holding one body, one paragraph and one run of
        // text; the using block closes the package so the file is complete before it is attached.
        using (var doc = WordprocessingDocument.Create(docx, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
            doc.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Alpine meadows bloom")))));
        var rtf = Path.Combine(_c.Folder, "r.rtf");
        // A one-paragraph RTF document declared as ANSI; the verbatim string keeps the backslash
        // control words intact.
        File.WriteAllText(rtf, @"{\rtf1\ansi Lowland rivers flood\par}");
        var (vm, window) = NewItem(ItemType.Article);

        _c.Dialogs.PickedFile = docx;
        Click(window, Button(window, "Attach document…"));
        await Until(() => vm.Editor.ArticleView is not null);
        Assert.Contains("Alpine meadows bloom", Texts(window));
        // Save stores the item, and the search below then finds it titled with the file name
        // without its extension.
        Click(window, Button(window, "Save"));
        var item = Assert.Single(_c.Repo.Search("meadows"));
        Assert.Equal(("d", ItemType.Article), (item.Title, item.Type));

        // Opened again, the stored .docx is shown; it opens externally; an .rtf replaces it.
        vm.SelectedItem = item;
        await Until(() => vm.Editor.ArticleView is not null);
        Assert.Contains("Alpine meadows bloom", Texts(window));
        Click(window, Button(window, "Open document"));
        Assert.EndsWith(item.FilePath!, _c.Dialogs.Opened.Last().Replace('\\', '/'));
        _c.Dialogs.PickedFile = rtf;
        Click(window, Button(window, "Attach document…"));
        // Waits on the displayed text rather than on ArticleView, which is already set from the
        // .docx.
        await Until(() => Texts(window).Any(t => t.Contains("Lowland rivers flood")));
        Click(window, Button(window, "Save"));
        // The .rtf replaces the document on the same item: one hit for its word, with the original
        // id.
        Assert.Equal(item.Id, Assert.Single(_c.Repo.Search("rivers")).Id);
    }

    [AvaloniaFact]
    public async Task Print_uses_the_types_css_and_export_writes_the_items_text()
    {
        // Print CSS is stored as a setting keyed per item type and is set before the item exists.
        _c.Repo.SetSetting(PrintCss.Key(ItemType.Note), "h1 { color: teal; }");
        var (vm, window) = NewItem(ItemType.Note);
        window.FindControl<TextBox>("TitleBox")!.Text = "Peaks";
        // Markdown with a level-one heading and an emphasised word, checked in both the printed
        // and the exported HTML.
        window.FindControl<TextBox>("NotesSource")!.Text = "# Tahoma\n\nThe mountain of *Tacoma*.";
        Click(window, Button(window, "Print"));
        // Print writes an HTML file and records its path in the stub's Opened list; the test waits
        // for that entry, then reads the file.
        await Until(() => _c.Dialogs.Opened.Count > 0);
        var printed = File.ReadAllText(_c.Dialogs.Opened.Last());
        Assert.Contains("h1 { color: teal; }", printed);
        Assert.Contains("<h1>Tahoma</h1>", printed);

        var export = Path.Combine(_c.Folder, "peaks.html");
        _c.Dialogs.PickedFile = export;
        Click(window, Button(window, "Export"));
        await Until(() => vm.Status.StartsWith("Exported"));
        Assert.Contains("The mountain of <em>Tacoma</em>.", File.ReadAllText(export));
    }
}
