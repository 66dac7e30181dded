using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Scrapbook.App.Licensing;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.App.Views;
using Scrapbook.Domain;
using Xunit;

namespace Scrapbook.Tests;

/// <summary>Each dialog opened the way the program opens it, then used once.</summary>
public sealed class DialogTests : IDisposable
{
    private readonly TestCollection _c = new();
    private readonly Window _owner = new();
    private readonly StorageProviderFileDialogService _svc;

    public DialogTests()
    {
        _owner.Show();
        _svc = new StorageProviderFileDialogService(_owner);
    }

    public void Dispose()
    {
        // Closing the owner closes its dialogs; what they do on closing runs before the store goes.
        _owner.Close();
        Until(() => true);
        _c.Dispose();
    }

    private MainWindowViewModel NewViewModel(IFileDialogService dialogs) =>
        new(_c.Repo, new PdfService(), dialogs, _c.Entry.StorageFolder, _c.Settings, () => { });

    private static void Until(Func<bool> done)
    {
        for (var i = 0; i < 300; i++)
        {
            Dispatcher.UIThread.RunJobs();
            AvaloniaHeadlessPlatform.ForceRenderTimerTick();
            if (done()) return;
            Thread.Sleep(10);
        }
        Assert.True(done());
    }

    private static T Owned<T>(Window owner) where T : Window
    {
        Until(() => owner.OwnedWindows.OfType<T>().Any());
        return owner.OwnedWindows.OfType<T>().Single();
    }

    /// <summary>Presses the visible button as a click would: its command, else its Click handlers.</summary>
    private static void Click(Visual root, object content)
    {
        Button? b = null;
        Until(() => (b = root.GetVisualDescendants().OfType<Button>()
            .FirstOrDefault(b => b.IsEffectivelyVisible && Equals(b.Content, content))) is not null);
        Assert.True(b!.IsEffectivelyEnabled);
        if (b.Command is { } command) command.Execute(b.CommandParameter);
        else b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Until(() => true);
    }

    [AvaloniaFact]
    public async Task Collection_dialog_creates_a_coloured_collection()
    {
        var run = NewViewModel(_svc).CreateCollectionCommand.ExecuteAsync(null);
        var dialog = Owned<CollectionDialog>(_owner);
        dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = "Travel";
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.DataContext is ColourChoiceViewModel { Color: "#90CAF9" })
            .Command!.Execute(null);
        Click(dialog, "Create");
        await run;

        var entry = _c.Settings.Collections.Single(c => c.Name == "Travel");
        Assert.Equal(("#90CAF9", entry.Id), (entry.Color, _c.Settings.ActiveCollectionId));
        Assert.True(File.Exists(AppSettingsService.CollectionDbPath(entry)));
    }

    [AvaloniaFact]
    public async Task Collection_picker_gives_the_chosen_collection()
    {
        var other = new CollectionEntry { Id = "other", Name = "Other", StorageFolder = "/elsewhere" };
        var run = _svc.PickCollectionAsync([_c.Entry, other], _c.Entry.Id, "Pick", "Which one?", "Use");
        var picker = Owned<CollectionPickerWindow>(_owner);
        picker.GetVisualDescendants().OfType<ListBox>().Single().SelectedItem = other;
        Click(picker, "Use");
        Assert.Same(other, await run);
    }

    [AvaloniaFact]
    public async Task Template_made_in_the_gallery_is_edited_and_its_elements_stored()
    {
        await _svc.ManageFormTemplatesAsync(_c.Repo, _c.Entry.StorageFolder);
        var gallery = Owned<FormTemplateGalleryWindow>(_owner);
        Click(gallery, "New");
        var editor = Owned<FormTemplateEditorWindow>(gallery);
        Click(editor, "+ Text field");
        Click(editor, "+ Repeatable list");
        Click(editor, "+ Check");
        Click(editor, "Save");

        var elements = _c.Repo.GetTemplateElements(((FormTemplateEditorViewModel)editor.DataContext!).TemplateId);
        var list = elements.Single(e => e.Kind == FieldKind.RepeatableList);
        Assert.Contains(elements, e => e.Kind == FieldKind.TextField && e.ParentElementId is null);
        Assert.Contains(elements, e => e.Kind == FieldKind.Checkbox && e.ParentElementId == list.Id);
        Click(editor, "Done");
        Assert.Single(((FormTemplateGalleryViewModel)gallery.DataContext!).Templates);
    }

    [AvaloniaFact]
    public async Task Tag_manager_renames_colours_nests_and_merges_tags()
    {
        await _svc.ManageTagsAsync(_c.Repo, (_, _) => { });
        var vm = (TagManagerViewModel)Owned<TagManagerWindow>(_owner).DataContext!;
        vm.BeginRenameTagCommand.Execute(vm.TagTree[0]);
        vm.TagTree[0].EditName = "aa";
        vm.CommitRenameTagCommand.Execute(vm.TagTree[0]);
        // Tags are stored in lower case and listed by name, so the renamed tag leads the list.
        vm.TagTree[0].ColourOptions[1].ApplyCommand.Execute(null);
        var nested = vm.TagTree[1].Name;
        vm.DemoteTagCommand.Execute(vm.TagTree[1]);
        // The new parent is offered no merge into its own child.
        Assert.DoesNotContain(vm.TagTree[0].MergeOptions, o => o.Name == nested);
        var merged = vm.TagTree[1].Name;
        vm.TagTree[1].MergeOptions.Single(o => o.Name == "aa").ApplyCommand.Execute(null);

        var tags = _c.Repo.GetTagCounts();
        var stored = tags.Single(t => t.Name == "aa");
        Assert.Equal("#EF5350", stored.Color);
        Assert.Equal(stored.TagId, tags.Single(t => t.Name == nested).ParentTagId);
        Assert.DoesNotContain(tags, t => t.Name == merged);
    }

    [AvaloniaFact]
    public void Settings_window_saves_print_css_and_backs_up_a_collection()
    {
        var zip = Path.Combine(_c.Folder, "backup.zip");
        var dialogs = Forward.For<IFileDialogService>(_svc, new()
        {
            // No file picker or message box can be answered headless; everything else is the real service.
            ["SaveZipAsync"] = _ => Task.FromResult<string?>(zip),
            ["ConfirmAsync"] = _ => Task.FromResult(true),
        });
        NewViewModel(dialogs).ShowSettingsCommand.Execute(null);
        var settings = Owned<SettingsWindow>(_owner);
        settings.GetVisualDescendants().OfType<TextBox>().First().Text = "h1 { color: red; }";
        Click(settings, "Save print styles");
        Assert.Equal("h1 { color: red; }", _c.Repo.GetSetting(PrintCss.Key(ItemType.Note)));

        Click(settings, "Back up a collection…");
        Click(Owned<CollectionPickerWindow>(_owner), "Back up");
        Until(() => BackupService.LooksLikeBackup(zip));
    }

    [AvaloniaFact]
    public void License_gate_wants_a_key_and_cancel_shuts_the_app()
    {
        Assert.False(File.Exists(LicenseStore.Path));
        var shutDown = false;
        // The headless app is set up without a lifetime and takes none later, so one is put in place.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, Forward.For<IClassicDesktopStyleApplicationLifetime>(null,
            new() { ["Shutdown"] = _ => shutDown = true }));
        try
        {
            var main = new Window();
            LicenseGate.AttachStartupGate(main);
            main.Show();
            var dialog = Owned<LicenseDialog>(main);
            Click(dialog, "Activate");
            Assert.Equal("Enter a key to continue.", dialog.FindControl<TextBlock>("StatusText")!.Text);
            Click(dialog, "Cancel");
            Until(() => shutDown);
        }
        finally
        {
            lifetime.SetValue(Application.Current, null);
        }
    }

    [AvaloniaFact]
    public void Pdf_viewer_of_an_item_stores_a_note_dropped_on_its_page()
    {
        var item = _c.Repo.GetAllItems().Single(i => i.Type == ItemType.Pdf);
        var path = Path.Combine(_c.Entry.StorageFolder, item.FilePath!);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        PdfTests.WritePdf(path, "basalt columns");
        var vm = NewViewModel(_svc);
        vm.SelectedItem = item;
        var viewer = new PdfViewer { DataContext = vm.PdfViewer };
        _owner.Content = viewer;
        Until(() => viewer.GetVisualDescendants().OfType<Grid>().Any(g => g.DataContext is PdfPageViewModel));

        viewer.GetVisualDescendants().OfType<ToggleButton>().Single(b => Equals(b.Content, "Add note"))
            .Command!.Execute("Note");
        var page = viewer.GetVisualDescendants().OfType<Grid>().First(g => g.DataContext is PdfPageViewModel);
        var at = page.TranslatePoint(new Point(60, 80), _owner)!.Value;
        _owner.MouseDown(at, MouseButton.Left);
        _owner.MouseUp(at, MouseButton.Left);

        Assert.Single(_c.Repo.GetAnnotations(item.Id), a => a.Kind == AnnotationKind.Note);
    }
}

/// <summary>An interface implemented by a real object, with some members answered by the test instead.</summary>
public class Forward : DispatchProxy
{
    private object? _real;
    private Dictionary<string, Func<object?[]?, object?>> _answers = new();

    public static T For<T>(object? real, Dictionary<string, Func<object?[]?, object?>> answers) where T : class
    {
        var proxy = Create<T, Forward>();
        var forward = (Forward)(object)proxy;
        (forward._real, forward._answers) = (real, answers);
        return proxy;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) =>
        _answers.TryGetValue(method!.Name, out var answer) ? answer(args)
        : _real is null ? null
        : method.Invoke(_real, args);
}
