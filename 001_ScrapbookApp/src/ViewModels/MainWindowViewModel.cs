/*
 * Holds the state behind the main window: the library tree, the browse results list, related
 * items, saved searches and sets, and the open item editor or PDF viewer. The design-time
 * constructor fills the view with sample data and leaves every service null. The runtime
 * constructor stores the services, then loads libraries. In both constructors, any change to Items
 * recomputes whether the left side shows results or the tree, and whether the centre shows the
 * editor or the welcome prompt. Browsing by tag clears the section and set context, then passes a
 * repository query to ShowItems; ClearBrowse undoes this and brings the tree back.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Scrapbook.Data;
using Scrapbook.Domain;
using Scrapbook.Pdf;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Scrapbook.App.Services;
using Scrapbook.App.Views;

namespace Scrapbook.App.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Null on the design-time instance, so each method here that reads it first returns early or
    /// skips its work when it is null.
    /// </summary>
    private IScrapbookRepository _repo;
    private readonly PdfService _pdf;
    private readonly IFileDialogService _fileDialog;
    private string _libraryRoot;
    private readonly AppSettings _appSettings;
    private readonly Action _requestRestart;
    private bool _switching;
    /// <summary>
    /// The query behind the current browse list; ClearBrowse sets it to null together with emptying
    /// Items.
    /// </summary>
    private Func<IReadOnlyList<Item>> _itemsSource;

    public ObservableCollection<LibraryNodeViewModel> Libraries { get; } =
        new ObservableCollection<LibraryNodeViewModel>();

    public ObservableCollection<Item> Items { get; } = new ObservableCollection<Item>();

    [ObservableProperty]
    private object _selectedNode;

    [ObservableProperty]
    private Item _selectedItem;
    public ObservableCollection<Item> RelatedItems { get; } = new ObservableCollection<Item>();
    [ObservableProperty]
    private Item _selectedListItem;

    [ObservableProperty]
    private int? _selectedSectionId;

    /// <summary>
    /// Toggling this refreshes both add-button labels and re-evaluates whether the new-item and
    /// new-form-from-template commands can run.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddItemLabel))]
    [NotifyPropertyChangedFor(nameof(AddFormLabel))]
    [NotifyCanExecuteChangedFor(nameof(NewItemCommand), nameof(NewFormFromTemplateCommand))]
    private bool _isSectionSelected;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(AddItemLabel))]
    [NotifyPropertyChangedFor(nameof(AddFormLabel))]
    private string _selectedSectionName;

    /// <summary>
    /// Replacing the editor makes every listed item-editing command re-check whether it can run,
    /// since each depends on there being an editor.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SaveItemCommand), nameof(DeleteItemCommand),
        nameof(AttachPdfCommand), nameof(RefreshPdfCommand), nameof(AddImagesCommand),
        nameof(AddAttachmentsCommand), nameof(AttachDocumentCommand),
        nameof(CaptureLinkCommand), nameof(RefreshLinkCommand),
        nameof(AddTextCardCommand), nameof(AddImageCardCommand), nameof(AddLinkCardCommand),
        nameof(PasteClippingCommand))]
    private ItemEditorViewModel _editor;

    [ObservableProperty]
    private PdfViewerViewModel _pdfViewer;

    /// <summary>
    /// Computed from the collection, so it gets no change notification of its own; LoadRelatedItems
    /// raises it by hand after refilling RelatedItems.
    /// </summary>
    public bool HasRelatedItems => RelatedItems.Count > 0;

    public ObservableCollection<SavedSearch> SavedSearches { get; } =
        new ObservableCollection<SavedSearch>();

    public ObservableCollection<SavedSet> SavedSets { get; } =
        new ObservableCollection<SavedSet>();

    // The colour choices offered for a page's background.
    public ObservableCollection<ColourChoiceViewModel> PageColourOptions { get; } =
        new ObservableCollection<ColourChoiceViewModel>();

    /// <summary>
    /// Set together with IsViewingSet; BrowseTagById and ClearBrowse clear both so the view never
    /// shows a set as open without an id.
    /// </summary>
    private int? _openSetId;

    [ObservableProperty]
    private bool _isViewingSet;

    /// <summary>
    /// For example, with the section "Drafts" selected this gives "+ Item to Drafts"; with no
    /// section, or a blank name, it stays "+ Item".
    /// </summary>
    public string AddItemLabel => IsSectionSelected && !string.IsNullOrWhiteSpace(SelectedSectionName)
        ? $"+ Item to {SelectedSectionName}"
        : "+ Item";

    public string AddFormLabel => IsSectionSelected && !string.IsNullOrWhiteSpace(SelectedSectionName)
        ? $"+ Form to {SelectedSectionName}"
        : "+ Form";
    private const string ArticleStoreRoot = "files/article";
    private const string ClippingStoreRoot = "files/clipping";
    private const string LinkStoreRoot = "files/link";

    // Link captures use their own highlight colour (kept fixed as a literal so
    // the App layer doesn't depend on the Pdf layer's constants).
    private const string LinkHighlightColor = "#FFEB3B";
    private const double UsablePageWidthPx = 685;

    [ObservableProperty]
    private bool _linkNoteMode;
    private const string LinkNoteColor = "#FFF59D";
    private const string ImageStoreRoot = "files/image";
    private const string NoteImageStoreRoot = "files/note-image";
    private const string AttachmentStoreRoot = "files/attachment";
    private const string PageStoreRoot = "files/page";

    // Size used when dropping a brand-new card on the canvas.
    private const double DefaultCardWidth = 220;
    private const double DefaultCardHeight = 140;

    [ObservableProperty]
    private string _searchText = string.Empty;

    [ObservableProperty]
    private string _status = string.Empty;

    [ObservableProperty]
    private string _browseTitle = string.Empty;

    private List<string> _searchTerms = new List<string>();
    private const string FormStoreRoot = "files/form";

    /// <summary>Local library root.</summary>
    public string LibraryRoot => _libraryRoot;

    /// <summary>Raised when the view should scroll content into view.</summary>
    public event Action<bool, double, double> ScrollChildIntoView;

    /// <summary>Design-time constructor: fills the view with sample data for the previewer.</summary>
    public MainWindowViewModel()
    {
        // Same handler as the runtime constructor, so adding the sample item below makes
        // ShowBrowseList true in the previewer.
        Items.CollectionChanged += (_, _) =>
        {
            NotifyCentreState();
            NotifyLeftState();  // LoadLibraries fills Items after construction
        };
        // Builds one library holding one notebook, whose "Articles" section has a child "Drafts"
        // section and one item node.
        var design = new LibraryNodeViewModel("design", "My Collection", null, isActive: true) { LibraryId = 1 };
        var notebook = new NotebookNodeViewModel(1, 1, "Theology", null);
        var section = new SectionNodeViewModel(1, 1, null, "Articles", null, 3)
        {
            Children = { new SectionNodeViewModel(2, 1, 1, "Drafts", "#BBDEFB", 4) },
            Items = { new ItemNodeViewModel(new Item { Title = "Sample article", Type = ItemType.Article, Site = "example.org" }) }
        };
        notebook.Sections.Add(section);
        design.Notebooks.Add(notebook);
        Libraries.Add(design);
        Items.Add(new Item { Title = "Sample article", Type = ItemType.Article, Site = "example.org" });
        SavedSearches.Add(new SavedSearch { Id = 1, Name = "Unread articles", Query = "type:article status:unread" });
        SavedSearches.Add(new SavedSearch { Id = 2, Name = "This year", Query = "after:2026-01-01" });
        SavedSets.Add(new SavedSet { Id = 1, Name = "Essay sources", ItemCount = 12 });
        // A non-null editor with PdfViewer null makes ShowContentPane true and ShowWelcome false
        // in the preview.
        Editor = ItemEditorViewModel.ForNew(1, ItemType.Article);
        Status = "Design-time preview";
    }

    public MainWindowViewModel(IScrapbookRepository repo, PdfService pdf, IFileDialogService fileDialog, string libraryRoot, AppSettings appSettings, Action requestRestart)
    {
        _repo = repo;
        _pdf = pdf;
        _fileDialog = fileDialog;
        _libraryRoot = libraryRoot;
        _appSettings = appSettings;
        _requestRestart = requestRestart;

        // Subscribed before LoadLibraries runs, so any Items changes it makes update the left and
        // centre visibility flags.
        Items.CollectionChanged += (_, _) =>
        {
            NotifyCentreState();
            NotifyLeftState();  // LoadLibraries fills Items after construction
        };
        PopulatePageColourOptions();
        LoadLibraries();
    }

    /// <summary>
    /// Passes editor changes on to the commands. A HasTitle change re-checks Save, and a Type
    /// change re-checks the three add-card commands.
    /// </summary>
    private void OnEditorPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ItemEditorViewModel.HasTitle))
        {
            SaveItemCommand.NotifyCanExecuteChanged();
        }
        else if (e.PropertyName == nameof(ItemEditorViewModel.Type))
        {
            AddTextCardCommand.NotifyCanExecuteChanged();
            AddImageCardCommand.NotifyCanExecuteChanged();
            AddLinkCardCommand.NotifyCanExecuteChanged();
        }
    }

    /// <summary>
    /// Clears the selected section and any open set before browsing, so the results stand only for
    /// the tag; the status template carries a {0} placeholder that goes to ShowItems.
    /// </summary>
    public void BrowseTagById(int tagId, string name)
    {
        if (_repo == null)
            return;
        SelectedSectionId = null;
        _openSetId = null;
        IsViewingSet = false;
        BrowseTitle = "Tag: " + name;
        ShowItems(() => _repo.GetItemsByTag(tagId), "Tag \"" + name + "\" — {0} item(s)");
    }

    private void LoadRelatedItems(Item item)
    {
        // Clears the list first, so an unsaved item (Id 0) or a missing repository leaves it empty
        // instead of showing the previous item's matches; at most 20 related items are requested.
        RelatedItems.Clear();
        if (_repo != null && item.Id != 0)
        {
            foreach (var related in _repo.FindRelatedItems(item.Id, 20))
                RelatedItems.Add(related);
        }
        OnPropertyChanged(nameof(HasRelatedItems));
    }

    // The dedicated left "results" panel appears only when there's something to
    // show. With nothing open, the default library tree stays visible.
    public bool ShowBrowseList => Items.Count > 0;
    /// <summary>
    /// Always the opposite of ShowBrowseList, so exactly one of the two left panels is visible.
    /// </summary>
    public bool ShowLibraryTree => !ShowBrowseList;

    private void NotifyLeftState()
    {
        OnPropertyChanged(nameof(ShowBrowseList));
        OnPropertyChanged(nameof(ShowLibraryTree));
        OnPropertyChanged(nameof(HasResults));
    }

    /// <summary>
    /// Emptying Items fires the CollectionChanged handler, which flips the left side back to the
    /// library tree.
    /// </summary>
    private void ClearBrowse()
    {
        _itemsSource = null;
        Items.Clear();
        SelectedListItem = null;
        BrowseTitle = string.Empty;
        _openSetId = null;
        IsViewingSet = false;
    }

    private bool _openFromResult;

    /// <summary>The centre editor appears when an item is open and no PDF
    /// viewer is showing.</summary>
    public bool ShowContentPane => Editor != null && PdfViewer == null;

    /// <summary>The idle prompt — only when there's truly nothing open.</summary>
    public bool ShowWelcome => Editor == null && PdfViewer == null;

    /// <summary>
    /// Called from the Items handler; both properties are computed, so they change only when this
    /// raises them.
    /// </summary>
    private void NotifyCentreState()
    {
        OnPropertyChanged(nameof(ShowContentPane));
        OnPropertyChanged(nameof(ShowWelcome));
    }

    [RelayCommand]
    private void ShowLibrary()
    {
        ClearBrowse();   // back to the default tree view
    }

    [RelayCommand]
    private void OpenRelated(Item item)
    {
        // A null argument is ignored, so the current selection is kept.
        if (item != null)
            SelectedItem = item;
    }

    [RelayCommand]
    private async Task ShowTags()
    {
        // Does nothing on the design-time instance, where both services are null.
        if (_fileDialog == null || _repo == null) return;
        // Selecting a tag browses its items.
        await _fileDialog.ManageTagsAsync(_repo, BrowseTagById);
    }

    [RelayCommand]
    private async Task ShowSettings()
    {
        // All four dependencies are needed to build the settings view model; if any is missing,
        // the command quietly does nothing.
        if (_fileDialog == null || _repo == null || _appSettings == null || _requestRestart == null)
            return;
        // The settings dialog gets a backup service over the same repository, plus callbacks that
        // register and switch to a library entry and export the collection.
        var vm = new SettingsViewModel(_fileDialog, new BackupService(_repo), _appSettings, _requestRestart,
            entry => RegisterAndSwitch(entry), _repo,
            () => ExportCollectionAsync());
        await _fileDialog.ShowSettingsAsync(vm);
    }
}
