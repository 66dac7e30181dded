/*
 * Drives the app headless through four user flows: following an open item's related list and
 * re-capturing a known URL, managing saved searches and sets from their row buttons, building a
 * form template in its editor and managing it in the gallery, and using the settings view model
 * for export, update check, backup, restore, print CSS, moving the collections folder and
 * recovering a damaged settings file. xUnit makes a new instance for each test, so each test gets
 * its own seeded TestCollection in the field, and Dispose deletes it. Answers to dialogs are
 * staged on _c.Dialogs before the action that asks for them. Where a test must see a dialog's
 * arguments, it passes handlers keyed by method name to Forward.For together with _c.Dialogs.
 * Steps run UI jobs, directly or through Click, so bindings and the visual tree catch up before
 * the next lookup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;
using Xunit;
using static Scrapbook.Tests.UiKit;

namespace Scrapbook.Tests;

/// <summary>Related items, saved searches and sets, the template editor and the settings window.</summary>
public sealed class SavedAndSettingsTests : IDisposable
{
    /// <summary>
    /// Owns this test's temporary collection, repository and scripted dialogs; Dispose removes the
    /// folder.
    /// </summary>
    private readonly TestCollection _c = new();
    public void Dispose() => _c.Dispose();

    /// <summary>
    /// Builds the same main view model as _c.NewViewModel, but with a dialog service and restart
    /// callback chosen by the caller, so a test can capture dialog calls or see that a restart was
    /// requested.
    /// </summary>
    private MainWindowViewModel NewViewModel(IFileDialogService dialogs, Action restart) =>
        new(_c.Repo, new PdfService(), dialogs, _c.Entry.StorageFolder, _c.Settings, restart);

    /// <summary>The row button showing <paramref name="glyph"/> for <paramref name="entry"/>.</summary>
    private static Button Row(Window w, string list, object entry, string glyph)
    {
        // Runs pending jobs first so a list that the previous click changed has realised its
        // buttons before they are searched.
        Dispatcher.UIThread.RunJobs();
        // An empty glyph selects the row's main button, whose content is a panel or text block
        // rather than a string. Any other glyph matches the button whose string content is exactly
        // that glyph. First throws if no button matches.
        return w.FindControl<ItemsControl>(list)!.GetVisualDescendants().OfType<Button>()
            .First(b => b.DataContext == entry && (glyph.Length == 0 ? b.Content is StackPanel or TextBlock : b.Content as string == glyph));
    }

    [AvaloniaFact]
    public void Open_item_lists_related_items_and_a_second_capture_of_its_url_asks_first()
    {
        string? asked = null;
        // The handler keeps the confirmation message (argument 1) and answers false, so the
        // capture is declined.
        var dialogs = Forward.For<IFileDialogService>(_c.Dialogs, new()
        {
            ["ConfirmAsync"] = a => { asked = (string)a![1]!; return Task.FromResult(false); },
        });
        var vm = NewViewModel(dialogs, () => { });
        var window = ShowWindow(vm);
        // The first section of the active library's first notebook, which holds the seeded
        // articles used below.
        var articles = vm.Libraries.Single(l => l.IsActive).Notebooks[0].Sections[0];
        var creeds = articles.Nodes.OfType<ItemNodeViewModel>().Single(n => n.Item.Title == "The shape of early creeds");
        // Looks the row up again on each call instead of keeping the control from an earlier
        // lookup.
        Control TreeRow(object node) => window.GetVisualDescendants().OfType<TreeViewItem>().First(t => t.DataContext == node);
        Click(window, TreeRow(creeds));

        // The draft shares the "creeds" tag; its row opens it.
        var related = window.FindControl<ItemsControl>("RelatedList")!;
        // Single also fails if more than one related button shows this title.
        Click(window, related.GetVisualDescendants().OfType<Button>().Single(b => Texts(b).Contains("Notes towards a creeds essay")));
        Assert.Equal("Notes towards a creeds essay", vm.Editor!.Title);

        // Cancelled, no item is open and nothing is listed as related; the item's row opens it again.
        Click(window, Button(window, "Cancel"));
        Assert.Empty(related.GetVisualDescendants().OfType<Button>());
        Click(window, TreeRow(creeds));
        Assert.Equal("The shape of early creeds", vm.Editor?.Title);

        // Qualified because this class's own Row hides the imported UiKit.Row under simple-name
        // lookup, even though their parameters differ.
        Click(window, UiKit.Row(window, articles));
        Click(window, Button(window, "+ Item to Articles"));
        vm.Editor.Type = ItemType.Link;
        vm.Editor.SourceUrl = "https://patristics.example/creeds/";
        // Lets the UI take in the new type and URL before the Capture button is looked up among
        // visible buttons.
        Dispatcher.UIThread.RunJobs();
        Click(window, Button(window, "Capture"));
        // The URL belongs to the seeded creeds item, so capture asks first and names that item;
        // the declined answer gives the cancelled status.
        Assert.Contains("The shape of early creeds", asked);
        Assert.Equal("Already in your collection — capture cancelled.", vm.Status);
    }

    [AvaloniaFact]
    public async Task Saved_searches_and_sets_are_renamed_moved_filled_and_deleted_from_their_rows()
    {
        // Uses _c.Dialogs directly, so each answer to a name prompt is queued in Texts.
        var vm = _c.NewViewModel();
        var w = ShowWindow(vm);
        SavedSearch S(string name) => vm.SavedSearches.Single(s => s.Name == name);
        SavedSet Set(string name) => vm.SavedSets.Single(s => s.Name == name);
        // For each query, the test runs the search and then saves it both as a saved search and as
        // a set named after the query. Each save dequeues one text, so one Enqueue comes before
        // each save.
        foreach (var q in new[] { "creeds", "tag:bible" })
        {
            w.FindControl<TextBox>("SearchBox")!.Text = q;
            Click(w, Button(w, "Search"));
            _c.Dialogs.Texts.Enqueue(q);
            await vm.SaveCurrentSearchCommand.ExecuteAsync(null);
            _c.Dialogs.Texts.Enqueue(q);
            await vm.SaveResultsAsSetCommand.ExecuteAsync(null);
        }

        // ▼ moves creeds below tag:bible, and the rename then turns the order creeds, tag:bible
        // into Bible, creeds.
        Click(w, Row(w, "SavedSearchList", S("creeds"), "▼"));
        _c.Dialogs.Texts.Enqueue("Bible");
        Click(w, Row(w, "SavedSearchList", S("tag:bible"), "✎"));
        Assert.Equal(new[] { "Bible", "creeds" }, _c.Repo.GetSavedSearches().Select(s => s.Name));
        // ✕ deletes the row; TestDialogs.Confirms is true by default, so any confirmation passes.
        Click(w, Row(w, "SavedSearchList", S("creeds"), "✕"));
        Assert.Equal("Bible", Assert.Single(_c.Repo.GetSavedSearches()).Name);

        // A bible result, picked in the list, goes into the creeds set.
        var results = w.FindControl<ListBox>("ResultsList")!;
        // The results still show the last search, tag:bible; the first result whose title starts
        // with Greek is selected.
        Click(w, results.GetVisualDescendants().OfType<ListBoxItem>().First(i => ((Item)i.DataContext!).Title.StartsWith("Greek")));
        // ＋ adds the selected result to the creeds set; the asserted count is the set's saved
        // results plus this one.
        Click(w, Row(w, "SavedSetList", Set("creeds"), "＋"));
        Assert.Equal(3, _c.Repo.GetSetItems(Set("creeds").Id).Count);
        Click(w, Row(w, "SavedSetList", Set("creeds"), "▼"));
        _c.Dialogs.Texts.Enqueue("Creeds");
        // Set("creeds") is evaluated before the rename, so the lookup by the old name still finds
        // the row.
        Click(w, Row(w, "SavedSetList", Set("creeds"), "✎"));
        Assert.Equal(new[] { "tag:bible", "Creeds" }, _c.Repo.GetSavedSets().Select(s => s.Name));

        // The empty glyph clicks the set's main button, which switches the view to that set.
        Click(w, Row(w, "SavedSetList", Set("tag:bible"), ""));
        Assert.True(vm.IsViewingSet);
        // Deleting the set that is being viewed also empties the displayed items.
        Click(w, Row(w, "SavedSetList", Set("tag:bible"), "✕"));
        Assert.Equal("Creeds", Assert.Single(_c.Repo.GetSavedSets()).Name);
        Assert.Empty(vm.Items);
    }

    [AvaloniaFact]
    public async Task Template_editor_places_every_element_and_the_gallery_edits_and_deletes_it()
    {
        // Writes the bytes of a fixed base64 string to logo.png, so the image pickers, which all
        // return PickedFile, hand back a file that exists.
        _c.Dialogs.PickedFile = Path.Combine(_c.Folder, "logo.png");
        File.WriteAllBytes(_c.Dialogs.PickedFile, Convert.FromBase64String(
            "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
        var gallery = new FormTemplateGalleryWindow(_c.Repo, _c.Dialogs, _c.Entry.StorageFolder, pickMode: false);
        gallery.Show();
        Click(gallery, Button(gallery, "New"));
        // Single asserts that the New click opened exactly one editor owned by the gallery.
        var editor = gallery.OwnedWindows.OfType<FormTemplateEditorWindow>().Single();
        var t = (FormTemplateEditorViewModel)editor.DataContext!;
        foreach (var add in new[] { "+ Label", "+ Static link", "+ Checkbox", "+ File upload", "+ Image upload", "+ Static image" })
            Click(editor, Button(editor, add));
        // Elements are then edited by index, and index i matches the order of the add buttons
        // above: label, link, checkbox, file upload, image upload, static image.
        await Until(() => t.Elements.Count == 6);
        t.Elements[0].Text = "Trip **plan**";
        t.Elements[1].Url = "https://example.org/";
        t.Elements[2].Title = "Packed";
        foreach (var e in t.Elements.Take(3)) e.ToggleEditCommand.Execute(null);

        // The image upload is dragged by its header, sized by its grip and coloured.
        var upload = t.Elements[4];
        // The upload's card is the Border bound to it whose child is a Grid; Children[0] is
        // dragged as the header and Children[2] as the grip.
        var card = (Grid)editor.GetVisualDescendants().OfType<Border>().First(b => b.DataContext == upload && b.Child is Grid).Child!;
        // The header is pressed at (10, 8) and dragged by 40 on each axis, and the grip is pressed
        // at (8, 14) and dragged by 60. The stored position and size checked below come from these
        // two drags.
        foreach (var (part, at, d) in new[] { (card.Children[0], new Point(10, 8), 40), (card.Children[2], new Point(8, 14), 60) })
        {
            // The mouse methods take window coordinates, so the point inside the part is
            // translated to the editor.
            var p = part.TranslatePoint(at, editor)!.Value;
            editor.MouseDown(p, MouseButton.Left);
            editor.MouseMove(p + new Point(d, d), RawInputModifiers.LeftMouseButton);
            editor.MouseUp(p + new Point(d, d), MouseButton.Left);
        }
        // Applies the third colour option, which is stored as #F48FB1.
        upload.ColourOptions[2].ApplyCommand.Execute(null);
        t.Name = "Trip";
        Click(editor, Button(editor, "Save"));

        // Keyed by kind; ToDictionary throws on a duplicate kind, so this also checks that each
        // kind was stored once.
        var stored = _c.Repo.GetTemplateElements(t.TemplateId).ToDictionary(e => e.Kind);
        Assert.Equal("Trip **plan**", stored[FieldKind.StaticText].Text);
        Assert.Equal("https://example.org/", stored[FieldKind.StaticLink].Url);
        // The static image's FilePath is relative to the storage folder, and the copied file must
        // exist there.
        Assert.True(File.Exists(Path.Combine(_c.Entry.StorageFolder, stored[FieldKind.StaticImage].FilePath!)));
        Assert.Equal("Packed", stored[FieldKind.Checkbox].Title);
        Assert.Contains(FieldKind.FileUpload, stored.Keys);
        var moved = stored[FieldKind.ImageUpload];
        Assert.Equal((160d, 160d, 300d, 180d, "#F48FB1"), (moved.X, moved.Y, moved.Width, moved.Height, moved.Color));
        Click(editor, Button(editor, "Done"));

        // Selects the only template and runs jobs so the selection reaches the gallery before Edit
        // is clicked.
        gallery.GetVisualDescendants().OfType<ListBox>().Single().SelectedIndex = 0;
        Dispatcher.UIThread.RunJobs();
        Click(gallery, Button(gallery, "Edit"));
        editor = gallery.OwnedWindows.OfType<FormTemplateEditorWindow>().Single();
        Assert.Equal(("Trip", 6), (((FormTemplateEditorViewModel)editor.DataContext!).Name, ((FormTemplateEditorViewModel)editor.DataContext!).Elements.Count));
        Click(editor, Button(editor, "Done"));
        Click(gallery, Button(gallery, "Delete"));
        // Polls until the deletion reaches the repository, since Delete may complete after the
        // click returns.
        await Until(() => _c.Repo.GetTemplates().Count == 0);
        Assert.Empty(_c.Repo.GetTemplates());
    }

    [AvaloniaFact]
    public async Task Settings_export_check_for_updates_back_up_restore_and_move_the_collections_folder()
    {
        // Captures the SettingsViewModel passed to ShowSettingsAsync, so the test drives it
        // without a settings window. The restart callback sets restarted.
        SettingsViewModel? settings = null;
        var restarted = false;
        var dialogs = Forward.For<IFileDialogService>(_c.Dialogs, new()
        {
            ["ShowSettingsAsync"] = a => { settings = (SettingsViewModel)a![0]!; return Task.CompletedTask; },
        });
        await NewViewModel(dialogs, () => restarted = true).ShowSettingsCommand.ExecuteAsync(null);

        // PickedFile answers folder picks and HTML saves alike, so export writes into this folder.
        _c.Dialogs.PickedFile = Directory.CreateDirectory(Path.Combine(_c.Folder, "export")).FullName;
        await settings!.ExportHtmlCommand.ExecuteAsync(null);
        // Joins every exported page under the folder, recursively, so the checks do not depend on
        // which file holds each text.
        var html = string.Concat(Directory.GetFiles(_c.Dialogs.PickedFile, "*.html", SearchOption.AllDirectories).Select(File.ReadAllText));
        Assert.Contains("earliest confessions of faith", html);
        Assert.Contains("Browser clipper later", html);

        settings.CheckForUpdatesCommand.Execute(null);
        Assert.Equal(SettingsViewModel.DownloadsPageUrl, _c.Dialogs.Opened.Last());

        // The item count before the backup, compared later with both the restored and the moved
        // databases.
        var count = _c.Repo.GetAllItems().Count;
        var files = Directory.CreateDirectory(AppSettingsService.CollectionFilesRoot(_c.Entry)).FullName;
        // A marker file in the collection's files folder shows whether the folder move carries
        // files along and removes the old folder.
        File.WriteAllText(Path.Combine(files, "kept.txt"), "kept");
        // A backup restored as a new collection is opened; what follows in the same window acts on it.
        _c.Dialogs.SavedZip = Path.Combine(_c.Folder, "backup.zip");
        _c.Dialogs.PickedCollection = _c.Entry;
        await settings.BackUpCollectionCommand.ExecuteAsync(null);
        await settings.RestoreBackupCommand.ExecuteAsync(null);
        // The restored collection becomes the active one and has a new id.
        var restored = AppSettingsService.ActiveCollection(_c.Settings);
        Assert.NotEqual(_c.Entry.Id, restored.Id);
        // Print CSS saved after the restore lands in the restored collection's database, as
        // checked further down.
        settings.PrintCss[0].Css = "h1 { color: teal }";
        settings.SavePrintCssCommand.Execute(null);
        _c.Dialogs.PickedFile = Directory.CreateDirectory(Path.Combine(_c.Folder, "moved")).FullName;
        // Moving the folder asks for a restart and places both collections' database folders under
        // the new folder.
        await settings.ChangeFolderCommand.ExecuteAsync(null);
        Assert.True(restarted);
        var restoredRepo = new Scrapbook.Data.SqliteScrapbookRepository(AppSettingsService.CollectionDbPath(restored));
        Assert.StartsWith(_c.Dialogs.PickedFile, restored.DatabaseFolder);
        Assert.Equal(count, restoredRepo.GetAllItems().Count);
        Assert.Equal("h1 { color: teal }", restoredRepo.GetSetting(PrintCss.Key(settings.PrintCss[0].Type)));
        Assert.StartsWith(_c.Dialogs.PickedFile, _c.Entry.DatabaseFolder);
        Assert.Equal(count, new Scrapbook.Data.SqliteScrapbookRepository(AppSettingsService.CollectionDbPath(_c.Entry)).GetAllItems().Count);
        Assert.Equal("kept", File.ReadAllText(Path.Combine(AppSettingsService.CollectionFilesRoot(_c.Entry), "kept.txt")));
        Assert.False(Directory.Exists(files));
        // Load reads the persisted settings, which must agree with the in-memory entry's storage
        // folder.
        Assert.Equal(_c.Entry.StorageFolder, AppSettingsService.Load().Collections.Single(e => e.Id == _c.Entry.Id).StorageFolder);

        // A settings file cut short is kept beside the fresh one that the next start saves.
        var saved = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scrapbook", "app-settings.json");
        // [..^2] drops the last two characters, leaving JSON that is cut short.
        File.WriteAllText(saved, File.ReadAllText(saved)[..^2]);
        AppSettingsService.ActiveCollection(AppSettingsService.Load());
        Assert.Contains(_c.Entry.Id, File.ReadAllText(saved + ".bad"));
    }
}
