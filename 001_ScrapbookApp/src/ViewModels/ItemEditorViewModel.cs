/*
 * Holds the editable state of one scrapbook item while it is created or edited, and converts it to
 * and from the domain Item. ForNew or ForExisting builds the instance, the UI binds to its
 * observable fields, and ToItem produces the Item to save, with tags read separately through
 * ParseTags. Many boolean properties are computed from Type, FilePath and the loaded reader
 * controls, so they have no storage of their own. The partial On…Changed hooks and
 * NotifyPropertyChangedFor attributes raise change events for these properties whenever one of
 * their inputs changes.
 */
using Avalonia.Controls;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia;
using Scrapbook.Domain;
using System.Collections.ObjectModel;

namespace Scrapbook.App.ViewModels;

/// <summary>Editable view-model for creating a new item or editing an existing one.</summary>
public partial class ItemEditorViewModel : ObservableObject
{
    public int ItemId { get; private init; }
    public int SectionId { get; private init; }
    /// <summary>
    /// Zero marks an item that has not been saved. ForNew leaves ItemId at its default of 0, and
    /// ForExisting copies the stored Id.
    /// </summary>
    public bool IsNew => ItemId == 0;
    public string Header => IsNew ? "New item" : "Edit item";

    [ObservableProperty] private string _title = string.Empty;
    /// <summary>True once the Title has text.</summary>
    public bool HasTitle => !string.IsNullOrWhiteSpace(Title);
    [ObservableProperty] private ItemType _type;
    /// <summary>True when the item is a PDF that has a FilePath.</summary>
    public bool IsPdf => Type == ItemType.Pdf && !string.IsNullOrWhiteSpace(FilePath);
    /// <summary>
    /// Unlike IsPdf, this ignores FilePath, so a PDF item that has no file yet still counts as a
    /// PDF here.
    /// </summary>
    public bool IsPdfType => Type == ItemType.Pdf;
    public bool IsArticle => Type == ItemType.Article;
    public bool HasArticleDoc => IsArticle && !string.IsNullOrWhiteSpace(FilePath);
    /// <summary>Reader control rendering the converted doc, once it's loaded.</summary>
    [ObservableProperty] private Control? _articleView;
    public bool HasArticleView => ArticleView != null;
    /// <summary>
    /// The hint shows only while an article's reader control is still null. Setting ArticleView
    /// flips this through OnArticleViewChanged.
    /// </summary>
    public bool ShowArticleHint => IsArticle && ArticleView == null;
    public bool IsLink => Type == ItemType.Link;
    public bool HasLinkSnapshot => IsLink && !string.IsNullOrWhiteSpace(FilePath);
    /// <summary>Reader control rendering the snapshot HTML, once cached.</summary>
    [ObservableProperty] private Control? _linkView;
    public bool HasLinkView => LinkView != null;
    public bool ShowLinkHint => IsLink && LinkView == null;
    public bool IsMarkdown => Type == ItemType.Note;
    public bool IsImages => Type == ItemType.Images;
    public bool IsAttachments => Type == ItemType.Attachments;
    public bool IsScrapbookPage => Type == ItemType.ScrapbookPage;
    public bool IsForm => Type == ItemType.Form;
    [ObservableProperty] private int? _formTemplateId;
    [ObservableProperty] private string? _formTemplateName;
    public bool IsClipping => Type == ItemType.Clipping;
    /// <summary>Control rendering the clipping, once it's loaded.</summary>
    [ObservableProperty] private Control? _clippingView;
    public bool HasClippingView => ClippingView != null;
    public bool ShowClippingHint => IsClipping && ClippingView == null;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PageBackgroundBrush))]
    private string? _pageColor;
    /// <summary>Paper tint behind the page; falls back to an off-white.</summary>
    public IBrush PageBackgroundBrush => !string.IsNullOrWhiteSpace(PageColor)
        ? new SolidColorBrush(Color.Parse(PageColor))
        : new SolidColorBrush(Color.FromRgb(250, 250, 250));
    [ObservableProperty] private ItemStatus _status;
    [ObservableProperty] private string? _sourceUrl;
    [ObservableProperty] private string? _author;
    [ObservableProperty] private string? _site;
    /// <summary>
    /// These four types have their notes shown merged into the content, unlike the other types.
    /// </summary>
    public bool MergesNotesIntoContent
        => Type is ItemType.Link or ItemType.Pdf or ItemType.Article or ItemType.Clipping;
    [ObservableProperty] private string? _notes;
    [ObservableProperty] private string? _contentText;
    /// <summary>Filesystem path of the item's main body (PDF/media/HTML), for opening the file.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsPdf))]
    [NotifyPropertyChangedFor(nameof(HasArticleDoc))]
    [NotifyPropertyChangedFor(nameof(HasLinkSnapshot))]
    [NotifyPropertyChangedFor(nameof(OriginalFileName))]
    private string? _filePath;
    /// <summary>Absolute path of an imported file before it was copied into the library, if known.</summary>
    [ObservableProperty] private string? _originalPath;
    /// <summary>
    /// A new item is stamped with the time the view-model is constructed. ForExisting replaces this
    /// with the stored capture time.
    /// </summary>
    public DateTime CapturedUtc { get; private init; } = DateTime.UtcNow;
    [ObservableProperty] private string? _fileSizeText;
    public const double DefaultNotesHeight = 160;
    /// <summary>
    /// Holds the height of the notes box, which ToItem saves with the item.
    /// </summary>
    [ObservableProperty] private double _notesHeight = DefaultNotesHeight;
    /// <summary>
    /// These collections are get-only and never replaced, so bindings keep pointing at the same
    /// instance. Nothing in this class adds to them, and ToItem does not copy them into the Item.
    /// </summary>
    public ObservableCollection<LinkNoteViewModel> LinkNotes { get; } = new();
    public ObservableCollection<AttachmentFileViewModel> Attachments { get; } = new();
    public ObservableCollection<FormFieldViewModel> FormFields { get; } = new();
    public ObservableCollection<ScrapbookCardViewModel> Cards { get; } = new();
    public ObservableCollection<ImageThumbViewModel> Images { get; } = new();
    [ObservableProperty] private string _tagsText = string.Empty;

    /// <summary>
    /// Form is left out of the type picker, so it cannot be chosen there. An existing Form item
    /// still keeps Type Form through ForExisting.
    /// </summary>
    public IReadOnlyList<ItemType> Types { get; } = Enum.GetValues<ItemType>().Where(t => t != ItemType.Form).ToArray();
    public IReadOnlyList<ItemStatus> Statuses { get; } = Enum.GetValues<ItemStatus>();

    /// <summary>File name part of FilePath, if there is one.</summary>
    public string? OriginalFileName => string.IsNullOrWhiteSpace(FilePath) ? null : Path.GetFileName(FilePath);

    /// <summary>When the clip was made, in local time; UTC on the domain object.</summary>
    public string CapturedDisplay => CapturedUtc.ToLocalTime().ToString("f");

    /// <summary>
    /// SectionId and Type are the only values set. Type defaults to Article, and Title starts as an
    /// empty string.
    /// </summary>
    public static ItemEditorViewModel ForNew(int sectionId, ItemType type = ItemType.Article)
        => new() { SectionId = sectionId, Type = type };

    /// <summary>
    /// A null, zero or negative stored NotesHeight falls back to 160, so a stored 0 becomes 160.
    /// Tags are joined with ", ", so the tags "a" and "b" become "a, b", which ParseTags splits
    /// back into "a" and "b".
    /// </summary>
    public static ItemEditorViewModel ForExisting(Item item, IEnumerable<string> tags) => new()
    {
        ItemId = item.Id,
        SectionId = item.SectionId,
        FilePath = item.FilePath,
        OriginalPath = item.OriginalPath,
        CapturedUtc = item.CapturedUtc,
        Title = item.Title,
        Type = item.Type,
        Status = item.Status,
        SourceUrl = item.SourceUrl,
        Author = item.Author,
        Site = item.Site,
        Notes = item.Notes,
        ContentText = item.ContentText,
        NotesHeight = item.NotesHeight is > 0 ? item.NotesHeight.Value : DefaultNotesHeight,
        PageColor = item.PageColor,
        FormTemplateId = item.FormTemplateId,
        TagsText = string.Join(", ", tags)
    };

    /// <summary>Split the comma-separated tag text into trimmed, non-empty tag names.</summary>
    public IEnumerable<string> ParseTags() => (TagsText ?? string.Empty)
        .Split(',')
        .Select(t => t.Trim())
        .Where(t => t.Length > 0);

    /// <summary>
    /// The Title is trimmed to a non-null string. Optional text fields go through NullIfBlank,
    /// while FilePath, OriginalPath and FormTemplateId are copied unchanged.
    /// </summary>
    public Item ToItem() => new()
    {
        Id = ItemId,
        SectionId = SectionId,
        Type = Type,
        Title = (Title ?? string.Empty).Trim(),
        SourceUrl = NullIfBlank(SourceUrl),
        Author = NullIfBlank(Author),
        Site = NullIfBlank(Site),
        CapturedUtc = CapturedUtc,
        Status = Status,
        Notes = NullIfBlank(Notes),
        ContentText = NullIfBlank(ContentText),
        FilePath = FilePath,
        OriginalPath = OriginalPath,
        NotesHeight = NotesHeight,
        PageColor = NullIfBlank(PageColor),
        FormTemplateId = FormTemplateId
    };

    /// <summary>
    /// "  hi " becomes "hi", and "   " or null becomes null. This keeps blank text from being
    /// stored as empty strings.
    /// </summary>
    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();

    /// <summary>
    /// The Has…View and Show…Hint properties read these controls directly, so each setter change
    /// must raise both names or the bound UI keeps stale state.
    /// </summary>
    partial void OnArticleViewChanged(Control? value) { OnPropertyChanged(nameof(HasArticleView)); OnPropertyChanged(nameof(ShowArticleHint)); }
    partial void OnLinkViewChanged(Control? value) { OnPropertyChanged(nameof(HasLinkView)); OnPropertyChanged(nameof(ShowLinkHint)); }
    partial void OnClippingViewChanged(Control? value) { OnPropertyChanged(nameof(HasClippingView)); OnPropertyChanged(nameof(ShowClippingHint)); }
    partial void OnTitleChanged(string value) => OnPropertyChanged(nameof(HasTitle));
    /// <summary>
    /// Every flag that reads Type is computed, so each one has to be raised here. A new Type-based
    /// property that is left out of this list will not refresh in the UI.
    /// </summary>
    partial void OnTypeChanged(ItemType value)
    {
        OnPropertyChanged(nameof(IsPdf));
        OnPropertyChanged(nameof(IsPdfType));
        OnPropertyChanged(nameof(IsArticle));
        OnPropertyChanged(nameof(HasArticleDoc));
        OnPropertyChanged(nameof(ShowArticleHint));
        OnPropertyChanged(nameof(IsLink));
        OnPropertyChanged(nameof(HasLinkSnapshot));
        OnPropertyChanged(nameof(ShowLinkHint));
        OnPropertyChanged(nameof(IsMarkdown));
        OnPropertyChanged(nameof(IsImages));
        OnPropertyChanged(nameof(IsAttachments));
        OnPropertyChanged(nameof(IsScrapbookPage));
        OnPropertyChanged(nameof(IsForm));
        OnPropertyChanged(nameof(IsClipping));
        OnPropertyChanged(nameof(ShowClippingHint));
        OnPropertyChanged(nameof(ShowUrl));
        OnPropertyChanged(nameof(ShowSite));
        OnPropertyChanged(nameof(ShowPlainContent));
        OnPropertyChanged(nameof(MergesNotesIntoContent));
    }

    /// <summary>Only fields with metadata worth showing are displayed; others stay hidden.</summary>
    public bool ShowUrl => Type != ItemType.Pdf && !IsMarkdown && !IsArticle
        && !IsScrapbookPage && !IsForm && !IsClipping && !IsImages && !IsAttachments;
    /// <summary>
    /// Site is hidden for links, articles, images, attachments and free pages, but still shown for
    /// PDFs, notes, forms and clippings.
    /// </summary>
    public bool ShowSite => !IsLink && !IsArticle && !IsImages && !IsAttachments && !IsScrapbookPage;

    /// <summary>The plain multiline body box applies to the remaining types
    /// (notes / link / gallery / free page each manage their own layout).</summary>
    public bool ShowPlainContent => Type != ItemType.Pdf && !IsMarkdown && !IsArticle && !IsLink
        && Type != ItemType.Images && !IsScrapbookPage && !IsForm && !IsAttachments && !IsClipping;
}
