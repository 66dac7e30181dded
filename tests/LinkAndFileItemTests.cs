/*
 * Creates link, image, attachment and clipping items through the main window's editor and checks
 * what lands on disk, in the repository and on screen. Link pages come from a local HTTP server
 * started by LinkCaptureTests.Serve. Picked files, entered texts, opened paths and clipboard
 * content are fed and recorded through the fixture's Dialogs object. Stored files are located by
 * joining the collection's StorageFolder with the item's relative FilePath. The link test also
 * holds server replies back, to check that late fetches do not overwrite an item opened since.
 */
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;
using Xunit;
using static Scrapbook.Tests.UiKit;

namespace Scrapbook.Tests;

/// <summary>Link, image, attachment and clipping items, made through the main window's editor.</summary>
public sealed class LinkAndFileItemTests : IDisposable
{
    /// <summary>
    /// These bytes are only written to files and compared back; nothing reads their content.
    /// </summary>
    private static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg==");

    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Builds a page with a title, a site-name meta tag and an author meta tag, plus a nav outside
    /// the article. The capture is expected to take title, site and author from the head and the
    /// body text from the article paragraph.
    /// </summary>
    private static string Page(string body) =>
        "<html><head><title>Rainier</title><meta property=\"og:site_name\" content=\"Peak Notes\"><meta name=\"author\" content=\"Ann Lee\"></head>"
        + $"<body><nav>Menu</nav><article><h1>Peaks</h1><p>{body}</p></article></body></html>";

    [AvaloniaFact]
    public async Task Link_is_captured_over_http_then_highlighted_noted_refreshed_and_opened()
    {
        // Two pages are served, one per request: the first answers Capture and the second answers
        // Refresh.
        var url = LinkCaptureTests.Serve(Page("Mount Rainier is a stratovolcano."), Page("Mount Rainier is glaciated."));
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        NewItem(window, vm, ItemType.Link);
        vm.Editor.SourceUrl = url;
        Click(window, Button(window, "Capture"));
        // Capture is asynchronous; LinkView being set marks the end of it.
        await Until(() => vm.Editor.LinkView is not null);

        Assert.Equal(("Rainier", "Peak Notes", "Ann Lee"), (vm.Editor.Title, vm.Editor.Site, vm.Editor.Author));
        Assert.Contains("stratovolcano", File.ReadAllText(Path.Combine(_c.Entry.StorageFolder, vm.Editor.FilePath!)));
        Assert.Contains("Mount Rainier is a stratovolcano.", Texts(window.FindControl<ContentControl>("LinkViewHost")!));
        Click(window, Button(window, "Save"));
        var item = _c.Repo.FindItemsBySourceUrl(url).Single();
        Assert.Equal(("Rainier", "Peak Notes", "Ann Lee"), (item.Title, item.Site, item.Author));

        // Reopened: a selection is highlighted, and a note is pinned on the page and deleted.
        vm.SelectedItem = item;
        await Until(() => vm.Editor.LinkView is not null);
        // The second selectable block is the article paragraph, the first being the "Peaks"
        // heading. Characters 0 to 13 select "Mount Rainier", which is 5 + 1 + 7 characters.
        var block = window.FindControl<ContentControl>("LinkViewHost")!.GetVisualDescendants().OfType<SelectableTextBlock>().ElementAt(1);
        block.Focus();
        block.SelectionStart = 0;
        block.SelectionEnd = 13;
        Click(window, Button(window, "Highlight"));
        Assert.Equal("Mount Rainier", _c.Repo.GetAnnotations(item.Id).Single(a => a.Kind == AnnotationKind.Highlight).Text);
        // The highlighted view is built again asynchronously, so Painted searches the blocks
        // afresh each time it is called.
        bool Painted() => window.FindControl<ContentControl>("LinkViewHost")!.GetVisualDescendants().OfType<SelectableTextBlock>()
            .SelectMany(t => t.Inlines?.OfType<Run>() ?? []).Any(r => r.Text == "Mount Rainier" && r.Background is not null);
        await Until(Painted);
        Assert.True(Painted());
        // In note mode a click on the page host adds one note annotation. That note's only button
        // deletes it, which must remove both the annotation and its text box.
        vm.LinkNoteMode = true;
        Dispatcher.UIThread.RunJobs();
        Click(window, window.FindControl<Panel>("LinkPageHost")!);
        Assert.Single(_c.Repo.GetAnnotations(item.Id), a => a.Kind == AnnotationKind.Note);
        var notes = window.FindControl<ItemsControl>("LinkNotesList")!;
        Click(window, notes.GetVisualDescendants().OfType<Button>().Single());
        Assert.DoesNotContain(_c.Repo.GetAnnotations(item.Id), a => a.Kind == AnnotationKind.Note);
        Assert.Empty(notes.GetVisualDescendants().OfType<TextBox>());

        // Refresh fetches the page again and keeps it; Open hands the URL to the browser.
        Click(window, Button(window, "Refresh"));
        // Refresh answers by setting the status text, so the wait watches for it. The second
        // page's text must then reach both the stored ContentText and the page file.
        await Until(() => vm.Status == "Page refreshed.");
        Assert.Contains("glaciated", _c.Repo.FindItemsBySourceUrl(url).Single().ContentText);
        Assert.Contains("glaciated", File.ReadAllText(Path.Combine(_c.Entry.StorageFolder, item.FilePath!)));
        Click(window, Button(window, "Open"));
        Assert.Equal(url, _c.Dialogs.Opened.Single());

        // A refresh and a capture whose pages come back after another item is opened leave that item as it was.
        var reply = new TaskCompletionSource();
        var late = LinkCaptureTests.Serve(reply.Task, Page("Mount Rainier erupted."), Page("Mount Rainier erupted."));
        vm.Editor.SourceUrl = late;
        Click(window, Button(window, "Refresh"));
        NewItem(window, vm, ItemType.Link);
        vm.Editor.SourceUrl = late;
        Click(window, Button(window, "Capture"));
        var creeds = vm.Libraries.Single(l => l.IsActive).Notebooks[0].Sections[0].Nodes.OfType<ItemNodeViewModel>()
            .Single(n => n.Item.Title == "The shape of early creeds");
        Click(window, Row(window, creeds));
        reply.SetResult();
        var pages = Path.Combine(_c.Entry.StorageFolder, "files", "link");
        // Releasing reply lets both pages arrive; two page.html files containing "erupted" show
        // that both fetches finished and wrote their pages.
        await Until(() => Directory.GetFiles(pages, "page.html", SearchOption.AllDirectories).Count(f => File.ReadAllText(f).Contains("erupted")) == 2);
        // The wait gives any late write to the opened item time to appear. The assertions then
        // require that the editor and the stored item still hold the item's own type and text.
        await Until(() => vm.Editor.Type != ItemType.Article || vm.Editor.ContentText != creeds.Item.ContentText);
        Assert.Equal((ItemType.Article, creeds.Item.ContentText), (vm.Editor.Type, vm.Editor.ContentText));
        Assert.Equal(creeds.Item.ContentText, _c.Repo.GetAllItems().Single(i => i.Id == creeds.Item.Id).ContentText);
    }

    [AvaloniaFact]
    public async Task Images_are_added_shown_as_thumbnails_and_opened()
    {
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        NewItem(window, vm, ItemType.Images);
        // Each pick writes a copy of the PNG and hands its path to the next add. Stored names get
        // a four-digit index from 0000 before the original name, so the files become 0000_fern.png
        // and 0001_moss.png.
        foreach (var name in new[] { "fern.png", "moss.png" })
        {
            _c.Dialogs.PickedFile = Path.Combine(_c.Folder, name);
            File.WriteAllBytes(_c.Dialogs.PickedFile, Png);
            Click(window, Button(window, "Add images…"));
            await Until(() => vm.Status.Contains("added"));
        }

        var dir = Path.Combine(_c.Entry.StorageFolder, vm.Editor.FilePath!);
        Assert.Equal(["0000_fern.png", "0001_moss.png"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        var thumbs = window.FindControl<ItemsControl>("ImagesList")!.GetVisualDescendants().OfType<Image>().ToList();
        Assert.Equal(2, thumbs.Count(i => i.Source is not null));
        // Clicking the second thumbnail must open the stored moss file through the dialogs' Opened
        // list.
        Click(window, thumbs[1]);
        await Until(() => _c.Dialogs.Opened.Count > 0);
        Assert.Equal(Path.Combine(dir, "0001_moss.png"), _c.Dialogs.Opened.Single());
    }

    [AvaloniaFact]
    public async Task Attachments_are_added_under_their_names_opened_and_removed()
    {
        var vm = _c.NewViewModel();
        var window = ShowWindow(vm);
        NewItem(window, vm, ItemType.Attachments);
        // Each add takes its display name from the queued text. The stored file keeps the original
        // extension behind an index prefix, so r.txt named Receipt becomes 0000_Receipt.txt.
        foreach (var (file, name) in new[] { ("r.txt", "Receipt"), ("i.txt", "Invoice") })
        {
            _c.Dialogs.PickedFile = Path.Combine(_c.Folder, file);
            File.WriteAllText(_c.Dialogs.PickedFile, name);
            _c.Dialogs.Texts.Enqueue(name);
            Click(window, Button(window, "Add files…"));
            await Until(() => Texts(window).Contains(name));
        }

        var dir = Path.Combine(_c.Entry.StorageFolder, vm.Editor.FilePath!);
        Assert.Equal(["0000_Receipt.txt", "0001_Invoice.txt"], Directory.GetFiles(dir).Select(Path.GetFileName).Order());
        // Only one path is opened, and it is the first attachment's.
        Click(window, Button(window, "Open in Native Application"));
        Assert.Equal(Path.Combine(dir, "0000_Receipt.txt"), _c.Dialogs.Opened.Single());
        // Removing the first attachment leaves 0001_Invoice.txt under its old name, so the other
        // names are not renumbered.
        Click(window, Button(window, "✕"));
        Assert.Equal(["0001_Invoice.txt"], Directory.GetFiles(dir).Select(Path.GetFileName));
        Assert.DoesNotContain("Receipt", Texts(window));
        Assert.Contains("Invoice", Texts(window));
    }

    [AvaloniaFact]
    public async Task Text_and_image_clippings_are_pasted_and_stored()
    {
        // Text through the headless clipboard and the window's own dialog service, as App builds it.
        var window = new MainWindow();
        // Here the view model gets the window's storage-provider dialog service instead of the
        // fixture's, so the paste reads the headless clipboard set just below.
        var vm = new MainWindowViewModel(_c.Repo, new PdfService(), new StorageProviderFileDialogService(window),
            _c.Entry.StorageFolder, _c.Settings, () => { });
        window.DataContext = vm;
        window.Show();
        await window.Clipboard!.SetTextAsync("Lenticular clouds over the summit");
        NewItem(window, vm, ItemType.Clipping);
        Click(window, Button(window, "Paste clipping"));
        await Until(() => vm.Editor.ClippingView is not null);
        Assert.Contains("Lenticular clouds over the summit", Texts(window));
        Assert.Equal("Lenticular clouds over the summit", File.ReadAllText(Path.Combine(_c.Entry.StorageFolder, vm.Editor.FilePath!)));
        Click(window, Button(window, "Save"));

        // Headless drawing can't encode a clipboard bitmap, so the image comes as the PNG a clipboard read gives.
        _c.Dialogs.Clipboard = new ClipboardContent(ClipboardContentKind.Image, null, Png);
        var vm2 = _c.NewViewModel();
        var window2 = ShowWindow(vm2);
        NewItem(window2, vm2, ItemType.Clipping);
        Click(window2, Button(window2, "Paste clipping"));
        await Until(() => vm2.Editor.ClippingView is not null);
        Assert.IsType<Image>(vm2.Editor.ClippingView);
        Assert.Equal(Png, File.ReadAllBytes(Path.Combine(_c.Entry.StorageFolder, vm2.Editor.FilePath!)));
        Click(window2, Button(window2, "Save"));

        var clips = _c.Repo.GetAllItems().Where(i => i.Type == ItemType.Clipping);
        // A text clipping is titled "Clipping" and an image clipping "Clipped image"; the titles
        // are sorted before comparing.
        Assert.Equal(["Clipped image", "Clipping"], clips.Select(i => i.Title).Order());
    }
}
