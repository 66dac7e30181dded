using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Scrapbook.App.Services;
using Scrapbook.App.ViewModels;
using Scrapbook.Domain;

namespace Scrapbook.App.Views;

/// <summary>
/// List of form templates. Each entry shows the template name and description.
/// New / Edit open the <see cref="FormTemplateEditorWindow"/>; Delete removes the selected
/// template. In picker mode the "Create form" button records the selected template id in
/// <see cref="PickedTemplateId"/> and closes the window.
/// </summary>
public partial class FormTemplateGalleryWindow : Window
{
    private readonly IScrapbookRepository? _repo;
    private readonly IFileDialogService _fileDialog;
    private readonly string _libraryRoot;

    /// <summary>Set on Use — the chosen template id the caller should instantiate.</summary>
    public int? PickedTemplateId { get; private set; }

    private FormTemplateGalleryViewModel Vm => (FormTemplateGalleryViewModel)DataContext!;

    /// <summary>
    /// Parameterless constructor for the XAML designer and loader; it sets no DataContext, so Vm
    /// and the handlers need the other constructor.
    /// </summary>
    public FormTemplateGalleryWindow()
    {
        InitializeComponent();
        _repo = null;
        _fileDialog = null!;
        _libraryRoot = string.Empty;
    }

    public FormTemplateGalleryWindow(IScrapbookRepository repo, IFileDialogService fileDialog,
        string libraryRoot, bool pickMode)
    {
        _repo = repo;
        _fileDialog = fileDialog;
        _libraryRoot = libraryRoot;
        // Fields are set before InitializeComponent, and the view model is assigned only after it.
        InitializeComponent();
        DataContext = new FormTemplateGalleryViewModel(repo, fileDialog, pickMode);
    }

    private async void OnNew(object? sender, RoutedEventArgs e)
    {
        var t = Vm.CreateTemplate();
        await OpenEditor(t);
    }

    private async void OnEdit(object? sender, RoutedEventArgs e)
    {
        var t = Vm.SelectedTemplate;
        if (t is null) return;
        // Reloads the template by id from the repository so the editor works on its own instance
        // rather than the object bound in the list; if the id no longer resolves, nothing opens.
        var editing = _repo!.GetTemplate(t.Id);
        if (editing is not null) await OpenEditor(editing);
    }

    private void OnListDoubleTapped(object? sender, Avalonia.Input.TappedEventArgs e)
    {
        if (Vm.SelectedTemplate is null) return;
        if (Vm.PickMode) Use();
        else OnEdit(sender, new RoutedEventArgs());
    }

    private async Task OpenEditor(FormTemplate template)
    {
        var editor = new FormTemplateEditorWindow();
        editor.DataContext = new FormTemplateEditorViewModel(_repo!, _fileDialog, _libraryRoot, template);
        await editor.ShowDialog(this);
        // Reload runs after the modal editor closes, so the list shows saves and also edits that
        // were cancelled.
        Vm.Reload();
    }

    private void OnUse(object? sender, RoutedEventArgs e) => Use();

    private void Use()
    {
        var t = Vm.SelectedTemplate;
        if (t is null) return;
        // PickedTemplateId stays null when the window closes any other way, which tells the caller
        // nothing was picked.
        PickedTemplateId = t.Id;
        Close();
    }

    private void OnClose(object? sender, RoutedEventArgs e) => Close();
}
